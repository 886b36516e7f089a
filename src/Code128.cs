using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DalriBex.Retail
{
    // Code 128 barcode (code set B, code set C for runs of digits) with the text printed below.
    internal static class Code128
    {
        // Bar/space widths of symbols 0..105; each symbol is 11 modules and starts with a bar.
        private static readonly string[] Patterns = {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232"
        };
        private const string StopPattern = "2331112";
        private const int CodeC = 99, CodeB = 100, StartB = 104, StartC = 105;
        private const int QuietModules = 10;

        /// <summary>
        /// Returns null when the text can't be encoded or maxWidth allows less than one pixel per
        /// module; otherwise the bars are drawn at 1 to 3 pixels per module.
        /// </summary>
        public static Bitmap Draw(string text, int blockHeight, int maxWidth, string humanBelow)
        {
            List<int> symbols = Symbols(text);
            if (symbols == null) return null;
            // Every symbol is 11 modules, the stop pattern 13 and each quiet zone 10. For "A":
            // start, 'A' and check make 3 symbols, so 33 + 13 + 20 = 66 modules.
            int modules = symbols.Count * 11 + 13 + 2 * QuietModules;
            // Integer division, so any width left over stays as white at the right.
            int scale = Math.Min(3, maxWidth / modules);
            if (scale < 1) return null;
            int imgW = modules * scale;
            int barH, hriH; float fontPt;
            RetailBarcode.SplitBarHeight(blockHeight, out barH, out hriH, out fontPt);
            Bitmap bmp = new Bitmap(imgW, barH + hriH);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.None;
                g.PixelOffsetMode = PixelOffsetMode.None;
                using (SolidBrush dark = new SolidBrush(Color.Black))
                {
                    // Bars start after the left quiet zone; the right quiet zone is the width left
                    // unpainted after the stop pattern.
                    int x = QuietModules * scale;
                    foreach (int s in symbols) x = DrawPattern(g, dark, Patterns[s], x, scale, barH);
                    DrawPattern(g, dark, StopPattern, x, scale, barH);
                }
                using (Font font = Theme.FontOf(fontPt, FontStyle.Bold))
                using (SolidBrush dark = new SolidBrush(Color.Black))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near })
                {
                    // A non-empty humanBelow replaces the encoded text in the caption.
                    string human = string.IsNullOrEmpty(humanBelow) ? text : humanBelow;
                    g.DrawString(human, font, dark, new RectangleF(0, barH + 1, imgW, hriH), sf);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Symbol values from the start symbol to the check symbol (the stop is not
        /// included); null when the text is empty or holds a character outside 32..126.
        /// </summary>
        internal static List<int> Symbols(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (char c in text)
                if (c < 32 || c > 126) return null;

            List<int> s = new List<int>();
            int n = text.Length;
            int lead = DigitRun(text, 0);
            // Starts in set C only for a leading run of four or more digits, or when the whole
            // text is an even number of digits. "12" gives start C and one symbol; "123" starts in
            // set B.
            bool setC = lead >= 4 || (lead == n && n % 2 == 0);
            s.Add(setC ? StartC : StartB);
            int i = 0;
            while (i < n)
            {
                if (setC)
                {
                    // A lone trailing digit or a non-digit ends set C, and the loop goes back to
                    // set B without consuming a character.
                    if (DigitRun(text, i) >= 2)
                    {
                        // Two digits make one symbol, 00 to 99.
                        s.Add((text[i] - '0') * 10 + (text[i + 1] - '0'));
                        i += 2;
                    }
                    else
                    {
                        s.Add(CodeB);
                        setC = false;
                    }
                    continue;
                }
                int run = DigitRun(text, i);
                if (run >= 4)
                {
                    // An odd run leaves its first digit in set B so the rest pair up.
                    if (run % 2 == 1) { s.Add(text[i] - 32); i++; }
                    s.Add(CodeC);
                    setC = true;
                    continue;
                }
                // A set B value is the character code minus 32, so space is 0 and '~' is 94.
                s.Add(text[i] - 32);
                i++;
            }

            // The start symbol has weight 1 and each later symbol is weighted by its position. For
            // "A": 104 + 33 × 1 = 137, and 137 % 103 = 34.
            int sum = s[0];
            for (int k = 1; k < s.Count; k++) sum += s[k] * k;
            s.Add(sum % 103);
            return s;
        }

        /// <summary>
        /// Counts consecutive ASCII digits from 'from'; 0 at the end of the text or at a non-digit.
        /// </summary>
        private static int DigitRun(string text, int from)
        {
            int i = from;
            while (i < text.Length && text[i] >= '0' && text[i] <= '9') i++;
            return i - from;
        }

        // Draws one bar/space pattern at x and returns the x after it.
        private static int DrawPattern(Graphics g, Brush dark, string widths, int x, int scale, int barH)
        {
            for (int j = 0; j < widths.Length; j++)
            {
                // Elements alternate bar and space, starting with a bar; each width is 1 to 4
                // modules. The stop pattern's seventh element is its closing bar.
                int w = (widths[j] - '0') * scale;
                if (j % 2 == 0) g.FillRectangle(dark, x, 0, w, barH);
                x += w;
            }
            return x;
        }
    }
}
