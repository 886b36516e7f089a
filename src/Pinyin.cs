/*
 * Builds a lowercase initials string from text. ASCII letters and digits pass through lowercased
 * and other ASCII is dropped. Other characters are encoded as GB2312, and their two bytes are
 * turned into a code that is matched against Bounds.
 */
using System;
using System.Text;

namespace DalriBex.Retail {
    // First pinyin letter of GB2312 hanzi, looked up by code range.
    internal static class Pinyin {
        /// <summary>
        /// Ascending lower bounds: a code in [Bounds[i], Bounds[i+1]) gets Letters[i]. For example,
        /// 1700 lies between 1637 and 1833 and yields 'c'.
        /// </summary>
        private static readonly int[] Bounds = {
            1601, 1637, 1833, 2078, 2274, 2302, 2433, 2594,
            2787, 3106, 3212, 3472, 3635, 3722, 3730, 3858,
            4027, 4086, 4390, 4558, 4684, 4925, 5249, 5590
        };
        private const string Letters = "abcdefghjklmnopqrstwxyz";

        public static string Initials(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder b = new StringBuilder();
            foreach (char c in text) {
                string i = Initial(c);
                if (i.Length > 0) b.Append(i);
            }
            return b.ToString();
        }

        private static string Initial(char c) {
            if (c < 128) return char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c).ToString() : "";
            try {
                byte[] g = Encoding.GetEncoding("GB2312").GetBytes(c.ToString());
                if (g.Length < 2) return "";
                // Each byte minus 160 gives a row and a column, combined as row * 100 + column.
                int code = (g[0] - 160) * 100 + (g[1] - 160);
                if (code < Bounds[0] || code > 5590) return "";
                for (int i = 0; i < Bounds.Length; i++) {
                    int hi = i + 1 < Bounds.Length ? Bounds[i + 1] : 5591;
                    if (code >= Bounds[i] && code < hi) return Letters[i].ToString();
                }
            } catch { }
            return "";
        }
    }
}
