using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalriBex.Retail
{
    public class CartAndCheckoutTests
    {
        // A function key pressed on the register (its shortcuts).
        private static void Press(Form form, Keys key)
        {
            // An empty Message is enough; only the key decides the shortcut.
            Till.Call(form, "ProcessCmdKey", new Message(), key);
        }

        // A click on row i of the cart: on its title, or on CartView's own "Minus" / "Plus" button of the row.
        private static void ClickRow(MainForm main, int row, string button = null)
        {
            CartView view = Till.Get<CartView>(main, "cartView");
            int h = (int)Till.Call(view, "get_RowH");
            // Row y is row × row height less the scroll offset, so rows scrolled out of view still
            // get the right rectangle.
            Rectangle r = new Rectangle(0, row * h - Till.Get<int>(view, "offset"), view.ClientSize.Width, h);
            // The named CartView method turns the row rectangle into its button's rectangle.
            if (button != null) r = (Rectangle)Till.Call(view, button, r);
            // The click lands 10 px in from the left, halfway down, which stays inside the row or
            // button.
            Till.Call(view, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, r.X + 10, r.Y + r.Height / 2, 0));
        }

        private static void Scan(MainForm main, string code)
        {
            Till.Get<InputBox>(main, "barcodeInput").Text = code;
            Till.Call(main, "SubmitBarcode");
        }


        private static void Pay(PosDialog checkout, string amount)
        {
            Till.Get<InputBox>(checkout, "amountInput").Text = amount;
            Till.Get<FlatButton>(checkout, "confirmBtn").PerformClick();
        }

        // F8, the checkout worked by a handler (then the dialogs it opens); a checkout left open is closed so a
        // broken job fails its asserts instead of waiting for ever.
        private static void Checkout(MainForm main, Action<PosDialog> work, params Action<PosDialog>[] then)
        {
            Exception failed = null;
            // The handler runs inside the dialog's modal loop, so an exception thrown there is
            // caught and rethrown after F8 returns.
            Action<PosDialog> guarded = d =>
            {
                try { work(d); }
                catch (Exception e) { failed = e; }
                // A dialog still open after the handler would block F8 for ever, since ShowDialog
                // only returns once it closes.
                if (d.DialogResult == DialogResult.None) d.Close();
            };
            // Handlers answer dialogs in the order they open: the checkout first, then those it
            // opens.
            Pump.Answer(new[] { guarded }.Concat(then).ToArray());
            Press(main, Keys.F8);
            if (failed != null) throw failed;
        }

        private static string Hint(PosDialog checkout)
        {
            return Till.Get<Label>(checkout, "hint").Text;
        }

        // Today's orders as the stand-in holds them.
        private static JArray Orders()
        {
            return (JArray)PosClient.PostForm("api/supermarket/orderList", PosClient.ShopFields())["data"]["data"];
        }

        // Runs an action that prints a receipt to the "PDF" printer (cups-pdf writes to ~/PDF): waits for the new PDF, then removes it.
        private static void PrintsPdf(Action print)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            string[] before = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pdf") : new string[0];
            print();
            // The printer writes the PDF after print returns, so the test waits for the file count
            // to grow.
            Pump.Until(() => Directory.Exists(dir) && Directory.GetFiles(dir, "*.pdf").Length > before.Length);
            // Only files new since the start are removed; older ones in the folder stay.
            foreach (string pdf in Directory.GetFiles(dir, "*.pdf").Except(before)) File.Delete(pdf);
        }

        // − / + on a line, double click to edit quantity and price, Del, F5 clear with confirm.
        [Fact]
        public void EditCart()
        {
            Till.Open();
            MainForm main = Till.Register();
            TotalsView totals = Till.Get<TotalsView>(main, "totals");
            Scan(main, "100004");
            Scan(main, "100005");
            ClickRow(main, 1, "Plus");
            Assert.Equal(9.00m, totals.Due);
            Assert.Equal(3, totals.Pieces);
            Pump.Answer(edit => { Till.Inputs(edit)[0].Text = "3"; Till.Inputs(edit)[1].Text = "1.50"; edit.AcceptButton.PerformClick(); });
            // Two clicks on the same row make the double click that opens the quantity and price
            // editor.
            ClickRow(main, 0); ClickRow(main, 0);
            Assert.Equal(4.50m, AppState.Cart[0].LineTotal);
            // 3 × 1.50 = 4.50, plus the 7.00 line gives 11.50.
            Assert.Equal(11.50m, totals.Due);
            ClickRow(main, 1);
            // Two Minus presses on a quantity of 2 remove the line.
            ClickRow(main, 1, "Minus"); ClickRow(main, 1, "Minus");
            Assert.Equal("矿泉水", AppState.Cart.Single().Title);
            Assert.Equal(4.50m, totals.Due);
            Scan(main, "100006");
            // Del in the barcode box drops the line just scanned, not the 矿泉水 line.
            Till.Call(main, "BarcodeKeyDown", null, new KeyEventArgs(Keys.Delete));
            Assert.Equal("矿泉水", AppState.Cart.Single().Title);
            Pump.Answer(confirm => confirm.AcceptButton.PerformClick());
            Press(main, Keys.F5);
            Assert.Empty(AppState.Cart);
            Assert.Equal(0, totals.Pieces);
            main.Close();
        }

        // F4 item and F6 order discount (preset or typed 1–100, else refused); the menu switch off hides them and resets lines.
        [Fact]
        public void Discounts()
        {
            Till.Open();
            MainForm main = Till.Register();
            TotalsView totals = Till.Get<TotalsView>(main, "totals");
            Scan(main, "100010");
            Scan(main, "100004");
            ClickRow(main, 0);
            string refused = null;
            Pump.Answer(d => { Till.Inputs(d)[0].Text = "101"; d.AcceptButton.PerformClick(); refused = Pump.Says(d); Till.Button(d, "8折").PerformClick(); });
            Press(main, Keys.F4);
            Assert.Contains(Lang.T("win_discount_range"), refused);
            // The 101 is refused; the preset 8折 then gives 12.00 × 0.8 = 9.60, and 9.60 + 2.00 =
            // 11.60.
            Assert.Equal(9.60m, AppState.Cart[0].LineTotal);
            Assert.Equal(11.60m, totals.Due);
            Pump.Answer(d => { Till.Inputs(d)[0].Text = "90"; d.AcceptButton.PerformClick(); });
            Press(main, Keys.F6);
            // 12.60 is 90 % of the undiscounted 14.00, not of 11.60, so the item discount no
            // longer counts here.
            Assert.Equal(12.60m, totals.Due);
            Pump.Answer(menu =>
            {
                Till.Call(Till.All(menu).OfType<ToolTile>().Single(t => t.Text == Lang.T("win_discount_switch")), "OnClick", EventArgs.Empty);
                menu.Close();
            });
            Press(main, Keys.F12);
            Assert.False(Till.Get<FlatButton>(main, "discItemBtn").Visible);
            Assert.False(Till.Get<FlatButton>(main, "discOrderBtn").Visible);
            Assert.All(AppState.Cart, l => Assert.Equal(100, l.Discount));
            Assert.Equal(14.00m, totals.Due);
            main.Close();
        }

        // F10 temporary goods (name, price) and "No barcode" (price): created on the backend and added; a price of 0 refused.
        [Fact]
        public void TemporaryAndNoBarcodeGoods()
        {
            Till.Open();
            MainForm main = Till.Register();
            string refused = null;
            Pump.Answer(d =>
            {
                Till.Inputs(d)[0].Text = "散装糖";
                Till.Inputs(d)[1].Text = "0"; d.AcceptButton.PerformClick(); refused = Pump.Says(d);
                Till.Inputs(d)[1].Text = "8.5"; d.AcceptButton.PerformClick();
            });
            Press(main, Keys.F10);
            Assert.Contains(Lang.T("win_amount_bad"), refused);
            CartLine line = AppState.Cart.Single();
            Assert.Equal(8.50m, line.UnitPrice);
            var code = PosClient.ShopFields();
            code["code"] = line.Sn;
            // The temporary goods must exist on the backend under the new line's Sn.
            Assert.Equal("散装糖", (string)PosClient.PostForm("api/supermarket/goodsByCode", code)["data"][0]["title"]);
            Pump.Answer(d => { Till.Inputs(d).Single().Text = "3"; d.AcceptButton.PerformClick(); });
            Till.Get<FlatButton>(main, "noCodeBtn").PerformClick();
            Assert.Equal(new[] { "散装糖", Lang.T("no_barcode") }, AppState.Cart.Select(l => l.Title));
            // 8.50 for the temporary goods plus 3 for the no-barcode line.
            Assert.Equal(11.50m, Till.Get<TotalsView>(main, "totals").Due);
            main.Close();
        }

        // F2 parks the cart with its member and a note, kept across a restart; F3 deletes one and takes the other back whole.
        [Fact]
        public void HoldAndRecall()
        {
            Till.Open();
            MainForm main = Till.Register();
            Scan(main, "100004"); Scan(main, "100004"); Scan(main, "100005");
            AppState.Member = Members.Lookup("880001");
            Pump.Answer(d => { Till.Inputs(d).Single().Text = "3号桌"; d.AcceptButton.PerformClick(); });
            Press(main, Keys.F2);
            Assert.Empty(AppState.Cart);
            Assert.Null(AppState.Member);
            Scan(main, "100006");
            Pump.Answer(d => d.AcceptButton.PerformClick());
            Press(main, Keys.F2);
            main.Close();
            // Clearing the in-memory holds and loading again proves both were saved to disk.
            AppState.Holds.Clear();
            AppState.Load();
            main = Till.Register();
            // The recall button ends with the count of held carts.
            Assert.EndsWith("2", Till.Get<FlatButton>(main, "recallBtn").Text);
            Pump.Answer(list =>
            {
                RowList rows = Till.All(list).OfType<RowList>().Single();
                rows.SelectedIndex = 1;
                Till.Button(list, Lang.T("win_delete_hold")).PerformClick();
                rows.SelectedIndex = 0;
                Till.Button(list, Lang.T("win_take")).PerformClick();
            }, confirm => confirm.AcceptButton.PerformClick());
            Press(main, Keys.F3);
            Assert.Equal(new[] { "矿泉水:2", "可乐:1" }, AppState.Cart.Select(l => l.Title + ":" + l.Qty));
            Assert.Equal("张三", AppState.Member.Name);
            // 2 × 2.00 + 3.50 = 7.50, with the member taken back along with the lines.
            Assert.Equal(7.50m, Till.Get<TotalsView>(main, "totals").Due);
            Assert.Empty(AppState.Read<List<HoldTicket>>("holds.json"));
            main.Close();
        }

        // F9 finds members by phone, name or card, lists them, the chosen one shows on the member button; clear removes it.
        [Fact]
        public void AttachMember()
        {
            Till.Open();
            MainForm main = Till.Register();
            FlatButton memberBtn = Till.Get<FlatButton>(main, "memberBtn");
            var listed = new List<int>();
            string nothing = null;
            Pump.Answer(f =>
            {
                RowList rows = Till.All(f).OfType<RowList>().Single();
                foreach (string key in new[] { "1390000000", "张三", "nobody", "880002" })
                {
                    Till.Inputs(f).Single().Text = key;
                    Till.Button(f, Lang.T("win_find_member")).PerformClick();
                    listed.Add(rows.Items.Count);
                    if (key == "nobody") nothing = Pump.Says(f);
                }
                Till.Button(f, Lang.T("win_use_member")).PerformClick();
            });
            Press(main, Keys.F9);
            // The phone prefix lists three members; the name and the card number one each, and
            // "nobody" none.
            Assert.Equal(new[] { 3, 1, 0, 1 }, listed);
            Assert.Contains("没有这个会员", nothing);
            Assert.Equal("李四 · " + Money.Show(5m), memberBtn.Text);
            Pump.Answer(f => Till.Button(f, Lang.T("win_clear_member")).PerformClick());
            Press(main, Keys.F9);
            Assert.Null(AppState.Member);
            Assert.Equal(Lang.T("win_vip"), memberBtn.Text);
            main.Close();
        }

        // F8 split sale, a cash leg then WeChat for the rest with its code asked; the receipt auto-printed, the totals kept until the next scan.
        [Fact]
        public void CheckoutSplitCashThenWechat()
        {
            Till.Open();
            MainForm main = Till.Register();
            TotalsView totals = Till.Get<TotalsView>(main, "totals");
            Scan(main, "100010");
            Scan(main, "100004");
            string rest = null;
            AppState.Receipt.AutoPrint = true;
            List<Control> quick = null;
            PrintsPdf(() => Checkout(main, checkout =>
            {
                quick = Till.Get<Panel>(checkout, "quickPanel").Controls.Cast<Control>().ToList();
                Pay(checkout, "10");
                rest = Till.Get<Label>(checkout, "dueBig").Text;
                Till.Button(checkout, Lang.T("wechat_pay")).PerformClick();
            }, code => { Till.Inputs(code).Single().Text = "134567890123456789"; code.AcceptButton.PerformClick(); }));
            // 12.00 + 2.00 = 14.00 due; 10 in cash leaves 4.00 for WeChat.
            Assert.Equal(Money.Show(4m), rest);
            JObject order = (JObject)Orders().Single();
            Assert.Equal("cash,wechat", (string)order["pay_type"]);
            Assert.Equal("14.00", (string)order["pay_fee"]);
            Assert.Equal((string)order["order_sn"], AppState.LastReceipt.OrderSn);
            Assert.Empty(AppState.Cart);
            // The totals still show the finished sale while the cart is empty, until the next
            // scan.
            Assert.Equal(14.00m, totals.Due);
            // The quick buttons are disposed along with the checkout, not left behind.
            Assert.All(quick, b => Assert.True(b.IsDisposed));
            Scan(main, "100004");
            Assert.Equal(2.00m, totals.Due);
            // A wallet leg, then a larger note for the rest: the change is the cash over the rest.
            AppState.Member = Members.Lookup("13900000001");
            Checkout(main, checkout =>
            {
                Till.Button(checkout, Lang.T("member_card_pay")).PerformClick();
                Pay(checkout, "1.50");
                Pay(checkout, "5");
            }, done => done.Close());
            // 1.50 from the wallet leaves 0.50, and the 5 note gives 4.50 change; the tender
            // counts both legs, 1.50 + 5 = 6.50.
            Assert.Equal("6.50 4.50", AppState.LastReceipt.Tender + " " + AppState.LastReceipt.Change);
            main.Close();
        }

        // A shop gateway that was paid is not charged again when the order post then fails; the retry posts it.
        [Fact]
        public void CheckoutGatewayIsNotChargedTwice()
        {
            Till.Open();
            MainForm main = Till.Register();
            var routes = Till.Get<System.Collections.IDictionary>(Till.Server, "routes");
            Delegate query = (Delegate)routes["api/shop/pay/query"];
            string live = AppState.Device.BaseUrl;
            // The backend goes out of reach just after it answers that the payment is paid.
            routes["api/shop/pay/query"] = GetType().GetMethod("Then", BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(query.Method.GetParameters()[0].ParameterType)
                .Invoke(null, new object[] { query, (Action)(() => AppState.Device.BaseUrl = "http://127.0.0.1:1/") });
            Scan(main, "100004");
            string hint = null;
            Checkout(main, checkout =>
            {
                // The shop's pay methods load after the dialog opens, so the card button may not
                // exist yet.
                Pump.Until(() => Till.All(checkout).OfType<FlatButton>().Any(b => b.Text == "银行卡"));
                Till.Button(checkout, "银行卡").PerformClick();
                Pay(checkout, "2");
                hint = Hint(checkout);
                AppState.Device.BaseUrl = live;
                Till.Get<FlatButton>(checkout, "confirmBtn").PerformClick();
            });
            Assert.Equal(Lang.T("win_offline"), hint);
            // One payment on the gateway, although confirm was pressed twice: the retry only posts
            // the order.
            Assert.Single(Till.Get<System.Collections.IDictionary>(Till.Server, "payments"));
            Assert.Equal("card", (string)Orders().Single()["pay_type"]);
            main.Close();
        }

        private static Func<T, JObject> Then<T>(Func<T, JObject> handler, Action after)
        {
            return call => { JObject answer = handler(call); after(); return answer; };
        }

        // A scan pay cancelled falls back to cash; a WeChat code arriving as a scanner burst is taken as WeChat.
        [Fact]
        public void CheckoutScanCancelAndBurst()
        {
            Till.Open();
            MainForm main = Till.Register();
            Scan(main, "100004");
            string afterCancel = null;
            Checkout(main, checkout =>
            {
                Till.Button(checkout, Lang.T("alipay")).PerformClick();
                // Closing the scan code dialog drops Alipay back to cash.
                afterCancel = Till.Get<string>(checkout, "payType");
                // Eighteen digits typed as a burst and ended by Return count as a WeChat code,
                // with no dialog.
                foreach (char c in "104567890123456789") Till.Call(checkout, "OnKeyPress", new KeyPressEventArgs(c));
                Till.Call(checkout, "OnKeyDown", new KeyEventArgs(Keys.Return));
            }, code => code.CloseButton.PerformClick());
            Assert.Equal("cash", afterCancel);
            Assert.Equal("wechat", (string)Orders().Single()["pay_type"]);
            main.Close();
        }

        // Checkout refusals: no amount, a wallet short of the due, a stock refusal that drops the named line; then the wallet pays.
        [Fact]
        public void CheckoutRefusals()
        {
            Till.Open();
            MainForm main = Till.Register();
            // Four scans of 100006 make one 面包 line, so the stock refusal removes one line.
            for (int i = 0; i < 4; i++) Scan(main, "100006");
            Scan(main, "100004");
            AppState.Member = Members.Lookup("880002");
            var hints = new List<string>();
            Checkout(main, checkout =>
            {
                Pay(checkout, "");
                hints.Add(Hint(checkout));
                Till.Button(checkout, Lang.T("member_card_pay")).PerformClick();
                // 22 is more than this member's wallet balance.
                Pay(checkout, "22");
                hints.Add(Hint(checkout));
                Pay(checkout, "2");
                hints.Add(Hint(checkout));
                Pay(checkout, "2");
            });
            Assert.Equal(Lang.T("win_need_amount"), hints[0]);
            Assert.Equal(Lang.T("member_card_insufficient"), hints[1]);
            Assert.Contains("面包库存不足", hints[2]);
            Assert.Contains(Lang.T("win_stock_removed") + " 1", hints[2]);
            JObject order = (JObject)Orders().Single();
            Assert.Equal("wallet", (string)order["pay_type"]);
            Assert.Equal("矿泉水", (string)order["order_item"].Single()["title"]);
            // The member's wallet was 5.00; paying the 2.00 left for 矿泉水 leaves 3.00.
            Assert.Equal("3.00", Members.Lookup("880002").Balance);
            main.Close();
        }

        // Checkout: the shop's methods, quick discounts, the member's coupon and the auto promotion come from the backend.
        [Fact]
        public void CheckoutShopMethodsCouponAndPromotion()
        {
            Till.Open();
            MainForm main = Till.Register();
            for (int i = 0; i < 9; i++) Scan(main, "100010");
            AppState.Member = Members.Lookup("13900000001");
            var due = new List<string>();
            Checkout(main, checkout =>
            {
                Pump.Until(() => Till.All(checkout).OfType<FlatButton>().Any(b => b.Text == "挂账"));
                // A pay method from the backend that is not built in still gets its own button.
                Till.Call(checkout, "ApplyShopPays", JObject.Parse("{code:1,data:[{pay_type:'card_hk',name:'八达通'}]}"), null);
                Assert.Contains(Till.All(checkout).OfType<FlatButton>(), b => b.Text == "八达通");
                Label big = Till.Get<Label>(checkout, "dueBig");
                due.Add(big.Text);
                Till.Button(checkout, Lang.T("win_coupon")).PerformClick();
                due.Add(big.Text);
                Till.Button(checkout, "-10%").PerformClick();
                due.Add(big.Text);
                Till.Button(checkout, "挂账").PerformClick();
                Pay(checkout, Till.Get<InputBox>(checkout, "amountInput").Text);
            });
            // Worked numbers: 9 × 12.00 = 108 less a 10 promotion is 98; the 15 coupon brings it
            // to 83; -10% then applies to the 108, not to 83: 97.20 − 15 − 10 = 72.20.
            Assert.Equal(new[] { Money.Show(98m), Money.Show(83m), Money.Show(72.20m) }, due);
            JObject order = (JObject)Orders().Single();
            Assert.Equal("credit", (string)order["pay_type"]);
            Assert.Equal("72.20", (string)order["total_fee"]);
            Assert.Equal("15.00", (string)order["coupon_fee"]);
            main.Close();
        }

        // F7 prints the last sale's receipt to the receipt printer; with none yet it says so.
        [Fact]
        public void PrintLastReceipt()
        {
            Till.Open();
            MainForm main = Till.Register();
            Toast toast = Till.Get<Toast>(main, "toast");
            Press(main, Keys.F7);
            Assert.Equal(Lang.T("win_no_last"), toast.Text);
            Scan(main, "100004");
            Checkout(main, checkout => Pay(checkout, "2"));
            PrintsPdf(() => Press(main, Keys.F7));
            Assert.Equal(Lang.T("win_printed"), toast.Text);
            main.Close();
        }

        // A cash sale with the backend unreachable is queued; the 20 s tick shows the network chip and uploads it once the backend answers.
        [Fact]
        public void OfflineQueue()
        {
            Till.Open();
            MainForm main = Till.Register();
            Chip queueChip = Till.Get<Chip>(main, "queueChip"), netChip = Till.Get<Chip>(main, "netChip");
            var tick = Till.Get<System.Windows.Forms.Timer>(main, "netTimer");
            string live = AppState.Device.BaseUrl;
            AppState.Device.BaseUrl = "http://127.0.0.1:1/";
            Scan(main, "100004");
            Checkout(main, checkout => Pay(checkout, "2"));
            Assert.Single(AppState.Queue);
            Assert.True(AppState.LastReceipt.LocalOnly);
            Assert.Equal(Lang.T("win_pending") + " 1", queueChip.Text);
            Till.Call(tick, "OnTick", EventArgs.Empty);
            // The flush must be over before the queue chip is checked, or it might still be in
            // flight.
            Pump.Until(() => netChip.Text == Lang.T("win_net_down") && !Till.Get<bool>(main, "flushing"));
            Assert.True(queueChip.Visible);
            AppState.Device.BaseUrl = live;
            Till.Call(tick, "OnTick", EventArgs.Empty);
            Pump.Until(() => AppState.Queue.Count == 0 && netChip.Text == Lang.T("win_net_ok"));
            Assert.False(queueChip.Visible);
            Assert.Equal(AppState.LastReceipt.OrderSn, (string)Orders().Single()["order_sn"]);
            main.Close();
            // A queue file that cannot be read is kept aside, not overwritten by the next save.
            string queue = Path.Combine(AppState.Dir, "queue.json");
            // Truncated JSON, which cannot be read.
            File.WriteAllText(queue, "[{\"OrderSn\":\"W1\"");
            AppState.Load();
            AppState.SaveQueue();
            // The unreadable file is moved to ".bad" with its content as it was, before the save
            // writes a new queue.
            Assert.Equal("[{\"OrderSn\":\"W1\"", File.ReadAllText(queue + ".bad"));
        }

        private static void NewCart(params CartLine[] lines)
        {
            // Each CartMath case starts from this cart with no member and no order, coupon or
            // promotion amounts.
            AppState.Cart.Clear();
            AppState.Cart.AddRange(lines);
            AppState.CouponFee = AppState.PromoFee = 0;
            AppState.OrderOffPercent = 0;
            AppState.Member = null;
        }

        // CartMath: line discounts, weight lines, the order percentage, coupon and promotion, GST inclusive and exclusive.
        [Fact]
        public void CartMathTotals()
        {
            NewCart(new CartLine { Key = "a", UnitPrice = 3.33m, Qty = 3, Discount = 85 },
                new CartLine { Key = "w", OnlineType = "weight", Weight = "0.584", UnitPrice = 12.80m });
            // 3.33 × 3 = 9.99, and 0.584 kg × 12.80 = 7.4752, which rounds to 7.48; 9.99 + 7.48 =
            // 17.47.
            Assert.Equal(17.47m, CartMath.Original());
            // 9.99 at 85 is 8.4915, which rounds to 8.49; 8.49 + 7.48 = 15.97.
            Assert.Equal(15.97m, CartMath.LineDue());
            // Three pieces plus one for the weight line, whatever it weighs.
            Assert.Equal(4, CartMath.Count());
            AppState.OrderOffPercent = 10;
            // 15.97 × 0.9 = 14.373, which rounds to 14.37; coupon and promotion then come off
            // this: 14.37 − 5 − 2 = 7.37.
            Assert.Equal(14.37m, CartMath.AfterOff());
            AppState.CouponFee = 5; AppState.PromoFee = 2;
            Assert.Equal(7.37m, CartMath.Due());
            AppState.CouponFee = 20;
            // A coupon larger than what is left brings the due to zero, never below.
            Assert.Equal(0m, CartMath.Due());
            AppState.Shop = new ShopInfo { TaxMode = "inclusive", TaxRate = "6" };
            // Inclusive: 106 × 6 / 106 = 6.00. A rate written as "6" and one written as "0.06"
            // both mean 6 %.
            Assert.Equal(6.00m, CartMath.GstOf(106m));
            AppState.Shop = new ShopInfo { TaxMode = "exclusive", TaxRate = "0.06" };
            Assert.Equal(6.00m, CartMath.GstOf(100m));
            // Amounts typed with a decimal comma where the culture writes one; a point and thousands commas everywhere.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // With a comma only, it is a decimal comma; next to a point it separates thousands.
            try { Assert.Equal(new[] { 1.50m, 12.80m, 1234.50m }, new[] { "1,50", "12.80", "1,234.50" }.Select(Money.Parse)); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        // CartMath.WeightGramsForApi: a weight line's kilograms go to the backend as whole grams; whole grams stay.
        [Theory]
        [InlineData("normal", "2", "0")]
        [InlineData("weight", "0.584", "584")]
        [InlineData("weight", "300", "300")]
        [InlineData("weight", "0", "")]
        public void WeightInGrams(string type, string kg, string grams)
        {
            // Kilograms with a fraction become whole grams (0.584 → 584); a whole "300" is taken
            // as grams already; a zero weight gives an empty string, and a normal line gives "0".
            Assert.Equal(grams, CartMath.WeightGramsForApi(new CartLine { OnlineType = type, Weight = kg }));
        }

        // CartMath.RemoveByStockError: the line the backend names goes, by title or by title without its variant.
        [Theory]
        [InlineData("商品面包库存不足", "矿泉水|奶茶 大杯")]
        [InlineData("商品奶茶（大杯）库存不足", "矿泉水|面包")]
        [InlineData("Product 矿泉水 stock insufficient", "面包|奶茶 大杯")]
        [InlineData("库存不足", "矿泉水|面包|奶茶 大杯")]
        public void StockErrorRemovesNamedLine(string message, string left)
        {
            NewCart(new CartLine { Title = "矿泉水" }, new CartLine { Title = "面包" }, new CartLine { Title = "奶茶 大杯", SkuText = "大杯" });
            int before = AppState.Cart.Count;
            int removed = CartMath.RemoveByStockError(message);
            Assert.Equal(left, string.Join("|", AppState.Cart.Select(l => l.Title)));
            // The return value is the number of lines removed.
            Assert.Equal(before - AppState.Cart.Count, removed);
        }

        // CartMath.BuildOrder: amounts, discounts, cash tender and change, member and goods lines of the order body.
        [Fact]
        public void OrderBody()
        {
            NewCart(new CartLine { Title = "巧克力", UnitPrice = 12m, Qty = 2, Discount = 90 },
                new CartLine { Title = "苹果", OnlineType = "weight", Weight = "0.5", UnitPrice = 12.80m });
            AppState.OrderOffPercent = 10;
            AppState.Member = new MemberCard { Phone = "13900000001", Number = "13900000001" };
            JObject cash = CartMath.BuildOrder("cash", "", 50m, "W1", 30m, "");
            // 12 × 2 + 0.5 × 12.80 = 30.40 before any discount; the line discount makes 21.60 +
            // 6.40 = 28.00, and the 10 % order off makes 25.20.
            Assert.Equal("30.40", (string)cash["total_amount"]);
            Assert.Equal("25.20", (string)cash["total_fee"]);
            // discount_fee is everything off (30.40 − 25.20); manual_discount_fee only the order
            // percentage (28.00 − 25.20).
            Assert.Equal("5.20", (string)cash["discount_fee"]);
            Assert.Equal("2.80", (string)cash["manual_discount_fee"]);
            Assert.Equal("manual", (string)cash["discount_type"]);
            Assert.Equal("25.20", (string)cash["pay_fee"]);
            Assert.Equal("50.00", (string)cash["cash_price"]);
            // Change is the cash given less pay_fee: 50.00 − 25.20.
            Assert.Equal("24.80", (string)cash["cash_change"]);
            Assert.Equal("13900000001", (string)cash["member_phone"]);
            JArray goods = JArray.Parse((string)cash["goodsjson"]);
            Assert.Equal(new[] { "21.60", "6.40" }, goods.Select(g => (string)g["pay_price"]));
            Assert.Equal("500", (string)goods[1]["goods_weight"]);
            AppState.OrderOffPercent = 0;
            AppState.PromoFee = 3;
            JObject wallet = CartMath.BuildOrder("wallet", "", 50m, "W1", 10m, "T1");
            Assert.Equal("promotion", (string)wallet["discount_type"]);
            Assert.Equal("10.00", (string)wallet["pay_fee"]);
            // A wallet sale has no cash tender, and its change is "0.00", not empty.
            Assert.Equal("", (string)wallet["cash_price"]);
            Assert.Equal("0.00", (string)wallet["cash_change"]);
        }

        // Code128: the bars of a receipt's order number read back as that number, with the right symbol values and check symbol.
        [Fact]
        public void Code128ReadsBack()
        {
            const string sn = "W202612101230001234";
            string[] table = ("212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 122231 113222 "
                + "123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 232121 111323 "
                + "131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 313121 211331 231131 213113 "
                + "213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 "
                + "112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 111242 121142 121241 114212 124112 124211 411212 421112 "
                + "421211 212141 214121 412121 111143 111341 131141 114113 114311 411113 411311 113141 114131 311141 411131 211412 211214 211232").Split(' ');
            // Code128 widths come in whole modules, so each run divided by the narrowest gives 1
            // to 4; this only holds if the bitmap is wide enough that no module rounds away.
            List<int> runs = Bars(Code128.Draw(sn, 120, 2000, null));
            int module = runs.Min();
            string widths = string.Concat(runs.Select(r => (r / module).ToString()));
            Assert.EndsWith("2331112", widths);
            var symbols = new List<int>();
            // Each symbol is six widths; the condition i + 7 < length stops before the stop
            // pattern's seven widths, so the last entry read is the check symbol.
            for (int i = 0; i + 7 < widths.Length; i += 6) symbols.Add(Array.IndexOf(table, widths.Substring(i, 6)));
            // The check symbol is left out here and proved by the sum below.
            Assert.Equal(new[] { 104, 55, 99, 20, 26, 12, 10, 12, 30, 0, 12, 34 }, symbols.Take(symbols.Count - 1));
            // The check value is the start symbol plus each data symbol times its position from 1,
            // taken mod 103.
            int sum = symbols[0];
            for (int i = 1; i < symbols.Count - 1; i++) sum += symbols[i] * i;
            Assert.Equal(sum % 103, symbols.Last());
            string text = "";
            // A 105 start reads in set C; 99 switches into set C and 100 out of it. Set C symbols
            // give two digits each, with 0 written "00"; any other symbol is the character s + 32.
            bool setC = symbols[0] == 105;
            foreach (int s in symbols.Skip(1).Take(symbols.Count - 2))
            {
                if (s == 99 || s == 100) setC = s == 99;
                else text += setC ? s.ToString("00") : ((char)(s + 32)).ToString();
            }
            Assert.Equal(sn, text);
        }

        // Code39, for codes Code128 cannot draw: narrow and wide bars and spaces, framed by '*', read back.
        [Fact]
        public void Code39ReadsBack()
        {
            List<int> runs = Bars(Code39.Draw("a$/+%", 120, 2000));
            int narrow = runs.Min();
            // A run wider than 1.5 narrow modules counts as wide; the patterns are joined by "0"
            // for the narrow gap between characters.
            string wide = string.Concat(runs.Select(r => r > narrow * 3 / 2 ? "1" : "0"));
            Assert.Equal(string.Join("0", "010010100", "100001001", "010101000", "010100010", "010001010", "000101010", "010010100"), wide);
        }

        // The widths of the bars and spaces across a drawn barcode, from its first bar to its last.
        private static List<int> Bars(Bitmap bmp)
        {
            var runs = new List<int>();
            using (bmp)
                for (int x = 0, y = 2; x < bmp.Width; x++)
                {
                    // Row 2 sits inside the bars; any row across them gives the same runs.
                    bool dark = bmp.GetPixel(x, y).R < 128;
                    if (runs.Count == 0 && !dark) continue;
                    // Runs alternate: even indexes are bars, odd ones spaces, so a colour change
                    // starts a new run. Light pixels before the first bar are skipped above.
                    if (runs.Count % 2 == (dark ? 0 : 1)) runs.Add(0);
                    runs[runs.Count - 1]++;
                }
            // An odd count means the last run is a bar; a trailing space can only be margin.
            if (runs.Count % 2 == 0) runs.RemoveAt(runs.Count - 1);   // the quiet zone after the stop
            return runs;
        }
    }
}
