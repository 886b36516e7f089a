/*
 * Runs the member top-up dialog: it finds a member card, offers recharge packages loaded from the
 * server, takes an amount and a payment method, and posts the recharge. The card and the chosen
 * package id live in locals that the lookup, the package buttons, the amount box and the confirm
 * handler all read and write. Packages are fetched on a thread-pool thread after the dialog is
 * shown and are added to the UI through BeginInvoke. Confirming checks the card and amount, asks
 * for an auth code for WeChat or Alipay, and closes with OK only when the server reports success.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    /// <summary>
    /// Top up a member's card: find the member, pick a package or key an amount, choose
    /// how the customer pays, and post `Supermarket/customRecharge`.
    /// </summary>
    internal static class RechargeForm
    {
        public static void Open(IWin32Window owner)
        {
            using (PosDialog form = new PosDialog(Lang.L("会员充值", "會員充值", "Top up"), 660, 660))
            {
                // Starts from the member already attached to the sale, if any, and prefills the
                // search with its card number. Lookups below replace only this local, not
                // AppState.Member.
                MemberCard card = AppState.Member;
                // Zero means no package is selected; this value is sent as package_id with the
                // recharge.
                int packageId = 0;

                Panel body = form.Body;
                body.Controls.Add(Place(Ui.Section(Lang.T("win_member")), 24, 0, 610, 28));

                InputBox keyword = Ui.Input(Lang.T("win_member_hint"), "member", 13f);
                keyword.Box.ImeMode = ImeMode.Disable;
                if (card != null) keyword.Text = card.Number;
                body.Controls.Add(Place(keyword, 24, 32, 490, 50));
                FlatButton find = new FlatButton();
                find.Text = Lang.T("win_find_member");
                find.Tone = Tone.Dark;
                body.Controls.Add(Place(find, 522, 32, 112, 50));

                Label info = Ui.Label("", 11f, FontStyle.Bold, Theme.Blue);
                body.Controls.Add(Place(info, 24, 88, 610, 28));

                Action showCard = delegate
                {
                    if (card == null)
                    {
                        info.Text = Lang.L("先查询会员", "先查詢會員", "Find a member first");
                        info.ForeColor = Theme.Muted;
                        return;
                    }
                    // The balance is parsed and reformatted, so the label shows it in the app's
                    // money style.
                    info.Text = card.Name + "  ·  " + Members.MaskPhone(card.Phone) + "  ·  "
                        + Lang.T("win_balance") + " " + Money.Show(Money.Parse(card.Balance));
                    info.ForeColor = Theme.Blue;
                };
                showCard();

                Action lookup = delegate
                {
                    // A failed lookup clears the card, so confirming then stops at the
                    // find-a-member hint until a lookup succeeds.
                    try { card = Members.Lookup(keyword.Text.Trim()); showCard(); }
                    catch (Exception ex) { card = null; info.Text = ex.Message; info.ForeColor = Theme.Danger; }
                };
                find.Click += delegate { lookup(); };
                keyword.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; lookup(); } };

                // --- packages ---------------------------------------------
                body.Controls.Add(Place(Ui.Section(Lang.L("充值套餐", "充值套餐", "Packages")), 24, 124, 610, 28));
                FlowLayoutPanel packages = new FlowLayoutPanel();
                packages.BackColor = Theme.Card;
                packages.WrapContents = true;
                body.Controls.Add(Place(packages, 24, 156, 610, 108));
                Label packHint = Ui.Label(Lang.L("正在加载…", "正在載入…", "Loading…"), 10f, FontStyle.Regular, Theme.Muted);
                packHint.Size = new Size(400, 40);
                packages.Controls.Add(packHint);

                body.Controls.Add(Place(Ui.Section(Lang.T("win_amount")), 24, 270, 610, 28));
                InputBox amount = Ui.Input("0.00", "currency", 20f);
                amount.Box.ImeMode = ImeMode.Disable;
                body.Controls.Add(Place(amount, 24, 302, 610, 60));

                body.Controls.Add(Place(Ui.Section(Lang.T("win_pay_method")), 24, 370, 610, 28));
                Segmented pay = new Segmented(new[] { Lang.T("cash"), Lang.T("wechat_pay"), Lang.T("alipay") }, 0);
                body.Controls.Add(Place(pay, 24, 402, 610, 46));

                Label hint = Ui.Label("", 10.5f, FontStyle.Bold, Theme.Danger);
                body.Controls.Add(Place(hint, 24, 456, 610, 28));

                System.Collections.Generic.List<FlatButton> chips = new System.Collections.Generic.List<FlatButton>();
                // The package request runs off the UI thread so the dialog stays responsive. A
                // network or server error is only logged, and rows stays null, so the hint to
                // enter an amount directly is shown.
                form.Shown += delegate { ThreadPool.QueueUserWorkItem(delegate
                {
                    JArray rows = null;
                    try
                    {
                        JObject result = PosClient.PostForm("api/Supermarket/rechargePackages", PosClient.ShopFields());
                        rows = result["data"] as JArray;
                    }
                    catch (Exception ex) { AppState.Log("packages " + ex.Message); }

                    try
                    {
                        // Controls must be touched on the UI thread, so the results are marshalled
                        // back. If the dialog has already closed, BeginInvoke throws and the
                        // packages are dropped.
                        form.BeginInvoke(new Action(delegate
                        {
                            packages.Controls.Clear();
                            if (rows == null || rows.Count == 0)
                            {
                                packHint.Text = Lang.L("没有套餐，直接输入金额", "沒有套餐，直接輸入金額", "No packages. Enter an amount.");
                                packages.Controls.Add(packHint);
                                return;
                            }
                            foreach (JToken row in rows)
                            {
                                int pkgId;
                                // A missing or non-numeric id leaves pkgId at 0, the same as no
                                // package.
                                int.TryParse(PosClient.Str(row, "id"), out pkgId);
                                string payAmount = PosClient.Str(row, "pay_amount");
                                decimal bonus = Money.Parse(PosClient.Str(row, "bonus_amount"));
                                string pkgName = PosClient.Str(row, "name");
                                FlatButton chip = new FlatButton();
                                // The caption is the package name, or its pay amount when the name
                                // is blank, with any bonus appended after a plus sign.
                                chip.Text = (pkgName.Length == 0 ? Money.Show(Money.Parse(payAmount)) : pkgName)
                                    + (bonus > 0m ? "  +" + Money.Show(bonus) : "");
                                chip.Font = Theme.FontOf(10.5f, FontStyle.Bold);
                                // At least 140 wide, or the PreferredWidth(32) value when that is
                                // larger.
                                chip.Size = new Size(Math.Max(140, chip.PreferredWidth(32)), 46);
                                chip.Margin = new Padding(0, 0, 10, 10);
                                chip.Click += delegate
                                {
                                    packageId = pkgId;
                                    // Only the clicked chip stays selected. Setting the amount
                                    // afterwards fires TextChanged while a chip is still selected,
                                    // so packageId is kept.
                                    foreach (FlatButton other in chips) other.Selected = ReferenceEquals(other, chip);
                                    amount.Text = Money.Text(Money.Parse(payAmount));
                                };
                                chips.Add(chip);
                                packages.Controls.Add(chip);
                            }
                        }));
                    }
                    catch { /* form closed */ }
                }); };

                // Editing the amount by hand abandons the package selection.
                amount.Box.TextChanged += delegate { if (packageId != 0 && !chips.Exists(c => c.Selected)) packageId = 0; };
                // A key pressed in the amount box drops the package and clears every chip
                // highlight, so a hand-edited amount is sent with package_id 0.
                amount.Box.KeyPress += delegate { if (packageId != 0) { packageId = 0; foreach (FlatButton c in chips) c.Selected = false; } };

                form.AddAction(Lang.L("确认充值", "確認充值", "Top up"), Tone.Primary, delegate
                {
                    hint.Text = "";
                    if (card == null) { hint.Text = Lang.L("先查询会员", "先查詢會員", "Find a member first"); return; }
                    decimal value = Money.Parse(amount.Text);
                    if (value <= 0m) { hint.Text = Lang.T("win_amount_bad"); return; }

                    // Segment index 1 maps to wechat, 2 to alipay and anything else to cash.
                    string wanted = pay.SelectedIndex == 1 ? "wechat" : (pay.SelectedIndex == 2 ? "alipay" : "cash");
                    string authCode = "";
                    if (wanted != "cash")
                    {
                        // Wallet payments need an auth code from ScanAuthDialog. An empty result
                        // stops here without posting anything.
                        authCode = ScanAuthDialog.Ask(form, wanted);
                        if (authCode.Length == 0) return;  // customer cancelled the scan
                    }

                    JObject body2 = new JObject();
                    body2["cardnumber"] = card.Number;
                    body2["phone"] = card.Phone;
                    // Invariant culture keeps the user id free of locale formatting; with no
                    // signed-in user an empty string is sent.
                    body2["user_id"] = AppState.User == null ? "" : AppState.User.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    body2["machineNumber"] = AppState.Device.MachineNumber;
                    body2["pay_type"] = wanted;
                    body2["pay_fee"] = Money.Text(value);
                    body2["shop_id"] = AppState.Shop == null ? "" : AppState.Shop.Uid;
                    // These three fields are fixed strings sent as they stand on every recharge.
                    body2["type"] = "1";
                    body2["xf_type"] = "2";
                    body2["order_status"] = "2";
                    body2["authCode"] = authCode;
                    body2["package_id"] = packageId;
                    try
                    {
                        // Passes 40000 as the timeout argument. A response that is not Ok shows
                        // the server message and keeps the dialog open for another try.
                        JObject result = PosClient.PostJson("api/Supermarket/customRecharge", body2.ToString(Formatting.None), 40000);
                        if (!PosClient.Ok(result)) { hint.Text = PosClient.Msg(result); return; }
                        Ui.Alert(form, Lang.T("win_recharge_ok") + "  " + Money.Show(value));
                        form.DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex) { hint.Text = ex.Message; }
                });
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;

                // Focus goes to the search box when no member is known yet, and otherwise straight
                // to the amount.
                form.Shown += delegate { (card == null ? keyword.Box : amount.Box).Focus(); };
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Sets a control's bounds and returns it, so it can be positioned and added in one
        /// expression.
        /// </summary>
        private static Control Place(Control c, int x, int y, int w, int h)
        {
            c.SetBounds(x, y, w, h);
            return c;
        }
    }
}
