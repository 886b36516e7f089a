/*
 * Runs the retail register's main window: a top status bar, a product search and grid area on the
 * left, and a cart panel with totals and action buttons on the right. Scans, searches and grid
 * clicks all resolve to a Product and pass through OnProduct. Weighed goods detour through the
 * scale or a manual weight prompt before CartMath adds a line, and every cart change ends in
 * RefreshCart and a pole display update. Cart, holds, member, offline order queue and post-sale
 * review state live in AppState and are shared with the dialogs opened from here. Three WinForms
 * timers drive background work: a 20-second network and queue cycle, a 40 ms UI tick for the
 * scale, clock and focus, and a 140 ms search debounce. Catalog lookups, sync, health probes and
 * queue uploads run on pool threads and return to the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    internal sealed class MainForm : Form
    {
        private readonly Panel top = new Panel();
        private readonly Panel body = new Panel();

        private PictureBox logo;
        private Label shopLabel, metaLabel;
        private HeaderClock clockLabel;
        private Chip netChip, queueChip;
        private FlatButton moreBtn, fullBtn;

        private InputBox barcodeInput, searchInput;
        private TextBox barcodeBox { get { return barcodeInput.Box; } }
        private TextBox searchBox { get { return searchInput.Box; } }
        private FlatButton syncBtn, noCodeBtn;
        private ChipBar categories;
        private ProductGrid grid;
        private Label gridInfo, pageLabel;
        private FlatButton gridPrev, gridNext;

        private CardPanel cartCard;
        private Label cartTitle, cartCount;
        private FlatButton memberBtn;
        private ScaleStrip scaleStrip;
        private CartView cartView;
        private TotalsView totals;
        private readonly List<FlatButton> actions = new List<FlatButton>();
        private FlatButton holdBtn, recallBtn, discItemBtn, discOrderBtn, checkoutBtn;

        private Toast toast;
        private readonly System.Windows.Forms.Timer netTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer searchTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Category filter passed to Catalog.Filter; the empty string is used as the "all" choice,
        /// and BuildCategories falls back to it when the saved id no longer exists.
        /// </summary>
        private string categoryId = "";
        /// <summary>
        /// Last painted scale state (weight, stable, fresh, status, waiting) joined with '|', so
        /// the 40 ms tick only repaints the strip when one of them changes.
        /// </summary>
        private string scaleSig = "";
        /// <summary>
        /// Last minute string pushed to the clock, so the top bar is re-laid out once per minute
        /// rather than on every tick.
        /// </summary>
        private string clockText = "";
        /// <summary>
        /// Cached width of the member button, measured with the plain VIP label; zero means
        /// "measure again" on the next LayoutCart, which ApplyLanguage forces.
        /// </summary>
        private int memberBtnW;
        /// <summary>
        /// Weighed product waiting for a stable reading; while it is non-null, Tick calls
        /// WeighTick. pendingSince marks when waiting began, for the five-second limit.
        /// </summary>
        private Product pendingWeigh;
        private DateTime pendingSince;
        /// <summary>
        /// Set while a queue upload runs so overlapping FlushQueue calls (timer plus chip click)
        /// return at once; it is cleared on the UI thread when the batch finishes.
        /// </summary>
        private bool flushing;

        public MainForm()
        {
            Text = "DalriBex " + Lang.T("win_retail");
            // Automatic scaling is off because every size in this form goes through S(), which
            // applies AppState.UiScale directly.
            AutoScaleMode = AutoScaleMode.None;
            MinimumSize = new Size(1024, 680);
            if (!AppState.Device.FullScreen) WindowState = FormWindowState.Maximized;
            BackColor = Theme.Page;
            Font = Theme.FontOf(10f);
            // KeyPreview lets the form see key presses first, which OnKeyPress uses to move stray
            // typing into the barcode box.
            KeyPreview = true;
            DoubleBuffered = true;
            Load += delegate { Brand.ApplyFormIcon(this); };

            BuildTop();
            BuildBody();

            // Every 20 seconds the offline order queue is retried silently and the network chip is
            // re-probed.
            netTimer.Interval = 20000;
            netTimer.Tick += delegate
            {
                FlushQueue(false);
                ProbeNet();
            };
            netTimer.Start();

            // The 40 ms tick polls the scale for pending weighs, repaints the scale strip, updates
            // the clock and pulls focus back to the barcode box.
            uiTimer.Interval = 40;
            uiTimer.Tick += delegate { Tick(); };
            uiTimer.Start();

            // The debounce timer is only started by search text changes; each keystroke restarts
            // it, so the grid filters once typing pauses for 140 ms.
            searchTimer.Interval = 140;
            searchTimer.Tick += delegate { searchTimer.Stop(); RefreshGrid(); };

            FormClosed += delegate
            {
                ScaleReader.Stop();
                netTimer.Stop(); uiTimer.Stop(); searchTimer.Stop();
            };

            Shown += delegate
            {
                // Start-up order matters: the local catalog must load before categories and the
                // grid are built, and a full sync with a wait dialog is started only when nothing
                // was cached locally.
                Catalog.LoadLocal();
                BuildCategories();
                RefreshAll();
                ScaleReader.Start();
                ProbeNet();
                if (Catalog.Products.Count == 0) SyncCatalog(true);
                // The first time the app sees more than one monitor, the customer screen is
                // switched on and CustomerScreenSet is saved, so a later manual choice is never
                // overridden.
                if (!AppState.Device.CustomerScreenSet && Screen.AllScreens.Length > 1)
                {
                    AppState.Device.CustomerScreen = true;
                    AppState.Device.CustomerScreenSet = true;
                    AppState.SaveDevice();
                }
                CustomerScreen.Apply();
                ApplyChrome();
                FocusBarcode();
            };
            // Coming back to the window returns focus to the scanner input, unless the cashier was
            // typing a search.
            Activated += delegate { if (!searchBox.Focused) FocusBarcode(); };
        }

        /// <summary>
        /// Converts a design pixel size to the current UI scale, truncating toward zero; with
        /// UiScale 1.25, S(64) is 80 and S(30) is 37.
        /// </summary>
        private static int S(int px) { return (int)(px * AppState.UiScale); }

        // ----- top bar -----

        private void BuildTop()
        {
            top.Dock = DockStyle.Top;
            top.Height = S(64);
            top.BackColor = Theme.Card;
            // Draws a one-pixel rule along the bottom of the bar, plus a short vertical divider 16
            // scaled pixels right of the logo once the logo exists.
            top.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, top.Height - 1, top.Width, top.Height - 1);
                if (logo != null) { using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, logo.Right + S(16), S(18), logo.Right + S(16), top.Height - S(18)); }
            };
            Controls.Add(top);

            logo = new PictureBox();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Image = Brand.ColorLogo();
            logo.BackColor = Theme.Card;
            top.Controls.Add(logo);

            shopLabel = Ui.Label("", 12.5f, FontStyle.Bold, Theme.Ink);
            top.Controls.Add(shopLabel);
            metaLabel = Ui.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
            top.Controls.Add(metaLabel);

            clockLabel = new HeaderClock();
            top.Controls.Add(clockLabel);

            scaleStrip = new ScaleStrip();
            top.Controls.Add(scaleStrip);

            netChip = new Chip();
            netChip.Text = Lang.T("win_net_ok");
            top.Controls.Add(netChip);

            queueChip = new Chip();
            queueChip.Dot = Theme.Warn;
            queueChip.Back = Theme.WarnSoft;
            queueChip.Fore = Theme.Warn;
            queueChip.Cursor = Cursors.Hand;
            queueChip.Visible = false;
            // Clicking the pending-orders chip retries the upload with feedback, unlike the silent
            // timer retry.
            queueChip.Click += delegate { FlushQueue(true); };
            top.Controls.Add(queueChip);

            moreBtn = new FlatButton();
            moreBtn.Tone = Tone.Secondary;
            moreBtn.Glyph = "grid";
            moreBtn.Hint = "F12";
            moreBtn.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            moreBtn.Click += delegate { OpenTools(); };
            top.Controls.Add(moreBtn);

            fullBtn = new FlatButton();
            fullBtn.Tone = Tone.Ghost;
            fullBtn.Glyph = "expand";
            fullBtn.Text = "";
            fullBtn.Click += delegate { ToggleFullScreen(); };
            top.Controls.Add(fullBtn);

            top.Resize += delegate { LayoutTop(); };
        }

        /// <summary>
        /// Places the controls right to left: full-screen button, functions button, optional queue
        /// chip, network chip, optional scale strip and clock. The shop and meta labels take
        /// whatever width remains, never less than 120 scaled pixels. The logo is 4.3 times as wide
        /// as it is tall, so a 30-pixel height gives 129.
        /// </summary>
        private void LayoutTop()
        {
            int h = top.Height;
            int logoH = S(30);
            int logoW = (int)(logoH * 4.3f);
            logo.SetBounds(S(20), (h - logoH) / 2, logoW, logoH);
            int textX = logo.Right + S(32);

            int right = top.Width - S(16);
            int fullSize = S(40);
            fullBtn.SetBounds(right - fullSize, (h - fullSize) / 2, fullSize, fullSize);
            right = fullBtn.Left - S(8);

            moreBtn.Text = Lang.T("win_funcs");
            int moreW = moreBtn.PreferredWidth(S(28));
            moreBtn.SetBounds(right - moreW, (h - fullSize) / 2, moreW, fullSize);
            right = moreBtn.Left - S(20);

            int chipH = S(30);
            if (queueChip.Visible)
            {
                int qw = queueChip.Preferred();
                queueChip.SetBounds(right - qw, (h - chipH) / 2, qw, chipH);
                right = queueChip.Left - S(8);
            }
            int nw = netChip.Preferred();
            netChip.SetBounds(right - nw, (h - chipH) / 2, nw, chipH);
            right = netChip.Left - S(16);

            // The scale strip is shown only when a scale port is configured, and a shown strip
            // takes 268 scaled pixels from the label area.
            bool haveScale = ScaleReader.NormalizePort(AppState.Device.ScalePort).Length > 0;
            scaleStrip.Visible = haveScale;
            if (haveScale)
            {
                int sw = S(268), sh = S(48);
                scaleStrip.SetBounds(right - sw, (h - sh) / 2, sw, sh);
                right = scaleStrip.Left - S(12);
            }

            // The clock never shrinks below 120 scaled pixels, so small changes in the time text
            // do not make the labels beside it jump.
            int clockW = Math.Max(S(120), clockLabel.PreferredWidth());
            clockLabel.SetBounds(right - clockW, 0, clockW, h);
            right = clockLabel.Left - S(16);

            // On a narrow window, right - textX can go negative; the floor keeps the shop labels
            // readable even if they then overlap the clock.
            int textW = Math.Max(S(120), right - textX);
            shopLabel.SetBounds(textX, S(10), textW, S(26));
            metaLabel.SetBounds(textX, S(35), textW, S(20));
            top.Invalidate();
        }

        // ----- body: search side + cart side -----

        private void BuildBody()
        {
            body.Dock = DockStyle.Fill;
            body.BackColor = Theme.Page;
            Controls.Add(body);
            body.BringToFront();

            barcodeInput = Ui.Input(Lang.T("win_scan_here"), "scan", 14f);
            barcodeInput.Height = S(52);
            // The IME is disabled so scanner keystrokes reach the box as raw characters rather
            // than composition input.
            barcodeBox.ImeMode = ImeMode.Disable;
            barcodeBox.ShortcutsEnabled = true;
            barcodeBox.KeyDown += BarcodeKeyDown;
            // Enter, line feed and Tab are swallowed here because BarcodeKeyDown and ProcessCmdKey
            // already act on them; this keeps the terminator from being typed into the next code.
            barcodeBox.KeyPress += delegate(object s, KeyPressEventArgs e)
            {
                if (e.KeyChar == '\r' || e.KeyChar == '\n' || e.KeyChar == '\t') e.Handled = true;
            };
            body.Controls.Add(barcodeInput);

            searchInput = Ui.Input(Lang.T("win_search_hint"), "search", 12f);
            searchInput.Height = S(52);
            // Each change stamps lastSearchKey and restarts the debounce, so Tick's eight-second
            // idle check and the grid refresh both count from the latest keystroke.
            searchBox.TextChanged += delegate { lastSearchKey = DateTime.UtcNow; searchTimer.Stop(); searchTimer.Start(); };
            searchBox.KeyDown += SearchKeyDown;
            searchBox.Enter += delegate { lastSearchKey = DateTime.UtcNow; };
            body.Controls.Add(searchInput);

            ApplySearchBarFonts();

            syncBtn = new FlatButton();
            syncBtn.Glyph = "sync";
            syncBtn.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            syncBtn.Click += delegate { SyncCatalog(true); };
            body.Controls.Add(syncBtn);

            noCodeBtn = new FlatButton();
            noCodeBtn.Glyph = "nocode";
            noCodeBtn.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            noCodeBtn.Click += delegate { NoCode(); };
            body.Controls.Add(noCodeBtn);

            categories = new ChipBar();
            categories.Height = S(40);
            // Choosing a category chip stores its id and re-filters the grid together with the
            // current search text.
            categories.Picked += delegate(string id) { categoryId = id; RefreshGrid(); };
            body.Controls.Add(categories);

            grid = new ProductGrid();
            grid.ItemActivated += delegate(Product p)
            {
                // When product clicking is turned off on this device, a tile click only shows a
                // warning and adds nothing.
                if (!AppState.Device.ProductClick) { Flash(Lang.T("win_click_off"), true); return; }
                OnProduct(p);
            };
            grid.PageChanged += delegate { RefreshPager(); };
            body.Controls.Add(grid);

            gridInfo = Ui.Label("", 10f, FontStyle.Regular, Theme.Muted);
            body.Controls.Add(gridInfo);
            pageLabel = Ui.Label("", 10f, FontStyle.Bold, Theme.Ink2);
            pageLabel.TextAlign = ContentAlignment.MiddleCenter;
            body.Controls.Add(pageLabel);
            gridPrev = new FlatButton();
            gridPrev.Glyph = "left";
            gridPrev.Text = "";
            gridPrev.Click += delegate { grid.PrevPage(); RefreshPager(); };
            body.Controls.Add(gridPrev);
            gridNext = new FlatButton();
            gridNext.Glyph = "right";
            gridNext.Text = "";
            gridNext.Click += delegate { grid.NextPage(); RefreshPager(); };
            body.Controls.Add(gridNext);

            BuildCart();

            toast = new Toast();
            body.Controls.Add(toast);

            // resize drives the grid/cart split, so recompute whenever the body does
            body.Resize += delegate { LayoutBody(); };
        }

        private void BuildCart()
        {
            cartCard = new CardPanel();
            cartCard.Padding = new Padding(0);
            body.Controls.Add(cartCard);

            cartTitle = Ui.Label("", 14f, FontStyle.Bold, Theme.Ink);
            cartCard.Controls.Add(cartTitle);
            cartCount = Ui.Label("", 10f, FontStyle.Regular, Theme.Muted);
            cartCount.Visible = false;
            cartCard.Controls.Add(cartCount);

            memberBtn = new FlatButton();
            memberBtn.Glyph = "";
            memberBtn.Hint = "F9";
            memberBtn.Compact = true;
            memberBtn.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            memberBtn.Radius = S(18);
            memberBtn.Click += delegate { OpenMember(); };
            cartCard.Controls.Add(memberBtn);

            cartView = new CartView();
            cartView.QtyStep += delegate(CartLine line, int delta) { StepQty(line, delta); };
            cartView.LineActivated += delegate(CartLine line) { cartView.Select(line.Key); EditSelectedLine(); };
            cartCard.Controls.Add(cartView);

            totals = new TotalsView();
            cartCard.Controls.Add(totals);

            holdBtn = MakeAction("win_hold_btn", "F2", delegate { Hold(); });
            recallBtn = MakeAction("win_recall_btn", "F3", delegate { Recall(); });
            discItemBtn = MakeAction("item_discount", "F4", delegate { Discount(false); });
            discOrderBtn = MakeAction("order_discount", "F6", delegate { Discount(true); });
            StyleCartHeadBtn(holdBtn);
            StyleCartHeadBtn(recallBtn);
            StyleCartHeadBtn(discItemBtn);
            StyleCartHeadBtn(discOrderBtn);
            var delBtn = MakeAction("delete", "Del", delegate { DeleteLine(); });
            delBtn.Tone = Tone.Danger;
            var clearBtn = MakeAction("clear_all", "F5", delegate { ClearCart(); });
            clearBtn.Tone = Tone.Danger;
            var tempBtn = MakeAction("temp_product", "F10", delegate { TempProduct(); });
            var receiptBtn = MakeAction("print_receipt", "F7", delegate { PrintLast(); });

            checkoutBtn = new FlatButton();
            checkoutBtn.Tone = Tone.Primary;
            checkoutBtn.Hint = "F8";
            checkoutBtn.Font = Theme.FontOf(16f, FontStyle.Bold);
            checkoutBtn.Radius = 10;
            checkoutBtn.Click += delegate { Checkout(); };
            cartCard.Controls.Add(checkoutBtn);

            cartCard.Resize += delegate { LayoutCart(); };
        }

        /// <summary>
        /// Builds a cart action button whose Tag holds "i18n:" plus its text key, so ApplyLanguage
        /// can translate it again later. It also registers the button in actions, which LayoutCart
        /// splits into header and footer buttons.
        /// </summary>
        private FlatButton MakeAction(string key, string hint, Action click)
        {
            FlatButton b = new FlatButton();
            b.Tag = "i18n:" + key;
            b.Text = Lang.T(key);
            b.Hint = hint;
            b.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            b.Click += delegate { click(); };
            cartCard.Controls.Add(b);
            actions.Add(b);
            return b;
        }

        private void StyleCartHeadBtn(FlatButton b)
        {
            b.Glyph = "";
            b.Compact = true;
            b.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            b.Radius = S(18);
            b.Tone = Tone.Secondary;
        }

        /// <summary>
        /// Tells apart the four buttons laid out in the cart header row, including the discount
        /// buttons while they are hidden, from the footer grid of actions.
        /// </summary>
        private bool IsCartHeadAction(FlatButton b)
        {
            return b == holdBtn || b == recallBtn || b == discItemBtn || b == discOrderBtn;
        }

        /// <summary>
        /// Splits the body into a search column and a cart card. The cart takes 38% of the width,
        /// clamped between 420 and 580 scaled pixels. At scale 1 and a width of 1600, the cart gets
        /// 580 and the search column 1600 - 580 - 48 = 972.
        /// </summary>
        private void LayoutBody()
        {
            int pad = S(16);
            int bw = body.ClientSize.Width, bh = body.ClientSize.Height;
            if (bw <= 0 || bh <= 0) return;
            int cartW = Math.Max(S(420), Math.Min(S(580), (int)(bw * 0.38f)));
            int searchW = bw - cartW - pad * 3;

            cartCard.SetBounds(pad + searchW + pad, pad, cartW, bh - pad * 2);

            int x = pad, y = pad, h = S(52);
            syncBtn.Text = Lang.T("sync_data");
            noCodeBtn.Text = Lang.T("no_barcode");
            int syncW = syncBtn.PreferredWidth(S(28));
            int noW = noCodeBtn.PreferredWidth(S(28));
            int gap = S(12);
            // The width left after the two buttons and three gaps is shared 56/44 between the
            // barcode and search boxes; 600 pixels gives 336 for barcode and 264 for search.
            int barW = searchW - syncW - noW - gap * 3;
            int barcodeW = (int)(barW * 0.56f);

            barcodeInput.SetBounds(x, y, barcodeW, h);
            searchInput.SetBounds(barcodeInput.Right + gap, y, barW - barcodeW, h);
            syncBtn.SetBounds(searchInput.Right + gap, y, syncW, h);
            noCodeBtn.SetBounds(syncBtn.Right + gap, y, noW, h);
            y += h + S(14);

            categories.SetBounds(x, y, searchW, S(40));
            y += S(40) + S(12);

            int btn = S(40);
            // The grid takes all height between the category bar and a bottom row reserved for the
            // pager buttons and 10 pixels of spacing.
            grid.SetBounds(x, y, searchW, bh - y - pad - btn - S(10));
            int rowY = grid.Bottom + S(10);
            gridNext.SetBounds(x + searchW - btn, rowY, btn, btn);
            pageLabel.SetBounds(gridNext.Left - S(96), rowY, S(96), btn);
            gridPrev.SetBounds(pageLabel.Left - btn, rowY, btn, btn);
            gridInfo.SetBounds(x, rowY, Math.Max(S(80), gridPrev.Left - x - S(12)), btn);
        }

        /// <summary>
        /// Lays the cart card out in bands: a 64-pixel header row of pill buttons, the line list,
        /// the totals, a grid of secondary actions, and the checkout button pinned to the bottom.
        /// The footer is laid out first, from the bottom up, so the list gets whatever height
        /// remains, at least 60 scaled pixels.
        /// </summary>
        private void LayoutCart()
        {
            int w = cartCard.ClientSize.Width, h = cartCard.ClientSize.Height;
            if (w <= 0 || h <= 0) return;

            /* [搬单] [挂单] [单品折扣] [整单折扣] [搜会员] 一行排开 */
            int headH = S(64), btnH = S(38);
            int headY = (headH - btnH) / 2;

            cartTitle.Visible = false;

            // The member button is measured with the plain VIP label and not its current text, so
            // showing a member's name and balance keeps the header row at a stable width.
            if (memberBtnW <= 0)
            {
                string mt = memberBtn.Text;
                memberBtn.Text = Lang.T("win_vip");
                memberBtnW = Math.Max(S(72), memberBtn.PreferredWidth(S(10)));
                memberBtn.Text = mt;
            }

            bool disc = AppState.Device.DiscountEnabled;
            discItemBtn.Visible = disc;
            discOrderBtn.Visible = disc;
            var head = new List<FlatButton> { holdBtn, recallBtn };
            if (discItemBtn.Visible) head.Add(discItemBtn);
            if (discOrderBtn.Visible) head.Add(discOrderBtn);
            head.Add(memberBtn);
            int innerPad = S(12);
            int innerR = w - S(12);
            int innerW = Math.Max(1, innerR - innerPad);
            int n = head.Count;
            // The header width is shared in equal cells, one per visible button. With five buttons
            // in a 556-pixel area, each cell is 111 and a button is capped at max(56, 105) = 105,
            // then centred in its cell.
            int cell = innerW / n;
            for (int i = 0; i < n; i++)
            {
                FlatButton hb = head[i];
                int hw = (hb == memberBtn) ? memberBtnW : hb.PreferredWidth(S(10));
                hw = Math.Min(hw, Math.Max(S(56), cell - S(6)));
                int cellLeft = innerPad + i * cell;
                int hx = cellLeft + Math.Max(0, (cell - hw) / 2);
                hb.SetBounds(hx, headY, hw, btnH);
            }

            int y = headH;

            int ctaH = S(64);
            int footPad = S(8);
            int btnGap = S(8);
            int numCols = 4;
            // Secondary actions are the non-header buttons in creation order: delete, clear,
            // temporary item and reprint receipt, which fill one row of four columns.
            var secondary = new List<FlatButton>();
            foreach (FlatButton b in actions)
                if (!IsCartHeadAction(b)) secondary.Add(b);
            // Ceiling division gives the row count, so four buttons make one row and five would
            // make two.
            int nRows = (secondary.Count + numCols - 1) / numCols;
            int secRowH = S(48);
            int secStackH = nRows * secRowH + Math.Max(0, nRows - 1) * btnGap;

            int cartBottom = h - footPad;
            checkoutBtn.SetBounds(S(16), cartBottom - ctaH, w - S(32), ctaH);

            // The action stack sits just above the checkout button, and the totals panel sits
            // three pixels above the stack.
            int stackTop = checkoutBtn.Top - footPad - secStackH;
            int inner = w - S(32);
            int aw = (inner - btnGap * (numCols - 1)) / numCols;
            for (int i = 0; i < secondary.Count; i++)
            {
                int row = i / numCols;
                int col = i % numCols;
                secondary[i].SetBounds(S(16) + col * (aw + btnGap), stackTop + row * (secRowH + btnGap), aw, secRowH);
            }

            int totalsH = S(72);
            totals.SetBounds(1, stackTop - S(3) - totalsH, w - 2, totalsH);

            int listTop = y;
            cartView.SetBounds(1, listTop, w - 2, Math.Max(S(60), totals.Top - listTop));
            cartCard.Invalidate();
        }

        // ----- chrome -----

        public void ToggleFullScreen()
        {
            AppState.Device.FullScreen = !AppState.Device.FullScreen;
            AppState.SaveDevice();
            ApplyChrome();
        }

        /// <summary>
        /// Full screen means a borderless window covering the monitor it is on. The state is set to
        /// Normal first so the explicit Bounds take effect; windowed mode is always maximized with
        /// a sizable border.
        /// </summary>
        public void ApplyChrome()
        {
            if (AppState.Device.FullScreen)
            {
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Maximized;
            }
            LayoutTop();
            LayoutCart();
            FocusBarcode();
        }

        private void ApplySearchBarFonts()
        {
            // English labels get smaller box fonts: 11 and 10 points instead of 14 and 12.
            bool en = Lang.Current == "en";
            barcodeInput.BoxFont = Theme.FontOf(en ? 11f : 14f);
            searchInput.BoxFont = Theme.FontOf(en ? 10f : 12f);
        }

        public void ApplyLanguage()
        {
            // Clearing the cached width makes LayoutCart measure the member button again with the
            // new language's label.
            memberBtnW = 0;
            Text = "DalriBex " + Lang.T("win_retail");
            foreach (FlatButton b in actions)
            {
                string t = b.Tag as string;
                // Only buttons made by MakeAction carry the "i18n:" tag; Substring(5) strips that
                // prefix, so "i18n:delete" looks up "delete".
                if (t != null && t.StartsWith("i18n:")) b.Text = Lang.T(t.Substring(5));
            }
            barcodeInput.Placeholder = Lang.T("win_scan_here");
            searchInput.Placeholder = Lang.T("win_search_hint");
            ApplySearchBarFonts();
            discItemBtn.Visible = AppState.Device.DiscountEnabled;
            discOrderBtn.Visible = AppState.Device.DiscountEnabled;
            BuildCategories();
            RefreshAll();
            LayoutTop();
            LayoutBody();
            LayoutCart();
        }

        private void OpenTools()
        {
            // After MoreForm.Open returns, settings such as the discount switch, scale port or
            // language may have changed, so visibility, content and both layouts are applied
            // again.
            MoreForm.Open(this);
            discItemBtn.Visible = AppState.Device.DiscountEnabled;
            discOrderBtn.Visible = AppState.Device.DiscountEnabled;
            RefreshAll();
            LayoutTop();
            LayoutCart();
            FocusBarcode();
        }

        private void OpenMember()
        {
            MemberForm.Open(this);
            RefreshHeader();
            RefreshCart();
            FocusBarcode();
        }

        private void FocusBarcode()
        {
            // Focus is only moved when the box exists and can take it, which avoids errors while
            // the form is closing or hidden.
            if (barcodeBox.IsDisposed || !barcodeBox.CanFocus) return;
            if (!barcodeBox.Focused) barcodeBox.Focus();
        }

        /// <summary>
        /// Runs every 40 ms. Scale and clock updates happen even in the background; the focus rules
        /// after the ActiveForm check only apply while this window is active and not minimized.
        /// </summary>
        private void Tick()
        {
            if (pendingWeigh != null) WeighTick();
            if (scaleStrip.Visible)
            {
                // Every scale value that affects the strip's painting is folded into one string,
                // so a single comparison decides whether a repaint is needed.
                string sig = ScaleReader.Weight + "|" + ScaleReader.Stable + "|"
                             + ScaleReader.Fresh + "|" + ScaleReader.Status + "|" + scaleStrip.Waiting;
                if (sig != scaleSig)
                {
                    scaleSig = sig;
                    scaleStrip.Invalidate();
                }
            }
            // The clock text changes once a minute, and only then is the top bar re-laid out for
            // the new width.
            string now = DateTime.Now.ToString("HH:mm  dd/MM/yyyy");
            if (now != clockText)
            {
                clockText = now;
                clockLabel.TimeText = now;
                LayoutTop();
            }

            // Focus is only forced back while this form is the active, visible window, so open
            // dialogs keep their own focus.
            if (ActiveForm != this || !Visible || WindowState == FormWindowState.Minimized) return;
            if (searchBox.Focused)
            {
                /* 搜索框里不能按「就回扫码框」地偷回去——正在输入的内容
                   会直接丢掉。在里面一留下字就停手，等 Enter 说了算。 */
                if (searchBox.TextLength == 0 && (DateTime.UtcNow - lastSearchKey).TotalSeconds > 8)
                    FocusBarcode();
                return;
            }
            if (!barcodeBox.Focused)
                FocusBarcode();
        }

        /// <summary>
        /// With KeyPreview on, printable characters typed while focus is elsewhere (for example on
        /// a grid tile) are appended to the barcode box instead, so the first characters of a scan
        /// are not lost. Control characters go through normal handling.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!barcodeBox.Focused && !searchBox.Focused && !char.IsControl(e.KeyChar))
            {
                FocusBarcode();
                barcodeBox.AppendText(e.KeyChar.ToString());
                e.Handled = true;
                return;
            }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// Turns full-width ASCII forms (U+FF01 to U+FF5E) into their ASCII counterparts and the
        /// ideographic space into a plain space. It then drops control characters and trims, so
        /// null or empty input gives "". For example, full-width "１２３" becomes "123".
        /// </summary>
        private static string NormalizeCode(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(raw.Length);
            foreach (char ch in raw)
            {
                char c = ch;
                // The full-width block is offset from ASCII by a fixed amount, so U+FF11 maps to
                // 0x31, the digit one.
                if (c >= '\uFF01' && c <= '\uFF5E') c = (char)(c - 0xFF01 + 0x21);
                else if (c == '\u3000') c = ' ';
                if (!char.IsControl(c)) sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        // ----- barcode -----

        private void BarcodeKeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits the scan. Up and Down always move the cart selection so the cashier
            // can pick a line without leaving the scanner box.
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                SubmitBarcode();
                return;
            }

            if (e.KeyCode == Keys.Up)
            {
                e.Handled = true;
                cartView.MoveSelection(-1);
                return;
            }
            if (e.KeyCode == Keys.Down)
            {
                e.Handled = true;
                cartView.MoveSelection(+1);
                return;
            }

            // Delete, numpad plus and numpad minus act on the selected cart line only when the box
            // is empty; while a code is being typed they edit the text as usual.
            if (barcodeBox.TextLength > 0) return;
            if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                DeleteLine();
            }
            else if (e.KeyCode == Keys.Add)
            {
                e.SuppressKeyPress = true;
                StepQty(SelectedLine(), +1);
            }
            else if (e.KeyCode == Keys.Subtract)
            {
                e.SuppressKeyPress = true;
                StepQty(SelectedLine(), -1);
            }
        }

        /// <summary>
        /// The box is cleared before lookup so the next scan starts fresh even while a remote
        /// lookup is still running. Empty or whitespace-only input does nothing.
        /// </summary>
        private void SubmitBarcode()
        {
            string code = NormalizeCode(barcodeBox.Text);
            barcodeBox.Clear();
            if (code.Length == 0) return;

            List<Product> matches = Catalog.FindAll(code);
            if (matches.Count == 0)
            {
                LookupRemote(code);
                return;
            }
            AddMatches(matches);
        }

        /// <summary>
        /// A single match is added directly, and several matches open the variant picker. A
        /// cancelled pick adds nothing. Callers only pass non-empty lists, since matches[0] is read
        /// first.
        /// </summary>
        private void AddMatches(List<Product> matches)
        {
            Product p = matches[0];
            if (matches.Count > 1)
            {
                p = PickVariant(matches);
                if (p == null) return;
            }
            OnProduct(p);
        }

        /// <summary>
        /// Looks the code up on the server from a pool thread. A thrown error is logged and leaves
        /// found null, which is then handled exactly like "not found". The result goes back to the
        /// UI thread through BeginInvoke, where hits are merged into the catalog before being added
        /// to the cart.
        /// </summary>
        private void LookupRemote(string code)
        {
            Flash(Lang.T("win_looking_up") + " " + code, false);
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<Product> found = null;
                try { found = Catalog.FetchCode(code); }
                catch (Exception ex) { AppState.Log("lookup " + code + " " + ex.Message); }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (found == null || found.Count == 0)
                        {
                            /* 扣一下别连响，让刷码枪能继续刷下一件 */
                            System.Media.SystemSounds.Exclamation.Play();
                            Flash(Lang.T("win_no_barcode") + code, true);
                            return;
                        }
                        // Merging first and then refreshing the grid makes the fetched product
                        // visible and findable locally for later scans.
                        Catalog.Merge(found);
                        RefreshGrid();
                        AddMatches(found);
                    }));
                }
                catch { }
            });
        }

        // ----- search -----

        private DateTime lastSearchKey = DateTime.MinValue;

        /// <summary>
        /// Escape clears the search and returns to the scanner. Enter first tries the text as an
        /// exact code. Failing that, it filters at once, and a single remaining product is added
        /// straight away.
        /// </summary>
        private void SearchKeyDown(object sender, KeyEventArgs e)
        {
            lastSearchKey = DateTime.UtcNow;

            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                searchBox.Clear();
                FocusBarcode();
                return;
            }
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            e.Handled = true;

            string q = NormalizeCode(searchBox.Text);
            if (q.Length == 0) return;

            /* 搜索框里敲回车，敲的十有八九是条码。
               先按扫码处理。 */
            List<Product> hit = Catalog.FindAll(q);
            if (hit.Count > 0)
            {
                searchBox.Clear();
                AddMatches(hit);
                FocusBarcode();
                return;
            }

            // The pending debounce is cancelled so the grid reflects the final text before
            // grid.Items is checked for a single result.
            searchTimer.Stop();
            RefreshGrid();
            if (grid.Items.Count == 1)
            {
                Product p = grid.Items[0];
                searchBox.Clear();
                OnProduct(p);
                FocusBarcode();
            }
        }

        // ----- shortcuts -----

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Function keys are handled here at form level, so they work whatever control has
            // focus. Returning true consumes the key; F4 and F6 are consumed even when discounts
            // are off, but then do nothing.
            switch (keyData)
            {
                case Keys.F2: Hold(); return true;
                case Keys.F3: Recall(); return true;
                case Keys.F4: if (AppState.Device.DiscountEnabled) Discount(false); return true;
                case Keys.F5: ClearCart(); return true;
                case Keys.F6: if (AppState.Device.DiscountEnabled) Discount(true); return true;
                case Keys.F7: PrintLast(); return true;
                case Keys.F8: Checkout(); return true;
                case Keys.F9: OpenMember(); return true;
                case Keys.F10: TempProduct(); return true;
                case Keys.F11: ToggleFullScreen(); return true;
                case Keys.F12: OpenTools(); return true;
                case Keys.Control | Keys.F:
                    searchBox.Focus(); searchBox.SelectAll();
                    return true;
                default:
                    // A Tab from the scanner box submits the scan, which covers scanners set to
                    // end codes with Tab; Tab never moves focus away from this box.
                    if (keyData == Keys.Tab && barcodeBox.Focused)
                    {
                        if (barcodeBox.TextLength > 0) SubmitBarcode();
                        return true;
                    }
                    // Escape clears the barcode text first, then the search text. Only when both
                    // are empty does it reach the base handling.
                    if (keyData == Keys.Escape)
                    {
                        if (barcodeBox.TextLength > 0) { barcodeBox.Clear(); return true; }
                        if (searchBox.TextLength > 0)
                        {
                            searchBox.Clear();
                            FocusBarcode();
                            return true;
                        }
                    }
                    return base.ProcessCmdKey(ref msg, keyData);
            }
        }

        /// <summary>
        /// Shows a modal list of the matching products with title, scan code and price. The
        /// selected Product is returned on confirm or activation; cancel, or confirm with no row
        /// selected, leaves the result null.
        /// </summary>
        private Product PickVariant(List<Product> matches)
        {
            using (PosDialog form = new PosDialog(Lang.T("win_pick_variant"), 520, 480))
            {
                RowList list = new RowList();
                list.Dock = DockStyle.Fill;
                List<RowItem> rows = new List<RowItem>();
                foreach (Product p in matches)
                {
                    RowItem it = new RowItem();
                    it.Title = p.DisplayTitle;
                    it.Sub = p.ScanCode;
                    it.Right = Money.Show(Money.Parse(p.Price));
                    it.Tag = p;
                    rows.Add(it);
                }
                list.SetItems(rows);
                form.Body.Controls.Add(list);

                // picked is only set by the pick delegate, which leaves both it and DialogResult
                // alone when no row is selected.
                Product picked = null;
                Action pick = delegate
                {
                    if (list.Selected == null) return;
                    picked = list.Selected.Tag as Product;
                    form.DialogResult = DialogResult.OK;
                };
                list.Activated += pick;
                FlatButton okBtn = form.AddAction(Lang.T("confirm"), Tone.Primary, pick);
                form.AddAction(Lang.T("cancel"), Tone.Secondary).DialogResult = DialogResult.Cancel;
                form.AcceptButton = okBtn;

                form.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Up) { list.MoveBy(-1); e.Handled = true; }
                    if (e.KeyCode == Keys.Down) { list.MoveBy(+1); e.Handled = true; }
                };

                form.ShowDialog(this);
                return picked;
            }
        }

        // ----- products -----

        private void OnProduct(Product p)
        {
            if (p == null) return;
            // Products whose online type is "weight" go through the scale flow; others are added
            // with an empty weight string.
            if (p.OnlineType == "weight") { Weigh(p); return; }
            Added(CartMath.AddProduct(p, ""));
        }

        /// <summary>
        /// Common end of every add. A new item dismisses any post-sale review, the new line is
        /// selected, and the pole display shows the new amount due.
        /// </summary>
        private void Added(CartLine line)
        {
            AppState.ClearSoldReview();
            RefreshCart();
            if (line != null) cartView.Select(line.Key);
            PoleDisplay.Show(CartMath.Due(), 0);
            FocusBarcode();
        }

        private static decimal LiveWeight()
        {
            if (!ScaleReader.Fresh) return 0;   // a dead port's last value still looks "stable"
            return Money.Parse(ScaleReader.Weight);
        }

        /// <summary>
        /// With a configured port that is sending data, a positive stable reading is used at once;
        /// otherwise the product is parked in pendingWeigh for WeighTick. A missing or silent scale
        /// falls back to a manual weight prompt.
        /// </summary>
        private void Weigh(Product p)
        {
            /* 没装秤、或者秤的串口根本没在发东西：就是手输。那儿等
               等的是一个永远不会来的读数。 */
            if (ScaleReader.NormalizePort(AppState.Device.ScalePort).Length > 0 && ScaleReader.Fresh)
            {
                if (LiveWeight() > 0 && ScaleReader.Stable)
                {
                    Added(CartMath.AddProduct(p, ScaleReader.Weight));
                    return;
                }

                /* 还没有稳定读数：等读数定住，顶多五秒。 */
                pendingWeigh = p;
                pendingSince = DateTime.UtcNow;
                scaleStrip.Waiting = true;
                scaleStrip.Invalidate();
                Flash(LiveWeight() > 0 ? Lang.T("win_scale_waiting") : Lang.T("win_scale_place"), false);
                return;
            }
            ManualWeight(p);
        }

        /// <summary>
        /// Called every 40 ms while a weigh is pending. A positive stable reading is added at once.
        /// After five seconds, a positive but unsteady reading is accepted, while an empty plate
        /// cancels the weigh with a beep.
        /// </summary>
        private void WeighTick()
        {
            Product p = pendingWeigh;
            decimal d = LiveWeight();
            double alive = (DateTime.UtcNow - pendingSince).TotalMilliseconds;

            if (d > 0 && ScaleReader.Stable)
            {
                EndWeigh();
                Added(CartMath.AddProduct(p, ScaleReader.Weight));
                return;
            }
            /* 五秒了还是空盘 / 读数一直不稳——别就这么把人晾在这儿 */
            if (alive < 5000) return;

            EndWeigh();
            if (d > 0)
            {
                /* 有东西，只是一直没等到「stable」：收下这一次 */
                Added(CartMath.AddProduct(p, ScaleReader.Weight));
                return;
            }
            /* 秤上根本没东西：提示一声，放弃这次称重。 */
            System.Media.SystemSounds.Exclamation.Play();
            Flash(Lang.T("win_scale_empty"), true);
        }

        private void EndWeigh()
        {
            pendingWeigh = null;
            scaleStrip.Waiting = false;
            scaleStrip.Invalidate();
        }

        /// <summary>
        /// Prompts for a weight, prefilled with the last raw scale string if there is one. Cancel
        /// returns null and adds nothing, and a value that parses to zero or less is rejected.
        /// </summary>
        private void ManualWeight(Product p)
        {
            string live = ScaleReader.Weight;
            string kg = Ui.Ask(this, p.DisplayTitle, Lang.T("win_weight"),
                live.Length == 0 ? "" : live, true);
            if (kg == null) return;
            if (Money.Parse(kg) <= 0) { Flash(Lang.T("win_weight_bad"), true); return; }
            // The parsed weight is reformatted with invariant culture and up to three decimals, so
            // an entry of "1.2500" is stored as "1.25".
            Added(CartMath.AddProduct(p, Money.Parse(kg).ToString("0.###", CultureInfo.InvariantCulture)));
        }

        // ----- UI refresh -----

        private void RefreshAll()
        {
            RefreshHeader();
            RefreshGrid();
            RefreshCart();
        }

        /// <summary>
        /// Shows the shop name, or the app name when there is no shop, and the cashier's nickname
        /// or username with the machine number. It also updates the pending-queue chip and the
        /// member button. Both layouts run again because chip visibility and member text change the
        /// widths.
        /// </summary>
        private void RefreshHeader()
        {
            shopLabel.Text = AppState.Shop == null ? "DalriBex" : AppState.Shop.Name;
            string oper = "";
            if (AppState.User != null)
                oper = string.IsNullOrEmpty(AppState.User.Nickname) ? AppState.User.Username : AppState.User.Nickname;
            metaLabel.Text = Lang.T("win_cashier") + " " + oper + "   ·   "
                             + Lang.T("win_machine") + " " + (AppState.Device.MachineNumber ?? "001");

            // The chip appears only while offline orders are waiting; its count comes from
            // AppState.Queue.
            queueChip.Visible = AppState.Queue.Count > 0;
            queueChip.Text = Lang.T("win_pending") + " " + AppState.Queue.Count;

            if (AppState.Member == null)
            {
                memberBtn.Text = Lang.T("win_vip");
                memberBtn.Selected = false;
            }
            else
            {
                // A member with no name is shown by number, followed by their formatted balance.
                string who = string.IsNullOrEmpty(AppState.Member.Name) ? AppState.Member.Number : AppState.Member.Name;
                memberBtn.Text = who + " · " + Money.Show(Money.Parse(AppState.Member.Balance));
                memberBtn.Selected = true;
            }
            LayoutTop();
            LayoutCart();
        }

        /// <summary>
        /// The grid always combines the chosen category with the normalized search text, so
        /// full-width input filters the same as ASCII.
        /// </summary>
        private void RefreshGrid()
        {
            grid.SetItems(Catalog.Filter(categoryId, NormalizeCode(searchBox.Text)));
            RefreshPager();
        }

        /// <summary>
        /// Page numbers are shown one-based, and an empty grid still reads "1 / 1". Next is
        /// disabled on the last page or when there are no pages.
        /// </summary>
        private void RefreshPager()
        {
            gridInfo.Text = string.Format(Lang.T("win_goods_count"), grid.Items.Count);
            pageLabel.Text = (grid.Page + 1) + " / " + Math.Max(1, grid.PageCount);
            gridPrev.Enabled = grid.Page > 0;
            gridNext.Enabled = grid.Page < grid.PageCount - 1;
        }

        /// <summary>
        /// Builds the category chips from the catalog; a null or empty key or name is shown with
        /// the "all" label, and an empty catalog gives a single "all" chip.
        /// </summary>
        public void BuildCategories()
        {
            var all = Catalog.Categories;
            var chips = new List<KeyValuePair<string, string>>();
            if (all == null || all.Count == 0)
            {
                chips.Add(new KeyValuePair<string, string>("", Lang.T("all")));
            }
            else
            {
                foreach (var kv in all)
                    chips.Add(new KeyValuePair<string, string>(
                        kv.Key ?? "", string.IsNullOrEmpty(kv.Key) || string.IsNullOrEmpty(kv.Value) ? Lang.T("all") : kv.Value));
            }
            // If the previously chosen category is gone after a sync or language change, the
            // filter resets to the empty id.
            bool found = false;
            foreach (var kv in chips) if (kv.Key == categoryId) found = true;
            if (!found) categoryId = "";
            categories.SetItems(chips, categoryId);
        }

        /// <summary>
        /// Updates the cart list, totals, checkout and recall labels, and the customer screen.
        /// While a finished sale is under review, the totals come from the stored sale values and
        /// not the now-empty cart.
        /// </summary>
        public void RefreshCart()
        {
            if (AppState.Cart.Count > 0)
                AppState.ClearSoldReview();

            // When the selected key matches no shown line, selection moves to the last line shown,
            // or to "" when there are none.
            if (LineByKey(cartView.SelectedKey) == null)
            {
                IList<CartLine> lines = DisplayLines();
                cartView.SelectedKey = lines.Count > 0 ? lines[lines.Count - 1].Key : "";
            }
            cartView.RefreshLines();

            /* 已经结过账、收款单还没点掉的时候：屏上还是买单时的合计，
               不能被那时候已经清掉的小票冲成 0（DalriBex Web：售后展示模式）。 */
            decimal due, original;
            int count;
            if (AppState.SoldReviewActive)
            {
                original = AppState.SoldSubtotal;
                due = AppState.SoldDue;
                count = AppState.SoldPieces;
            }
            else
            {
                due = CartMath.Due();
                original = CartMath.Original();
                count = CartMath.Count();
            }

            totals.Subtotal = original;
            // Outside review, the discount shown is original minus due, floored at zero; an
            // original of 100.00 with 92.00 due shows 8.00 off.
            totals.Off = AppState.SoldReviewActive ? AppState.SoldOff : Math.Max(0, original - due);
            totals.Due = due;
            totals.Pieces = count;
            totals.Invalidate();

            checkoutBtn.Text = Lang.T("checkout") + "   " + Money.Show(due);
            // Checkout is disabled during review, so the cart must first get a new item or be
            // cleared.
            checkoutBtn.Enabled = !AppState.SoldReviewActive;
            recallBtn.Text = Lang.T("win_recall_btn") + (AppState.Holds.Count > 0 ? " · " + AppState.Holds.Count : "");

            try { CustomerScreen.RefreshCart(); } catch { }
        }

        private CartLine SelectedLine()
        {
            return LineByKey(cartView.SelectedKey);
        }

        /// <summary>
        /// Lines shown in the list: the live cart when it has items, otherwise the sold sale's
        /// lines if any, otherwise the empty cart.
        /// </summary>
        private static IList<CartLine> DisplayLines()
        {
            if (AppState.Cart.Count > 0) return AppState.Cart;
            if (AppState.SoldLines != null) return AppState.SoldLines;
            return AppState.Cart;
        }

        private static CartLine LineByKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (CartLine l in DisplayLines())
                if (l.Key == key) return l;
            return null;
        }

        // ----- cart actions -----

        private void Flash(string text, bool danger)
        {
            toast.Show(text, danger);
        }

        /// <summary>
        /// Adds or removes whole units on a line; a line that reaches zero or below is removed.
        /// Nothing changes during post-sale review.
        /// </summary>
        private void StepQty(CartLine line, int delta)
        {
            if (AppState.SoldReviewActive) return;
            if (line == null) return;
            // Weighed lines cannot be stepped up by one, and a step down removes the whole line.
            if (line.OnlineType == "weight")
            {
                if (delta < 0) RemoveLine(line);
                return;
            }
            line.Qty += delta;
            if (line.Qty <= 0) { RemoveLine(line); return; }
            cartView.Select(line.Key);
            RefreshCart();
            PoleDisplay.Show(CartMath.Due(), 0);
        }

        /// <summary>
        /// Removes the line by its index in the live cart and keeps a neighbour selected. Removing
        /// index 2 of three lines selects index min(2, 1) = 1.
        /// </summary>
        private void RemoveLine(CartLine line)
        {
            int i = AppState.Cart.IndexOf(line);
            if (i < 0) return;
            AppState.Cart.RemoveAt(i);
            if (AppState.Cart.Count > 0) cartView.SelectedKey = AppState.Cart[Math.Min(i, AppState.Cart.Count - 1)].Key;
            else cartView.SelectedKey = "";
            RefreshCart();
            PoleDisplay.Show(CartMath.Due(), 0);
        }

        /// <summary>
        /// Empties the cart and clears the order-level coupon, promotion and percentage discounts;
        /// clearing the member is left to each caller.
        /// </summary>
        private void ResetOrder()
        {
            AppState.Cart.Clear();
            AppState.CouponFee = 0;
            AppState.PromoFee = 0;
            AppState.OrderOffPercent = 0;
            cartView.SelectedKey = "";
        }

        /// <summary>
        /// Checkout runs only with items in the cart. On success the receipt is kept on screen as a
        /// post-sale review and the order and member are reset; on cancel the cart stays as it was.
        /// The header and cart refresh either way.
        /// </summary>
        private void Checkout()
        {
            if (AppState.Cart.Count == 0)
            {
                Flash(Lang.T("win_cart_empty"), true);
                return;
            }
            if (CheckoutForm.Open(this))
            {
                /* 屏幕上还剩这一桌的小票，直到这张单据点掉或被下一位顾客的扫码冲掉 */
                AppState.BeginSoldReview(AppState.LastReceipt);
                ResetOrder();
                AppState.Member = null;
            }
            RefreshHeader();
            RefreshCart();
            FocusBarcode();
        }

        /// <summary>
        /// With an empty cart, F2 behaves like recall. Otherwise it asks for a note (cancel keeps
        /// the cart), saves the cart and member as a hold ticket, and starts a fresh order.
        /// </summary>
        private void Hold()
        {
            if (AppState.Cart.Count == 0)
            {
                Recall();
                return;
            }
            string note = Ui.Ask(this, Lang.T("win_hold_btn"), Lang.T("win_hold_note"), "", false);
            if (note == null) { FocusBarcode(); return; }

            HoldTicket t = new HoldTicket();
            t.Note = note;
            t.When = DateTime.Now.ToString("HH:mm:ss");
            t.Member = AppState.Member;
            // The lines are copied into the ticket before ResetOrder clears AppState.Cart, so the
            // held lines survive the clear.
            t.Lines.AddRange(AppState.Cart);
            AppState.Holds.Add(t);
            AppState.SaveHolds();
            ResetOrder();
            AppState.Member = null;
            RefreshAll();
            Flash(Lang.T("win_held"), false);
            FocusBarcode();
        }

        /// <summary>
        /// HoldForm decides what is restored. On success the selection is cleared so RefreshCart
        /// selects the last restored line; otherwise only the cart view is refreshed.
        /// </summary>
        private void Recall()
        {
            if (AppState.Holds.Count == 0)
            {
                Flash(Lang.T("win_no_hold"), true);
                return;
            }
            if (HoldForm.Open(this))
            {
                cartView.SelectedKey = "";
                RefreshAll();
            }
            else
            {
                RefreshCart();
            }
            FocusBarcode();
        }

        /// <summary>
        /// Applies a percentage to the selected line or to every line. The dialog opens at the
        /// current value, and a result of zero or less means cancelled.
        /// </summary>
        private void Discount(bool all)
        {
            if (AppState.Cart.Count == 0) { Flash(Lang.T("win_cart_empty"), true); return; }
            CartLine line = SelectedLine();
            if (!all && line == null) { Flash(Lang.T("win_pick_line"), true); return; }

            // For an order discount, the dialog starts at the shared percentage when all lines
            // agree and at 100 otherwise: lines at 90 and 90 start at 90, lines at 90 and 100
            // start at 100.
            int cur = all ? 100 : line.Discount;
            if (all && AppState.Cart.Count > 0)
            {
                cur = AppState.Cart[0].Discount;
                foreach (CartLine l in AppState.Cart) if (l.Discount != cur) { cur = 100; break; }
            }
            string title = all ? Lang.T("order_discount") : Lang.T("item_discount") + " · " + line.Title;
            int pct = DiscountDialog.Pick(this, title, cur);
            if (pct <= 0) { FocusBarcode(); return; }

            if (all) foreach (CartLine l in AppState.Cart) l.Discount = pct;
            else line.Discount = pct;

            RefreshCart();
            PoleDisplay.Show(CartMath.Due(), 0);
            FocusBarcode();
        }

        /// <summary>
        /// Editing and deleting are blocked during review because the shown lines then belong to
        /// the sold sale, not to the cart.
        /// </summary>
        private void EditSelectedLine()
        {
            if (AppState.SoldReviewActive) return;
            CartLine line = SelectedLine();
            if (line == null) return;
            if (LineEditDialog.Edit(this, line)) RefreshCart();
            FocusBarcode();
        }

        private void DeleteLine()
        {
            if (AppState.SoldReviewActive) return;
            CartLine line = SelectedLine();
            if (line == null)
            {
                Flash(Lang.T("win_pick_line"), true);
                return;
            }
            RemoveLine(line);
        }

        /// <summary>
        /// Also runs with an empty cart while a review is showing, so the cashier can dismiss the
        /// old receipt. After confirmation, the order and review are cleared and the pole display
        /// reset to zero.
        /// </summary>
        private void ClearCart()
        {
            if (AppState.Cart.Count == 0 && !AppState.SoldReviewActive) return;
            if (!Ui.Confirm(this, Lang.T("win_clear_cart"), true))
            {
                FocusBarcode();
                return;
            }
            ResetOrder();
            AppState.ClearSoldReview();
            RefreshCart();
            PoleDisplay.Show(0, 0);
            FocusBarcode();
        }

        private void TempProduct()
        {
            string name, price;
            if (!LooseItemDialog.Ask(this, Lang.T("temp_product"), true, out name, out price))
            {
                FocusBarcode();
                return;
            }
            AddLoose(name, price);
        }

        /// <summary>
        /// Asks without the name field and always titles the item with the localized "no barcode"
        /// label, ignoring any name returned.
        /// </summary>
        private void NoCode()
        {
            string name, price;
            if (!LooseItemDialog.Ask(this, Lang.T("no_barcode"), false, out name, out price))
            {
                FocusBarcode();
                return;
            }
            AddLoose(Lang.T("no_barcode"), price);
        }

        /// <summary>
        /// Creates the loose item on the server, then builds a Product from the returned row,
        /// falling back to the entered title and price when those fields are empty. A failed
        /// status, an empty row or an exception shows an alert and adds nothing.
        /// </summary>
        private void AddLoose(string title, string price)
        {
            try
            {
                var f = PosClient.ShopFields();
                f["price"] = Money.Text(Money.Parse(price));
                f["cost_price"] = "0";
                f["online_type"] = "normal";
                f["title"] = title;
                JObject jo = PosClient.PostForm("api/supermarket/addNoCode", f);
                if (!PosClient.Ok(jo)) { Ui.Alert(this, PosClient.Msg(jo)); return; }

                JObject row = FirstProduct(jo["data"]);
                if (row == null) { Ui.Alert(this, Lang.T("login_empty_response")); return; }

                Product p = new Product();
                p.Id = PosClient.Str(row, "id");
                // PosClient.Str takes alternative field names, so a row carrying only "id" still
                // fills GoodsId.
                p.GoodsId = PosClient.Str(row, "goods_id", "id");
                p.SkuId = PosClient.Str(row, "goods_sku_price_id", "ggspid");
                p.Title = PosClient.Str(row, "title");
                if (p.Title.Length == 0) p.Title = title;
                p.Price = PosClient.Str(row, "price", "ggprice");
                if (p.Price.Length == 0) p.Price = price;
                p.Sn = PosClient.Str(row, "sn", "barcode");

                Added(CartMath.AddProduct(p, ""));
            }
            catch (Exception ex)
            {
                Ui.Alert(this, ex.Message);
            }
            FocusBarcode();
        }

        /// <summary>
        /// Accepts either a wrapper whose "data" array holds the product, taking its first element,
        /// or a bare object with an id or title; anything else gives null.
        /// </summary>
        private static JObject FirstProduct(JToken data)
        {
            JObject jo = data as JObject;
            if (jo == null) return null;
            JArray arr = jo["data"] as JArray;
            if (arr != null && arr.Count > 0) return arr[0] as JObject;
            if (jo["id"] != null || jo["title"] != null) return jo;
            return null;
        }

        /// <summary>
        /// Reprints the last finished sale: it is rendered to a bitmap with the receipt settings,
        /// which is disposed after printing. Errors from drawing or printing are shown as an alert.
        /// </summary>
        private void PrintLast()
        {
            if (AppState.LastReceipt == null)
            {
                Flash(Lang.T("win_no_last"), true);
                return;
            }
            try
            {
                using (Bitmap bmp = ReceiptPainter.Draw(AppState.LastReceipt, AppState.Receipt))
                    DocPrinter.PrintBitmap(bmp, AppState.Device.ReceiptPrinter);
                Flash(Lang.T("win_printed"), false);
            }
            catch (Exception ex)
            {
                Ui.Alert(this, ex.Message);
            }
        }

        // ----- data -----

        public void SyncCatalog(bool showDialog)
        {
            // With showDialog, a modeless wait dialog without a close button shows progress
            // messages sent by Catalog.Sync. The sync button stays disabled until the worker
            // reports back.
            PosDialog wait = null;
            Label lab = null;
            if (showDialog)
            {
                wait = new PosDialog(Lang.T("sync_data"), 420, 180);
                wait.CloseButton.Visible = false;
                lab = Ui.Label(Lang.T("win_syncing"), 12f, FontStyle.Regular, Theme.Ink2);
                lab.Dock = DockStyle.Fill;
                lab.TextAlign = ContentAlignment.MiddleCenter;
                wait.Body.Controls.Add(lab);
                wait.Show(this);
            }
            syncBtn.Enabled = false;

            // Sync runs on a pool thread. Progress text is marshalled to the label, and the catch
            // records the error message for the UI step.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try
                {
                    Catalog.Sync(delegate(string msg)
                    {
                        if (lab == null || lab.IsDisposed) return;
                        try { lab.BeginInvoke(new Action(delegate { lab.Text = msg; })); }
                        catch { }
                    });
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AppState.Log("sync " + ex);
                }

                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        syncBtn.Enabled = true;
                        if (wait != null) { wait.Close(); wait.Dispose(); }
                        BuildCategories();
                        RefreshGrid();
                        // Sync errors are only shown when a dialog was requested, while success
                        // always flashes the product count; categories and grid are rebuilt in
                        // both cases.
                        if (!string.IsNullOrEmpty(error))
                        {
                            if (showDialog) Ui.Alert(this, error, Lang.T("sync_data"));
                        }
                        else
                        {
                            Flash(string.Format(Lang.T("win_synced"), Catalog.Products.Count), false);
                        }
                        ProbeNet();
                        FocusBarcode();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Sends a GET to the server's health path with a four-second timeout. Any response
        /// obtained without an exception counts as online; HttpWebRequest throws for error status
        /// codes, so those count as down. The chip is then recoloured on the UI thread.
        /// </summary>
        private void ProbeNet()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = false;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(PosClient.BaseUrl + "health");
                    req.Method = "GET";
                    req.Timeout = 4000;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { ok = true; }
                }
                catch { ok = false; }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        netChip.Text = ok ? Lang.T("win_net_ok") : Lang.T("win_net_down");
                        netChip.Dot = ok ? Theme.Ok : Theme.Danger;
                        netChip.Back = ok ? Theme.OkSoft : Theme.DangerSoft;
                        netChip.Fore = ok ? Theme.Ok : Theme.Danger;
                        LayoutTop();
                        netChip.Invalidate();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Uploads queued offline orders on a pool thread, one request each with a 30-second
        /// timeout. Orders the server accepts are removed and saved; failed ones stay with
        /// LastError set. With tell, the result is flashed, as a warning when orders remain.
        /// </summary>
        public void FlushQueue(bool tell)
        {
            if (AppState.Queue.Count == 0)
            {
                if (tell) Flash(Lang.T("win_queue_done"), false);
                return;
            }
            if (flushing) return;
            flushing = true;

            // The worker gets its own snapshot of the queue, so the UI thread can keep adding
            // orders while the batch uploads.
            List<QueuedOrder> batch = new List<QueuedOrder>(AppState.Queue);
            ThreadPool.QueueUserWorkItem(delegate
            {
                HashSet<QueuedOrder> sent = new HashSet<QueuedOrder>();
                foreach (QueuedOrder q in batch)
                {
                    try
                    {
                        JObject jo = PosClient.PostJson("api/Supermarket/addOrderzh", q.Body, 30000);
                        if (PosClient.Ok(jo)) sent.Add(q);
                        else q.LastError = PosClient.Msg(jo);
                    }
                    catch (Exception ex)
                    {
                        q.LastError = ex.Message;
                    }
                }

                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        flushing = false;
                        // Only orders confirmed in this batch are removed, matched by reference,
                        // so orders queued during the upload stay.
                        AppState.Queue.RemoveAll(delegate(QueuedOrder q) { return sent.Contains(q); });
                        AppState.SaveQueue();
                        RefreshHeader();
                        int left = AppState.Queue.Count;
                        if (tell)
                            Flash(left == 0 ? Lang.T("win_queue_done") : string.Format(Lang.T("win_queue_left"), left), left > 0);
                    }));
                }
                catch { flushing = false; }
            });
        }

        // ----- session -----

        public void Logout()
        {
            // The logout flag is set before any window closes, so code reacting to the close can
            // tell a logout from a normal exit.
            AppState.LogoutRequested = true;
            AppState.User = null;
            // The menu and its dialogs close first; the register closes from its own loop once they have.
            foreach (Form open in new List<Form>(Application.OpenForms.Cast<Form>())) if (open != this) open.Close();
            // Closing this form and exiting its message loop is queued through BeginInvoke, so it
            // runs after the current event handler returns.
            BeginInvoke(new Action(delegate { Close(); Application.ExitThread(); }));
        }
    }
}
