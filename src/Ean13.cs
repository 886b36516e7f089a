/*
 * Draws an EAN-13 barcode with the digits printed below it. The input is reduced to digits, the
 * first twelve are kept, and a freshly computed check digit is appended. The 95-module bit string
 * is built from the L, G and R tables between guard patterns and painted at scale pixels per
 * module inside 12-module quiet zones. It returns null with fewer than twelve digits.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;

namespace DalriBex.Retail
{
    // EAN-13 barcode with the digits printed below.
    internal static class Ean13
    {
        /// <summary>
        /// L and G code digits two to seven, R codes digits eight to thirteen; each table is
        /// indexed by digit value.
        /// </summary>
        private static readonly string[] L = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        private static readonly string[] G = { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
        private static readonly string[] R = { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
        /// <summary>
        /// Indexed by the first digit, each row says which of the six left digits use G instead of
        /// L. This choice is how the first digit is carried; it gets no bars of its own.
        /// </summary>
        private static readonly string[][] Parity = {
            new[] { "L","L","L","L","L","L" }, new[] { "L","L","G","L","G","G" }, new[] { "L","L","G","G","L","G" },
            new[] { "L","L","G","G","G","L" }, new[] { "L","G","L","L","G","G" }, new[] { "L","G","G","L","L","G" },
            new[] { "L","G","G","G","L","L" }, new[] { "L","G","L","G","L","G" }, new[] { "L","G","L","G","G","L" },
            new[] { "L","G","G","L","G","L" }
        };
        private const int QuietModules = 12;

        public static Bitmap Draw(string digits, int blockHeight, int maxWidth, string humanBelow)
        {
            digits = RetailBarcode.DigitsOnly(digits);
            if (digits.Length < 12) return null;
            // Digits after the twelfth are dropped, including a supplied check digit. The check
            // digit is always recomputed, so a wrong one on input is replaced silently.
            string twelve = digits.Substring(0, 12);
            digits = twelve + CheckDigit(twelve).ToString();
            StringBuilder bits = new StringBuilder();
            bits.Append("101");
            int first = digits[0] - '0';
            if (first < 0 || first > 9) return null;
            string[] parity = Parity[first];
            for (int i = 1; i <= 6; i++) {
                int n = digits[i] - '0';
                if (n < 0 || n > 9) return null;
                bits.Append(parity[i - 1] == "G" ? G[n] : L[n]);
            }
            bits.Append("01010");
            for (int i = 7; i <= 12; i++) {
                int n = digits[i] - '0';
                if (n < 0 || n > 9) return null;
                bits.Append(R[n]);
            }
            bits.Append("101");
            string pattern = bits.ToString();
            // The pattern is 3 + 42 + 5 + 42 + 3 = 95 modules, plus 24 quiet modules, giving 119.
            // Maxwidth 300 gives scale 2 and a 238-pixel image, and 360 gives 3. Below 238 the
            // scale is still 2, so the image is wider than maxWidth.
            int modules = pattern.Length + 24;
            int scale = Math.Max(2, Math.Min(3, maxWidth / modules));
            int imgW = modules * scale;
            int barH, hriH; float fontPt;
            RetailBarcode.SplitBarHeight(blockHeight, out barH, out hriH, out fontPt);
            Bitmap bmp = new Bitmap(imgW, barH + hriH);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.None;
                g.PixelOffsetMode = PixelOffsetMode.None;
                using (SolidBrush dark = new SolidBrush(Color.Black)) {
                    int left = QuietModules * scale;
                    // Each '1' becomes a scale-wide rectangle; neighbouring ones touch and form
                    // the wider bars.
                    for (int i = 0; i < pattern.Length; i++)
                        if (pattern[i] == '1') g.FillRectangle(dark, left + i * scale, 0, scale, barH);
                }
                using (Font font = Theme.FontOf(fontPt, FontStyle.Bold))
                using (SolidBrush dark = new SolidBrush(Color.Black))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near }) {
                    string human = RetailBarcode.DigitsOnly(humanBelow);
                    // humanBelow is reduced to digits; if none remain, the 13 encoded digits are
                    // printed instead.
                    if (human.Length == 0) human = digits;
                    g.DrawString(human, font, dark, new RectangleF(0, barH + 1, imgW, hriH), sf);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Weights alternate 1 and 3 from the first digit. For 400638133393 the weight-1 digits sum
        /// to 20 and the weight-3 digits sum to 23, giving 69, for a total of 89, so the check is
        /// (10 − 9) % 10 = 1. The final % 10 turns a total ending in 0 into 0 rather than 10.
        /// </summary>
        private static int CheckDigit(string twelve)
        {
            int sum = 0;
            for (int i = 0; i < 12; i++) {
                int n = twelve[i] - '0';
                sum += (i % 2 == 0) ? n : n * 3;
            }
            return (10 - (sum % 10)) % 10;
        }
    }
}
