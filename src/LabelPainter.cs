/*
 * Paints a product label bitmap at a fixed 8 dots per millimetre. Text rows for shop, product
 * title and price are stacked down from the top margin, and a bottom band is kept for a barcode
 * drawn through RetailBarcode.Draw. The barcode is shrunk if it comes out wider than the label.
 * Font sizes scale with the label size, and the caller owns the returned bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace DalriBex.Retail
{
    internal static class LabelPainter
    {
        public const int DotsPerMm = 8;

        /// <summary>
        /// Caps the shop name by label width: up to 40 mm allows 10 characters, up to 50 mm 14, and
        /// wider labels 18. A longer name keeps max − 1 characters plus an ellipsis, so 12
        /// characters on a 40 mm label become 9 plus "…".
        /// </summary>
        private static string TrimShop(string shop, int widthMm)
        {
            shop = (shop ?? "").Trim();
            if (shop.Length == 0) return shop;
            int max = widthMm <= 40 ? 10 : (widthMm <= 50 ? 14 : 18);
            if (shop.Length <= max) return shop;
            return shop.Substring(0, Math.Max(1, max - 1)) + "…";
        }

        public static Bitmap Draw(Product p, LabelConfig cfg, string shop)
        {
            // Zero or negative sizes fall back to a 40 × 30 mm label.
            int mm = cfg.WidthMm <= 0 ? 40 : cfg.WidthMm;
            int hmm = cfg.HeightMm <= 0 ? 30 : cfg.HeightMm;
            int w = Dots(mm), h = Dots(hmm);
            // The font factor is the smaller of width/40 and height/30, clamped to 0.88–1.35. A 50
            // × 30 mm label gives 1.0 and 60 × 40 mm gives 1.33.
            float scale = Math.Max(0.88f, Math.Min(1.35f, Math.Min(mm / 40f, hmm / 30f)));
            // 2mm margin; text stacks from the top, the bottom band is reserved for the barcode.
            int margin = Math.Max(14, Dots(2));
            int inner = w - margin * 2;
            shop = TrimShop(shop, mm);
            // The barcode band is 46% of the height on labels up to 30 mm tall and 42% otherwise.
            // A 40 × 30 mm label is 320 × 240 dots with a band of 110, so barTop = 240 − 16 − 110
            // = 114.
            int barBlock = (int)(h * (hmm <= 30 ? 0.46f : 0.42f));
            int barTop = h - margin - barBlock;
            Bitmap bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                StringFormat noWrap = new StringFormat {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Near,
                    Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = StringFormatFlags.NoWrap
                };
                StringFormat wrap = new StringFormat {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Near,
                    Trimming = StringTrimming.EllipsisWord,
                    FormatFlags = StringFormatFlags.LineLimit
                };
                // Stack shop, name and price from the top margin.
                float yCursor = margin;
                if (cfg.ShowShop) {
                    using (Font f = Theme.FontOf(11f * scale, FontStyle.Regular))
                    using (SolidBrush brush = new SolidBrush(Color.Black)) {
                        RectangleF rect = new RectangleF(margin, yCursor, inner, f.GetHeight(g) + 2);
                        g.DrawString(shop ?? "", f, brush, rect, noWrap);
                        yCursor += rect.Height + 1;
                    }
                }
                using (Font name = Theme.FontOf(18f * scale, FontStyle.Bold))
                using (SolidBrush brush = new SolidBrush(Color.Black)) {
                    // A null product prints a fixed placeholder title here and a zero price below.
                    string title = p == null ? "商品" : p.DisplayTitle;
                    // The title gets 52% of the height left between the cursor and the barcode
                    // band, but never less than 30 dots.
                    float nameBlock = Math.Max(30, (barTop - yCursor) * 0.52f);
                    RectangleF rect = new RectangleF(margin, yCursor, inner, nameBlock);
                    wrap.FormatFlags |= StringFormatFlags.LineLimit;
                    g.DrawString(title, name, brush, rect, wrap);
                    yCursor += nameBlock + 1;
                }
                if (cfg.ShowPrice) {
                    using (Font price = Theme.FontOf(22f * scale, FontStyle.Bold))
                    using (SolidBrush brush = new SolidBrush(Color.Black)) {
                        string text = p == null ? Money.Show(0) : Money.Show(Money.Parse(p.Price));
                        // The unit is appended as "/unit" only when ShowUnit is set and the
                        // product has a non-empty Unit.
                        if (cfg.ShowUnit && p != null && !string.IsNullOrEmpty(p.Unit)) text += "/" + p.Unit;
                        RectangleF rect = new RectangleF(margin, yCursor, inner, price.GetHeight(g) + 2);
                        g.DrawString(text, price, brush, rect, noWrap);
                        yCursor += rect.Height + 2;
                    }
                }
                if (cfg.ShowBarcode && p != null && !string.IsNullOrEmpty(p.ScanCode)) {
                    int quiet = Math.Max(4, Dots(1));
                    // Leaves an 8-dot quiet margin on each side, since Dots(1) is 8. The barcode
                    // classes never use fewer than 2 pixels per module, so their image can exceed
                    // this width.
                    int maxBarW = Math.Max(40, w - quiet * 2);
                    using (Bitmap bar = RetailBarcode.Draw(p.ScanCode, barBlock, maxBarW, p.ScanCode)) {
                        if (bar != null) {
                            int bw = bar.Width, bh = bar.Height;
                            // Height shrinks by the same ratio. A 340 × 110 image fitted into 304
                            // dots becomes 304 × 98 (110 × 304 / 340, truncated), then is centred
                            // across the label (x = 8) and within the band (6 dots down).
                            if (bw > maxBarW) { // shrink only when too wide
                                bw = maxBarW;
                                bh = Math.Max(1, bar.Height * maxBarW / Math.Max(1, bar.Width));
                            }
                            int x = Math.Max(quiet, (w - bw) / 2);
                            int y = barTop + Math.Max(0, (barBlock - bh) / 2);
                            // Nearest-neighbour sampling keeps bar edges hard when the image is
                            // shrunk; an unshrunk image is copied pixel for pixel.
                            g.InterpolationMode = InterpolationMode.NearestNeighbor;
                            g.PixelOffsetMode = PixelOffsetMode.Half;
                            if (bw == bar.Width && bh == bar.Height)
                                g.DrawImageUnscaled(bar, x, y);
                            else
                                g.DrawImage(bar, new Rectangle(x, y, bw, bh));
                        }
                    }
                }
                // These formats are not in using blocks, so they are disposed here by hand.
                noWrap.Dispose();
                wrap.Dispose();
            }
            return bmp;
        }

        /// <summary>
        /// The floor of 8 means a size of 0 or less still yields one millimetre of dots.
        /// </summary>
        public static int Dots(int mm)
        {
            // Fixed 8 dots/mm on every target.
            return Math.Max(8, mm * DotsPerMm);
        }

        /// <summary>
        /// Returns the same result as Dots.
        /// </summary>
        public static int Mm(int mm) { return Dots(mm); }
    }
}
