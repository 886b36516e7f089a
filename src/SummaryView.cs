/*
 * Renders a summary JSON object into a KvView: headline metrics, then sections for the shift, each
 * tender, refunds, cash, discounts and tax, and daily totals. The shift flag adds a
 * cash-to-hand-over metric and a shift section with cashier, machine and start and end times.
 * Array sections are skipped when absent or empty, while the cash and discount sections are always
 * written.
 */
using System;
using Newtonsoft.Json.Linq;
using DalriBex.Retail;

namespace DalriBex.Retail
{
    // Fills a KvView with a shift/day summary body.
    internal static class SummaryView
    {
        private static decimal Num(JToken data, string key) { return Money.Parse(PosClient.Str(data, key)); }

        /// <summary>
        /// Same rule as the history list: a number above 1000000000 is read as Unix seconds and
        /// shown as local yyyy-MM-dd HH:mm, and anything else is returned raw.
        /// </summary>
        private static string Time(JToken data, string key)
        {
            string raw = PosClient.Str(data, key);
            long value;
            if(long.TryParse(raw, out value) && value > 1000000000L)
            {
                DateTime u = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(value).ToLocalTime();
                return u.ToString("yyyy-MM-dd HH:mm");
            }
            return raw;
        }

        private static string PayLabel(JToken row)
        {
            string name = PosClient.Str(row, "pay_display_name");
            return name.Length > 0 ? name : CartMath.PayName(PosClient.Str(row, "pay_type"));
        }

        /// <summary>
        /// Clears the view first, so a null body leaves it empty.
        /// </summary>
        public static void Fill(KvView view, JToken data, bool shift)
        {
            view.Clear();
            if(data == null) return;
            var m = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            m.Add(new System.Collections.Generic.KeyValuePair<string, string>(Lang.L("营业额", "營業額", "Sales"), Money.Show(Num(data, "turnover"))));
            // An empty order_count is shown as "0".
            m.Add(new System.Collections.Generic.KeyValuePair<string, string>(Lang.T("win_orders"), string.IsNullOrEmpty(PosClient.Str(data, "order_count")) ? "0" : PosClient.Str(data, "order_count")));
            m.Add(new System.Collections.Generic.KeyValuePair<string, string>(Lang.T("win_net"), Money.Show(Num(data, "net_revenue"))));
            if(shift)
                m.Add(new System.Collections.Generic.KeyValuePair<string, string>(Lang.L("应交现金", "應交現金", "Cash to hand over"), Money.Show(Num(data, "total_cash_amount"))));
            view.Metrics(m);

            if(shift)
            {
                view.Section(Lang.L("班次", "更次", "Shift"));
                string cashier = PosClient.Str(data, "nickname");
                if(cashier.Length > 0) view.Row(Lang.T("cashier"), cashier);
                string machine = PosClient.Str(data, "machine_number");
                // When the body has no machine number, this device's own number is shown.
                view.Row(Lang.T("win_machine"), machine.Length > 0 ? machine : AppState.Device.MachineNumber);
                string start = Time(data, "logintime");
                if(start.Length > 0) view.Row(Lang.T("win_shift_start"), start);
                string end = Time(data, "endtime");
                if(end.Length > 0) view.Row(Lang.T("win_shift_end"), end);
            }

            JArray total = data["total"] as JArray;
            if(total != null && total.Count > 0)
            {
                view.Section(Lang.L("收款方式", "收款方式", "By tender"));
                foreach(JToken r in total)
                {
                    string count = PosClient.Str(r, "count");
                    // A tender row reads like "name  ·  12 orders" when a count is given, and just
                    // the name otherwise.
                    view.Row(PayLabel(r) + (count.Length > 0 ? "  ·  " + count + Lang.L(" 单", " 單", " orders") : ""), Money.Show(Money.Parse(PosClient.Str(r, "total"))));
                }
            }

            JArray refund = data["refund"] as JArray;
            if(refund != null && refund.Count > 0)
            {
                view.Section(Lang.T("win_refund_col"));
                foreach(JToken r in refund)
                    view.Row(PayLabel(r), "-" + Money.Show(Money.Parse(PosClient.Str(r, "total"))), Theme.Danger);
            }

            view.Section(Lang.L("现金", "現金", "Cash"));
            view.Row(Lang.T("receipt_shift_cash_received"), Money.Show(Num(data, "cash_received")));
            // Paid-out is always shown with a minus sign, and in the danger colour only when it is
            // positive.
            view.Row(Lang.T("paid_out_menu"), "-" + Money.Show(Num(data, "paid_out")), Num(data, "paid_out") > 0M ? Theme.Danger : Theme.Ink);
            view.Row(Lang.L("应交现金", "應交現金", "Cash to hand over"), Money.Show(Num(data, "total_cash_amount")));
            // Per-category paid-out rows are indented four spaces and listed after the
            // cash-to-hand-over row, in the muted colour.
            JArray bycat = data["paid_out_by_category"] as JArray;
            if(bycat != null)
                foreach(JToken r in bycat)
                    view.Row("    " + PosClient.Str(r, "category_name"), "-" + Money.Show(Money.Parse(PosClient.Str(r, "total"))), Theme.Muted);

            view.Section(Lang.L("优惠与税费", "優惠與稅費", "Discounts & tax"));
            view.Row(Lang.T("receipt_discount_total"), Money.Show(Num(data, "discount_amount")));
            view.Row(Lang.T("win_refund_amt"), Money.Show(Num(data, "refund_amount")));
            // The service fee shows only when positive; the tax pair shows when either amount is
            // positive, with the rate appended as " (n%)" when supplied.
            if(Num(data, "service_fee") > 0M) view.Row(Lang.T("win_service_fee"), Money.Show(Num(data, "service_fee")));
            if(Num(data, "tax_fee_amount") > 0M || Num(data, "tax_net_amount") > 0M)
            {
                string rate = PosClient.Str(data, "tax_rate_pct");
                view.Row(Lang.L("税额", "稅額", "Tax") + (rate.Length > 0 ? "  (" + rate + "%)" : ""), Money.Show(Num(data, "tax_fee_amount")));
                view.Row(Lang.L("税前净额", "稅前淨額", "Net of tax"), Money.Show(Num(data, "tax_net_amount")));
            }
            // The eat-in and takeout pair shows when either amount is positive, each label
            // followed by its quantity.
            if(Num(data, "eat_in_amount") > 0M || Num(data, "takeout_amount") > 0M)
            {
                view.Row(Lang.T("win_eat_in") + "  ·  " + PosClient.Str(data, "eat_in_qty"), Money.Show(Num(data, "eat_in_amount")));
                view.Row(Lang.T("win_takeout") + "  ·  " + PosClient.Str(data, "takeout_qty"), Money.Show(Num(data, "takeout_amount")));
            }

            JArray daily = data["daily"] as JArray;
            if(daily != null && daily.Count > 0)
            {
                view.Section(Lang.L("每日", "每日", "Daily"));
                foreach(JToken r in daily)
                    view.Row(PosClient.Str(r, "date"), Money.Show(Money.Parse(PosClient.Str(r, "amount"))));
            }
        }
    }
}
