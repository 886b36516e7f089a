/*
 * A borderless sign-in window with a hand-painted brand panel on the left and a form panel on the
 * right. Signing in posts the credentials, stores the returned user, then fetches the store list
 * using the user's mobile number. No stores shows a hint, one store opens straight away, and
 * several switch the form into a store picker. The picking and busy flags decide which controls
 * Relayout shows, which texts ApplyTexts picks, and how Enter, Escape and the arrow keys behave.
 * Opening a store writes it into AppState, resets cart and member state, and closes the window
 * with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    /// <summary>Device login screen.</summary>
    internal sealed class LoginForm : Form
    {
        private readonly BrandPanel brand = new BrandPanel();
        private readonly Panel side = new Panel();

        private readonly Label title;
        private readonly Label subtitle;
        private readonly Label userLabel;
        private readonly Label passLabel;
        private readonly InputBox userBox;
        private readonly InputBox passBox;
        private readonly Label shopLabel;
        private readonly RowList shopList = new RowList();
        private readonly Label hint;
        private readonly FlatButton loginButton = new FlatButton();
        private readonly FlatButton backButton = new FlatButton();
        private readonly FlatButton serverButton = new FlatButton();
        private readonly FlatButton closeButton = new FlatButton();
        private readonly Segmented langs;

        private static readonly string[] LangCodes = { "zh-CN", "zh-HK", "en" };

        private List<ShopInfo> shops = new List<ShopInfo>();
        private bool picking;
        private bool busy;

        public LoginForm()
        {
            Text = "DalriBex";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Card;
            Font = Theme.FontOf(11);
            KeyPreview = true;
            Theme.Place(this, 980, 620);
            Brand.ApplyFormIcon(this);
            brand.Dock = DockStyle.Left;
            // The brand panel takes two fifths of the client width; a 980-wide client gives 392.
            brand.Width = ClientSize.Width * 2 / 5;
            brand.MouseDown += Drag;
            Controls.Add(brand);
            side.Dock = DockStyle.Fill;
            side.BackColor = Theme.Card;
            side.MouseDown += Drag;
            Controls.Add(side);
            // WinForms docks controls in reverse z-order, so bringing the Fill panel to the front
            // makes it take only the space left over after the Left-docked brand panel.
            side.BringToFront();

            title = Ui.Label("", 22, FontStyle.Bold, Theme.Ink);
            subtitle = Ui.Label("", 11, FontStyle.Regular, Theme.Muted);
            userLabel = Ui.Label("", 10, FontStyle.Bold, Theme.Ink2);
            passLabel = Ui.Label("", 10, FontStyle.Bold, Theme.Ink2);
            shopLabel = Ui.Label("", 10, FontStyle.Bold, Theme.Ink2);
            userBox = Ui.Input("", "user", 13f);
            // The last username is prefilled, so OnShown puts the cursor in the password box
            // instead.
            userBox.Text = AppState.Device.LastUsername;  passBox = Ui.Input("", "lock", 13f);
            passBox.Box.UseSystemPasswordChar = true;
            hint = Ui.Label("", 10.5f, FontStyle.Bold, Theme.Danger);
            hint.BackColor = Theme.DangerSoft;
            hint.Padding = new Padding(12, 0, 12, 0);
            hint.Visible = false;

            shopList.Visible = false;
            // Activating a row in the store list goes through OnLoginClick, which opens the
            // selected store while in picking mode.
            shopList.Activated += () => OnLoginClick();

            loginButton.Tone = Tone.Primary;
            loginButton.Font = Theme.FontOf(14, FontStyle.Bold);
            loginButton.Click += (a, b) => OnLoginClick();
            // Enter anywhere on the form triggers the same path as clicking the login button.
            AcceptButton = loginButton;

            backButton.Tone = Tone.Ghost;
            backButton.Glyph = "left";
            backButton.Visible = false;
            backButton.Click += (a, b) => ShowLogin();

            serverButton.Tone = Tone.Ghost;
            serverButton.Glyph = "server";
            serverButton.Font = Theme.FontOf(9.5f, FontStyle.Regular);
            serverButton.Click += (a, b) => EditServer();

            closeButton.Tone = Tone.Ghost;
            closeButton.Glyph = "close";
            closeButton.Text = "";
            closeButton.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };

            string code = AppState.Device.Language;
            // A null or empty setting counts as the first language; an unknown code gives -1,
            // which Math.Max below turns into index 0.
            int at = Array.IndexOf(LangCodes, string.IsNullOrEmpty(code) ? "zh-CN" : code);
            langs = new Segmented(new[] { "简体中文", "繁體中文", "English" }, Math.Max(0, at));
            // Switching language saves the choice to the device settings before re-rendering every
            // text on the form.
            langs.Changed += i =>
            {
                AppState.Device.Language = LangCodes[i];
                AppState.SaveDevice();
                Lang.Use(LangCodes[i]);
                ApplyTexts();
            };

            foreach (Control c in new Control[] { title, subtitle, userLabel, userBox, passLabel, passBox, shopLabel, shopList, hint, loginButton, backButton, serverButton, closeButton, langs })
                side.Controls.Add(c);

            title.MouseDown += Drag;
            subtitle.MouseDown += Drag;
            // Any size change of the side panel re-runs the manual layout, because none of its
            // children are docked or anchored.
            side.Resize += (a, b) => Relayout();
            ApplyTexts();
        }

        private void Drag(object sender, MouseEventArgs e)
        {
            // Without a system title bar, a left-button press on the panels or titles moves the
            // window through Native.DragWindow.
            if (e.Button == MouseButtons.Left) Native.DragWindow(this);
        }
        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; } // CS_DROPSHADOW
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel border in place of the missing frame; the -1 keeps the right and
            // bottom edges inside the window.
            using (Pen p = new Pen(Theme.Line))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Relayout();
            if (userBox.Text.Length > 0) passBox.Box.Focus(); else userBox.Box.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape steps back from the store picker to the login fields; only from the login
            // fields does it cancel and close.
            if (keyData == Keys.Escape)
            {
                if (picking) ShowLogin(); else { DialogResult = DialogResult.Cancel; Close(); }
                return true;
            }
            if (picking)
            {
                // Up and Down are taken from the focused control only while picking, and move the
                // store list selection instead.
                if (keyData == Keys.Up || keyData == Keys.Down)
                { shopList.MoveBy(keyData == Keys.Up ? -1 : 1); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---------- texts ----------

        private void ApplyTexts()
        {
            // BrandPanel paints from plain fields, so the Invalidate after setting them is what
            // makes the new texts appear.
            brand.Headline = Lang.L("零售收银", "零售收銀", "Retail POS");
            brand.Tagline = Lang.L("扫码、称重、收款，一台搞定。", "掃碼、稱重、收款，一部搞掂。", "Scan, weigh and take payment in one place.");
            brand.Points = new[]
            {
                Lang.L("扫码枪即扫即加，秤重实时显示", "掃碼槍即掃即加，磅重即時顯示", "Instant scanning and live scale weight"),
                Lang.L("断网照常收银，联网自动上传", "斷網照常收銀，連網自動上傳", "Keeps selling offline, uploads when back online"),
                Lang.L("会员、储值、优惠券一站处理", "會員、儲值、優惠券一站處理", "Members, stored value and coupons built in")
            };
            brand.Footer = Lang.T("win_company");
            brand.Invalidate();

            // Title, subtitle and button text depend on picking, so ApplyTexts must run again
            // whenever that flag changes.
            title.Text = picking ? Lang.L("选择门店", "選擇門店", "Choose a store")
                                 : Lang.L("欢迎回来", "歡迎回來", "Welcome back");
            subtitle.Text = picking ? Lang.L("这个账号管理多家门店，选一家开始收银", "這個帳號管理多間門店，選一間開始收銀", "This account manages several stores. Pick one to start.")
                                    : Lang.L("用后台账号登录收银台", "用後台帳號登入收銀台", "Sign in with your back-office account");
            userLabel.Text = Lang.T("login_label_account");
            passLabel.Text = Lang.T("login_label_password");
            shopLabel.Text = Lang.L("门店", "門店", "Store");
            userBox.Placeholder = Lang.L("手机号或用户名", "手機號或用戶名", "Phone or username");
            passBox.Placeholder = Lang.L("密码", "密碼", "Password");
            backButton.Text = Lang.L("换个账号", "換個帳號", "Use another account");
            SetButtonText();
            serverButton.Text = ServerText();
            Relayout();
        }

        private void SetButtonText()
        {
            if (busy) loginButton.Text = Lang.L("正在登录…", "正在登入…", "Signing in…");
            else loginButton.Text = picking ? Lang.T("win_enter_shop") : Lang.T("login");
        }

        private static string ServerText()
        {
            // Shows only the host of the configured URL, falling back to the client default; if
            // the text does not parse as a Uri, the whole string is shown.
            string url = (AppState.Device.BaseUrl ?? "").Trim();
            if (url.Length == 0) url = PosClient.BaseUrl;
            try { url = new Uri(url).Host; } catch { }
            return Lang.L("服务器 ", "伺服器 ", "Server ") + url;
        }

        private void Relayout()
        {
            int w = side.ClientSize.Width, h = side.ClientSize.Height;
            // Skips layout while the panel has no width yet, for example before the first resize.
            if (w <= 0) return;
            closeButton.SetBounds(w - 56, 16, 40, 40);

            // The form column is capped at 400 px with at least 48 px on each side; a 588 by 620
            // panel gives fw 400, left 94, and a starting y of max(56, 310 - 210) = 100.
            int fw = Math.Min(400, w - 96);
            int left = (w - fw) / 2;
            int y = Math.Max(56, h / 2 - (picking ? 230 : 210));
            title.SetBounds(left, y, fw, 40);
            subtitle.SetBounds(left, y + 42, fw, 44);
            subtitle.TextAlign = ContentAlignment.TopLeft;
            y += 100;

            userLabel.Visible = userBox.Visible = passLabel.Visible = passBox.Visible = !picking;
            shopLabel.Visible = shopList.Visible = backButton.Visible = picking;
            if (picking)
            {
                shopLabel.SetBounds(left, y, fw, 24);
                // The list is sized for two to four 60 px rows plus 2 px: one store gives 122,
                // seven stores give 242, and extra rows need scrolling.
                int listH = Math.Max(2, Math.Min(4, shops.Count)) * 60 + 2;
                shopList.SetBounds(left, y + 28, fw, listH);
                y += 28 + listH + 16;
            }
            else
            {
                userLabel.SetBounds(left, y, fw, 24);
                userBox.SetBounds(left, y + 26, fw, 52);
                y += 26 + 52 + 14;
                passLabel.SetBounds(left, y, fw, 24);
                passBox.SetBounds(left, y + 26, fw, 52);
                y += 26 + 52 + 18;
            }

            if (hint.Visible)
            {
                const int lineH = 40;
                // The hint is measured with word wrap at the column width minus its 12 px padding
                // on each side, and never gets shorter than 40 px.
                Size ts = TextRenderer.MeasureText(hint.Text, hint.Font, new Size(fw - 24, 999), TextFormatFlags.WordBreak);
                int th = Math.Max(lineH, ts.Height + 16);
                hint.SetBounds(left, y, fw, th);
                y += th + 12;
            }

            loginButton.SetBounds(left, y, fw, 54);
            y += 66;
            if (picking) backButton.SetBounds(left, y, fw, 40);

            langs.SetBounds(left, h - 64, Math.Min(fw, 300), 38);
            // fw - 310 leaves room for the language switch (up to 300 px) plus a 10 px gap, and
            // the button is never narrower than 90 px; with fw 400 it is exactly 90.
            int serverW = Math.Min(fw - 310, serverButton.PreferredWidth(24));
            serverButton.SetBounds(left + fw - Math.Max(90, serverW), h - 64, Math.Max(90, serverW), 38);
        }

        // ---------- flow ----------

        private void ShowHint(string text)
        {
            // A null or empty text hides the hint, and Relayout then closes the gap it took up.
            hint.Text = text ?? "";
            hint.Visible = hint.Text.Length > 0;
            Relayout();
        }

        private void ShowLogin()
        {
            // Returning to the login fields drops the fetched stores and the typed password, but
            // keeps the username.
            picking = false;
            shops = new List<ShopInfo>();
            ShowHint("");
            ApplyTexts();
            passBox.Text = "";
            passBox.Box.Focus();
        }

        private void EditServer()
        {
            string current = (AppState.Device.BaseUrl ?? "").Trim();
            if (current.Length == 0) current = PosClient.BaseUrl;
            string input = Ui.Ask(this, Lang.L("服务器地址", "伺服器地址", "Server address"), "https://…", current, false);
            // A null result is treated as cancel and leaves the setting unchanged.
            if (input == null) return;
            input = input.Trim();
            if (input.Length > 0 && !input.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                 && !input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                input = "https://" + input;
            AppState.Device.BaseUrl = input;
            AppState.SaveDevice();
            serverButton.Text = ServerText();
            Relayout();
        }

        private void OnLoginClick()
        {
            // The busy guard stops a second request, for example from Enter, while one is still
            // running.
            if (busy) return;
            if (picking)
            {
                RowItem it = shopList.Selected;
                if (it == null) { ShowHint(Lang.T("login_no_shop")); return; }
                OpenShop((ShopInfo)it.Tag);
                return;
            }
            // The username is checked after trimming, but the password is checked and sent exactly
            // as typed.
            if (userBox.Text.Trim().Length == 0) { ShowHint(Lang.L("请输入账号", "請輸入帳號", "Enter your account")); userBox.Box.Focus(); return; }
            if (passBox.Text.Length == 0) { ShowHint(Lang.L("请输入密码", "請輸入密碼", "Enter your password")); passBox.Box.Focus(); return; }
            Login();
        }

        private void Login()
        {
            ShowHint("");
            // The resolved server URL and the username are saved before the request, so they
            // persist even if sign-in fails.
            string url = (AppState.Device.BaseUrl ?? "").Trim();
            if (url.Length == 0) url = PosClient.BaseUrl;
            AppState.Device.BaseUrl = url;
            AppState.Device.LastUsername = userBox.Text.Trim();
            AppState.SaveDevice();

            // The requests below run on the UI thread, so Update forces the "signing in" text and
            // the wait cursor to paint before it blocks.
            busy = true;
            SetButtonText();
            loginButton.Enabled = false;
            Cursor = Cursors.WaitCursor;
            Update();
            try
            {
                Dictionary<string, string> form = new Dictionary<string, string>();
                form["username"] = userBox.Text.Trim();
                form["password"] = passBox.Text;

                JObject login = PosClient.PostForm("api/user/login", form);
                // An early return here still runs the finally block, which restores the button and
                // cursor.
                if (!PosClient.Ok(login)) { ShowHint(PosClient.Msg(login)); return; }
                JToken info = login["data"] == null ? null : login["data"]["userinfo"];
                if (info == null) { ShowHint(Lang.T("login_empty_response")); return; }

                UserInfo user = new UserInfo();
                int uid;
                // If the id text does not parse, uid stays 0; only an empty token rejects the
                // response.
                int.TryParse(PosClient.Str(info, "user_id", "id"), out uid);
                user.Id = uid; user.Username = PosClient.Str(info, "username");
                user.Nickname = PosClient.Str(info, "nickname");
                user.Mobile = PosClient.Str(info, "mobile"); user.Token = PosClient.Str(info, "token");
                if (user.Token.Length == 0) { ShowHint(Lang.T("login_empty_response")); return; }
                // The user is stored before the store list is requested, so it stays set even if
                // that request fails.
                AppState.User = user;

                Dictionary<string, string> shopForm = new Dictionary<string, string>();
                shopForm["mobile"] = user.Mobile;
                shopForm["page"] = "1";
                // Only the first page of up to 50 stores is requested.
                shopForm["strip"] = "50";
                JObject shopResp = PosClient.PostForm("api/shop/list", shopForm);
                if (!PosClient.Ok(shopResp)) { ShowHint(PosClient.Msg(shopResp)); return; }

                JArray arr = shopResp["data"] as JArray;
                shops = new List<ShopInfo>();
                if (arr != null)
                {
                    foreach (JToken item in arr)
                    {
                        ShopInfo s = new ShopInfo();
                        s.Uid = PosClient.Str(item, "shopuid", "shop_uid", "id");
                        s.Name = PosClient.Str(item, "name", "shop_name");
                        s.Phone = PosClient.Str(item, "phone", "mobile", "tel");
                        string hot = PosClient.Str(item, "receipt_hotline");
                        // A receipt hotline, when present, replaces the store's ordinary phone
                        // number.
                        if (hot.Length > 0) s.Phone = hot;
                        // A store without a name is shown under its uid.
                        if (s.Name.Length == 0) s.Name = s.Uid;
                        s.ReceiptName = PosClient.Str(item, "receipt_shop_name");
                        s.Thanks = PosClient.Str(item, "receipt_thank_you");
                        s.TaxMode = PosClient.Str(item, "tax_mode");
                        // A missing tax mode defaults to "exclusive".
                        if (s.TaxMode.Length == 0) s.TaxMode = "exclusive";
                        s.TaxRate = PosClient.Str(item, "tax_rate_default");
                        s.LogoUrl = PosClient.Str(item, "logo_url", "logo");
                        s.ReceiptQr = PosClient.Str(item, "receipt_qrcode_url");
                        // Entries without a uid are dropped, so they also don't count toward the
                        // zero or one store checks below.
                        if (s.Uid.Length > 0) shops.Add(s);
                    }
                }
                if (shops.Count == 0) { ShowHint(Lang.T("login_no_shop")); return; }
                // A single store opens straight away without showing the picker.
                if (shops.Count == 1) { OpenShop(shops[0]); return; }

                List<RowItem> rows = new List<RowItem>();
                foreach (ShopInfo s in shops)
                    rows.Add(new RowItem { Title = s.Name, Sub = s.Phone.Length > 0 ? s.Phone : s.Uid, Tag = s });
                shopList.SetItems(rows);
                picking = true;
                ApplyTexts();
            }
            catch (Exception ex) { ShowHint(ex.Message); }
            finally
            {
                // This runs on every path, including after OpenShop has already closed the form.
                busy = false;
                loginButton.Enabled = true;
                Cursor = Cursors.Default;
                SetButtonText();
            }
        }

        private void OpenShop(ShopInfo shop)
        {
            AppState.Shop = shop;
            // The store's receipt name is applied only when no custom shop name is set, so a local
            // setting is never overwritten.
            if (shop.ReceiptName.Length > 0 && string.IsNullOrWhiteSpace(AppState.Receipt.CustomShopName))
                AppState.Receipt.CustomShopName = shop.ReceiptName;
            // The footer is replaced only when it is blank or still equals the built-in default
            // text.
            if (shop.Thanks.Length > 0 && (string.IsNullOrWhiteSpace(AppState.Receipt.Footer) || AppState.Receipt.Footer == "谢谢惠顾"))
                AppState.Receipt.Footer = shop.Thanks;
            // Cart, sold review and member are cleared so nothing carries over from an earlier
            // session or store.
            AppState.Cart.Clear();
            AppState.ClearSoldReview();
            AppState.Member = null;
            DialogResult = DialogResult.OK;
            Close();
        }

        // ---------- brand panel ----------

        /// <summary>Blue sidebar with the product brand and three selling points.</summary>
        private sealed class BrandPanel : Control
        {
            public string Headline = "";
            public string Tagline = "";
            public string[] Points = new string[0];
            public string Footer = "";

            public BrandPanel()
            {
                // The panel is fully owner-painted and double-buffered, and repaints completely on
                // resize.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Not selectable, so the panel never takes keyboard focus from the inputs.
                SetStyle(ControlStyles.Selectable, false);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle rc = ClientRectangle;
                // A gradient brush cannot be built from an empty rectangle, so a zero-size panel
                // paints nothing.
                if (rc.Width <= 0 || rc.Height <= 0) return;
                using (LinearGradientBrush gb = new LinearGradientBrush(rc, Theme.Blue, Theme.BluePress, 60f))
                    g.FillRectangle(gb, rc);

                // Faint translucent white rings are placed partly outside the panel as background
                // decoration.
                using (Pen p = new Pen(Color.FromArgb(28, 255, 255, 255), 2))
                {
                    g.DrawEllipse(p, rc.Width - 220, -160, 420, 420);
                    g.DrawEllipse(p, rc.Width - 140, -80, 260, 260);
                    g.DrawEllipse(p, -180, rc.Height - 200, 360, 360);
                }

                int pad = 48, width = rc.Width - pad * 2, y;
                Image white = Brand.WhiteLogo();
                if (white != null)
                {
                    int lh = 41;
                    // The logo is scaled to 41 px high with its aspect ratio kept, so a 200 by 50
                    // image draws 164 wide; if that exceeds the text width, it is scaled down to
                    // fit the width instead.
                    int lw = white.Height > 0 ? white.Width * lh / white.Height : lh;
                    if (lw > width) { lw = width; lh = white.Width > 0 ? white.Height * lw / white.Width : lh; }
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(white, new Rectangle(pad, 48, lw, lh));
                }
                else
                {
                    using (Font f = Theme.FontOf(18, FontStyle.Bold))
                        Theme.Text(g, "DalriBex", f, Color.White, new Rectangle(pad, 44, width, 40), TextFormatFlags.VerticalCenter);
                }
                // The headline starts 130 px above the vertical centre, but never higher than y
                // 130, so it stays below the logo.
                y = Math.Max(130, rc.Height / 2 - 130);
                using (Font f1 = Theme.FontOf(28, FontStyle.Bold))
                {
                    Theme.Text(g, Headline, f1, Color.White, new Rectangle(pad, y, width, 56), TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                    y += 62;
                }
                using (Font f2 = Theme.FontOf(12, FontStyle.Regular))
                {
                    // Measuring the wrapped tagline lets the selling points start just below it,
                    // however many lines it takes.
                    Size ts = TextRenderer.MeasureText(Tagline, f2, new Size(width, 999), TextFormatFlags.WordBreak);
                    Theme.Text(g, Tagline, f2, Color.FromArgb(220, 230, 255), new Rectangle(pad, y, width, ts.Height + 4), TextFormatFlags.WordBreak);
                    y += ts.Height + 36;
                }
                using (Font f3 = Theme.FontOf(10.5f, FontStyle.Regular))
                using (SolidBrush chk = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                {
                    // Each point takes a 40 px row with a translucent circle and a check icon, and
                    // long text ends in an ellipsis.
                    foreach (string line in Points)
                    {
                        g.FillEllipse(chk, pad, y + 2, 22, 22);
                        UiIcons.Draw(g, "check", new Rectangle(pad + 4, y + 6, 14, 14), Color.White);
                        Theme.Text(g, line, f3, Color.White, new Rectangle(pad + 34, y, width - 34, 26), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                        y += 40;
                    }
                }
                // The footer is pinned 60 px above the bottom edge, independent of the content
                // above it.
                using (Font f4 = Theme.FontOf(9, FontStyle.Regular))
                    Theme.Text(g, Footer, f4, Color.FromArgb(180, 200, 255), new Rectangle(pad, rc.Height - 60, width, 24), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
