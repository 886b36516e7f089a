/*
 * Turns text into a Code 39 bitmap. Sanitize keeps only the characters found in Alphabet. Draw
 * then builds one string of element widths from Patterns, framed by the start/stop pattern, paints
 * the bars, and prints the sanitized text in the band that RetailBarcode.SplitBarHeight sets aside
 * below them. It returns null when nothing encodable remains or the size limits are too small.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;

namespace DalriBex.Retail
{
    // Code 39 barcode with the text printed below. Each pattern is nine elements, bar and space in turn,
    // 1 for wide; the last one is the start/stop '*'.
    internal static class Code39
    {
        /// <summary>
        /// Position in this string is the index into Patterns, so the two must stay in the same
        /// order. The extra last pattern, start/stop, has no Alphabet entry, so '*' in the input is
        /// dropped rather than encoded.
        /// </summary>
        private static readonly string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
        private static readonly string[] Patterns = {
            "000110100", "100100001", "001100001", "101100000", "000110001", "100110000", "001110000",
            "000100101", "100100100", "001100100", "100001001", "001001001", "101001000", "000011001",
            "100011000", "001011000", "000001101", "100001100", "001001100", "000011100", "100000011",
            "001000011", "101000010", "000010011", "100010010", "001010010", "000000111", "100000110",
            "001000110", "000010110", "110000001", "011000001", "111000000", "010010001", "110010000",
            "011010000", "010000101", "110000100", "011000100", "010101000", "010100010", "010001010",
            "000101010", "010010100"
        };

        public static Bitmap Draw(string text, int blockHeight, int maxWidth)
        {
            string clean = Sanitize(text);
            // Sanitizing can empty the text, for example one made only of punctuation, and then no
            // image is made. The size floors match those RetailBarcode.Draw checks.
            if (clean.Length == 0 || blockHeight < 12 || maxWidth < 40) return null;
            StringBuilder bits = new StringBuilder();
            bits.Append(Patterns[Patterns.Length - 1]);
            // One '0' after every pattern except the last keeps each pattern starting on an even
            // index: 9 elements plus the gap is 10. That is what lets the drawing loop treat every
            // even index as a bar.
            bits.Append('0');
            for (int i = 0; i < clean.Length; i++) {
                int idx = Alphabet.IndexOf(clean[i]);
                if (idx < 0) continue;
                bits.Append(Patterns[idx]);
                bits.Append('0');
            }
            bits.Append(Patterns[Patterns.Length - 1]);
            string pattern = bits.ToString();
            // Starts at 20 for a quiet zone of ten narrow modules on each side, since drawing
            // begins at 10 * scale. A pattern with k wide elements then adds 9 + 2k modules.
            int modules = 20;
            foreach (char f in pattern) modules += f == '1' ? 3 : 1;   // a wide element is three narrow ones
            // Scale is 2 or 3 pixels per narrow module. For 100 modules, maxWidth 250 gives 2 and
            // 400 gives 4, capped to 3. Maxwidth 150 gives 1, raised to 2, so the image can come
            // out wider than maxWidth and a caller such as LabelPainter must shrink it.
            int scale = Math.Max(2, Math.Min(3, maxWidth / modules));
            int imgW = Math.Max(modules * scale, 20);
            int barH, hriH; float fontPt;
            RetailBarcode.SplitBarHeight(blockHeight, out barH, out hriH, out fontPt);
            Bitmap bmp = new Bitmap(imgW, barH + hriH);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.None;
                using (SolidBrush dark = new SolidBrush(Color.Black)) {
                    // Bars at the even elements; the '0' between characters is a narrow space.
                    for (int i = 0, x = 10 * scale; i < pattern.Length; i++) {
                        int width = (pattern[i] == '1' ? 3 : 1) * scale;
                        if (i % 2 == 0) g.FillRectangle(dark, x, 0, width, barH);
                        x += width;
                    }
                }
                using (Font font = Theme.FontOf(fontPt, FontStyle.Bold))
                using (SolidBrush dark = new SolidBrush(Color.Black))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near }) {
                    // The printed text is the cleaned, uppercased string, not the caller's
                    // original.
                    g.DrawString(clean, font, dark, new RectangleF(0, barH + 1, imgW, hriH), sf);
                }
            }
            return bmp;
        }

        private static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder b = new StringBuilder();
            // Example: " ab_c " becomes "ABC"; the underscore is not in Alphabet and is dropped.
            string up = text.Trim().ToUpperInvariant();
            for (int i = 0; i < up.Length; i++) {
                char c = up[i];
                if (Alphabet.IndexOf(c) >= 0) b.Append(c);
            }
            return b.ToString();
        }
    }
}
