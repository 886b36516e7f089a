/*
 * Computes cart totals and builds order and receipt data from the live cart in AppState. The
 * totals form a chain: LineDue sums line totals, AfterOff applies the whole-order percentage, and
 * Due subtracts coupon and promotion. BuildOrder and ToReceipt read that chain together with
 * Original, so all of them must see the same cart and fee fields. AddProduct and
 * RemoveByStockError change the cart, and the other methods only read it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    internal static class CartMath
    {
        /// <summary>
        /// Sums each line's OriginalTotal with no rounding, giving the pre-discount total used by
        /// orders and receipts.
        /// </summary>
        public static decimal Original()
        {
            decimal t = 0;
            foreach (CartLine l in AppState.Cart) t += l.OriginalTotal;
            return t;
        }

        /// <summary>Sum of per-line charges, before the whole-order percentage
        /// and before coupon/promotion. The sum is rounded to 2 dp once.</summary>
        public static decimal LineDue()
        {
            decimal t = 0;
            foreach (CartLine l in AppState.Cart) t += l.LineTotal;
            return Math.Round(t, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>LineDue after the whole-order percentage, still before coupon/promotion.</summary>
        public static decimal AfterOff()
        {
            decimal due = LineDue();
            int n = AppState.OrderOffPercent;
            // The percentage is clamped to 0 to 99, so the order can never be fully zeroed this
            // way; for example LineDue 123.45 at 10% gives 123.45 × 90 / 100 = 111.105, rounded to
            // 111.11.
            if (n < 0) n = 0;
            if (n > 99) n = 99;
            if (n > 0)
                due = Math.Round(due * (100 - n) / 100m, 2, MidpointRounding.AwayFromZero);
            return due;
        }

        public static decimal Due()
        {
            // Coupon and promotion come off after the percentage and the result is floored at
            // zero; for example 111.11 minus a 5 coupon and no promotion gives 106.11.
            decimal d = AfterOff() - AppState.CouponFee - AppState.PromoFee;
            if (d < 0) d = 0;
            return Math.Round(d, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Sum of line quantities, weighing lines counted as 1.</summary>
        public static int Count()
        {
            return Count(AppState.Cart);
        }

        public static int Count(IList<CartLine> lines)
        {
            if (lines == null) return 0;
            int n = 0;
            foreach (CartLine line in lines)
            {
                if (line == null) continue;
                // A weighed line adds 1 whatever its Qty, so lines of Qty 2 and 3 plus one weighed
                // line count as 6.
                if (line.OnlineType == "weight") n += 1;
                else n += line.Qty;
            }
            return n;
        }

        /// <summary>
        /// Removes cart lines named in a server stock error so the next attempt does not
        /// include them. Returns how many lines were removed.
        /// </summary>
        public static int RemoveByStockError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return 0;
            // e.g. 商品 <title> 库存不足
            Match m = Regex.Match(message, @"商品\s*(.+?)\s*库存不足");
            if (!m.Success) m = Regex.Match(message, @"商品\s*(.+?)\s*库存");
            if (!m.Success) m = Regex.Match(message, @"product\s+(.+?)\s+(?:stock|insufficient)", RegexOptions.IgnoreCase);
            if (!m.Success) return 0;

            string title = m.Groups[1].Value.Trim();
            // The title is cut at the first full-width or ASCII opening parenthesis, so Cola
            // (500ml) becomes Cola; a parenthesis at position 0 is left in place.
            int paren = title.IndexOf('（');
            if (paren < 0) paren = title.IndexOf('(');
            if (paren > 0) title = title.Substring(0, paren).Trim();
            if (title.Length == 0) return 0;

            int removed = 0;
            // Walking backwards keeps indexes valid after RemoveAt, and every matching line is
            // removed, not only the first.
            for (int i = AppState.Cart.Count - 1; i >= 0; i--)
            {
                CartLine line = AppState.Cart[i];
                if (line == null) continue;
                string t = (line.Title ?? "").Trim();
                string baseT = t;
                // A line title ending in a space plus its SkuText is also compared without that
                // suffix, so Cola 500ml with SkuText 500ml matches Cola, and comparison ignores
                // case.
                if (!string.IsNullOrEmpty(line.SkuText) && baseT.EndsWith(" " + line.SkuText))
                    baseT = baseT.Substring(0, baseT.Length - line.SkuText.Length - 1).Trim();
                if (t.Equals(title, StringComparison.OrdinalIgnoreCase) ||
                    baseT.Equals(title, StringComparison.OrdinalIgnoreCase))
                {
                    AppState.Cart.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Adds a product to the cart, merging normal goods by goods+sku+scanCode.
        /// Weighed goods always open a new line with their own weight and price.
        /// </summary>
        public static CartLine AddProduct(Product p, string weight)
        {
            if (p == null) return null;
            string gid = !string.IsNullOrEmpty(p.Id) ? p.Id : (p.GoodsId ?? "");
            // Goods without variants use the goods id as their sku id, so their merge key is
            // id#id#scanCode.
            string sku = p.Variant ? (p.SkuId ?? "") : gid;
            string key = gid + "#" + sku + "#" + p.ScanCode;
            if (p.OnlineType != "weight")
            {
                foreach (CartLine l in AppState.Cart)
                {
                    // A match only raises Qty by one, and the existing line keeps its price and
                    // title.
                    if (l.Key == key && l.OnlineType != "weight")
                    {
                        l.Qty += 1;
                        return l;
                    }
                }
            }
            CartLine line = new CartLine();
            // A GUID suffix makes every weighed line's key unique, so later scans never merge into
            // it.
            line.Key = key + (p.OnlineType == "weight" ? "#" + Guid.NewGuid().ToString("N") : "");
            line.GoodsId = gid;
            line.SkuId = sku;
            line.Title = p.DisplayTitle;
            line.Sn = p.ScanCode;
            line.GoodsSn = p.GoodsSn ?? "";
            line.SkuText = p.SkuText ?? "";
            line.OnlineType = string.IsNullOrEmpty(p.OnlineType) ? "normal" : p.OnlineType;
            line.Unit = p.Unit ?? "";
            line.UnitPrice = Money.Parse(p.Price);
            line.Qty = 1;
            line.Weight = weight ?? "";
            // Every new line starts with Discount 100 and Qty 1, and an empty OnlineType is stored
            // as normal.
            line.Discount = 100;
            AppState.Cart.Add(line);
            return line;
        }

        /// <summary>Cart lines as a JSON string for the order body.</summary>
        public static string BuildGoodsJson()
        {
            JArray arr = new JArray();
            foreach (CartLine l in AppState.Cart)
            {
                JObject o = new JObject();
                o["goods_id"] = l.GoodsId ?? "";
                o["title"] = l.Title ?? "";
                o["goods_sn"] = l.GoodsSn ?? "";
                o["sn"] = l.Sn ?? "";
                o["discount"] = l.Discount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                o["discounted_price"] = Money.Text(l.EffectiveUnit);
                o["goods_price"] = Money.Text(l.UnitPrice);
                o["goods_num"] = l.Qty;
                o["goods_weight"] = WeightGramsForApi(l);
                o["online_type"] = l.OnlineType ?? "normal";
                o["pay_price"] = Money.Text(l.LineTotal);
                o["goods_sku_price_id"] = l.SkuId ?? "";
                o["goods_sku_text"] = l.SkuText ?? "";
                arr.Add(o);
            }
            // The array is returned as compact text, and BuildOrder puts this string, not a nested
            // array, into goodsjson.
            return arr.ToString(Formatting.None);
        }

        /// <summary>Order number: always prefixed with W.</summary>
        public static string NewOrderSn()
        {
            // The number is W, then the local time to the second, then a number from 1000 to 9998,
            // since Random.Next excludes its upper bound.
            return "W" + DateTime.Now.ToString("yyyyMMddHHmmss") +
                new Random().Next(1000, 9999).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Line weight string for the backend: grams, never kilograms.
        /// Decimal kg (0.584) would otherwise truncate to 0.
        /// </summary>
        public static string WeightGramsForApi(CartLine line)
        {
            if (line == null) return "0";
            if (line.OnlineType != "weight") return "0";
            decimal w = Money.Parse(line.Weight);
            // Non-weighed lines send 0, and a weighed line without a positive weight sends an
            // empty string. A value with no dot that is at least 10, or a whole number of at least
            // 1, is taken as grams already, so 300 stays 300 and 5 stays 5. A value such as 0.584
            // or 2.5 is read as kilograms and becomes 584 or 2500.
            if (w <= 0) return "";
            // Already whole grams (e.g. 300).
            if (line.Weight.IndexOf('.') < 0 && (w >= 10m || (w >= 1m && w == decimal.Truncate(w))))
                return ((int)decimal.Round(w, MidpointRounding.AwayFromZero))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Kilograms from scale (decimal kg → grams).
            int grams = (int)decimal.Round(w * 1000m, MidpointRounding.AwayFromZero);
            // A tiny kilogram value such as 0.0004 rounds to 0 grams and also sends an empty
            // string.
            if (grams <= 0) return "";
            return grams.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Order body for the backend.</summary>
        public static JObject BuildOrder(string payType, string authCode, decimal tender, string orderSn, decimal payFee, string transactionId)
        {
            decimal due = Due();
            decimal total = Original();
            // Discount is the whole gap between the original total and the amount due, floored at
            // zero, so it covers line discounts, the percentage, coupon and promotion together.
            decimal discount = total - due;
            if (discount < 0) discount = 0;
            // The paid amount is held between 0 and the amount due.
            decimal pay = payFee;
            if (pay < 0) pay = 0;
            if (pay > due) pay = due;
            decimal change = 0;
            string cashPrice = "";
            if (payType == "cash")
            {
                // Tender is raised to at least pay, so change is never negative; 20 tendered
                // against 18.50 gives change 1.50.
                if (tender < pay) tender = pay;
                change = tender - pay;
                cashPrice = Money.Text(tender);
            }
            // Part of the discount that comes from the whole-order percentage.
            decimal discounts = LineDue() - AfterOff();
            if (discounts < 0) discounts = 0;
            JObject o = new JObject();
            o["shop_id"] = AppState.Shop == null ? "" : AppState.Shop.Uid;
            o["order_sn"] = orderSn;
            o["pay_type"] = payType;
            o["total_amount"] = Money.Text(total);
            o["total_fee"] = Money.Text(due);
            o["discount_fee"] = Money.Text(discount);
            // The label is promotion only when there is a promotion fee and no whole-order
            // percentage; otherwise any discount is labelled manual, and no discount gives an
            // empty label.
            bool promotionDiscount = AppState.PromoFee > 0 && AppState.OrderOffPercent <= 0;
            o["discount_type"] = promotionDiscount ? "promotion" : (discount > 0 ? "manual" : "");
            o["discount_label"] = promotionDiscount ? "promotion" : (discount > 0 ? "manual" : "");
            o["manual_discount_fee"] = Money.Text(discounts);
            o["manual_discount_reason"] = AppState.OrderOffPercent > 0
                ? AppState.OrderOffPercent.ToString() + "%"
                : "";
            o["coupon_fee"] = Money.Text(AppState.CouponFee);
            o["pay_fee"] = Money.Text(pay);
            o["order_status"] = 2;
            o["transaction_id"] = transactionId ?? "";
            o["machineNumber"] = AppState.Device.MachineNumber ?? "001";
            o["member_phone"] = AppState.Member != null ? (AppState.Member.Phone ?? "") : "";
            o["cardnumber"] = AppState.Member != null ? (AppState.Member.Number ?? "") : "";
            o["cash_price"] = cashPrice;
            o["cash_change"] = Money.Text(change);
            o["goodsjson"] = BuildGoodsJson();
            o["authCode"] = authCode ?? "";
            o["outTradeNo"] = transactionId ?? "";
            o["pay_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            o["xf_type"] = "1";
            o["type"] = 1;
            o["user_id"] = AppState.User == null ? 0 : AppState.User.Id;
            return o;
        }

        /// <summary>Builds a printable receipt model from the current cart.</summary>
        public static ReceiptDocument ToReceipt(string payType, string orderSn, decimal tender, bool localOnly)
        {
            decimal due = Due();
            decimal total = Original();
            ReceiptDocument r = new ReceiptDocument();
            r.ShopName = ShopTitle();
            r.Phone = AppState.Shop == null ? "" : AppState.Shop.Phone;
            r.Cashier = AppState.User == null ? "" : (string.IsNullOrEmpty(AppState.User.Nickname) ? AppState.User.Username : AppState.User.Nickname);
            r.When = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            r.OrderSn = orderSn;
            r.PayCode = payType ?? "";
            r.PayType = PayNames(payType);
            r.Total = total;
            r.Coupon = AppState.CouponFee;
            // Receipt Discount is the original total minus the after-percentage amount, plus
            // promotion, with the coupon kept apart in Coupon; total 130, AfterOff 111.11 and no
            // promotion give 18.89.
            r.Discount = total - AfterOff() + AppState.PromoFee;
            if (r.Discount < 0) r.Discount = 0;
            r.Pay = due;
            r.Gst = GstOf(due);
            // Non-cash payments show the amount due as tendered and zero change.
            r.Tender = payType == "cash" ? tender : due;
            r.Change = payType == "cash" ? r.Tender - due : 0;
            r.LocalOnly = localOnly;
            if (AppState.Member != null)
                r.Member = AppState.Member.Name + " " + AppState.Member.Number;
            r.Lines = new System.Collections.Generic.List<CartLine>();
            // Lines are copied by JSON round trip into new CartLine objects, so clearing or
            // editing the cart afterwards leaves the receipt's lines as they were.
            foreach (CartLine l in AppState.Cart)
                r.Lines.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<CartLine>(Newtonsoft.Json.JsonConvert.SerializeObject(l)));
            return r;
        }

        public static decimal GstOf(decimal pay)
        {
            if (AppState.Shop == null) return 0;
            decimal rate = Money.Parse(AppState.Shop.TaxRate);
            if (rate <= 0) return 0;
            // A rate above 1 is read as a percentage, so 10 and 0.1 both mean 10%. Inclusive mode
            // extracts tax from pay, so 110 gives 10; otherwise tax is pay × rate, so 110 gives
            // 11.
            if (rate > 1) rate = rate / 100m;
            // inclusive: pay already contains tax; exclusive: tax is added on top.
            if (AppState.Shop.TaxMode == "inclusive")
                return Math.Round(pay - pay / (1 + rate), 2, MidpointRounding.AwayFromZero);
            return Math.Round(pay * rate, 2, MidpointRounding.AwayFromZero);
        }

        public static string ShopTitle()
        {
            // A custom receipt name wins over the shop name, and DalriBex is the last fallback.
            if (!string.IsNullOrWhiteSpace(AppState.Receipt.CustomShopName))
                return AppState.Receipt.CustomShopName.Trim();
            if (AppState.Shop != null && !string.IsNullOrWhiteSpace(AppState.Shop.Name))
                return AppState.Shop.Name;
            return "DalriBex";
        }

        public static string PayName(string payType)
        {
            if (payType == "cash") return Lang.T("cash");
            if (payType == "wechat") return Lang.T("wechat_pay");
            if (payType == "alipay") return Lang.T("alipay");
            if (payType == "wallet") return Lang.T("member_card_pay");
            // Unknown codes pass through unchanged, and null becomes an empty string.
            return payType ?? "";
        }

        /// <summary>Friendly display for a joined pay type, e.g.
        /// "wallet,cash" → "Member Card Pay + Cash", using the active UI language.</summary>
        public static string PayNames(string payType)
        {
            if (string.IsNullOrEmpty(payType)) return "";
            string[] parts0 = payType.Split(',');
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (string x in parts0)
            {
                string n = PayName(x.Trim());
                // Codes are split on commas and trimmed, and empty names are dropped, so a
                // trailing comma adds no extra separator.
                if (n.Length > 0) names.Add(n);
            }
            return string.Join(" + ", names.ToArray());
        }

    }
}
