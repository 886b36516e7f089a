/*
 * Runs end-to-end tests on the register's function menu and the forms it opens. Each test first
 * sets up data on the backend through Sell and Post. It then opens a form whose modal dialogs are
 * answered by queued handlers, and checks what was shown, what the backend now reports and what
 * config was saved. Answer arms a UI timer that finds each newly shown modal PosDialog and runs
 * the next handler on it. The first failure goes into the shared failed field, which Dispose
 * rethrows after closing register windows and switching off the customer screen. Each Answer call
 * replaces the queue, so a handler that opens a nested dialog must arm it before pressing the
 * button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalriBex.Retail
{
    // The jobs of the function menu (F12, MoreForm) and the forms it opens, against the stand-in.
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// Suffix added to CartMath.NewOrderSn() so every sale made here gets a different number
        /// (base + "0", base + "1", …). It is static, so it keeps counting across tests in this
        /// process.
        /// </summary>
        private static int serial;
        /// <summary>
        /// Holds the first exception raised inside a dialog handler; later ones are dropped. The
        /// handlers run from timer callbacks that xUnit cannot see, so Dispose rethrows this to
        /// fail the test.
        /// </summary>
        private Exception failed;
        /// <summary>
        /// The single active answering timer. Answer replaces it and Dispose stops it.
        /// </summary>
        private Timer watch;

        // Pump.Answer that cannot hang: a handler that throws, a dialog left open or one not expected is closed and fails the test.
        private void Answer(params Action<PosDialog>[] handlers)
        {
            // Stops the previous timer so only the newest handler queue answers dialogs from now
            // on.
            if (watch != null) watch.Dispose();
            // Handlers are used strictly in order, one per dialog that appears.
            var next = new Queue<Action<PosDialog>>(handlers);
            // Dialogs already open when the queue is armed are skipped. For a nested Answer this
            // includes the dialog whose handler made the call, so that dialog is never answered
            // again.
            var seen = new HashSet<Form>(Application.OpenForms.OfType<PosDialog>());
            // A Windows Forms timer ticks on the UI thread, and modal message loops keep pumping
            // WM_TIMER. That lets it see dialogs shown while a blocking Open call is still
            // waiting.
            watch = new Timer { Interval = 60 };
            watch.Tick += delegate
            {
                // Takes the most recently opened dialog that is visible, modal and not yet
                // handled. Adding it to seen below means later ticks leave it alone.
                PosDialog top = Application.OpenForms.OfType<PosDialog>().LastOrDefault(f => f.Visible && f.Modal && !seen.Contains(f));
                if (top == null) return;
                seen.Add(top);
                // When the queue is empty, any further dialog gets a handler that throws. The
                // catch then records the text it showed and closes it.
                Action<PosDialog> act = next.Count > 0 ? next.Dequeue() : d => { throw new Exception("unexpected dialog: " + Pump.Says(d)); };
                // Posting the handler with BeginInvoke lets this tick return at once. The handler
                // may open its own modal dialogs, and the timer keeps ticking while they are up.
                top.BeginInvoke((Action)(() =>
                {
                    // A handler must close the dialog or give it a result; one still visible with
                    // DialogResult.None counts as left open. In the catch, the dialog is closed so
                    // the test's blocking Open call returns instead of hanging.
                    try { act(top); if (top.Visible && top.DialogResult == DialogResult.None) throw new Exception("left open: " + Pump.Says(top)); }
                    catch (Exception e) { failed = failed ?? e; top.Close(); }
                }));
            };
            // Polling starts only after the queue and the seen set are ready.
            watch.Start();
        }

        /// <summary>
        /// Called after every test; xUnit makes a fresh instance per test.
        /// </summary>
        public void Dispose()
        {
            if (watch != null) watch.Dispose();
            // ToList copies the list first, because closing a form changes Application.OpenForms
            // during the loop.
            foreach (Form f in Application.OpenForms.OfType<MainForm>().ToList()) f.Close();
            // Turns the customer screen off and applies it, so a window opened by a test does not
            // outlive it.
            AppState.Device.CustomerScreen = false;
            CustomerScreen.Apply();
            // Rethrown last, so the cleanup above still runs when a handler failed.
            if (failed != null) throw new Exception("a dialog went wrong", failed);
        }

        /// <summary>
        /// Confirms through the dialog's AcceptButton, the same path as pressing Enter.
        /// </summary>
        private static void Ok(PosDialog d) { d.AcceptButton.PerformClick(); }
        // Keeps what a message says, then confirms it.
        private static Action<PosDialog> Note(List<string> said) { return d => { said.Add(Pump.Says(d)); Ok(d); }; }
        /// <summary>
        /// Types into the dialog's first input and confirms. Used for refund passwords and scanned
        /// payment codes.
        /// </summary>
        private static Action<PosDialog> Keyed(string text) { return d => { Till.Inputs(d)[0].Text = text; Ok(d); }; }

        // Opens the function menu, presses the tile and answers what it opens; returns the menu's title afterwards.
        private string Tile(MainForm main, string title, params Action<PosDialog>[] then)
        {
            // Set inside the menu's handler and read once OpenTools has returned.
            string after = null;
            // The first handler answers the function menu itself; the handlers in then answer what
            // the tile opens, in order.
            Answer(new Action<PosDialog>[] { menu =>
            {
                // OnClick is invoked by name through Till.Call, so the tile's own click handler
                // runs.
                Till.Call(Till.All(menu).OfType<ToolTile>().First(t => t.Text == title), "OnClick", EventArgs.Empty);
                // Read after the click: a tile that changes the language has already retitled the
                // menu, as LanguageAndCurrencySwitch checks with "Tools".
                after = menu.Title;
                menu.Close();
            } }.Concat(then).ToArray());
            Till.Call(main, "OpenTools");
            return after;
        }

        // A sale of one product posted as CheckoutForm posts it (CartMath.BuildOrder to addOrderzh); returns its number.
        private static string Sell(string code, string pay = "cash", DateTime? when = null, int user = 0, int discount = 100)
        {
            // FindCode needs the local catalog, so it is synced on first use.
            if (Catalog.Products.Count == 0) Catalog.Sync(null);
            // Emptied first so the order holds only this one product.
            AppState.Cart.Clear();
            // The line's discount is set on the added item. In DayAndMonthReports, 100004 (¥2.00
            // in the other tests) sold at 50 is expected to show ¥1.00 of discounts.
            CartMath.AddProduct(Catalog.FindCode(code), "").Discount = discount;
            // Each call gets a distinct order number from the shared serial counter.
            string sn = CartMath.NewOrderSn() + serial++;
            // The amount tendered equals the amount due, so no change is given. Cash takes an
            // empty code; any other pay type takes the fixed code string.
            JObject order = CartMath.BuildOrder(pay, pay == "cash" ? "" : "134567890123456789", CartMath.Due(), sn, CartMath.Due(), "");
            // Backdates the sale; HistoryListsRangesAndRefunds uses this to place an order
            // yesterday.
            if (when != null) order["pay_time"] = when.Value.ToString("yyyy-MM-dd HH:mm:ss");
            // Posts the sale as another user, which is what makes the shift handover ask about
            // combining.
            if (user != 0) order["user_id"] = user;
            // Posted straight to the backend, bypassing the checkout form.
            JObject res = PosClient.PostJson("api/Supermarket/addOrderzh", order.ToString(), 40000);
            // Fails the test with the backend's own message.
            Assert.True(PosClient.Ok(res), PosClient.Msg(res));
            // Cleared again so the sale does not stay in the register's cart for the test.
            AppState.Cart.Clear();
            return sn;
        }

        /// <summary>
        /// Posts a form built from the shop's fields plus the given pairs.
        /// </summary>
        private static JObject Post(string api, params string[] pairs)
        {
            Dictionary<string, string> f = PosClient.ShopFields();
            // pairs is a flat key, value, key, value list. A key that is already a shop field is
            // overwritten. An odd count leaves the last key without a value and throws.
            for (int i = 0; i < pairs.Length; i += 2) f[pairs[i]] = pairs[i + 1];
            return PosClient.PostForm(api, f);
        }

        private static JObject Order(string sn)
        {
            // Searches the last seven days up to today, so backdated sales are found. It returns
            // the first row of data.data and throws when no order matches.
            return (JObject)Post("api/Supermarket/orderList", "order_sn", sn, "starttime", DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd"), "endtime", DateTime.Today.ToString("yyyy-MM-dd"))["data"]["data"][0];
        }

        /// <summary>
        /// Reads one field of today's day summary as a string.
        /// </summary>
        private static string Today(string key) { return PosClient.Str(Post("api/Supermarket/shiftDaySummary", "summary_type", "day")["data"], key); }
        /// <summary>
        /// Reads the stock of the first goods row the backend returns for a code.
        /// ProductEditRefusesMissingCodeOrName expects an empty string for a code that was never
        /// saved.
        /// </summary>
        private static string Stock(string code) { return PosClient.Str(Post("api/supermarket/goodsByCode", "code", code)["data"].FirstOrDefault(), "stock"); }

        /// <summary>
        /// Takes the first match found by walking the control tree with Till.All.
        /// </summary>
        private static T First<T>(Control root) { return Till.All(root).OfType<T>().First(); }
        /// <summary>
        /// Raises Return on the inner text box the way a scanner's Enter would, through its
        /// protected OnKeyDown.
        /// </summary>
        private static void Enter(InputBox box) { Till.Call(box.Box, "OnKeyDown", new KeyEventArgs(Keys.Return)); }

        // What a KvView shows once loaded: its metric tiles and rows, as "key=value".
        private static List<string> Kv(Control root)
        {
            var rows = new List<string>();
            // The view fills in later, so this waits until it holds more than three items before
            // reading them.
            Pump.Until(() => Till.Get<System.Collections.IList>(First<KvView>(root), "items").Count > 3);
            foreach (object it in Till.Get<System.Collections.IList>(First<KvView>(root), "items"))
            {
                // An item with Tiles is a row of metric tiles, each giving its own key=value pair.
                // Any other item is a plain key/value row.
                var tiles = Till.Get<List<KeyValuePair<string, string>>>(it, "Tiles");
                // Keys are trimmed and values are not, which gives rows such as "营业额=¥2.00".
                if (tiles != null) rows.AddRange(tiles.Select(t => t.Key + "=" + t.Value));
                else rows.Add(Till.Get<string>(it, "Key").Trim() + "=" + Till.Get<string>(it, "Value"));
            }
            return rows;
        }

        // Dark pixels of a drawn label or receipt: a change in what is drawn changes the count.
        private static int Ink(Image image)
        {
            // The preview images are expected to be Bitmaps; any other Image type fails the cast.
            Bitmap b = (Bitmap)image;
            int n = 0;
            // Samples every second row and column: a 480×320 image gives 240 × 160 = 38,400
            // samples. Each sample with brightness below 0.5 adds one.
            for (int y = 0; y < b.Height; y += 2)
                for (int x = 0; x < b.Width; x += 2)
                    if (b.GetPixel(x, y).GetBrightness() < 0.5f) n++;
            return n;
        }

        // Orders by range with detail; a refund with the refund password marks the order refunded.
        [Fact]
        public void HistoryListsRangesAndRefunds()
        {
            Till.Open();
            // Two sales are made, the second dated a day earlier.
            string today = Sell("100004"), yesterday = Sell("100005", "cash", DateTime.Now.AddDays(-1));
            var seen = new List<string>();
            var said = new List<string>();
            Answer(h =>
            {
                RowList list = First<RowList>(h);
                // Records the order numbers the list shows, joined by commas.
                Action titles = () => seen.Add(string.Join(",", list.Items.Select(i => i.Title)));
                // The default range shows only today's sale, which is seen[0].
                titles();
                seen.AddRange(Kv(h));
                // Range 1 is expected to show only yesterday's sale. Range 2 shows both, newest
                // first.
                First<Segmented>(h).SelectedIndex = 1;
                titles();
                First<Segmented>(h).SelectedIndex = 2;
                titles();
                // Arms the refund's dialogs before the click: a confirmation, the password prompt
                // and the result message.
                Answer(Ok, Keyed("666666"), Note(said));
                Till.Button(h, "退款").PerformClick();
                // After the refund, today's row shows the refunded marker on its right side.
                seen.Add(list.Items.First(i => i.Title == today).RightSub);
                h.Close();
            });
            HistoryForm.Open(null);
            Assert.Equal(today, seen[0]);
            Assert.Contains("矿泉水  × 1=¥2.00", seen);
            Assert.Equal(new[] { yesterday, today + "," + yesterday, "已退款" }, seen.Skip(seen.Count - 3));
            Assert.Contains("退款已提交", said[0]);
            // Status 4 is what a refunded order reads back as.
            // RefundRefusesWrongPasswordAndRefundedOrder reads 2 for a paid one.
            Assert.Equal("4", PosClient.Str(Order(today), "order_status"));
        }

        // Each pay type refunds the full amount by its route (WeChat in fen); wallet money goes back to the balance.
        [Theory]
        [InlineData("wechat")]
        [InlineData("alipay")]
        [InlineData("wallet")]
        public void RefundTakesThePayTypesRoute(string pay)
        {
            Till.Open();
            // Sets the current member so a wallet sale is charged to, and refunded to, that
            // member.
            AppState.Member = Members.Lookup("13900000001");
            string sn = Sell("100003", pay);
            // Three dialogs are answered: the confirmation, the password and the result.
            Answer(Ok, Keyed("666666"), Ok);
            // Calls the private static Refund directly, with a throwaway form as owner and the
            // backend's order row.
            Assert.True((bool)Till.Call(typeof(HistoryForm), "Refund", new Form(), Order(sn)));
            // The whole amount goes back: 6.50 is the full price of 100003 in every pay type.
            Assert.Equal("6.50", PosClient.Str(Order(sn), "refund_fee"));
            // The balance is 200.00 afterward: a wallet sale returns its money, and the other pay
            // types never touched it.
            Assert.Equal("200.00", Members.Lookup("13900000001").Balance);
        }

        // Refusals: a wrong refund password leaves the order paid; a refunded order is refused before any password.
        [Fact]
        public void RefundRefusesWrongPasswordAndRefundedOrder()
        {
            Till.Open();
            string sn = Sell("100004");
            var said = new List<string>();
            // A wrong password is typed, so the refund must stop after the prompt.
            Answer(Ok, Keyed("123"), Note(said));
            Assert.False((bool)Till.Call(typeof(HistoryForm), "Refund", new Form(), Order(sn)));
            JObject row = Order(sn);
            // The order is still paid after the refused attempt.
            Assert.Equal("2", PosClient.Str(row, "order_status"));
            // Only this local copy is marked refunded; the backend still has it paid. Refund must
            // therefore refuse from the row alone.
            row["order_status"] = 4;
            // Only one handler is queued, so a password prompt here would hit the empty queue and
            // fail the test.
            Answer(Note(said));
            Assert.False((bool)Till.Call(typeof(HistoryForm), "Refund", new Form(), row));
            Assert.Contains("退款密码错误", said[0]);
            Assert.Contains("已经退过款", said[1]);
        }

        // Reprint: the receipt is rebuilt from the order, weighed grams back to kg, tender and change kept.
        [Fact]
        public void ReprintRebuildsTheReceiptFromTheOrder()
        {
            Till.Open();
            Catalog.Sync(null);
            // A weighed item of 0.5 kg.
            CartMath.AddProduct(Catalog.FindCode("200001"), "0.5");
            // A counted item with a quantity of 3.
            CartMath.AddProduct(Catalog.FindCode("100004"), "").Qty = 3;
            string sn = CartMath.NewOrderSn();
            // 20 is tendered against a total of 12.40 (6.40 + 6.00), so the receipt must keep 20 −
            // 12.40 = 7.60 as change.
            Assert.True(PosClient.Ok(PosClient.PostJson("api/Supermarket/addOrderzh", CartMath.BuildOrder("cash", "", 20m, sn, CartMath.Due(), "").ToString(), 40000)));
            var doc = (ReceiptDocument)Till.Call(typeof(HistoryForm), "FromOrder", Order(sn));
            // A weighed line prints its weight and any other line prints its quantity.
            Assert.Equal(new[] { "苹果 0.5 6.40", "矿泉水 3 6.00" }, doc.Lines.Select(l => l.Title + " " + (l.OnlineType == "weight" ? l.Weight : "" + l.Qty) + " " + Money.Text(l.LineTotal)));
            Assert.Equal(sn + " 12.40 7.60", doc.OrderSn + " " + doc.Pay + " " + doc.Change);
            // An order whose goods come under "goods", titled "goods_title", prints the same lines.
            JObject alt = Order(sn);
            // Moves each item's title to goods_title to match the second layout.
            foreach (JObject g in alt["order_item"]) { g["goods_title"] = g["title"]; g.Remove("title"); }
            alt["goods"] = alt["order_item"];
            alt.Remove("order_item");
            var again = (ReceiptDocument)Till.Call(typeof(HistoryForm), "FromOrder", alt);
            Assert.Equal(doc.Lines.Select(l => l.Title), again.Lines.Select(l => l.Title));
        }

        // The shift's figures, then handover and back to the login window.
        [Fact]
        public void ShiftShowsFiguresAndHandsOver()
        {
            Till.Open();
            MainForm main = Till.Register();
            // Reset here so the final assertion shows that this handover set the flag.
            AppState.LogoutRequested = false;
            Sell("100004");
            List<string> rows = null;
            var said = new List<string>();
            // The shift form is read and submitted, then the confirmation is accepted and the
            // final message is kept.
            Answer(s => { rows = Kv(s); Till.Button(s, "提交交班").PerformClick(); }, Ok, Note(said));
            ShiftForm.Open(main, main);
            Assert.Contains("营业额=¥2.00", rows);
            Assert.Contains("应交现金=¥2.00", rows);
            Assert.Contains("收银员=小王", rows);
            Assert.Contains("交班完成", said[0]);
            // A finished handover both asks for the login window and disposes the register.
            Assert.True(AppState.LogoutRequested && main.IsDisposed);
        }

        // Another cashier's sales on the machine make the backend ask; the choice is posted and the shift closes.
        [Fact]
        public void ShiftAsksToSeparateOrCombine()
        {
            Till.Open();
            MainForm main = Till.Register();
            Sell("100004");
            // A second sale by user 2 puts another cashier's sale on this machine.
            Sell("100005", user: 2);
            string asked = "";
            // The third dialog is the backend's question; its text is kept and "combine" is
            // chosen.
            Answer(s => Till.Button(s, "提交交班").PerformClick(), Ok, c => { asked = Pump.Says(c); Till.Button(c, "合并交班").PerformClick(); }, Ok);
            ShiftForm.Open(main, main);
            Assert.Contains("老板", asked);
            Assert.True(AppState.LogoutRequested);
        }

        // The day report by tender with refunds, cash, paid-outs and discounts; the month report with daily rows.
        [Fact]
        public void DayAndMonthReports()
        {
            Till.Open();
            // The discounted sale is ¥1.00, the cash sale that gets refunded is ¥3.50, and the
            // WeChat sale is ¥6.50: turnover 11.00.
            Sell("100004", discount: 50);
            string back = Sell("100005");
            Sell("100003", "wechat");
            // Refunds the second sale through the backend.
            Assert.True(PosClient.Ok(Post("api/supermarket/cash_refund", "order_sn", back, "refund_password", "666666", "refund_fee", "3.50")));
            // A paid-out of 1.00 is posted, with no category passed in the call. Cash to hand in
            // is 4.50 taken in, minus 3.50 refunded and 1.00 paid out, which is 0.00.
            Assert.True(PosClient.Ok(Post("api/Supermarket/paidOut", "category_id", "1", "amount", "1.00")));
            List<string> day = null, month = null;
            Answer(r => { day = Kv(r); r.Close(); });
            // false opens the day report and true the month report.
            ReportForm.Open(null, false);
            Answer(r => { month = Kv(r); r.Close(); });
            ReportForm.Open(null, true);
            foreach (string row in new[] { "营业额=¥11.00", "现金  ·  2 单=¥4.50", "微信支付  ·  1 单=¥6.50", "现金=-¥3.50", "现金支出=-¥1.00", "采购=-¥1.00", "应交现金=¥0.00", "优惠合计=¥1.00" })
                Assert.Contains(row, day);
            // The month report has one row per day, keyed by date.
            Assert.Contains(DateTime.Today.ToString("yyyy-MM-dd") + "=¥11.00", month);
        }

        // A paid-out with category, amount and remark is posted and comes off the day's cash.
        [Fact]
        public void PaidOutIsPostedAndComesOffTheCash()
        {
            Till.Open();
            Sell("100004");
            var said = new List<string>();
            Answer(p =>
            {
                // Choosing a category, typing the amount and a remark, then confirming posts the
                // paid-out.
                Till.Button(p, "水电").PerformClick();
                Till.Inputs(p)[0].Text = "1.50";
                Till.Inputs(p)[1].Text = "电费";
                Till.Button(p, "确定").PerformClick();
            }, Note(said));
            PaidOutForm.Open(null);
            Assert.Contains("¥1.50", said[0]);
            // 2.00 in cash minus 1.50 paid out leaves 0.50.
            Assert.Equal("1.50 0.50", Today("paid_out") + " " + Today("total_cash_amount"));
            Assert.Contains("水电", Post("api/Supermarket/shiftDaySummary")["data"]["paid_out_by_category"].ToString());
        }

        // Refusals: no amount, and no category (none could be fetched): nothing is posted.
        [Fact]
        public void PaidOutRefusesMissingAmountOrCategory()
        {
            Till.Open();
            var said = new List<string>();
            // A category is chosen but no amount. The form stays open after the refusal, so the
            // handler closes it.
            Answer(p => { Till.Button(p, "采购").PerformClick(); Till.Button(p, "确定").PerformClick(); said.Add(Pump.Says(p)); p.Close(); });
            PaidOutForm.Open(null);
            string url = AppState.Device.BaseUrl;
            // Port 1 on localhost refuses connections, so the form cannot load any categories.
            AppState.Device.BaseUrl = "http://127.0.0.1:1/";
            // The address is put back before confirming. If the form did post, it would reach the
            // backend and show up in the check below.
            Answer(p => { Till.Inputs(p)[0].Text = "5"; AppState.Device.BaseUrl = url; Till.Button(p, "确定").PerformClick(); said.Add(Pump.Says(p)); p.Close(); });
            PaidOutForm.Open(null);
            Assert.Contains("金额要大于 0", said[0]);
            Assert.Contains("先选类别", said[1]);
            // Neither attempt changed today's paid-out.
            Assert.Equal("0.00", Today("paid_out"));
        }

        // A member found, a package paid in cash: the balance rises by the amount and the bonus.
        [Fact]
        public void RechargeWithPackageAddsTheBonus()
        {
            Till.Open();
            var said = new List<string>();
            Answer(r =>
            {
                Till.Inputs(r)[0].Text = "13900000001";
                Till.Button(r, "查询").PerformClick();
                said.Add(Pump.Says(r));
                // The packages load after the member lookup, so the test waits for the button to
                // appear.
                Pump.Until(() => Till.All(r).OfType<FlatButton>().Any(b => b.Text.StartsWith("充100送10")));
                Till.Button(r, "充100送10").PerformClick();
                Till.Button(r, "确认充值").PerformClick();
            }, Note(said));
            RechargeForm.Open(null);
            Assert.Contains("张三  ·  139****0001  ·  余额 ¥200.00", said[0]);
            Assert.Contains("¥100.00", said[1]);
            // 200.00 + 100 paid + 10 bonus = 310.00.
            Assert.Equal("310.00", Members.Lookup("13900000001").Balance);
        }

        // Rules: no member is refused; a WeChat top-up asks for the code (cancel posts nothing, a code posts it).
        [Fact]
        public void RechargeNeedsAMemberAndAScannedCode()
        {
            Till.Open();
            string noMember = "", cancelled = "";
            Answer(r =>
            {
                // An amount is entered before any member is looked up, so confirming must be
                // refused.
                Till.Inputs(r)[1].Text = "50";
                Till.Button(r, "确认充值").PerformClick();
                noMember = Pump.Says(r);
                Till.Inputs(r)[0].Text = "880002";
                Till.Button(r, "查询").PerformClick();
                // Pay type 1 is the WeChat top-up that asks for a scanned code.
                First<Segmented>(r).SelectedIndex = 1;
                // Closing the scan dialog cancels the top-up, so the balance stays at 5.00.
                Answer(scan => scan.Close());
                Till.Button(r, "确认充值").PerformClick();
                cancelled = Members.Lookup("880002").Balance;
                // With a code typed and the result confirmed, 50 is added: 5.00 + 50 = 55.00.
                Answer(Keyed("134567890123456789"), Ok);
                Till.Button(r, "确认充值").PerformClick();
            });
            RechargeForm.Open(null);
            Assert.Contains("先查询会员", noMember);
            Assert.Equal("5.00", cancelled);
            Assert.Equal("55.00", Members.Lookup("880002").Balance);
        }

        // A known code loads the item (a price edit keeps the stock sold since), a new one starts blank; seen after the next sync.
        [Fact]
        public void ProductEditLoadsKnownCodeAndCreatesNewOne()
        {
            Till.Open();
            MainForm main = Till.Register();
            var shown = new List<string>();
            // Builds a handler for one edit form. The codes, separated by "|", are scanned in
            // turn, and the name/price shown after the last scan is kept before the new values are
            // saved.
            Func<string, string, string, Action<PosDialog>> edit = (code, title, price) => p =>
            {
                List<InputBox> box = Till.Inputs(p);
                foreach (string scan in code.Split('|'))
                {
                    box[0].Text = scan;
                    Enter(box[0]);
                }
                shown.Add(box[1].Text + " " + box[2].Text + " " + Pump.Says(p));
                if (title != null) box[1].Text = title;
                box[2].Text = price;
                Till.Button(p, "保存").PerformClick();
            };
            // The first form edits the price of a known code. The second scans a known code and
            // then a new one, so its fields must be cleared of the first item.
            Answer(edit("100004", null, "2.50"), Ok, edit("100005|777001", "试吃装", "4"), Ok);
            ProductEditForm.Open(main);
            ProductEditForm.Open(main);
            Assert.Contains("矿泉水 2.00 ", shown[0]);
            Assert.Contains("修改已有商品", shown[0]);
            // The fields are blank after scanning an unknown code: an empty name and a price of
            // 0.00.
            Assert.StartsWith(" 0.00 ", shown[1]);
            Assert.Contains("新商品", shown[1]);
            // The edits reach the register only through a catalog sync, which finishes later.
            main.SyncCatalog(false);
            Pump.Until(() => Catalog.FindCode("777001") != null);
            Assert.Equal("2.50", Catalog.FindCode("100004").Price);
            // A newly created product starts with a stock of 0.
            Assert.Equal("试吃装 4.00 0", Catalog.FindCode("777001").Title + " " + Catalog.FindCode("777001").Price + " " + Stock("777001"));
        }

        // Refusal: a product without a code or without a name is not saved.
        [Fact]
        public void ProductEditRefusesMissingCodeOrName()
        {
            Till.Open();
            var said = new List<string>();
            Answer(p =>
            {
                // Two attempts: one without a code and one without a name.
                foreach (string[] typed in new[] { new[] { "", "无码", "3" }, new[] { "777003", "", "3" } })
                {
                    for (int i = 0; i < 3; i++) Till.Inputs(p)[i].Text = typed[i];
                    Till.Button(p, "保存").PerformClick();
                    said.Add(Pump.Says(p));
                }
                p.Close();
            });
            ProductEditForm.Open(null);
            Assert.All(said, s => Assert.Contains("条码和名称都要填", s));
            // No goods row exists for the code, so nothing was created.
            Assert.Equal("", Stock("777003"));
        }

        // Scan, quantity, receive: the backend's stock and the shown stock rise.
        [Fact]
        public void StockInRaisesTheStock()
        {
            Till.Open();
            Catalog.Sync(null);
            var said = new List<string>();
            string shown = "";
            Answer(s =>
            {
                Till.Inputs(s)[0].Text = "100004";
                // Enter after the scan picks the item before the quantity is typed.
                Enter(Till.Inputs(s)[0]);
                Till.Inputs(s)[1].Text = "5";
                Till.Button(s, "确认入库").PerformClick();
                shown = First<RowList>(s).Items.First(i => i.Title == "矿泉水").Right;
                s.Close();
            }, Note(said));
            StockInForm.Open(null);
            Assert.Contains("矿泉水 +5", said[0]);
            // Both the form's list and the backend show 105 after receiving 5 more.
            Assert.Equal("105 105", shown + " " + Stock("100004"));
        }

        // A scanned code the register does not list yet is received as that code, not as the item picked before it.
        [Fact]
        public void StockInReceivesTheScannedCodeNotTheLastPicked()
        {
            Till.Open();
            Catalog.Sync(null);
            // Created on the backend after the sync, so the register's catalog does not list it
            // yet.
            Assert.True(PosClient.Ok(Post("api/supermarket/saveCatalogProduct", "sn", "777002", "title", "新货", "price", "3")));
            Answer(s =>
            {
                Till.Inputs(s)[0].Text = "100005";
                // The code is replaced without Enter, so the item picked for 100005 must not be
                // the one received.
                Till.Inputs(s)[0].Text = "777002";
                Till.Inputs(s)[1].Text = "4";
                Till.Button(s, "确认入库").PerformClick();
                s.Close();
            }, Ok);
            StockInForm.Open(null);
            // The new code got the 4 units, and 100005 keeps the 48 the test expects.
            Assert.Equal("4 48", Stock("777002") + " " + Stock("100005"));
        }

        // Ticked items, a live preview (clear of its switches) that follows them and the sizes; the printer's error is shown.
        [Fact]
        public void LabelPreviewFollowsSwitchesAndPrintErrorIsShown()
        {
            Till.Open();
            Catalog.Sync(null);
            // A printer with this name makes printing fail; the message shown mentions winspool.
            AppState.Device.LabelPrinter = "Label";
            var ink = new List<int>();
            Size big = Size.Empty;
            bool clear = false;
            var said = new List<string>();
            Answer(l =>
            {
                PictureBox preview = First<PictureBox>(l);
                Pump.Until(() => preview.Image != null);
                ink.Add(Ink(preview.Image));
                List<ToggleRow> rows = Till.All(l).OfType<ToggleRow>().ToList();
                // True when no switch row overlaps the preview area.
                clear = !rows.Any(r => r.Bounds.IntersectsWith(preview.Bounds));
                // Switches off four rows in the order 3, 0, 1, 2, sampling the ink after each
                // change. Five different counts prove that every switch changed the drawing.
                foreach (int i in new[] { 3, 0, 1, 2 }) { rows[i].Checked = false; ink.Add(Ink(preview.Image)); }
                // Size choice 2 is expected to give a 480×320 preview.
                First<Segmented>(l).SelectedIndex = 2;
                big = preview.Image.Size;
                // Printing with no item ticked is refused; the second print, with one item ticked,
                // fails at the printer. Both messages go to the two Note handlers.
                Till.Button(l, "打印价签").PerformClick();
                First<RowList>(l).Items[0].Checked = true;
                Till.Button(l, "打印价签").PerformClick();
                l.Close();
            }, Note(said), Note(said));
            LabelPrintForm.Open(null);
            Assert.True(clear);
            Assert.Equal(5, ink.Distinct().Count());
            Assert.Equal(new Size(480, 320), big);
            Assert.Contains("先勾选商品", said[0]);
            Assert.Contains("winspool", said[1]);
        }

        // Waiting orders with their numbers; marking one picked removes it.
        [Fact]
        public void PickupQueueRemovesPickedOrder()
        {
            Till.Open();
            string first = Sell("100004"), second = Sell("100005");
            string shown = "", after = "";
            Answer(p =>
            {
                RowList list = First<RowList>(p);
                shown = string.Join(",", list.Items.Select(i => i.Title + " " + i.Sub));
                // The first waiting order is marked picked and removed, leaving only the second.
                Till.Button(p, "已取餐").PerformClick();
                after = string.Join(",", list.Items.Select(i => i.Sub));
                p.Close();
            });
            PickupForm.Open(null);
            // Orders are numbered #1, #2 in the order they were sold.
            Assert.Equal("#1 " + first + ",#2 " + second, shown);
            Assert.Equal(second, after);
            Assert.Equal(second, PosClient.Str(Post("api/Supermarket/pickupQueueList")["data"].Single(), "order_sn"));
        }

        // Printers, scale, pole display, machine, UI scale, full screen saved and applied; test print shows its error.
        [Fact]
        public void SettingsAreSavedAndApplied()
        {
            Till.Open();
            MainForm main = Till.Register();
            var said = new List<string>();
            Answer(s =>
            {
                List<PickField> pick = Till.All(s).OfType<PickField>().ToList();
                // Set in order: receipt printer, label printer, scale port, baud rate, poll
                // command, display port.
                string[] values = { "LPT1:", "LPT2:", "COM3", "4800", "ENQ", "COM4" };
                for (int i = 0; i < values.Length; i++) pick[i].Text = values[i];
                // A test print to LPT1: fails, and its error message is the one the Note handler
                // keeps.
                Till.Button(s, "试打").PerformClick();
                Till.Inputs(s)[0].Text = "007";
                // UI scale choice 2 is saved as 1.1.
                First<Segmented>(s).SelectedIndex = 2;
                List<ToggleRow> rows = Till.All(s).OfType<ToggleRow>().ToList();
                // The first switch row is expected to be KickDrawer and the third FullScreen.
                rows[0].Checked = false;
                rows[2].Checked = true;
                Till.Button(s, "保存").PerformClick();
            }, Note(said));
            SettingsForm.Open(main);
            DeviceConfig saved = AppState.Read<DeviceConfig>("device.json");
            Assert.Equal("LPT1: LPT2: COM3 4800 ENQ COM4 007 1.1 False True",
                string.Join(" ", saved.ReceiptPrinter, saved.LabelPrinter, saved.ScalePort, saved.ScaleBaud, saved.ScalePoll, saved.DisplayPort, saved.MachineNumber, saved.UiScale, saved.KickDrawer, saved.FullScreen));
            // The saved full screen setting is applied to the open register at once.
            Assert.Equal(FormBorderStyle.None, main.FormBorderStyle);
            Assert.Contains("CreateFile", said[0]);
        }

        // Fields and switches redraw the preview; save keeps the design; reset brings back the default.
        [Fact]
        public void ReceiptDesignPreviewsSavesAndResets()
        {
            Till.Open();
            var ink = new List<int>();
            Answer(r =>
            {
                PictureBox paper = First<PictureBox>(r);
                Pump.Until(() => paper.Image != null);
                // Records the ink of the current image, makes the change, then waits until a new
                // image object replaces it.
                Action<Action> redrawn = change => { Image before = paper.Image; ink.Add(Ink(before)); change(); Pump.Until(() => paper.Image != before); };
                redrawn(() => Till.Inputs(r)[1].Text = "欢迎光临");
                redrawn(() => Till.All(r).OfType<ToggleRow>().First(t => t.Text == "订单条码").Checked = false);
                ink.Add(Ink(paper.Image));
                Till.Button(r, "保存").PerformClick();
            });
            ReceiptDiyForm.Open(null);
            // Three different counts: the original, with the header note, and without the barcode.
            Assert.Equal(3, ink.Distinct().Count());
            ReceiptConfig saved = AppState.Read<ReceiptConfig>("receipt.json");
            Assert.Equal("欢迎光临 False", saved.HeaderNote + " " + saved.ShowBarcode);
            Assert.Equal("欢迎光临", AppState.Receipt.HeaderNote);
            // Reset asks for confirmation; a third dialog that appears after confirming is closed.
            Answer(r => Till.Button(r, "恢复默认").PerformClick(), Ok, again => again.Close());
            ReceiptDiyForm.Open(null);
            // After the reset, the header note is empty again and the barcode is back on.
            Assert.Equal(" True", AppState.Receipt.HeaderNote + " " + AppState.Read<ReceiptConfig>("receipt.json").ShowBarcode);
        }

        // The language switches every screen; the chosen currency's symbol shows on amounts.
        [Fact]
        public void LanguageAndCurrencySwitch()
        {
            Till.Open();
            MainForm main = Till.Register();
            // After switching to English, the reopened menu reads "Tools" and the window title
            // changes.
            Assert.Equal("Tools", Tile(main, "语言设置", l => Till.Button(l, "English").PerformClick()));
            Assert.Equal("DalriBex Retail POS", main.Text);
            // Scans an item so the checkout button shows an amount.
            Till.Get<InputBox>(main, "barcodeInput").Text = "100004";
            Till.Call(main, "SubmitBarcode");
            // The tile is now found by its English title.
            Tile(main, "Currency", c => Till.Button(c, "USD").PerformClick());
            Assert.Equal("Checkout   $2.00", Till.Get<FlatButton>(main, "checkoutBtn").Text);
            DeviceConfig saved = AppState.Read<DeviceConfig>("device.json");
            Assert.Equal("en USD", saved.Language + " " + saved.Currency);
        }

        // The wizard opens language, settings, receipt design and the sync in turn.
        [Fact]
        public void SetupWizardOpensEachStep()
        {
            Till.Open();
            MainForm main = Till.Register();
            // Saved only on the backend, so its appearance in the catalog proves the wizard ran
            // its sync step.
            Assert.True(PosClient.Ok(Post("api/supermarket/saveCatalogProduct", "sn", "777004", "title", "新品", "price", "3")));
            var titles = new List<string>();
            Action<PosDialog> take = d => { titles.Add(d.Title); d.Close(); };
            Answer(w =>
            {
                // Every tile is clicked in turn; each opens a dialog whose title is recorded and
                // that is then closed.
                foreach (ToolTile t in Till.All(w).OfType<ToolTile>()) Till.Call(t, "OnClick", EventArgs.Empty);
                w.Close();
            }, take, take, take);
            OnboardingForm.Open(main, main);
            Pump.Until(() => Catalog.FindCode("777004") != null);
            Assert.Equal(new[] { "语言设置", "设置", "小票样式" }, titles);
        }

        // The menu switch opens the customer window: the shop's banners, the amount due, the paid change.
        [Fact]
        public void CustomerScreenShowsBannersDueAndChange()
        {
            Till.Open();
            MainForm main = Till.Register();
            Tile(main, "顾客副屏");
            // The screen's window and banner list are private static fields, read by reflection.
            BindingFlags all = BindingFlags.NonPublic | BindingFlags.Static;
            Form screen = (Form)typeof(CustomerScreen).GetField("form", all).GetValue(null);
            var banners = (List<string>)typeof(CustomerScreen).GetField("BannerUrls", all).GetValue(null);
            Assert.True(screen.Visible);
            // The banners arrive later, so the test waits until there are two.
            Pump.Until(() => banners.Count == 2);
            Assert.StartsWith(Till.Url + "banner/", banners[0]);
            Till.Get<InputBox>(main, "barcodeInput").Text = "100004";
            Till.Call(main, "SubmitBarcode");
            // The screen's Change value is read before paying; the test expects −1 here.
            decimal due = Till.Get<decimal>(screen.Controls[0], "Change"), change = 0;
            // The checkout dialog takes 50. The dialog after it reads the change shown, then is
            // confirmed.
            Answer(c => { Till.Get<InputBox>(c, "amountInput").Text = "50"; Till.Get<FlatButton>(c, "confirmBtn").PerformClick(); },
                done => { change = Till.Get<decimal>(screen.Controls[0], "Change"); Ok(done); });
            Till.Call(main, "Checkout");
            // 50 tendered for a ¥2.00 item gives 48 in change.
            Assert.Equal(new[] { -1m, 48m }, new[] { due, change });
            Tile(main, "顾客副屏");
            Assert.False(screen.Visible);
        }

        // The full screen button goes borderless full screen, F11 comes back; the choice is remembered.
        [Fact]
        public void FullScreenTogglesAndIsRemembered()
        {
            Till.Open();
            MainForm main = Till.Register();
            Till.Get<FlatButton>(main, "fullBtn").PerformClick();
            Assert.Equal(FormBorderStyle.None, main.FormBorderStyle);
            Assert.Equal(Screen.FromControl(main).Bounds, main.Bounds);
            // The register is closed and the config reloaded, so the new register starts from the
            // saved setting.
            main.Close();
            AppState.Load();
            main = Till.Register();
            Assert.Equal(FormBorderStyle.None, main.FormBorderStyle);
            // F11 goes to the register through ProcessCmdKey with an empty message.
            Till.Call(main, "ProcessCmdKey", new Message(), Keys.F11);
            Assert.Equal(FormBorderStyle.Sizable, main.FormBorderStyle);
            // Leaving full screen is also saved.
            Assert.False(AppState.Read<DeviceConfig>("device.json").FullScreen);
        }

        // A question to the store assistant shows the backend's answer and its figures in the log.
        [Fact]
        public void AssistantAnswersWithFigures()
        {
            Till.Open();
            MainForm main = Till.Register();
            Sell("100004");
            string log = "";
            Tile(main, "AI 店铺助手", a =>
            {
                Till.Inputs(a)[0].Text = "今天卖了多少";
                Till.Button(a, "确定").PerformClick();
                // The conversation is the multiline text box.
                log = Till.All(a).OfType<TextBox>().First(t => t.Multiline).Text;
                a.Close();
            });
            Assert.Contains("› 今天卖了多少", log);
            Assert.Contains("共 1 单，营业额 2.00 元", log);
            Assert.Contains("• 营业额: 2.00", log);
        }

        // Log out asks first; confirmed, the register closes for the login window.
        [Fact]
        public void LogOutAsksThenReturnsToLogin()
        {
            Till.Open();
            MainForm main = Till.Register();
            AppState.LogoutRequested = false;
            // Cancelling the question leaves the register open.
            Tile(main, "退出登录", no => Till.Button(no, "取消").PerformClick());
            Assert.False(main.IsDisposed);
            Tile(main, "退出登录", Ok);
            // Confirming clears the user, asks for the login window and disposes the register.
            Assert.True(AppState.LogoutRequested && AppState.User == null && main.IsDisposed);
        }
    }
}
