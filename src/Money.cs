using System;
using System.Globalization;

namespace DalriBex.Retail
{
    /// <summary>
    /// Money never touches floats.  binary doubles drift by a cent on repeating decimals and a drifted cent at a
    /// retail till is a wrong receipt, so amounts stay exact all the way to division and convert once, at the edge.
    /// </summary>
    internal static class Money
    {
        public static decimal Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return 0m;
            raw = raw.Trim();
            // Commas are thousands unless the culture writes a decimal comma and there is no point.
            if (raw.IndexOf('.') >= 0 || CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ",") raw = raw.Replace(",", "");
            decimal value;
            // "1,234.50" reaches this parse as "1234.50" and gives 1234.50. With AllowThousands
            // removed, a comma that was kept, as in "12,50", fails here and falls through to the
            // culture parse, which gives 12.50.
            if (decimal.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)) return value;
            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out value)) return value;
            // Input that is blank or that neither parse accepts reads as zero instead of throwing.
            return 0m;
        }

        /// <summary>
        /// Always two places with a dot: 5 prints as "5.00".
        /// </summary>
        public static string Text(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        public static string Symbol()
        {
            string code = (AppState.Device.Currency ?? "CNY").ToUpperInvariant();
            if (code == "USD") return "$";
            if (code == "EUR") return "€";
            if (code == "GBP") return "£";
            if (code == "THB") return "฿";
            if (code == "RUB") return "₽";
            if (code == "SGD") return "S$";
            if (code == "MYR") return "RM";
            if (code == "MXN") return "MX$";
            if (code == "AED") return "AED ";
            if (code == "HKD") return "HK$";
            if (code == "TWD") return "NT$";
            // An unset or unlisted currency code shows "¥".
            return "¥";
        }

        public static string Show(decimal value) => Symbol() + Text(value);
    }
}
