/*
 * Drives a borderless window on the first non-primary display, or in the top-right corner when
 * there is only one screen. The window shows the cart and amount due on the left and rotating
 * promotion images on the right. Apply is the entry point: it hides the window when the device
 * setting is off; otherwise it creates and places the window once, shows it, starts a background
 * banner fetch and repaints. RefreshCart and ShowPaid only set the view's Change field and
 * invalidate. All drawing happens in CustomerView.OnPaint, which reads the cart, totals and banner
 * URL at paint time. The banner list, index and timer are static state changed on the UI thread
 * through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    /// <summary>
    /// The customer-facing screen on the second display: the cart and the amount due on the left, the
    /// shop's promotion images on the right.
    /// </summary>
    internal static class CustomerScreen
    {
        /// <summary>
        /// The single window instance: null until Ensure first runs, and possibly disposed later,
        /// which Ensure checks for.
        /// </summary>
        private static ScreenForm form;
        /// <summary>
        /// Position in BannerUrls of the image on screen; the timer advances it modulo the count,
        /// and each reload resets it to 0.
        /// </summary>
        private static int bannerIndex;
        /// <summary>
        /// Created on the first banner load that reaches the UI thread and reused afterwards, so
        /// its Tick handler is attached only once; later loads only toggle Enabled.
        /// </summary>
        private static Timer bannerTimer;
        private static readonly List<string> BannerUrls = new List<string>();

        /// <summary>
        /// Can be called repeatedly: Ensure reuses a live window, and each call fetches the banner
        /// list again.
        /// </summary>
        public static void Apply()
        {
            if (!AppState.Device.CustomerScreen)
            {
                // Hiding rather than disposing keeps the window for the next time the setting is
                // turned on.
                if (form != null) form.Hide();
                return;
            }
            Ensure();
            if (!form.Visible) form.Show();
            LoadBanners();
            RefreshCart();
        }

        /// <summary>Repaint from the current cart.</summary>
        public static void RefreshCart()
        {
            if (form == null || !form.Visible) return;
            // -1 puts the bottom bar back into amount-due mode, undoing an earlier ShowPaid.
            form.View.Change = -1;
            form.View.Invalidate();
        }

        /// <summary>
        /// The paid state stays on screen until the next RefreshCart resets Change; a change of
        /// exactly 0 still shows as paid, because the view tests Change &gt;= 0.
        /// </summary>
        public static void ShowPaid(decimal change)
        {
            if (form == null || !form.Visible) return;
            form.View.Change = change;
            form.View.Invalidate();
        }

        private static void LoadBanners()
        {
            // Not waited on — the panel falls back to the brand card until this comes back, and the cart
            // is on screen regardless.
            var fields = PosClient.ShopFields();
            // ShopFields is read on the calling thread before queueing, and the worker captures
            // the result.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                var urls = new List<string>();
                try
                {
                    // Any exception from the request or from reading the JSON is caught below,
                    // leaving urls empty, so the old list is still cleared and the brand card
                    // shows.
                    var data = PosClient.PostForm("api/Supermarket/displayBanners", fields)["data"];
                    var banners = data == null ? null : data["banners"] as Newtonsoft.Json.Linq.JArray;
                    if (banners != null)
                        foreach (var b in banners)
                        {
                            string u = PosClient.Str(b, "image_url");
                            // Entries with an empty image_url are skipped.
                            if (u.Length > 0) urls.Add(u);
                        }
                }
                catch (Exception ex) { AppState.Log("banners " + ex.Message); }
                // The static field is read once into a local so the checks and BeginInvoke use the
                // same instance; BeginInvoke needs a created handle, so a result arriving when
                // there is no live window is dropped.
                var f = form;
                if (f == null || f.IsDisposed || !f.IsHandleCreated) return;
                f.BeginInvoke(new Action(delegate
                {
                    // The list is replaced only on the UI thread, so the Tick handler and OnPaint
                    // do not see it half-filled.
                    BannerUrls.Clear();
                    BannerUrls.AddRange(urls);
                    bannerIndex = 0;
                    ShowBanner();
                    if (bannerTimer == null)
                    {
                        bannerTimer = new Timer();
                        bannerTimer.Interval = 5000;
                        bannerTimer.Tick += delegate
                        {
                            if (BannerUrls.Count == 0) return;
                            // With 3 banners, index 2 becomes (2 + 1) % 3 = 0, wrapping back to
                            // the first.
                            bannerIndex = (bannerIndex + 1) % BannerUrls.Count;
                            ShowBanner();
                        };
                    }
                    // Rotation runs only with two or more images; one image stays put, and none
                    // leaves the brand card.
                    bannerTimer.Enabled = BannerUrls.Count > 1;
                }));
            });
        }

        private static void ShowBanner()
        {
            if (form == null) return;
            // Clamps the index into range, so index 4 with 3 URLs gives 2; an empty list gives "",
            // which the view draws as the brand card.
            form.View.BannerUrl = BannerUrls.Count == 0
                ? "" : BannerUrls[Math.Max(0, Math.Min(bannerIndex, BannerUrls.Count - 1))];
            form.View.Invalidate();
        }

        /// <summary>
        /// Bounds are set only when a window is created, so a later change of displays does not
        /// move a window that already exists.
        /// </summary>
        private static void Ensure()
        {
            if (form != null && !form.IsDisposed) return;
            form = new ScreenForm();
            // The SECOND display. On a single screen this falls back to the top-right corner.
            var screens = Array.FindAll(Screen.AllScreens, s => !s.Primary);
            // On a single screen this is an 800 x 500 window whose right edge sits 20 px inside
            // the working area (Right − 820 + 800), 40 px from the top.
            Rectangle target = screens.Length > 0
                ? screens[0].Bounds
                : new Rectangle(Screen.PrimaryScreen.WorkingArea.Right - 820, 40, 800, 500);
            form.Bounds = target;
        }

        // ── the window ──────────────────────────────────────────────────────────

        private sealed class ScreenForm : Form
        {
            /// <summary>
            /// The one view, filling the form; the static methods reach it through form.View.
            /// </summary>
            public readonly CustomerView View = new CustomerView();

            public ScreenForm()
            {
                Text = "DalriBex";
                FormBorderStyle = FormBorderStyle.None;
                // Manual start position keeps the Bounds that Ensure assigns instead of letting
                // Windows place the form.
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                BackColor = Theme.Page;
                View.Dock = DockStyle.Fill;
                Controls.Add(View);
            }
            /// <summary>
            /// Showing the form does not take activation from the cashier's window.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*TOOLWINDOW — off the taskbar*/;
                    return cp;
                }
            }
            protected override void WndProc(ref Message m)
            {
                // A click here must never activate this window and pull focus off the cashier's
                // window. (WM_MOUSEACTIVATE)
                if (m.Msg == 0x0021) { m.Result = new IntPtr(3 /*MA_NOACTIVATE*/); return; }
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Draws everything in OnPaint from the two fields below, AppState.Cart and the CartMath
        /// totals; it holds no other state.
        /// </summary>
        private sealed class CustomerView : Control
        {
            /// <summary>The promotion image to show; empty = the brand card.</summary>
            public string BannerUrl = "";
            /// <summary>Zero or more = paid and showing change; negative = showing the amount due.</summary>
            public decimal Change = -1;

            public CustomerView()
            {
                // Double buffering with all painting in WM_PAINT lets every Invalidate redraw
                // without flicker, and ResizeRedraw repaints the whole control on resize.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                         | ControlStyles.OptimizedDoubleBuffer, true);
                // Not selectable, so the control does not take keyboard focus.
                SetStyle(ControlStyles.Selectable, false);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Theme.Page);
                int w = ClientSize.Width, h = ClientSize.Height;
                // A zero-sized client area would produce negative rectangles, so nothing beyond
                // the background is drawn.
                if (w <= 0 || h <= 0) return;

                // The order on the left, the promotion stage on the right.
                int pad = Math.Max(16, Math.Min(w, h) / 30);
                // Example for 1920 x 1080: pad = max(16, 1080 / 30) = 36, leftW = (1920 − 108) ×
                // 0.44 = 797, and the right stage is 1920 − 797 − 108 = 1015 px wide.
                int leftW = (int)((w - pad * 3) * 0.44);
                Rectangle left = new Rectangle(pad, pad, leftW, h - pad * 2);
                Rectangle right = new Rectangle(left.Right + pad, pad, w - leftW - pad * 3, h - pad * 2);

                PaintOrder(g, left);
                PaintStage(g, right);
            }

            private void PaintOrder(Graphics g, Rectangle card)
            {
                Theme.FillRound(g, Theme.Card, Theme.Line, card, 16);
                int x = card.X + 28, w = card.Width - 56, y = card.Y + 24;

                using (Font title = Theme.FontOf(18, FontStyle.Bold))
                    Theme.Text(g, Lang.T("win_your_order"), title, Theme.Ink,
                        new Rectangle(x, y, w, 40), TextFormatFlags.VerticalCenter);
                // The piece count is right-aligned in the same 40 px band as the title.
                using (Font muted = Theme.FontOf(11, FontStyle.Regular))
                    Theme.Text(g, string.Format(Lang.T("win_pieces"), CartMath.Count()), muted, Theme.Muted,
                        new Rectangle(x, y, w, 40), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                y += 56;

                using (var rule = new Pen(Theme.Line)) g.DrawLine(rule, x, y, x + w, y);

                // The bottom 150 px of the card are reserved for the total bar, and the item list
                // stops above it.
                int bottomBar = 150;
                int listBottom = card.Bottom - bottomBar;
                const int rowH = 62;
                List<CartLine> lines = AppState.Cart;

                if (lines.Count == 0)
                {
                    using (Font empty = Theme.FontOf(13, FontStyle.Regular))
                        Theme.Text(g, Lang.L("欢迎光临", "歡迎光臨", "Welcome"), empty, Theme.Subtle,
                            new Rectangle(x, y, w, listBottom - y), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    // For example, 400 px of list space fits (400 − 8) / 62 = 6 rows; at least one
                    // row is drawn even when the space is smaller.
                    int visible = Math.Max(1, (listBottom - y - 8) / rowH);
                    // With 10 lines and 6 visible, hidden = 4: the loop starts at index 4, so the
                    // last lines of the cart are shown, and "… +4" is drawn above them.
                    int hidden = Math.Max(0, lines.Count - visible);
                    int cy = y + 8;
                    using (Font name = Theme.FontOf(13, FontStyle.Bold))
                    using (Font sub = Theme.FontOf(10.5f, FontStyle.Regular))
                    using (Font money = Theme.FontOf(13, FontStyle.Bold))
                    using (var rule = new Pen(Theme.Line))
                    {
                        if (hidden > 0)
                            Theme.Text(g, "… +" + hidden.ToString(), sub, Theme.Subtle,
                                new Rectangle(x, y - 2, w, 14), TextFormatFlags.Right);
                        for (int i = hidden; i < lines.Count; i++)
                        {
                            CartLine c = lines[i];
                            // Items sold by weight show kilograms times the unit price; all others
                            // show quantity times EffectiveUnit.
                            string qty = c.OnlineType == "weight"
                                ? c.Weight + " kg × " + Money.Show(c.UnitPrice)
                                : c.Qty + " × " + Money.Show(c.EffectiveUnit);
                            // A discount caption is added only for values strictly between 0 and
                            // 100.
                            if (c.Discount > 0 && c.Discount < 100) qty += "   ·   " + DiscountDialog.Caption(c.Discount);
                            string total = Money.Show(c.LineTotal);
                            // The total column is measured per row, so the name and quantity text
                            // get the remaining width and end in an ellipsis instead of
                            // overlapping it.
                            int tw = TextRenderer.MeasureText(total, money).Width + 8;
                            Theme.Text(g, c.Title + (c.SkuText.Length > 0 ? "  " + c.SkuText : ""), name, Theme.Ink,
                                new Rectangle(x, cy + 8, w - tw, 26), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                            Theme.Text(g, qty, sub, Theme.Muted,
                                new Rectangle(x, cy + 34, w - tw, 20), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                            Theme.Text(g, total, money, Theme.Ink,
                                new Rectangle(x + w - tw, cy + 8, tw, 26), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                            // No separator is drawn under the last row.
                            if (i < lines.Count - 1) g.DrawLine(rule, x, cy + rowH - 1, x + w, cy + rowH - 1);
                            cy += rowH;
                        }
                    }
                }

                // The total is pinned to the bottom of the card — it is the one number that never moves.
                Rectangle bar = new Rectangle(card.X + 12, listBottom, card.Width - 24, bottomBar - 12);
                bool repaid = Change >= 0;
                Theme.FillRound(g, repaid ? Theme.OkSoft : Theme.Soft, Color.Transparent, bar, 12);
                decimal original = CartMath.Original(), due = CartMath.Due();
                using (Font small = Theme.FontOf(11, FontStyle.Regular))
                {
                    string lbl = repaid ? Lang.T("changeamount") : Lang.T("win_due");
                    Theme.Text(g, lbl, small, repaid ? Theme.Ok : Theme.Muted,
                        new Rectangle(bar.X + 20, bar.Y + 18, bar.Width - 40, 24), TextFormatFlags.VerticalCenter);
                    // The saving is shown only in amount-due mode, and only when it exceeds 0.004,
                    // which ignores sub-cent differences.
                    if (!repaid && original - due > 0.004m)
                        Theme.Text(g, Lang.L("已优惠 ", "已優惠 ", "You save ") + Money.Show(original - due), small, Theme.Ok,
                            new Rectangle(bar.X + 20, bar.Y + 18, bar.Width - 40, 24), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
                using (Font amount = Theme.FontOf(34, FontStyle.Bold))
                    Theme.Text(g, Money.Show(repaid ? Change : due), amount, repaid ? Theme.Ok : Theme.Ink,
                        new Rectangle(bar.X + 16, bar.Y + 44, bar.Width - 36, bar.Height - 52), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

            private void PaintStage(Graphics g, Rectangle stage)
            {
                using (var clip = Theme.Round(stage, 16))
                {
                    // A null image, whether there is no URL or ImageCache returns null, falls
                    // through to the gradient brand card.
                    Image banner = BannerUrl.Length > 0 ? ImageCache.Get(BannerUrl, this) : null;
                    if (banner != null)
                    {
                        var state = g.Save();
                        g.SetClip(clip);
                        using (var black = new SolidBrush(Theme.Dark)) g.FillRectangle(black, stage);
                        // Cover scaling uses the larger ratio, so the image fills the stage and
                        // the clip crops the overflow: a 1000 x 500 stage with an 800 x 800 image
                        // gives ratios 1.25 and 0.625, draws the image at 1000 x 1000 and crops
                        // 250 px from the top and from the bottom.
                        float ratio = Math.Max(stage.Width / (float)banner.Width, stage.Height / (float)banner.Height);
                        float bw = banner.Width * ratio, bh = banner.Height * ratio;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(banner, stage.X + (stage.Width - bw) / 2, stage.Y + (stage.Height - bh) / 2, bw, bh);
                        // Restoring removes the clip and the interpolation setting before the
                        // caller draws anything else.
                        g.Restore(state);
                        return;
                    }
                    using (var grad = new System.Drawing.Drawing2D.LinearGradientBrush(stage, Theme.Blue, Theme.BluePress, 60f))
                        g.FillPath(grad, clip);
                }
                Image logo = Brand.WhiteLogo();
                // The name is empty when no shop is loaded.
                string shop = AppState.Shop == null ? "" : AppState.Shop.Name;
                int midY = stage.Y + stage.Height / 2;
                if (logo != null)
                {
                    // The logo is at least 28 px tall or 1/12 of the stage height; its width keeps
                    // the aspect ratio and is capped at the stage width minus 80.
                    int lh = Math.Max(28, stage.Height / 12);
                    int lw = logo.Height > 0 ? logo.Width * lh / logo.Height : lh;
                    lw = Math.Min(lw, stage.Width - 80);
                    g.DrawImage(logo, new Rectangle(stage.X + (stage.Width - lw) / 2, midY - lh - 12, lw, lh));
                }
                using (Font name = Theme.FontOf(16, FontStyle.Regular))
                    Theme.Text(g, shop, name, Color.FromArgb(220, 230, 255),
                        new Rectangle(stage.X + 24, midY + 12, stage.Width - 48, 40),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
