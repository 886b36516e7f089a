/*
 * Renders a receipt as a bitmap for a thermal paper width, from a ReceiptDocument and a
 * ReceiptConfig. Draw paints onto a tall blank canvas through a ReceiptPen: a cursor that lays out
 * text, rules and pictures top to bottom and moves its Y after each item. Draw then crops the
 * canvas to the height that was used. Body decides which sections appear from the config flags.
 * Sample supplies made-up data when no document is given, and Clone gives an independent copy of a
 * config for editing.
 */
using System;
using System.Drawing;
using Newtonsoft.Json;

namespace DalriBex.Retail
{
    internal static class ReceiptPainter
    {
        public static ReceiptConfig Clone(ReceiptConfig cfg)
        {
            // Deep copies a config by a Json.NET round trip, so changes to the copy never reach
            // the original. Only members that Json.NET serializes are carried over. A null config
            // gives a copy of the defaults.
            return JsonConvert.DeserializeObject<ReceiptConfig>(
                JsonConvert.SerializeObject(cfg ?? new ReceiptConfig()));
        }

        public static Bitmap Draw(ReceiptDocument doc, ReceiptConfig cfg)
        {
            // With no document, a preview is drawn from Sample. With no config, the shop's current
            // receipt settings are used.
            if (doc == null) doc = Sample();
            if (cfg == null) cfg = AppState.Receipt;
            // PaperType 0 gives a canvas 384 pixels wide; any other value gives 576.
            int canvasW = cfg.PaperType == 0 ? 384 : 576;
            // FontSize 0 or below means small (0.88), 2 or above means large (1.18), and anything
            // in between is normal. The name size works the same way with its own steps: 1.35,
            // 1.65 and 2.
            float fontScale = cfg.FontSize <= 0 ? 0.88f : cfg.FontSize >= 2 ? 1.18f : 1f;
            float nameScale = cfg.ShopNameSize <= 1 ? 1.35f : cfg.ShopNameSize >= 3 ? 2f : 1.65f;
            // The content is painted first on a canvas taller than any expected receipt. Its real
            // height is only known from the pen once painting ends.
            int canvasH = 8000;
            using (var probe = new Bitmap(canvasW, canvasH))
            {
                float y;
                using (var g0 = Graphics.FromImage(probe))
                {
                    g0.Clear(Color.White);
                    g0.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g0.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    // Base is the body font height in pixels. On 384-pixel paper at FontSize 1
                    // this is 21 × 1 = 21; at FontSize 0 it is 21 × 0.88 ≈ 18.5.
                    var pen = new ReceiptPen { G = g0, Width = canvasW,
                        Margin = canvasW == 384 ? 12 : 20,
                        Y = 16, Base = (canvasW == 384 ? 21f : 24f) * fontScale, Cfg = cfg };
                    // the thermal layout painted at this width
                    Body(pen, doc, cfg, nameScale);
                    // Adds blank feed lines at 1.2 × Base each, plus 8 pixels. With Base 21 and
                    // FeedLines 3, that is 75.6 + 8 = 83.6 pixels below the last item.
                    y = pen.Y + Math.Max(0, cfg.FeedLines) * pen.Base * 1.2f + 8;
                }
                // Crops the result to between 160 pixels and the full canvas height. The cropped
                // copy is a new bitmap and outlives the probe, which is disposed here.
                int bottom = Math.Max(160, Math.Min(probe.Height, (int)Math.Ceiling(y)));
                return probe.Clone(new Rectangle(0, 0, canvasW, bottom),
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }
        }

        /// <summary>
        /// Paints the sections in a fixed order: header, order info, lines, totals, barcode, QR
        /// code and footer. Each call moves w.Y down, so reordering calls reorders the receipt.
        /// </summary>
        static void Body(ReceiptPen w, ReceiptDocument doc, ReceiptConfig cfg, float nameScale)
        {
            // ---- header ----
            if (cfg.ShowTopLogo && AppState.Shop != null
                && !string.IsNullOrEmpty(AppState.Shop.LogoUrl))
                w.Picture(ImageCache.Get(AppState.Shop.LogoUrl, null), w.Width / 2, 110);
            if (cfg.ShowShopName) w.Center(doc.ShopName, nameScale, true);
            if (!string.IsNullOrWhiteSpace(cfg.HeaderNote)) w.Center(cfg.HeaderNote.Trim(), 0.95f, false);
            if (cfg.ShowPhone && !string.IsNullOrEmpty(doc.Phone))
                w.Center(Lang.T("win_phone") + " " + doc.Phone, 0.9f, false);
            w.Rule();

            // ---- order info ----
            if (cfg.ShowOrderNo && !string.IsNullOrEmpty(doc.OrderSn))
                w.Pair(Lang.T("win_order_no"), doc.OrderSn, 0.9f, false);
            if (cfg.ShowTime) w.Pair(Lang.T("win_time"), doc.When, 0.9f, false);
            if (cfg.ShowCashier && !string.IsNullOrEmpty(doc.Cashier))
                w.Pair(Lang.T("cashier"), doc.Cashier, 0.9f, false);
            if (cfg.ShowMember && !string.IsNullOrEmpty(doc.Member))
                w.Pair(Lang.T("win_member"), doc.Member, 0.9f, false);
            w.Rule();

            // ---- lines ----
            int pieces = 0;
            if (doc.Lines != null)
                foreach (var cart in doc.Lines)
                {
                    bool byWeight = cart.OnlineType == "weight";
                    // Like the hold list, a weight line counts as one piece toward the purchase
                    // quantity.
                    pieces += byWeight ? 1 : cart.Qty;
                    w.Left(cart.Title, 1f, true);
                    if (cfg.ShowItemCode && !string.IsNullOrEmpty(cart.Sn)) w.Left(cart.Sn, 0.8f, false);
                    // A weight line shows its weight and unit, with kg as the default unit, e.g.
                    // "0.856kg". A counted line shows e.g. "2 ×".
                    string qty = byWeight ? cart.Weight + (string.IsNullOrEmpty(cart.Unit) ? "kg" : cart.Unit)
                        : cart.Qty + " ×";
                    string price = Money.Show(cart.EffectiveUnit);
                    // Only real discounts (1 to 99) get a caption next to the price. With the
                    // English UI, 90 adds "(10% off)".
                    if (cfg.ShowDiscount && cart.Discount > 0 && cart.Discount < 100)
                        price += "  (" + DiscountDialog.Caption(cart.Discount) + ")";
                    w.Pair("  " + qty + " " + price, Money.Show(cart.LineTotal), 0.95f, false);
                    w.Gap(2f);
                }
            w.Rule();

            // ---- totals ----
            w.Pair(Lang.T("receipt_purchase_qty"), pieces.ToString(), 0.95f, false);
            w.Pair(Lang.T("receipt_subtotal"), Money.Show(doc.Total), 0.95f, false);
            if (cfg.ShowDiscount && doc.Discount > 0)
                w.Pair(Lang.T("receipt_discount_total"), "-" + Money.Show(doc.Discount), 0.95f, false);
            if (doc.Coupon > 0) w.Pair(Lang.T("receipt_coupon"), "-" + Money.Show(doc.Coupon), 0.95f, false);
            if (cfg.ShowGst && doc.Gst > 0) w.Pair("GST", Money.Show(doc.Gst), 0.95f, false);
            w.Gap(4f);
            w.Pair(Lang.T("receipt_total_due"), Money.Show(doc.Pay), 1.45f, true);
            w.Gap(4f);
            w.Pair(Lang.T("receipt_payment_details"), doc.PayType, 0.95f, false);
            // Tender and change appear only when the pay code contains "cash". The match is
            // ordinal and so case-sensitive.
            if (cfg.ShowChange && doc.PayCode != null && doc.PayCode.IndexOf("cash", StringComparison.Ordinal) >= 0)
            {
                w.Pair(Lang.T("win_tender"), Money.Show(doc.Tender), 0.95f, false);
                w.Pair(Lang.T("changeamount"), Money.Show(doc.Change), 1.05f, true);
            }
            if (doc.LocalOnly) { w.Gap(4f); w.Center(Lang.T("win_local_only"), 0.9f, true); }

            // ---- barcode + qr + footer ----
            if (cfg.ShowBarcode && !string.IsNullOrEmpty(doc.OrderSn))
            {
                w.Gap(2f);
                w.Rule();
                // The barcode may span the full printable width: 384 − 2 × 12 = 360 pixels on
                // narrow paper.
                int bw = w.Width - w.Margin * 2, bh = 112;
                using (Bitmap bc = RetailBarcode.Draw(doc.OrderSn, bh, bw, doc.OrderSn))
                    if (bc != null) w.Picture(bc, bw, bc.Height + 4);
            }
            if (cfg.ShowQr && AppState.Shop != null && !string.IsNullOrEmpty(AppState.Shop.ReceiptQr))
                w.Picture(ImageCache.Get(AppState.Shop.ReceiptQr, null), 180, 180);
            if (cfg.ShowFooter)
            {
                w.Gap(6f);
                w.Center(string.IsNullOrWhiteSpace(cfg.Footer) ? Lang.T("receipt_thank_you_footer") : cfg.Footer,
                    1f, false);
            }
        }

        /// <summary>
        /// Builds a preview receipt with made-up shop, cashier, member and line data. It shows a
        /// counted line, a weighed line and a discounted line, so that each receipt setting has
        /// something to act on.
        /// </summary>
        public static ReceiptDocument Sample()
        {
            var doc = new ReceiptDocument();
            doc.ShopName = CartMath.ShopTitle();
            doc.Phone = AppState.Shop != null && !string.IsNullOrEmpty(AppState.Shop.Phone)
                ? AppState.Shop.Phone : "400-000-0000";
            doc.Cashier = AppState.User == null ? "Admin"
                : (string.IsNullOrEmpty(AppState.User.Nickname) ? AppState.User.Username : AppState.User.Nickname);
            doc.When = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            doc.OrderSn = "W" + DateTime.Now.ToString("yyyyMMdd") + "0001";
            doc.PayCode = "cash";
            doc.PayType = Lang.T("cash");
            doc.Member = Lang.Current == "en" ? "Alex  ****8000" : "张三  ****8000";
            doc.Lines = new System.Collections.Generic.List<CartLine>();
            doc.Lines.Add(new CartLine { Title = Lang.Current == "en" ? "Sparkling water 500ml" : "苏打水 500ml",
                Qty = 2, UnitPrice = 4.5m, Discount = 100, Sn = "6901234567892" });
            doc.Lines.Add(new CartLine { Title = Lang.Current == "en" ? "Fresh apples" : "红富士苹果",
                OnlineType = "weight", Weight = "0.856", Unit = "kg", UnitPrice = 12.8m, Discount = 100, Sn = "2000001" });
            doc.Lines.Add(new CartLine { Title = Lang.Current == "en" ? "Whole wheat bread" : "全麦吐司",
                Qty = 1, UnitPrice = 16, Discount = 90, Sn = "6909876543210" });
            decimal total = 0, pay = 0;
            // Total adds the lines' original totals, and Pay adds their totals after discounts.
            // The receipt discount is the difference between the two.
            foreach (var l in doc.Lines) { total += l.OriginalTotal; pay += l.LineTotal; }
            doc.Total = total;
            doc.Pay = pay;
            doc.Discount = total - pay;
            doc.Gst = CartMath.GstOf(pay);
            // Tender is Pay rounded up to the next multiple of 10. Pay 33.35 gives tender 40 and
            // change 6.65. A Pay that is already a multiple of 10 gives zero change.
            doc.Tender = Math.Ceiling(pay / 10m) * 10m;
            doc.Change = doc.Tender - pay;
            return doc;
        }

        /// <summary>Drawing cursor used while composing a receipt.</summary>
        sealed class ReceiptPen
        {
            /// <summary>
            /// G is the surface being painted, Width the canvas width and Margin the left and right
            /// inset.
            /// </summary>
            public Graphics G;
            public int Width, Margin;
            /// <summary>
            /// Y is the cursor for the next item, and Base the font height in pixels that all
            /// scales multiply.
            /// </summary>
            public float Y, Base;
            public ReceiptConfig Cfg;
            public Font Font(float scale, bool bold)
            {
                // Returns a new Font each time, and the caller must dispose it. The size is in
                // pixels, so it does not depend on the screen's DPI.
                return new System.Drawing.Font(Theme.Family, Base * scale,
                    bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel);
            }
            public void Gap(float px) { Y += px; }
            public void Center(string text, float scale, bool bold)
            {
                if (string.IsNullOrEmpty(text)) return;
                using (var font = Font(scale, bold))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center })
                {
                    // Text is measured with wrapping at the printable width. Y then moves by the
                    // wrapped height plus 2, so long text takes several lines instead of being
                    // cut.
                    var r = new RectangleF(Margin, Y, Width - Margin * 2, 2000);
                    var s = G.MeasureString(text, font, (int)r.Width, fmt);
                    G.DrawString(text, font, Brushes.Black, r, fmt);
                    Y += s.Height + 2;
                }
            }
            public void Left(string text, float scale, bool bold)
            {
                if (string.IsNullOrEmpty(text)) return;
                using (var font = Font(scale, bold))
                {
                    var r = new RectangleF(Margin, Y, Width - Margin * 2, 2000);
                    var s = G.MeasureString(text, font, (int)r.Width);
                    G.DrawString(text, font, Brushes.Black, r);
                    Y += s.Height + 2;
                }
            }
            /// <summary>
            /// The right-hand text keeps its natural width and is drawn flush to the right margin.
            /// The left-hand text wraps within what remains, less an 8-pixel gap, and never
            /// narrower than 40. On 384 paper with a 60-pixel amount: 384 − 24 − 60 − 8 = 292.
            /// </summary>
            public void Pair(string left, string right, float scale, bool bold)
            {
                using (var font = Font(scale, bold))
                {
                    var rs = G.MeasureString(right ?? "", font);
                    float w = Math.Max(40, Width - Margin * 2 - rs.Width - 8);
                    var ls = G.MeasureString(left ?? "", font, (int)w);
                    G.DrawString(left ?? "", font, Brushes.Black, new RectangleF(Margin, Y, w, ls.Height + 2));
                    G.DrawString(right ?? "", font, Brushes.Black, Width - Margin - rs.Width, Y);
                    // The row takes the height of the taller side, so a wrapped left label pushes
                    // the next row down.
                    Y += Math.Max(ls.Height, rs.Height) + 2;
                }
            }
            public void Rule()
            {
                // Leaves 0.35 × Base above the divider and 0.55 × Base below it. With Base 21 that
                // is about 7.4 + 11.6 pixels in all.
                Y += Base * 0.35f;
                // Snaps the line to a half-pixel so it falls on whole pixel rows instead of
                // smearing across two.
                float line = (int)Y + 0.5f;
                switch (Cfg.Divider)
                {
                    case 1: using (var p = new Pen(Color.Black, 2))
                            G.DrawLine(p, Margin, line, Width - Margin, line); break;
                    case 2: using (var p = new Pen(Color.Black, 1.5f))
                            { G.DrawLine(p, Margin, line - 2, Width - Margin, line - 2);
                              G.DrawLine(p, Margin, line + 2, Width - Margin, line + 2); } break;
                    case 3: using (var p = new Pen(Color.Black, 2))
                            { p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                              G.DrawLine(p, Margin, line, Width - Margin, line); } break;
                    default: using (var p = new Pen(Color.Black, 2))
                            { p.DashPattern = new[] { 4f, 3f };
                              G.DrawLine(p, Margin, line, Width - Margin, line); } break;
                }
                Y += Base * 0.55f;
            }
            /// <summary>
            /// Scales the image down to fit maxW and then maxH, keeping its aspect ratio, and never
            /// enlarges it. For example, 400×200 with maxW 192 and maxH 110 becomes 192×96. The
            /// image is centred across the canvas, and Y moves by its height plus 6.
            /// </summary>
            public void Picture(Image picture, int maxW, int maxH)
            {
                if (picture == null) return;
                int w = Math.Min(picture.Width, maxW);
                // Math.Max(1, ...) guards the integer division against a zero width or height.
                int h = picture.Height * w / Math.Max(1, picture.Width);
                if (h > maxH)
                {
                    w = w * maxH / Math.Max(1, h);
                    h = maxH;
                }
                G.DrawImage(picture, (Width - w) / 2, (int)Y, w, h);
                Y += h + 6;
            }
        }
    }
}
