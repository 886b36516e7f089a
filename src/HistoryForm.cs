/*
 * Shows a modal order-history dialog in which a date-range selector and an order-number box drive
 * a search against the orderList endpoint. The search fills a row list and a status line with the
 * order count and summed amount. Each row keeps its raw order JObject in Tag, and that same object
 * feeds the detail pane on selection, the reprint action (through FromOrder) and the refund
 * action. When, PayName and StatusName format the fields that the list, the detail pane and the
 * receipt share. Layout runs on every body resize and once on Shown, just before the first search.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    internal static class HistoryForm
    {
        /// <summary>
        /// Builds every control and wires them through local lambdas before ShowDialog, so the
        /// handlers share these locals; the dialog is disposed when the using block ends, after the
        /// modal loop returns.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            using (var form = new PosDialog(Lang.T("order_history"), 1160, 780))
            {
                // Segment indexes 0 to 3 mean today, yesterday, last 7 days and this month, and
                // the search lambda branches on these indexes, so reordering the labels changes
                // the queried dates; index 0 is preselected.
                var range = new Segmented(new[] { Lang.T("win_today"), Lang.L("昨天", "昨天", "Yesterday"), Lang.L("近 7 天", "近 7 天", "7 days"), Lang.L("本月", "本月", "This month") }, 0);
                form.Body.Controls.Add(range);
                var sn = Ui.Input(Lang.L("单号", "單號", "Order no."), "search", 11f);
                // Disabling the IME keeps order-number keystrokes going straight into the box
                // instead of through an input-method composition.
                sn.Box.ImeMode = ImeMode.Disable;
                form.Body.Controls.Add(sn);
                var find = new FlatButton();
                find.Text = Lang.T("win_find_member");
                find.Tone = Tone.Dark;
                form.Body.Controls.Add(find);
                var status = Ui.Label("", 10f, FontStyle.Regular, Theme.Muted);
                form.Body.Controls.Add(status);

                var list = new RowList();
                list.Empty = Lang.L("这个时间段没有订单", "這個時段沒有訂單", "No orders in this range");
                form.Body.Controls.Add(list);

                var detailCard = new CardPanel();
                detailCard.Fill = Theme.Soft;
                detailCard.Border = Theme.Soft;
                detailCard.BackColor = Theme.Soft;
                form.Body.Controls.Add(detailCard);
                var detail = new KvView();
                detail.BackColor = Theme.Soft;
                detail.Empty = Lang.L("选中一张订单查看明细", "選中一張訂單查看明細", "Select an order to see details");
                detailCard.Controls.Add(detail);

                // Redraws the detail pane from the selected row's Tag, which search sets to the
                // raw order object; with no selection the pane stays cleared.
                Action show = () =>
                {
                    detail.Clear();
                    RowItem item = list.Selected;
                    if(item == null) return;
                    JObject row = (JObject)item.Tag;
                    detail.Metrics(new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
                    {
                        new System.Collections.Generic.KeyValuePair<string, string>(Lang.T("win_amount"), Money.Show(Money.Parse(PosClient.Str(row, "pay_fee", "total_fee")))),
                        new System.Collections.Generic.KeyValuePair<string, string>(Lang.T("win_status"), StatusName(row))
                    });
                    detail.Section(Lang.L("订单", "訂單", "Order"));
                    detail.Row(Lang.T("win_order_no"), PosClient.Str(row, "order_sn"));
                    detail.Row(Lang.T("win_time"), When(row));
                    detail.Row(Lang.T("win_pay"), PayName(row));
                    string cashier = PosClient.Str(row, "cash_user_sn");
                    // Cashier and member rows appear only when their fields are non-empty, and the
                    // phone is masked before display.
                    if(cashier.Length > 0) detail.Row(Lang.T("cashier"), cashier);
                    string phone = PosClient.Str(row, "member_phone", "cardnumber");
                    if(phone.Length > 0) detail.Row(Lang.T("win_member"), Members.MaskPhone(phone));
                    detail.Row(Lang.T("receipt_subtotal"), Money.Show(Money.Parse(PosClient.Str(row, "total_amount", "total_fee"))));
                    decimal off = Money.Parse(PosClient.Str(row, "discount_fee"));
                    // Discount and refund rows appear only for positive amounts; the discount gets
                    // a leading minus, both are in the danger colour.
                    if(off > 0M) detail.Row(Lang.T("win_off"), "-" + Money.Show(off), Theme.Danger);
                    decimal refund = Money.Parse(PosClient.Str(row, "refund_fee", "refund_amount"));
                    if(refund > 0M) detail.Row(Lang.T("win_refund_amt"), Money.Show(refund), Theme.Danger);
                    // Line items may sit under order_item or goods; order_item is used whenever it
                    // is an array.
                    JArray items = row["order_item"] as JArray ?? row["goods"] as JArray;
                    if(items != null && items.Count > 0)
                    {
                        detail.Section(Lang.T("win_goods"));
                        foreach(JToken g in items)
                        {
                            string qty = PosClient.Str(g, "goods_num");
                            string gw = PosClient.Str(g, "goods_weight");
                            string sub = PosClient.Str(g, "pay_price");
                            // The line price uses pay_price and falls back to goods_price only
                            // when pay_price is empty.
                            if(sub.Length == 0) sub = PosClient.Str(g, "goods_price");
                            // A weighted item with a non-zero weight shows grams, e.g. weight 350
                            // gives "title  350g"; every other item, including a weighted one with
                            // weight "0" or empty, shows the quantity, e.g. "title  × 2".
                            string label = PosClient.Str(g, "title", "goods_title") + (PosClient.Str(g, "online_type") == "weight" && gw.Length > 0 && gw != "0" ? "  " + gw + "g" : "  × " + qty);
                            detail.Row(label, Money.Show(Money.Parse(sub)));
                        }
                    }
                };
                // Search also calls show after replacing the list, so the pane matches whatever
                // selection remains.
                list.SelectionChanged += show;

                Action search = () =>
                {
                    // Dates are inclusive: today gives today to today, yesterday gives the same
                    // day twice, 7 days starts six days back so today counts as the seventh, and
                    // this month runs from the 1st to today; on the 15th, index 3 sends the 1st
                    // through the 15th.
                    DateTime today = DateTime.Today;
                    DateTime start = today, ended = today;
                    if(range.SelectedIndex == 1) { start = today.AddDays(-1); ended = start; }
                    else if(range.SelectedIndex == 2) { start = today.AddDays(-6); }
                    else if(range.SelectedIndex == 3) { start = new DateTime(today.Year, today.Month, 1); }
                    status.Text = Lang.L("正在查询…", "正在查詢…", "Loading…");
                    // Forces the loading text to paint before the blocking PostForm call holds the
                    // UI thread.
                    form.Update();
                    try
                    {
                        var post = PosClient.ShopFields();
                        // Only page 1 is requested, with strip set to 100, and no further pages
                        // are fetched, so the count and total cover just the rows this one
                        // response returns.
                        post["page"] = "1";
                        post["strip"] = "100";
                        post["starttime"] = start.ToString("yyyy-MM-dd");
                        post["endtime"] = ended.ToString("yyyy-MM-dd");
                        // The trimmed order number is always sent, as an empty string when the box
                        // is blank.
                        post["order_sn"] = sn.Text.Trim();
                        JObject body = PosClient.PostForm("api/Supermarket/orderList", post);
                        // On a failed response the server message replaces the status and the list
                        // is emptied, so earlier results don't linger.
                        if(!PosClient.Ok(body)) { status.Text = PosClient.Msg(body); list.SetItems(new RowItem[0]); return; }
                        JObject data = body["data"] as JObject;
                        // Accepts data either as an object wrapping a data array or as the array
                        // itself; any other shape leaves rows null, giving an empty list and a
                        // zero total.
                        JArray rows = data == null ? body["data"] as JArray : data["data"] as JArray;
                        var items = new System.Collections.Generic.List<RowItem>();
                        decimal total = 0M;
                        if(rows != null)
                        {
                            foreach(JToken t in rows)
                            {
                                JObject row = t as JObject;
                                if(row == null) continue;
                                var it = new RowItem();
                                it.Title = PosClient.Str(row, "order_sn");
                                it.Sub = When(row) + "  ·  " + PayName(row);
                                decimal amount = Money.Parse(PosClient.Str(row, "pay_fee", "total_fee"));
                                // The total adds every listed order's amount, refunded ones
                                // included, since status only changes the colour.
                                total += amount;
                                it.Right = Money.Show(amount);
                                it.RightSub = StatusName(row);
                                // Status "4", which StatusName shows as refunded, is drawn in the
                                // danger colour; every other status gets the ok colour.
                                it.RightSubColor = PosClient.Str(row, "order_status") == "4" ? Theme.Danger : Theme.Ok;
                                it.Tag = row;
                                items.Add(it);
                            }
                        }
                        list.SetItems(items);
                        status.Text = string.Format(Lang.L("{0} 单  ·  合计 {1}", "{0} 單  ·  合計 {1}", "{0} orders  ·  {1}"), items.Count, Money.Show(total));
                        show();
                    }
                    catch(Exception ex) { status.Text = ex.Message; }
                };
                // Three triggers run the same search: the button, a range change, and Enter in the
                // number box, where SuppressKeyPress stops the keystroke itself reaching the box.
                find.Click += (s, e) => search();
                range.Changed += sel => search();
                sn.Box.KeyDown += (s, e) =>
                {
                    if(e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; search(); }
                };

                // The top bar uses fixed positions: range at x 24, the number box from x 460 up to
                // 12px left of a 100px button kept 24px from the right edge. Below it the list
                // takes 52% of the width inside 24px margins and the detail card the rest after a
                // 16px gap; at width 1100 the list is 547 wide and the card starts at 587 with
                // width 489.
                Action layout = () =>
                {
                    int w = form.Body.ClientSize.Width;
                    int h = form.Body.ClientSize.Height;
                    range.SetBounds(24, 6, 420, 42);
                    find.SetBounds(w - 24 - 100, 4, 100, 46);
                    sn.SetBounds(460, 4, find.Left - 12 - 460, 46);
                    status.SetBounds(24, 56, w - 48, 24);
                    int listW = (int)((w - 48) * 0.52f);
                    list.SetBounds(24, 84, listW, h - 92);
                    detailCard.SetBounds(24 + listW + 16, 84, w - 48 - listW - 16, h - 92);
                    detail.SetBounds(20, 16, detailCard.Width - 40, detailCard.Height - 32);
                };
                form.Body.Resize += (s, e) => layout();

                // Rebuilds a receipt from the selected order's stored JSON and prints it; the
                // bitmap is disposed after printing and any failure is shown as an alert.
                form.AddAction(Lang.L("补打小票", "補印收據", "Reprint"), Tone.Primary, () =>
                {
                    RowItem item = list.Selected;
                    if(item == null) return;
                    try
                    {
                        using(var bmp = ReceiptPainter.Draw(FromOrder((JObject)item.Tag), AppState.Receipt))
                            DocPrinter.PrintBitmap(bmp, AppState.Device.ReceiptPrinter);
                    }
                    catch(Exception ex) { Ui.Alert(form, ex.Message); }
                });
                form.AddAction(Lang.L("退款", "退款", "Refund"), Tone.Danger, () =>
                {
                    RowItem item = list.Selected;
                    if(item == null) return;
                    // Re-runs the search only when Refund reports success, so the list picks up
                    // the new status.
                    if(Refund(form, (JObject)item.Tag)) search();
                });
                // This button has no handler; its DialogResult is what closes the modal dialog.
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                // Layout must run before the first search so the controls have their bounds; the
                // dialog therefore opens on today's orders.
                form.Shown += (s, e) => { layout(); search(); };
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Reads paytime, createtime or pay_time; a numeric value above 1000000000 is taken as Unix
        /// seconds and shown as local time in yyyy-MM-dd HH:mm, while smaller numbers and
        /// non-numeric text pass through unchanged.
        /// </summary>
        private static string When(JObject row)
        {
            string t = PosClient.Str(row, "paytime", "createtime", "pay_time");
            long n;
            if(long.TryParse(t, out n) && n > 1000000000L)
            {
                DateTime local = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(n).ToLocalTime();
                t = local.ToString("yyyy-MM-dd HH:mm");
            }
            return t;
        }

        /// <summary>
        /// A server-supplied display name wins; otherwise the pay_type code is turned into a name
        /// by CartMath.PayNames.
        /// </summary>
        private static string PayName(JObject row)
        {
            string name = PosClient.Str(row, "pay_display_name");
            return name.Length > 0 ? name : CartMath.PayNames(PosClient.Str(row, "pay_type"));
        }

        /// <summary>
        /// Maps codes 2, 4 and 1 to localised words; any other code, including an empty one, is
        /// returned as it stands.
        /// </summary>
        private static string StatusName(JObject row)
        {
            string s = PosClient.Str(row, "order_status");
            switch(s)
            {
                case "2": return Lang.L("已完成", "已完成", "Completed");
                case "4": return Lang.L("已退款", "已退款", "Refunded");
                case "1": return Lang.L("未支付", "未支付", "Unpaid");
                default: return s;
            }
        }

        /// <summary>
        /// Maps an order JSON object onto a ReceiptDocument so a past order can be printed again
        /// with the current shop name and phone.
        /// </summary>
        private static ReceiptDocument FromOrder(JObject row)
        {
            var doc = new ReceiptDocument();
            doc.ShopName = CartMath.ShopTitle();
            doc.Phone = AppState.Shop == null ? "" : AppState.Shop.Phone;
            doc.Cashier = PosClient.Str(row, "cash_user_sn");
            doc.OrderSn = PosClient.Str(row, "order_sn");
            doc.PayCode = PosClient.Str(row, "pay_type");
            doc.PayType = PayName(row);
            doc.Member = Members.MaskPhone(PosClient.Str(row, "member_phone", "cardnumber"));
            doc.Total = Money.Parse(PosClient.Str(row, "total_amount", "total_fee"));
            doc.Pay = Money.Parse(PosClient.Str(row, "pay_fee", "total_fee"));
            doc.Discount = Money.Parse(PosClient.Str(row, "discount_fee"));
            doc.Coupon = Money.Parse(PosClient.Str(row, "coupon_fee"));
            doc.Gst = Money.Parse(PosClient.Str(row, "tax_amount"));
            doc.Tender = Money.Parse(PosClient.Str(row, "cash_price"));
            // When cash_price is not positive, the tendered amount is set to the paid amount.
            if(doc.Tender <= 0M) doc.Tender = doc.Pay;
            doc.Change = Money.Parse(PosClient.Str(row, "cash_change"));
            doc.When = When(row);
            doc.Lines = new System.Collections.Generic.List<CartLine>();
            JArray items = row["order_item"] as JArray ?? row["goods"] as JArray;
            if(items != null)
                foreach(JToken g in items)
                {
                    var line = new CartLine();
                    line.Title = PosClient.Str(g, "title", "goods_title");
                    int q;
                    int.TryParse(PosClient.Str(g, "goods_num"), out q);
                    // An unparsable, zero or negative goods_num becomes quantity 1.
                    line.Qty = q <= 0 ? 1 : q;
                    line.UnitPrice = Money.Parse(PosClient.Str(g, "goods_price"));
                    line.OnlineType = PosClient.Str(g, "online_type");
                    if(line.OnlineType.Length == 0) line.OnlineType = "normal";
                    line.Weight = PosClient.Str(g, "goods_weight");
                    if(line.OnlineType == "weight")
                    {
                        decimal w = Money.Parse(line.Weight);
                        // Weights of 10 or more are divided by 1000 and written with up to three
                        // decimals, e.g. 350 becomes "0.35" and 1250 becomes "1.25"; smaller
                        // values are kept as read.
                        if(w >= 10M) line.Weight = (w / 1000M).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    line.Sn = PosClient.Str(g, "sn", "goods_sn");
                    int d;
                    // A missing, unparsable or non-positive discount becomes 100.
                    if(!int.TryParse(PosClient.Str(g, "discount"), out d) || d <= 0) d = 100;
                    line.Discount = d;
                    doc.Lines.Add(line);
                }
            return doc;
        }

        /// <summary>
        /// Refuses refunded orders, asks for confirmation and the refund password, then posts to an
        /// endpoint chosen by pay_type; it returns true only when the server reports success, which
        /// is what makes the caller search again.
        /// </summary>
        private static bool Refund(Form form, JObject row)
        {
            string sn = PosClient.Str(row, "order_sn");
            string amount = PosClient.Str(row, "pay_fee", "total_fee");
            if(PosClient.Str(row, "order_status") == "4")
            {
                Ui.Alert(form, Lang.L("这单已经退过款", "這單已經退過款", "This order is already refunded"));
                return false;
            }
            if(!Ui.Confirm(form, string.Format(Lang.L("退款 {0}，金额 {1}？", "退款 {0}，金額 {1}？", "Refund {0} for {1}?"), sn, Money.Show(Money.Parse(amount))), true)) return false;
            string pwd = Ui.Ask(form, Lang.L("退款", "退款", "Refund"), Lang.T("win_refund_pwd"), "", false, true);
            // A null answer means the password prompt was cancelled, so nothing is posted.
            if(pwd == null) return false;
            string pay = PosClient.Str(row, "pay_type");
            var post = PosClient.ShopFields();
            post["order_sn"] = sn;
            post["refund_password"] = pwd;
            post["xf_type"] = "1";
            post["pay_type"] = pay;
            post["cardnumber"] = PosClient.Str(row, "cardnumber", "member_phone");
            // This cash endpoint is the default for every pay type other than alipay, wechat and
            // wallet.
            string api = "api/supermarket/cash_refund";
            if(pay == "alipay")
            {
                api = "api/supermarket/order_refund";
                post["refund_amount"] = amount;
                post["trade_no"] = PosClient.Str(row, "transaction_id");
            }
            else if(pay == "wechat")
            {
                api = "api/index/fwswddrefundOrder";
                // The wechat endpoint receives whole cents, e.g. 12.34 becomes "1234", and the
                // same full amount goes in both refund_fee and total_fee.
                string fen = (Money.Parse(amount) * 100M).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                post["refund_fee"] = fen;
                post["total_fee"] = fen;
                post["transaction_id"] = PosClient.Str(row, "transaction_id");
            }
            else if(pay == "wallet")
            {
                api = "api/Supermarket/memberRefund";
                post["refund_fee"] = amount;
            }
            else post["refund_fee"] = amount;
            try
            {
                JObject body = PosClient.PostForm(api, post);
                Ui.Alert(form, PosClient.Ok(body) ? Lang.T("win_refund_ok") : PosClient.Msg(body));
                return PosClient.Ok(body);
            }
            catch(Exception ex) { Ui.Alert(form, ex.Message); return false; }
        }
    }
}
