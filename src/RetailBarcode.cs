/*
 * Picks the barcode symbology for retail labels and holds helpers the encoders share. Draw tries
 * Code128 first and falls back to Code39 when that returns null; SplitBarHeight divides a block
 * into bars and a text band.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DalriBex.Retail
{
    internal static class RetailBarcode
    {
        public static Bitmap Draw(string code, int blockHeight, int maxWidth, string humanBelow = null)
        {
            if (string.IsNullOrWhiteSpace(code) || blockHeight < 12 || maxWidth < 40) return null;
            string c = code.Trim();
            Bitmap b = Code128.Draw(c, blockHeight, maxWidth, humanBelow ?? c);
            if (b != null) return b;
            // Code39 gets the untrimmed code, which its own sanitizing trims, and it prints its
            // own text rather than humanBelow.
            return Code39.Draw(code, blockHeight, maxWidth);
        }
        internal static string DigitsOnly(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (char c in code) if (c >= '0' && c <= '9') b.Append(c);
            return b.ToString();
        }
        public static void SplitBarHeight(int blockHeight, out int barH, out int hriH, out float hriFontPt)
        {
            // Example: a 110 block gives a text band of 22, bars of 86 and an 11 pt font. A 12
            // block gives 16 + 28, so the bitmap can be taller than blockHeight.
            hriH = Math.Max(16, Math.Min(22, (int)(blockHeight * 0.22f)));
            barH = Math.Max(28, blockHeight - hriH - 2);
            hriFontPt = Math.Max(9f, Math.Min(12f, blockHeight * 0.1f));
        }
    }
}
