/*
 * Runs the checkout dialog for the current cart: the left side shows what is due, a member lookup,
 * coupon and discount chips and the paid legs, and the right side picks a payment method and takes
 * the amount through a text box, keypad and quick-cash buttons. Submit posts one payment leg at a
 * time against one order number. While legs fall short of the due amount the form stays open and
 * drops back to cash; once they cover it, Finish builds and prints the receipt, clears the session
 * discounts and closes with OK. Shop methods, discount chips and an automatic promotion load on a
 * worker thread after the form is shown. A timed keystroke guard turns a scanner burst ending in
 * Enter into a scan payment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    // 收银: payment legs, member, coupon, printing, queueing on error.
    internal sealed class CheckoutForm : PosDialog
    {
        /// <summary>
        /// Shows the dialog modally and disposes it afterwards. Returns true only when Finish has
        /// set DialogResult.OK, so a cancel, a window close or an unfinished split all return
        /// false.
        /// </summary>
        public static bool Open(IWin32Window owner)
        {
            using (var form = new CheckoutForm()) return form.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>
        /// payType is the method tag sent to the backend, such as "cash", "wechat" or a
        /// shop-defined code; payKind picks the branch SubmitCore takes for that tag.
        /// </summary>
        private string payType = "cash";
        private string payKind = "cash";          // cash/scan/gateway/wallet/voucher/book
        private string authCode = "";             // scanned code for scan pays
        /// <summary>
        /// Created on the first posted leg or by Gateway, reused for every later leg and replaced
        /// by the server's number when one comes back, so all legs of a split go to one order.
        /// </summary>
        private string orderSn = "";
        /// <summary>
        /// Comma-joined pay types of the posted legs, for example "wechat,cash"; Finish uses it as
        /// the receipt's pay name and to decide whether to open the cash drawer.
        /// </summary>
        private string joinedTypes = "";
        private decimal paid;                     // settled so far (legs)
        /// <summary>
        /// For a cash leg the whole entered amount is added, so 100 handed over on 87.50 due adds
        /// 100, and Finish turns the excess into change.
        /// </summary>
        private decimal cashTender;               // handed over in all legs, cash as given
        /// <summary>
        /// Holds the gateway's transaction id so a rejected order post can be retried without
        /// charging the gateway a second time; it is cleared once the leg is posted.
        /// </summary>
        private string gatewayPaid = "";          // a gateway leg paid but not yet posted
        /// <summary>
        /// True while the amount box holds a value the code filled in itself; the next keypad press
        /// then replaces that value instead of appending to it.
        /// </summary>
        private bool amountFresh = true;

        private readonly CardPanel summary = new CardPanel();
        private readonly Panel payPanel = new Panel();
        private readonly Panel quickPanel = new Panel();
        private readonly Panel keypad = new Panel();
        private readonly List<FlatButton> payButtons = new List<FlatButton>();
        /// <summary>
        /// Pairs each discount chip with its percent (0 for the full-price chip) so RefreshDue can
        /// highlight the chip matching AppState.OrderOffPercent.
        /// </summary>
        private readonly List<KeyValuePair<FlatButton, int>> offButtons = new List<KeyValuePair<FlatButton, int>>();
        /// <summary>
        /// scanBuf collects digits that arrive in quick succession and scanLast is the time of the
        /// last keypress; OnKeyPress fills them and OnKeyDown reads them on Enter.
        /// </summary>
        private readonly StringBuilder scanBuf = new StringBuilder();
        private DateTime scanLast = DateTime.MinValue;
        private Label dueCaption;
        private Label dueBig;
        private KvView breakdown;
        private InputBox memberInput;
        private FlatButton memberFind;
        private Label memberInfo;
        private FlatButton couponBtn;
        private FlowLayoutPanel offFlow;
        private Label legsTitle;
        private Label legsLabel;
        private Label payTitle;
        private InputBox amountInput;
        private Label changeCaption;
        private Label changeLabel;
        private Label hint;
        private FlatButton confirmBtn;
        /// <summary>
        /// Set for the whole of Submit so that a second Enter, including one delivered during
        /// Gateway's DoEvents polling, cannot start another post.
        /// </summary>
        private bool busy;

        private CheckoutForm() : base(Lang.T("checkout"), 1060, 720)
        {
            // Payment order: cash, WeChat, Alipay, then the shop balance; shop-defined methods follow.
            // Coupon and quick-discount chips sit on the summary side.
            BuildSummary();
            BuildPay();

            hint = Ui.Label("", 11f, FontStyle.Bold, Theme.Danger);
            hint.Dock = DockStyle.Left;
            hint.Width = 560;
            hint.Padding = new Padding(24, 0, 0, 0);
            Footer.Controls.Add(hint);

            // RefreshChange appends the amount of the current leg to this caption.
            confirmBtn = AddAction(Lang.T("win_confirm_pay"), Tone.Primary, () => Submit());
            confirmBtn.Font = Theme.FontOf(14f, FontStyle.Bold);
            confirmBtn.Hint = "Enter";
            confirmBtn.Size = new Size(300, 50);
            // Cancel closes the dialog through the button's DialogResult; the FormClosed handler
            // below then treats it as a cancel.
            AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
            Footer.Height = 82;

            Body.Resize += (a, b) => LayoutAll();
            // Snapshot the off%/coupon/promo session state so a cancel restores it; a completed
            // sale closes with OK and keeps what Finish() set.
            var keepCoupon = AppState.CouponFee;
            var keepPromo = AppState.PromoFee;
            var keepOff = AppState.OrderOffPercent;
            // Any close other than OK (Cancel, Esc or the window button) writes the three snapshot
            // values back, undoing chips or coupons picked in this dialog.
            FormClosed += (a, b) =>
            {
                if (DialogResult == DialogResult.OK) return;
                AppState.CouponFee = keepCoupon;
                AppState.PromoFee = keepPromo;
                AppState.OrderOffPercent = keepOff;
            };
            // Starts on cash without a scan prompt, which marks the cash button and fills the
            // amount box with the remaining due.
            Select("cash", "cash", false);
            RefreshDue();
            // Layout runs again once the body has its real size; the shop methods are requested
            // only now, when the window handle exists for the BeginInvoke in LoadShopPays.
            Shown += (a, b) =>
            {
                LayoutAll();
                LoadShopPays();
                amountInput.Box.Focus();
                amountInput.Box.SelectAll();
            };
        }

        // ----------------------------------------------------------------- left: summary & member

        private void BuildSummary()
        {
            summary.Fill = Theme.Soft;
            summary.Border = Theme.Soft;
            summary.BackColor = Theme.Soft;
            Body.Controls.Add(summary);
            dueCaption = Ui.Label(Lang.T("win_due"), 11f, FontStyle.Bold, Theme.Muted);
            summary.Controls.Add(dueCaption);
            dueBig = Ui.Label("", 34f, FontStyle.Bold, Theme.Ink);
            summary.Controls.Add(dueBig);
            breakdown = new KvView();
            breakdown.BackColor = Theme.Soft;
            summary.Controls.Add(breakdown);

            memberInput = Ui.Input(Lang.T("win_member_hint"), "member", 12f);
            memberInput.Box.ImeMode = ImeMode.Disable;
            // Prefills the lookup box with the member already on the sale, using the phone when
            // present and the member number otherwise.
            if (AppState.Member != null) memberInput.Text = AppState.Member.Phone.Length > 0
                ? AppState.Member.Phone : AppState.Member.Number;
            memberInput.Box.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                // Enter in the member box runs the lookup; suppressing the key keeps it from
                // reaching the text box as a keypress.
                e.SuppressKeyPress = true; e.Handled = true;
                FindMember();
            };
            summary.Controls.Add(memberInput);
            memberFind = new FlatButton();
            memberFind.Text = Lang.T("win_find_member");
            memberFind.Tone = Tone.Dark;
            memberFind.Font = Theme.FontOf(11f, FontStyle.Bold);
            memberFind.Click += (a, b) => FindMember();
            summary.Controls.Add(memberFind);
            memberInfo = Ui.Label("", 10.5f, FontStyle.Regular, Theme.Muted);
            memberInfo.TextAlign = ContentAlignment.TopLeft;
            summary.Controls.Add(memberInfo);

            // Coupon, quick-discount chips (the API decides which and how many) and "full price"
            // to drop the discount. Widths come from text measurement; wrap instead of truncating.
            offFlow = new FlowLayoutPanel();
            offFlow.BackColor = Theme.Soft;
            offFlow.WrapContents = true;
            offFlow.Padding = new Padding(0);
            summary.Controls.Add(offFlow);
            couponBtn = OffChip(Lang.T("win_coupon"));
            couponBtn.Glyph = "coupon";
            // Resized after the glyph is set, and without the 72-pixel minimum that OffChip
            // applies.
            couponBtn.Width = couponBtn.PreferredWidth(28);
            couponBtn.Click += (a, b) => ApplyCoupon();
            offFlow.Controls.Add(couponBtn);

            legsTitle = Ui.Label(Lang.T("win_paid_legs"), 10f, FontStyle.Bold, Theme.Muted);
            legsTitle.Visible = false;
            summary.Controls.Add(legsTitle);
            legsLabel = Ui.Label("", 11f, FontStyle.Regular, Theme.Ink2);
            legsLabel.TextAlign = ContentAlignment.TopLeft;
            summary.Controls.Add(legsLabel);
            ShowMember(AppState.Member, null);
        }

        // A chip that fits its caption.
        private static FlatButton OffChip(string text)
        {
            var b = new FlatButton();
            b.Text = text;
            b.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            b.Height = 40;
            b.Radius = 20;
            // Width follows the caption, with a floor of 72 pixels so a short caption such as
            // "-5%" is still easy to hit.
            b.Width = Math.Max(72, b.PreferredWidth(28));
            b.Margin = new Padding(0, 0, 8, 8);
            return b;
        }

        // ----------------------------------------------------------------- right: pay method, amount

        // Four equal columns; rows grow with the shop's method list, on one scrollable panel.
        private const int PayRowH = 52;
        private const int PayGap = 10;
        private const int PayCols = 4;

        /// <summary>
        /// The four built-in methods are added here in a fixed order; ApplyShopPays appends
        /// shop-defined buttons later, so they always come after these.
        /// </summary>
        private void BuildPay()
        {
            payTitle = Ui.Label(Lang.T("win_pay_method"), 10f, FontStyle.Bold, Theme.Muted);
            Body.Controls.Add(payTitle);
            payPanel.BackColor = Theme.Card;
            payPanel.AutoScroll = true;
            Body.Controls.Add(payPanel);
            AddPay(Lang.T("cash"), "cash", "cash", "currency");
            AddPay(Lang.T("wechat_pay"), "wechat", "scan", "scan");
            AddPay(Lang.T("alipay"), "alipay", "scan", "scan");
            AddPay(Lang.T("member_card_pay"), "wallet", "wallet", "wallet");
            payPanel.Resize += (a, b) => LayoutPays();

            amountInput = Ui.Input("0.00", "", 26f);
            amountInput.Box.ImeMode = ImeMode.Disable;
            amountInput.Box.Font = Theme.FontOf(26f, FontStyle.Bold);
            amountInput.Box.TextChanged += (a, b) => RefreshChange();
            amountInput.Box.KeyPress += (s, e) =>
            {
                if (char.IsControl(e.KeyChar)) return;
                // Only digits and '.' get through from the keyboard; control characters such as
                // Backspace pass untouched.
                if (!char.IsDigit(e.KeyChar) && e.KeyChar != '.') e.Handled = true;
            };
            amountInput.Box.Enter += (a, b) => amountInput.Box.SelectAll();
            amountInput.Box.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true; e.Handled = true;
                Submit();
            };
            Body.Controls.Add(amountInput);

            changeCaption = Ui.Label(Lang.T("win_change"), 10.5f, FontStyle.Bold, Theme.Muted);
            changeCaption.TextAlign = ContentAlignment.BottomRight;
            Body.Controls.Add(changeCaption);
            changeLabel = Ui.Label("", 22f, FontStyle.Bold, Theme.Ok);
            changeLabel.TextAlign = ContentAlignment.TopRight;
            Body.Controls.Add(changeLabel);

            quickPanel.BackColor = Theme.Card;
            Body.Controls.Add(quickPanel);

            keypad.BackColor = Theme.Card;
            Body.Controls.Add(keypad);
            // The array order only sets the creation order; LayoutKeypad places each key by its
            // Tag.
            foreach (var key in new[] { "7", "8", "9", "DEL", "4", "5", "6", "C", "1", "2", "3", ".", "0", "00" })
            {
                var k = key;
                var b = new FlatButton();
                b.Font = Theme.FontOf(18f, FontStyle.Bold);
                if (k == "DEL") { b.Glyph = "left"; b.Text = ""; }
                else if (k == "C") { b.Text = "C"; b.Tone = Tone.Ghost; }
                else b.Text = k;
                b.Tag = k;
                b.Click += (a, e) => Key(k);
                keypad.Controls.Add(b);
            }
            keypad.Resize += (a, b) => LayoutKeypad();
        }

        private FlatButton AddPay(string text, string type, string kind, string glyph)
        {
            var b = new FlatButton();
            b.Text = text;
            b.Glyph = glyph;
            b.Font = Theme.FontOf(11.5f, FontStyle.Bold);
            b.Tag = type;
            // Scan buttons ask for a code at once. Gateway buttons also pass promptScan true, but
            // Select prompts only when kind is "scan", so for them this is just a selection.
            b.Click += (a, e) => Select(type, kind, kind == "scan" || kind == "gateway");
            payPanel.Controls.Add(b);
            payButtons.Add(b);
            return b;
        }

        /// <summary>
        /// Ceiling division with at least one row: 6 buttons give (6 + 3) / 4 = 2 rows, and 0
        /// buttons still give 1.
        /// </summary>
        private int PayRows { get { return Math.Max(1, (payButtons.Count + PayCols - 1) / PayCols); } }

        private int PayContentHeight()
        {
            // Rows plus the gaps between them: 2 rows give 2 * 52 + 1 * 10 = 114 pixels.
            return PayRows * PayRowH + Math.Max(0, PayRows - 1) * PayGap;
        }

        private void LayoutPays()
        {
            int gap = PayGap;
            int cols = PayCols;
            int h = PayRowH;
            // Equal column width after three gaps: a 600-pixel client area gives (600 - 30) / 4 =
            // 142 pixels per button.
            int width = (payPanel.ClientSize.Width - gap * (cols - 1)) / cols;
            for (int i = 0; i < payButtons.Count; i++)
            {
                int c = i % cols, r = i / cols;
                // Fills row by row: with 142-pixel columns, index 5 goes to column 1, row 1, at
                // (152, 62).
                payButtons[i].SetBounds(c * (width + gap), r * (h + gap), width, h);
            }
        }

        private void LayoutKeypad()
        {
            int gap = PayGap;
            // A 4 x 4 grid with three gaps each way; each cell is a quarter of what is left.
            int w = (keypad.ClientSize.Width - gap * 3) / 4;
            int h = (keypad.ClientSize.Height - gap * 3) / 4;
            foreach (Control c in keypad.Controls)
            {
                string key = (string)c.Tag;
                int x, y, span = 1;
                switch (key)
                {
                    case "7": x = 0; y = 0; break;
                    case "8": x = 1; y = 0; break;
                    case "9": x = 2; y = 0; break;
                    case "DEL": x = 3; y = 0; break;
                    case "4": x = 0; y = 1; break;
                    case "5": x = 1; y = 1; break;
                    case "6": x = 2; y = 1; break;
                    case "C": x = 3; y = 1; break;
                    case "1": x = 0; y = 2; break;
                    case "2": x = 1; y = 2; break;
                    case "3": x = 2; y = 2; break;
                    case ".": x = 3; y = 2; break;
                    // "0" takes the two left cells of the bottom row; the default branch is "00",
                    // which takes the two right cells.
                    case "0": x = 0; y = 3; span = 2; break;
                    default: x = 2; y = 3; span = 2; break;
                }
                // A two-column key also covers the gap between its cells: width 2w + gap.
                c.SetBounds(x * (w + gap), y * (h + gap), w * span + gap * (span - 1), h);
            }
        }

        private void LayoutAll()
        {
            int W = Body.ClientSize.Width, H = Body.ClientSize.Height;
            // Skips layout while the body has no area, such as when minimized or before the first
            // size.
            if (W <= 0 || H <= 0) return;
            // The summary takes 39% of the width, capped at 400: W = 900 gives 351, and W = 1200
            // gives 400.
            int left = Math.Min(400, (int)(W * 0.39f));
            summary.SetBounds(24, 4, left, H - 16);
            int sw = left - 40;
            dueCaption.SetBounds(20, 18, sw, 22);
            dueBig.SetBounds(16, 40, sw + 4, 60);
            breakdown.SetBounds(20, 108, sw, 120);
            memberInput.SetBounds(20, 244, sw - 96, 46);
            memberFind.SetBounds(memberInput.Right + 8, 244, 88, 46);
            memberInfo.SetBounds(20, 296, sw, 44);
            offFlow.SetBounds(20, 344, sw, 96);
            int legTop = 448;
            legsTitle.SetBounds(20, legTop, sw, 24);
            // The legs list takes the rest of the summary's height, but never less than 20 pixels.
            legsLabel.SetBounds(20, legTop + 26, sw, Math.Max(20, summary.Height - legTop - 40));

            int rx = summary.Right + 24;
            int rw = W - rx - 24;
            payTitle.SetBounds(rx, 4, rw, 24);

            int payH = PayContentHeight();
            // Shows at most half the content height, but never less than one row: 2 rows (114
            // pixels) give a 57-pixel panel, so the second row is reached by scrolling.
            int maxVisible = Math.Max(PayRowH, payH / 2);
            payPanel.SetBounds(rx, 32, rw, maxVisible);
            int innerW = rw;
            // When the panel scrolls, the scroll width is cut by the scrollbar width, with a floor
            // of 160, so no horizontal bar appears next to the vertical one.
            if (payH > maxVisible) innerW = Math.Max(160, rw - SystemInformation.VerticalScrollBarWidth);
            payPanel.AutoScrollMinSize = new Size(innerW, payH);
            LayoutPays();

            int ay = payPanel.Bottom + 18;
            // The amount box gets 58% of the right column; the change caption and value share the
            // rest beside it.
            int mainW = (int)(rw * 0.58f);
            amountInput.SetBounds(rx, ay, mainW, 68);
            changeCaption.SetBounds(rx + mainW + 12, ay, rw - mainW - 12, 24);
            changeLabel.SetBounds(rx + mainW + 12, ay + 24, rw - mainW - 12, 44);

            ay = amountInput.Bottom + 12;
            quickPanel.SetBounds(rx, ay, rw, 44);
            LayoutQuick();

            ay = quickPanel.Bottom + 12;
            // The keypad fills down to the bottom margin, with a minimum height of 160.
            keypad.SetBounds(rx, ay, rw, Math.Max(160, H - ay - 12));
            LayoutKeypad();
        }

        private void LayoutQuick()
        {
            int gap = 8;
            int n = quickPanel.Controls.Count;
            if (n == 0) return;
            // Splits the strip into n equal buttons with 8-pixel gaps between them.
            int w = (quickPanel.ClientSize.Width - gap * (n - 1)) / n;
            for (int i = 0; i < n; i++)
                quickPanel.Controls[i].SetBounds(i * (w + gap), 0, w, quickPanel.ClientSize.Height);
        }

        /// <summary>
        /// Quick-cash buttons exist only for cash with something still due; for any other method
        /// the strip is left empty.
        /// </summary>
        private void RebuildQuick(decimal remain)
        {
            quickPanel.SuspendLayout();
            for (int i = quickPanel.Controls.Count - 1; i >= 0; i--) quickPanel.Controls[i].Dispose();
            quickPanel.Controls.Clear();
            if (payKind == "cash" && remain > 0)
            {
                var values = new List<decimal> { remain };
                foreach (decimal step in new decimal[] { 10m, 50m, 100m })
                {
                    // Rounds the remainder up to each step. For 37.50 this gives 40, 50 and 100,
                    // so the list is 37.50, 40, 50, 100. For 120 the tens step is not above 120
                    // and is skipped, and 150 and 200 are added.
                    decimal rounded = Math.Ceiling(remain / step) * step;
                    if (rounded > remain && !values.Contains(rounded)) values.Add(rounded);
                }
                // Below 100, a 100 button is always offered; in the 37.50 case it is already in
                // the list, so nothing is added.
                if (!values.Contains(100m) && remain < 100m) values.Add(100m);
                values.Sort();
                if (values.Count > 5) values.RemoveRange(5, values.Count - 5);   // at most five quick cash
                foreach (decimal v in values)
                {
                    var amount = v;
                    var b = new FlatButton();
                    // The button equal to the remainder is labelled as the exact amount; the
                    // others show their value.
                    b.Text = amount == remain ? Lang.T("win_exact") : Money.Show(amount);
                    b.Font = Theme.FontOf(11f, FontStyle.Bold);
                    b.Radius = 22;
                    // Marks the value as filled in, so the next keypad digit starts a fresh
                    // amount.
                    b.Click += (a, e) => { amountInput.Text = Money.Text(amount); amountFresh = true; };
                    quickPanel.Controls.Add(b);
                }
            }
            quickPanel.ResumeLayout();
            LayoutQuick();
        }

        /// <summary>
        /// Edits the amount text as a keypad would. For example, with "12.3" not fresh, "4" gives
        /// "12.34", and a following "5" is ignored because two decimals are already there.
        /// </summary>
        private void Key(string k)
        {
            string t = amountInput.Text;
            if (k == "C") t = "";
            else if (k == "DEL") t = amountFresh ? "" : (t.Length > 0 ? t.Substring(0, t.Length - 1) : "");
            else
            {
                if (amountFresh) t = "";
                if (k == "." && t.Contains(".")) return;
                int dot = t.IndexOf('.');
                // Refuses more digits once two follow the dot: with "12.34", 5 - 2 = 3 > 2.
                if (dot >= 0 && t.Length - dot > 2) return;
                t += k;
            }
            amountFresh = false;
            amountInput.Text = t;
            // Moves the caret to the end and gives focus back to the box after a keypad button
            // took it.
            amountInput.Box.SelectionStart = amountInput.Box.TextLength;
            amountInput.Box.Focus();
        }

        // ----------------------------------------------------------------- logic

        private decimal Remain()
        {
            // Remaining due after posted legs, floored at zero.
            decimal r = CartMath.Due() - paid;
            return r < 0 ? 0 : r;
        }

        /// <summary>
        /// Switches the method and resets the amount to the remainder. For a scan method with
        /// promptScan it asks for the code and submits at once. An empty answer reselects cash with
        /// promptScan false, so the recursion cannot loop.
        /// </summary>
        private void Select(string type, string kind, bool promptScan)
        {
            payType = type;
            payKind = kind;
            foreach (var b in payButtons) b.Selected = (string)b.Tag == type;
            amountInput.Text = Money.Text(Remain());
            amountFresh = true;
            RebuildQuick(Remain());
            RefreshChange();
            hint.Text = "";
            if (promptScan && kind == "scan")
            {
                // no code scanned: back to cash instead
                string code = ScanAuthDialog.Ask(this, type);
                if (code.Length == 0) { Select("cash", "cash", false); return; }
                authCode = code;
                Submit();
            }
        }

        private void RefreshChange()
        {
            if (changeLabel == null || amountInput == null) return;
            decimal remain = Remain(), entered = Money.Parse(amountInput.Text);
            if (payKind == "cash")
            {
                // The 0.001 tolerance keeps an amount equal to the remainder from showing as
                // "still due".
                changeCaption.Text = (entered + 0.001m) < remain && entered > 0 ? Lang.T("win_still_due") : Lang.T("win_change");
                // For 87.50 remaining, entering 100 shows 12.50 change in green; entering 50 shows
                // 37.50 in the warning colour under the "still due" caption.
                decimal change = entered - remain;
                // drawer short (split method left a balance): show a clear warning, never a negative
                // amount in the "change" cell
                if (entered > 0 && change < -0.001m) { changeLabel.Text = Money.Show(-change); changeLabel.ForeColor = Theme.Warn; }
                else { changeLabel.Text = Money.Show(change > 0 ? change : 0); changeLabel.ForeColor = change > 0.001m ? Theme.Ok : Theme.Subtle; }
            }
            else
            {
                // For a non-cash method the cell shows the part this leg will apply, capped at the
                // remainder.
                changeCaption.Text = Lang.T("win_this_pay");
                changeLabel.Text = Money.Show(Math.Min(entered, remain));
                changeLabel.ForeColor = Theme.Ink;
            }
            // The button shows the amount this leg will apply; for cash a negative entry counts as
            // 0, and an overpayment counts only up to the remainder.
            confirmBtn.Text = Lang.T("win_confirm_pay") + "  "
                + Money.Show(payKind == "cash"
                    ? Math.Min(Math.Max(entered, 0), remain)
                    : Math.Min(entered, remain));
        }

        /// <summary>
        /// Recomputes every figure from CartMath after a discount, coupon, promotion or leg
        /// changes. It also resets the amount to the new remainder and rebuilds the quick-cash
        /// strip.
        /// </summary>
        private void RefreshDue()
        {
            decimal due = CartMath.Due();
            decimal remain = Remain();
            dueCaption.Text = paid > 0 ? Lang.T("win_still_due") : Lang.T("win_due");
            dueBig.Text = Money.Show(remain);
            decimal original = CartMath.Original();
            breakdown.Clear();
            breakdown.Row(Lang.T("win_goods_total") + "  ·  " + string.Format(Lang.T("win_pieces"), CartMath.Count()),
                Money.Show(original), Theme.Ink2);
            // The off row is everything between the goods total and the due amount, whatever
            // discounts produced it.
            decimal offAmt = original - due;
            breakdown.Row(Lang.T("win_off"), offAmt > 0 ? "-" + Money.Show(offAmt) : Money.Show(0),
                offAmt > 0 ? Theme.Danger : Theme.Subtle);
            // The third row shows, in order of priority, the amount paid so far, then any coupon,
            // then the plain due amount.
            if (paid > 0) breakdown.Row(Lang.T("win_paid_so_far"), Money.Show(paid), Theme.Ok);
            else if (AppState.CouponFee > 0) breakdown.Row(Lang.T("win_coupon"), "-" + Money.Show(AppState.CouponFee), Theme.Danger);
            else breakdown.Row(Lang.T("win_due"), Money.Show(due), Theme.Ink);
            foreach (var pair in offButtons) pair.Key.Selected = pair.Value == AppState.OrderOffPercent;
            couponBtn.Selected = AppState.CouponFee > 0;
            amountInput.Text = Money.Text(remain);
            amountFresh = true;
            RebuildQuick(remain);
            RefreshChange();
        }

        /// <summary>
        /// An error message takes priority; with no member the line says a member is optional.
        /// </summary>
        private void ShowMember(MemberCard m, string error)
        {
            if (error != null) { memberInfo.Text = error; memberInfo.ForeColor = Theme.Danger; return; }
            if (m == null) { memberInfo.Text = Lang.T("win_member_optional"); memberInfo.ForeColor = Theme.Muted; return; }
            // Shows a masked phone when there is one, otherwise the member number.
            string tel = m.Phone.Length > 0 ? Members.MaskPhone(m.Phone) : m.Number;
            memberInfo.Text = m.Name + "  ·  " + tel + "\n" + Lang.T("win_balance") + " " + Money.Show(Money.Parse(m.Balance));
            memberInfo.ForeColor = Theme.Blue;
        }

        /// <summary>
        /// An empty key does nothing. A failed lookup shows its message in the info line and leaves
        /// AppState.Member unchanged.
        /// </summary>
        private void FindMember()
        {
            string key = memberInput.Text.Trim();
            if (key.Length == 0) return;
            try
            {
                hint.Text = "";
                MemberCard m = Members.ResolveCheckout(key);
                // The found member becomes the session member that wallet payment and the coupon
                // lookup use.
                AppState.Member = m;
                ShowMember(m, null);
                amountInput.Box.Focus();
            }
            catch (Exception ex) { ShowMember(null, ex.Message); }
        }

        // ---- scan guard --------------------------------------------------------

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // A gap over 80 ms since the last key, or any non-digit, restarts the buffer, so only
            // rapid runs of digits build up; it keeps the last 64 digits.
            DateTime now = DateTime.UtcNow;
            if ((now - scanLast).TotalMilliseconds > 80) scanBuf.Length = 0;   // > 80 ms: human typing
            scanLast = now;
            if (!char.IsControl(e.KeyChar))
            {
                if (e.KeyChar >= '0' && e.KeyChar <= '9')
                {
                    scanBuf.Append(e.KeyChar);
                    if (scanBuf.Length > 64) scanBuf.Remove(0, scanBuf.Length - 64);
                }
                else scanBuf.Length = 0;
            }
            base.OnKeyPress(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // A wechat/alipay code is 18-24 digits delivered as a burst: never let its own "Enter"
            // submit the amount field as cash. Keyboard typing keeps > 80 ms between keystrokes.
            if (e.KeyCode == Keys.Return
                && (DateTime.UtcNow - scanLast).TotalMilliseconds <= 120)
            {
                // The buffer is consumed on this Enter whether or not it holds a payment code.
                string code = scanBuf.ToString();
                scanBuf.Length = 0;
                // Only a recognised code swallows the Enter; anything else falls through to the
                // focused control, such as the amount box's submit.
                if (DetectPaymentType(code) != "unknown")
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    // A fast burst ending with Enter can still print into the member box;
                    // strip the digits the TextBox just received.
                    if (memberInput.Box.Focused && memberInput.Text.EndsWith(code))
                        memberInput.Text = memberInput.Text.Substring(0, memberInput.Text.Length - code.Length);
                    // The scanned code then drives a scan payment directly.
                    HandleScannedPayCode(code);
                    return;
                }
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Switches to the detected built-in method without the code dialog, fills the remaining
        /// amount and submits. The tag matches the built-in button, so that button is highlighted.
        /// </summary>
        private void HandleScannedPayCode(string code)
        {
            // The scanner fired a customer's payment code while another method was selected.
            string detected = DetectPaymentType(code);
            if (detected == "unknown") return;
            payType = detected;
            payKind = "scan";
            authCode = code;
            foreach (var b in payButtons) b.Selected = (string)b.Tag == detected;
            amountInput.Text = Money.Text(Remain());
            RefreshChange();
            Submit();
        }

        /// <summary>
        /// All-digit codes only. "134567890123456789" (18 digits, starting 13) gives "wechat", and
        /// "2812345678901234" (16 digits, starting 28) gives "alipay". A 17-digit code starting 13
        /// fits neither rule and gives "unknown".
        /// </summary>
        private static string DetectPaymentType(string code)
        {
            if (string.IsNullOrEmpty(code)) return "unknown";
            foreach (char c in code) if (c < '0' || c > '9') return "unknown";
            // WeChat: 18 digits 10–15; Alipay: 16–24 digits 25–30
            return code.Length == 18 && (code.StartsWith("10") || code.StartsWith("11") || code.StartsWith("12")
                    || code.StartsWith("13") || code.StartsWith("14") || code.StartsWith("15")) ? "wechat"
                : code.Length >= 16 && code.Length <= 24 && (code.StartsWith("25") || code.StartsWith("26")
                    || code.StartsWith("27") || code.StartsWith("28") || code.StartsWith("29") || code.StartsWith("30")) ? "alipay"
                : "unknown";
        }

        // ---- shop-defined payment methods and quick discounts -------------------

        private void LoadShopPays()
        {
            // The network calls run on a pool thread. Any failure is logged, and the UI thread
            // still gets whatever responses were obtained, possibly null.
            ThreadPool.QueueUserWorkItem(delegate
            {
                JObject obj = null;
                JObject promoObj = null;
                try
                {
                    var f = PosClient.ShopFields();
                    f["scene"] = "pos";
                    obj = PosClient.PostForm("api/shop/checkoutMethods", f);
                    JToken data = PosClient.Ok(obj) ? obj["data"] : null;
                    JToken promoFlag = data is JObject ? ((JObject)data)["retail_auto_promo_enabled"] : null;
                    // The promotion is evaluated only when the flag is a real JSON true, using the
                    // subtotal after the order discount.
                    if (promoFlag != null && promoFlag.Type == JTokenType.Boolean && (bool)promoFlag)
                    {
                        var pf = PosClient.ShopFields();
                        pf["subtotal"] = Money.Text(CartMath.AfterOff());
                        promoObj = PosClient.PostForm("api/supermarket/evalRetailPromotions", pf);
                    }
                }
                catch (Exception ex) { AppState.Log("pays " + ex.Message); }
                try
                {
                    // Returns to the UI thread. The catch drops the call if the form has already
                    // gone.
                    BeginInvoke((Action)(() => ApplyShopPays(obj, promoObj)));
                }
                catch { }
            });
        }

        /// <summary>
        /// Ignores the result when the form is closed or the first call failed.
        /// </summary>
        private void ApplyShopPays(JObject obj, JObject promoObj)
        {
            if (IsDisposed || obj == null || !PosClient.Ok(obj) || obj["data"] == null) return;
            try
            {
                JToken data = obj["data"];
                // Accepts the method list either as data.methods or as data itself being an array.
                JArray methods = (data as JObject)?["methods"] as JArray ?? data as JArray;
                JArray offs = data is JObject ? (data as JObject)["quick_discounts"] as JArray : null;
                // The full-price chip, with value 0, is added first and only when there are
                // discounts to offer.
                if (offs != null && offs.Count > 0)
                {
                    var full = OffChip(Lang.T("win_full_price"));
                    full.Click += (a, b) => { AppState.OrderOffPercent = 0; RefreshDue(); };
                    offFlow.Controls.Add(full);
                    offButtons.Add(new KeyValuePair<FlatButton, int>(full, 0));
                    foreach (JToken o in offs)
                    {
                        int off;
                        // "15" becomes a -15% chip; "0", "100" and non-numbers are skipped.
                        if (!int.TryParse(o.ToString(), out off) || off <= 0 || off >= 100) continue;   // only 1-99 accepted
                        int percent = off;
                        var b = OffChip("-" + percent + "%");
                        b.Click += (a, e) => { AppState.OrderOffPercent = percent; RefreshDue(); };
                        offFlow.Controls.Add(b);
                        offButtons.Add(new KeyValuePair<FlatButton, int>(b, percent));
                    }
                }
                if (methods != null)
                {
                    foreach (JToken method in methods)
                    {
                        // Built-in types are skipped, so a shop method never duplicates the four
                        // fixed buttons.
                        string rawType = PosClient.Str(method, "pay_type", "method_code").ToLowerInvariant();
                        if (rawType.Length == 0 || rawType == "cash" || rawType == "wallet"
                            || rawType == "wechat" || rawType == "alipay") continue;
                        // never show a button the backend marks as not ready
                        JToken rdy = method["ready"];
                        if (rdy != null && rdy.Type == JTokenType.Boolean && !(bool)rdy) continue;
                        string name = PosClient.Str(method, "name");
                        if (name.Length == 0) name = rawType;
                        // The flags count only when they are real JSON booleans; a string "true"
                        // reads as false.
                        bool voucher = method["is_voucher"] != null && method["is_voucher"].Type == JTokenType.Boolean && (bool)method["is_voucher"];
                        bool book = method["is_custom"] != null && method["is_custom"].Type == JTokenType.Boolean && (bool)method["is_custom"];
                        // Voucher wins over custom; any other method is treated as a gateway.
                        string kind = voucher ? "voucher" : (book ? "book" : "gateway");
                        AddPay(name, rawType, kind, voucher ? "coupon" : (book ? "receipt" : "wallet"));
                    }
                }
                if (promoObj != null && PosClient.Ok(promoObj) && promoObj["data"] != null)
                {
                    // The promotion is held between 0 and the subtotal after the order discount.
                    decimal pd = Money.Parse(PosClient.Str(promoObj["data"], "promotion_discount"));
                    decimal after = CartMath.AfterOff();
                    if (pd > after) pd = after;
                    if (pd < 0) pd = 0;
                    AppState.PromoFee = pd;
                }
                // Lays out again because added pay rows change the panel and everything below it.
                LayoutAll();
                RefreshDue();
            }
            catch (Exception ex) { AppState.Log("pays " + ex.Message); }
        }

        /// <summary>
        /// Needs a member. Posts on the UI thread and clamps the returned amount to the line total.
        /// A zero result still replaces any earlier coupon and shows "no coupon".
        /// </summary>
        private void ApplyCoupon()
        {
            if (AppState.Member == null)
            {
                hint.Text = Lang.T("query_member_first");
                memberInput.Box.Focus();
                return;
            }
            try
            {
                var f = PosClient.ShopFields();
                f["mobile"] = AppState.Member.Phone;
                f["phone"] = AppState.Member.Phone;
                JObject obj = PosClient.PostForm("api/supermarket/availableAmount", f);
                if (!PosClient.Ok(obj)) { hint.Text = PosClient.Msg(obj); return; }
                decimal coupon = Money.Parse(obj["data"] == null ? "" : obj["data"].ToString());
                decimal due = CartMath.LineDue();
                if (coupon > due) coupon = due;
                AppState.CouponFee = coupon;
                if (coupon <= 0) hint.Text = Lang.T("win_no_coupon");
                RefreshDue();
            }
            catch (Exception ex) { hint.Text = ex.Message; }
        }

        private void Submit()
        {
            // Re-entry is refused while a submit is running; the finally block re-enables the
            // button unless the form has been disposed.
            if (busy) return;
            busy = true;
            confirmBtn.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // A rapid double Enter must not post the same sale twice.
                SubmitCore();
            }
            finally
            {
                busy = false;
                if (!IsDisposed)
                {
                    confirmBtn.Enabled = true;
                    UseWaitCursor = false;
                }
            }
        }

        /// <summary>
        /// Validates the leg, runs the gateway if one is needed, posts the order, then either
        /// records the leg and continues with cash or finishes the sale.
        /// </summary>
        private void SubmitCore()
        {
            hint.Text = "";
            decimal due = CartMath.Due();
            decimal remain = due - paid;
            if (remain < 0) remain = 0;
            // Nothing left and something already paid: finish without posting another leg.
            if (remain <= 0.001m && paid > 0)
            {
                // A split leg's rounding can leave a sliver: finish instead of posting a zero leg.
                Finish(due);
                return;
            }
            decimal entered = Money.Parse(amountInput.Text);
            // A zero or empty amount is refused while anything is still due.
            if (entered <= 0 && remain > 0) { hint.Text = Lang.T("win_need_amount"); return; }
            decimal applied = entered;
            if (applied > remain) applied = remain;
            // Only cash and voucher may exceed the remainder; cash excess becomes change, and any
            // excess is capped in applied.
            if (payKind != "cash" && payKind != "voucher" && entered > remain + 0.001m)
            { hint.Text = Lang.T("win_no_over"); return; }

            // A scan method chosen without a code asks for one now; cancelling leaves the leg
            // unposted.
            if (payKind == "scan" && authCode.Trim().Length == 0)
            {
                string code = ScanAuthDialog.Ask(this, payType);
                if (code.Length == 0) { hint.Text = Lang.T("win_scan"); return; }
                authCode = code;
            }
            if (payKind == "wallet")
            {
                if (AppState.Member == null) { hint.Text = Lang.T("query_member_first"); memberInput.Box.Focus(); return; }
                // The member's balance must cover the applied amount, within a 0.001 tolerance.
                if (Money.Parse(AppState.Member.Balance) + 0.001m < applied)
                { hint.Text = Lang.T("member_card_insufficient"); return; }
            }
            string gatewaySn = "";
            if (payKind == "gateway")
            {
                // Reuses a gateway payment already made for this leg. null means the payment
                // failed or timed out, and Gateway has already set the hint.
                gatewaySn = gatewayPaid.Length > 0 ? gatewayPaid : Gateway(applied);
                if (gatewaySn == null) return;
                gatewayPaid = gatewaySn;
            }

            if (orderSn.Length == 0) orderSn = CartMath.NewOrderSn();
            // A cash leg reports the money handed over; every other leg reports the applied
            // amount.
            decimal tendered = payType == "cash" ? entered : applied;
            JObject order = CartMath.BuildOrder(payType, authCode.Trim(), tendered, orderSn, applied, gatewaySn);
            string body = order.ToString(Newtonsoft.Json.Formatting.None);
            try
            {
                // 40000 is passed as the timeout argument for this post.
                JObject obj = PosClient.PostJson("api/Supermarket/addOrderzh", body, 40000);
                if (!PosClient.Ok(obj))
                {
                    string message = PosClient.Msg(obj);
                    // サーバ側の在庫不足メッセージ ("商品xxx库存不足…") を拾って該当商品をカートから外す。
                    if (message.IndexOf("库存不足", StringComparison.Ordinal) >= 0
                        || message.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Removes the cart lines the message names, refreshes the main form's cart
                        // and appends the count removed.
                        int removed = CartMath.RemoveByStockError(message);
                        var mfStock = Owner as MainForm;
                        if (mfStock != null) mfStock.RefreshCart();
                        if (removed > 0)
                        {
                            message = message + "  (" + Lang.T("win_stock_removed") + " " + removed + ")";
                            RefreshDue(); // 残り金額を組み直す (外した分はまだ払われていない)
                        }
                    }
                    // Clears the code so a retried scan leg needs a fresh one.
                    authCode = "";
                    hint.Text = message;
                    return;
                }
                string serverSn = PosClient.OrderSn(obj);
                if (serverSn.Length > 0) orderSn = serverSn;
            }
            catch (Exception e)
            {
                // A post that throws counts as failed for non-cash legs and for any leg after the
                // first. A first cash leg is queued instead and then recorded as paid.
                if (payType != "cash" || paid > 0) { hint.Text = e.Message; return; }
                Queue(orderSn, body, e.Message);   // a sale must never be lost for good
            }

            // Records the leg: totals, pay types and a line in the legs list.
            paid += applied;
            cashTender += payType == "cash" ? entered : applied;
            gatewayPaid = "";
            if (joinedTypes.Length > 0) joinedTypes += ",";
            joinedTypes += payType;
            legsTitle.Visible = true;
            legsLabel.Text += CartMath.PayName(payType) + "    " + Money.Show(applied) + "\n";
            // The 0.02 tolerance finishes near-complete splits: with due 100 and paid 99.99, 99.99
            // + 0.02 is not below 100, so the sale finishes.
            if (paid + 0.02m < due)
            {
                // split / coupon-first: keep the cart, take the rest
                authCode = "";
                // The next leg defaults to cash for the rest, with a fresh amount.
                Select("cash", "cash", false);
                RefreshDue();
                return;
            }
            Finish(due);
        }

        /// <summary>
        /// Marks the receipt as pending when this order number sits in the offline queue.
        /// </summary>
        private void Finish(decimal due)
        {
            bool pendingReceipt = false;
            foreach (QueuedOrder q in AppState.Queue)
            {
                if (q.OrderSn == orderSn) pendingReceipt = true;
            }
            ReceiptDocument r = CartMath.ToReceipt(joinedTypes.Length == 0 ? payType : joinedTypes,
                orderSn, cashTender > 0 ? cashTender : due, pendingReceipt);
            // For due 87.50 and legs of wechat 50 plus cash 50, cashTender is 100, giving tender
            // 100 and change 12.50.
            if (cashTender > due) { r.Tender = cashTender; r.Change = cashTender - due; }
            AppState.LastReceipt = r;
            try
            {
                if (AppState.Receipt.AutoPrint)
                    using (Bitmap bmp = ReceiptPainter.Draw(r, AppState.Receipt))
                        DocPrinter.PrintBitmap(bmp, AppState.Device.ReceiptPrinter);
                // The drawer opens only when a cash leg is among the joined types.
                if (AppState.Device.KickDrawer && joinedTypes.IndexOf("cash", StringComparison.Ordinal) >= 0)
                    RawPrinter.KickDrawer(AppState.Device.ReceiptPrinter);
            }
            catch (Exception e) { AppState.Log("print " + e.Message); }
            // Display failures are ignored so they cannot stop the sale from closing.
            try { PoleDisplay.Show(due, r.Change); }
            catch { }
            try { CustomerScreen.ShowPaid(r.Change); }
            catch { }
            // Clear the session state after a successful sale (cancel restores it via FormClosed).
            AppState.CouponFee = 0;
            AppState.PromoFee = 0;
            AppState.OrderOffPercent = 0;
            // Change is announced before the dialog closes with OK.
            if (r.Change > 0) DoneDialog.Show(this, r.Change);
            DialogResult = DialogResult.OK;
        }

        // Gateways open a checkout page when one is returned and poll for the result.
        private string Gateway(decimal applied)
        {
            try
            {
                var f = PosClient.ShopFields();
                f["pay_type"] = payType;
                f["amount"] = Money.Text(applied);
                // Creates the order number here when none exists yet and keeps it, so the later
                // order post uses the same number.
                f["order_sn"] = orderSn.Length == 0 ? CartMath.NewOrderSn() : orderSn;
                // Falls back to CNY when the device has no currency set.
                f["currency"] = AppState.Device.Currency ?? "CNY";
                f["auth_code"] = authCode.Trim();
                f["scene"] = "pos";
                orderSn = f["order_sn"];
                JObject init = PosClient.PostForm("api/shop/pay/init", f);
                if (!PosClient.Ok(init)) { hint.Text = PosClient.Msg(init); return null; }
                JObject row = init["data"] as JObject;
                if (row == null) { hint.Text = PosClient.Msg(init); return null; }
                string url = PosClient.Str(row, "checkout_url", "redirect_url", "pay_url", "qr_code_url");
                // Opens any returned checkout page with the system handler.
                if (url.Length > 0) System.Diagnostics.Process.Start(url);
                if (Flag(row, "paid")) return PosClient.Str(row, "transaction_id", "out_trade_no");
                if (Flag(row, "failed")) { hint.Text = PosClient.Str(row, "message"); return null; }
                string sn = PosClient.Str(row, "out_trade_no");
                hint.Text = Lang.T("win_wait_pay");
                // Polls up to 20 times, about 2 s apart, so roughly 40 s before timing out.
                for (int i = 0; i < 20; i++)
                {
                    for (int w = 0; w < 20; w++) { Thread.Sleep(100); Application.DoEvents(); }  // ~2s, UI重描画を止めない
                    if (IsDisposed) return null;  // UI消失時はサーバ問合を発行しない
                    var q = PosClient.ShopFields();
                    q["out_trade_no"] = sn;
                    JObject qr = PosClient.PostForm("api/shop/pay/query", q);
                    JObject qd = qr["data"] as JObject;
                    if (qd != null && Flag(qd, "paid"))
                    {
                        hint.Text = "";
                        return PosClient.Str(qd, "transaction_id", "out_trade_no");
                    }
                    if (qd != null && Flag(qd, "failed"))
                    {
                        hint.Text = PosClient.Str(qd, "message");
                        return null;
                    }
                }
                hint.Text = Lang.T("win_pay_timeout");
                return null;
            }
            catch (Exception e) { hint.Text = e.Message; return null; }
        }

        /// <summary>
        /// True only for a JSON boolean true; a missing field, a string or a number gives false.
        /// </summary>
        private static bool Flag(JObject row, string name)
        {
            JToken token = row[name];
            return token != null && token.Type == JTokenType.Boolean && (bool)token;
        }

        /// <summary>
        /// Saves the unsent order body under its number with the due amount, a local timestamp and
        /// the error, and persists the list through AppState.SaveQueue. Finish finds the entry by
        /// number and marks the receipt as pending.
        /// </summary>
        private void Queue(string sn, string json, string error)
        {
            var q = new QueuedOrder();
            q.OrderSn = sn;
            q.Body = json;
            q.Summary = Money.Text(CartMath.Due());
            q.Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            q.LastError = error ?? "";
            AppState.Queue.Add(q);
            AppState.SaveQueue();
            AppState.Log("queued " + sn + " " + error);
        }
    }
}
