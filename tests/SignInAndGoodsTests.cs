using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalriBex.Retail
{
    public class SignInAndGoodsTests
    {
        // Sign in: one shop opens the register with shop and cashier in the header; several shops: a list to pick, then that shop's register.
        [Fact]
        public void SignInOpensTheShopOrListsTheShopsToPick()
        {
            Till.Open();
            MainForm main = Till.Register();
            Assert.Equal("达利便利店 人民路店", Till.Get<Label>(main, "shopLabel").Text);
            Assert.Contains("小王", Till.Get<Label>(main, "metaLabel").Text);
            main.Close();

            Till.Backend();
            LoginForm login = Till.SignIn(Till.Boss, Till.BossPassword);
            RowList shops = Till.Get<RowList>(login, "shopList");
            Assert.True(shops.Visible);
            Assert.Equal(new[] { "达利便利店 人民路店", "达利便利店 滨江店" }, shops.Items.Select(r => r.Title));
            // No shop is chosen until the pick is confirmed.
            Assert.Null(AppState.Shop);
            shops.SelectedIndex = 1;
            Till.Get<FlatButton>(login, "loginButton").PerformClick();
            Assert.Equal(DialogResult.OK, login.DialogResult);
            main = Till.Register();
            Assert.Equal("达利便利店 滨江店", Till.Get<Label>(main, "shopLabel").Text);
            // After the pick, the catalogue is the chosen shop's.
            Assert.Contains("咖啡", Catalog.Products.Select(p => p.Title));
            main.Close();
        }

        // Refusals the client handles: empty account, empty password, a wrong password: the hint in red, nobody signed in.
        [Theory]
        [InlineData("  ", "123456", "请输入账号")]
        [InlineData("cashier", "", "请输入密码")]
        [InlineData("cashier", "654321", "账号或密码错误")]
        public void SignInRefusalShowsTheHintInRed(string user, string password, string says)
        {
            Till.Backend();
            LoginForm login = Till.SignIn(user, password);
            Label hint = Till.Get<Label>(login, "hint");
            Assert.True(hint.Visible);
            Assert.Equal(says, hint.Text);
            Assert.Equal(Theme.Danger, hint.ForeColor);
            Assert.Null(AppState.User);
            Assert.Null(AppState.Shop);
            Assert.NotEqual(DialogResult.OK, login.DialogResult);
            // The button is enabled again after a refusal, so the cashier can try again.
            Assert.True(Till.Get<FlatButton>(login, "loginButton").Enabled);
            login.Close();
        }

        // Server and language: the address set with the Server button is kept in the device settings and used by the
        // next start's sign-in; the language switch changes every text on the window.
        [Fact]
        public void LoginWindowKeepsTheServerAndSwitchesLanguage()
        {
            Till.Backend();
            // Save a different address first, so the asserts below show that EditServer replaced
            // it and that the sign-in used the saved one.
            AppState.Device.BaseUrl = "http://127.0.0.1:9/";
            AppState.SaveDevice();
            LoginForm login = new LoginForm();
            login.Show();
            // The answer is queued before EditServer runs, because the dialog it answers opens
            // inside that call.
            Pump.Answer(ask => { Till.All(ask).OfType<InputBox>().Single().Text = Till.Url; ask.AcceptButton.PerformClick(); });
            Till.Call(login, "EditServer");
            Assert.Equal(Till.Url, AppState.Read<DeviceConfig>("device.json").BaseUrl);
            // The button shows only the host of the saved address.
            Assert.Equal("服务器 127.0.0.1", Till.Get<FlatButton>(login, "serverButton").Text);

            Till.Get<Segmented>(login, "langs").SelectedIndex = 2;
            object brand = Till.Get<object>(login, "brand");
            List<string> texts = Till.All(login).OfType<Label>().Select(l => l.Text)
                .Concat(Till.All(login).OfType<FlatButton>().Select(b => b.Text))
                .Concat(Till.All(login).OfType<InputBox>().Select(b => b.Placeholder))
                .Concat(Till.Get<string[]>(brand, "Points"))
                .Concat(new[] { Till.Get<string>(brand, "Headline"), Till.Get<string>(brand, "Tagline") }).ToList();
            Assert.Contains("Welcome back", texts);
            Assert.Contains("Sign in", texts);
            Assert.DoesNotContain(texts, t => t.Any(c => c >= '\u3400' && c <= '\u9fff'));
            login.Close();

            // Reload as a fresh start would, from the saved device settings.
            AppState.Load();   // the next start reads the device settings
            Assert.Equal("en", AppState.Device.Language);
            login = Till.SignIn(Till.Cashier, Till.CashierPassword);
            Assert.Equal(DialogResult.OK, login.DialogResult);
            Assert.Equal(Till.Url, AppState.Device.BaseUrl);
        }

        // Catalogue sync and cache: products and chips from the backend; the next start shows the copy on disk before any
        // sync; Sync data fetches again; a backend error is shown in the sync dialog.
        [Fact]
        public void CatalogueSyncsKeepsItsCopyAndShowsBackendErrors()
        {
            Till.Open();
            MainForm main = Till.Register();
            Assert.Equal(new[] { "全部", "水果", "饮料", "烘焙", "乳品", "零食" }, Till.Get<ChipBar>(main, "categories").Items.Select(c => c.Value));
            Assert.Equal(13, Till.Get<ProductGrid>(main, "grid").Items.Count);
            main.Close();

            NewOnBackend("777001", "新品");
            main = new MainForm();
            main.Show();
            ProductGrid grid = Till.Get<ProductGrid>(main, "grid");
            FlatButton sync = Till.Get<FlatButton>(main, "syncBtn");
            // The backend already has the 14th product from NewOnBackend. Seeing 13 here proves
            // the grid shows the copy on disk before any sync.
            Pump.Until(() => grid.Items.Count > 0 && sync.Enabled);
            Assert.Equal(13, grid.Items.Count);
            Assert.Equal(6, Till.Get<ChipBar>(main, "categories").Items.Count);

            sync.PerformClick();
            Pump.Until(() => sync.Enabled);
            Assert.Equal(14, grid.Items.Count);

            string said = null;
            Pump.Answer(alert => { said = alert.Text + "|" + Pump.Says(alert); alert.AcceptButton.PerformClick(); });
            // An unusable token makes the backend refuse the sync, which drives the error path in
            // the dialog.
            AppState.User.Token = "expired";
            sync.PerformClick();
            Pump.Until(() => said != null);
            Assert.StartsWith("同步数据|请先登录", said);
            // The failed sync leaves the catalogue as it was, still with the 14 products from the
            // last good sync.
            Assert.Equal(14, Catalog.Products.Count);
            main.Close();
        }

        // Scan a barcode: a known code adds a line, again adds one (by its barcode too); a code only the backend knows is
        // looked up and added; an unknown code says "no such barcode".
        [Fact]
        public void ScanAddsKnownCodesAndLooksUpTheOthers()
        {
            Till.Open();
            MainForm main = Till.Register();
            InputBox scan = Till.Get<InputBox>(main, "barcodeInput");
            scan.Text = "100004";
            // Return in the box submits the code just as SubmitBarcode does, and clears the box.
            Till.Call(main, "BarcodeKeyDown", scan.Box, new KeyEventArgs(Keys.Return));
            Assert.Equal("矿泉水", AppState.Cart.Single().Title);
            Assert.Equal("", scan.Text);
            // This is another code of the same product as 100004, so it raises the quantity on one
            // line instead of adding a second line.
            scan.Text = "6920000000048";
            Till.Call(main, "SubmitBarcode");
            Assert.Equal(2, AppState.Cart.Single().Qty);

            NewOnBackend("777001", "新品");
            scan.Text = "777001";
            Till.Call(main, "SubmitBarcode");
            Pump.Until(() => AppState.Cart.Count == 2);
            Assert.Equal("新品", AppState.Cart[1].Title);
            Assert.Equal("新品", Catalog.FindCode("777001").Title);

            Toast toast = Till.Get<Toast>(main, "toast");
            scan.Text = "999999";
            Till.Call(main, "SubmitBarcode");
            // The lookup finishes later, so wait for the toast. Match the prefix, because the
            // whole text carries the scanned code.
            Pump.Until(() => toast.Text.StartsWith("没有这个条码", StringComparison.Ordinal));
            Assert.Equal("没有这个条码：999999", toast.Text);
            Assert.Equal(2, AppState.Cart.Count);
            main.Close();
        }

        // A code shared by variants asks which one (MainForm.PickVariant); the picked one is added, a cancel adds nothing.
        [Fact]
        public void ScanOfASharedCodeAsksWhichVariant()
        {
            Till.Open();
            MainForm main = Till.Register();
            InputBox scan = Till.Get<InputBox>(main, "barcodeInput");
            List<string> offered = null;
            // Answers are used in order: the first scan picks index 1 (小杯), the second scan
            // cancels.
            Pump.Answer(
                pick =>
                {
                    RowList list = Till.All(pick).OfType<RowList>().Single();
                    offered = list.Items.Select(r => r.Title + " " + r.Right).ToList();
                    list.SelectedIndex = 1;
                    Till.Button(pick, "确定").PerformClick();
                },
                pick => Till.Button(pick, "取消").PerformClick());
            scan.Text = "300001";
            Till.Call(main, "SubmitBarcode");
            Assert.Equal(new[] { "奶茶 大杯 ¥15.00", "奶茶 小杯 ¥12.00" }, offered);
            CartLine line = AppState.Cart.Single();
            Assert.Equal("奶茶 小杯", line.Title);
            Assert.Equal(12.00m, line.UnitPrice);
            scan.Text = "300001";
            Till.Call(main, "SubmitBarcode");
            Assert.Single(AppState.Cart);
            // The cancel added nothing, and the existing line's quantity stayed at 1.
            Assert.Equal(1, line.Qty);
            main.Close();
        }

        // Find goods: name, pinyin initials and code narrow the grid, a category chip too; a tile adds its product;
        // with the menu switch "tap to add" off a tile adds nothing and says so.
        [Fact]
        public void FindGoodsNarrowsTheGridAndATileAdds()
        {
            Till.Open();
            MainForm main = Till.Register();
            ProductGrid grid = Till.Get<ProductGrid>(main, "grid");
            InputBox search = Till.Get<InputBox>(main, "searchInput");
            Timer typing = Till.Get<Timer>(main, "searchTimer");
            Func<string, string> find = text =>
            {
                search.Text = text;
                // Typing only restarts the timer. The grid filters when the timer stops, so wait
                // for that before reading the grid.
                Pump.Until(() => !typing.Enabled);
                return string.Join(",", grid.Items.Select(p => p.Title));
            };
            Assert.Equal("苹果", find("苹果"));
            Assert.Equal("苹果", find("pg"));
            Assert.Equal("可乐", find("100005"));
            // Clear the search so only the category chip narrows the grid below.
            find("");

            ChipBar chips = Till.Get<ChipBar>(main, "categories");
            chips.Refresh();
            // Chip 4 is 乳品 in the order checked at the start of
            // CatalogueSyncsKeepsItsCopyAndShowsBackendErrors (全部 is 0).
            Tap(chips, Till.Get<List<Rectangle>>(chips, "rects")[4]);
            Assert.Equal("牛奶,酸奶,鸡蛋", string.Join(",", grid.Items.Select(p => p.Title)));
            Tap(grid, (Rectangle)Till.Call(grid, "Cell", 0));
            Assert.Equal("牛奶", AppState.Cart.Single().Title);

            Pump.Answer(menu =>
            {
                // OnClick is called directly on the tile whose text is the lock label, which flips
                // the switch off.
                Till.Call(Till.All(menu).OfType<ToolTile>().Single(t => t.Text == Lang.T("win_click_lock")), "OnClick", EventArgs.Empty);
                menu.Close();
            });
            Till.Call(main, "OpenTools");
            // The switch is read back from device.json, so it must persist, not only change in
            // memory.
            Assert.False(AppState.Read<DeviceConfig>("device.json").ProductClick);
            Tap(grid, (Rectangle)Till.Call(grid, "Cell", 0));
            // With tap to add off, the tile left the quantity at 1 and only the toast reacted.
            Assert.Equal(1, AppState.Cart.Single().Qty);
            Assert.Equal("已关闭点选加购，请扫码", Till.Get<Toast>(main, "toast").Text);
            main.Close();
        }

        // Weighed goods with no scale: the weight is asked, a bad weight refused, the line is kg x price; each weighing its own line.
        [Fact]
        public void WeighedGoodsAskTheWeightWithoutAScale()
        {
            Till.Open();
            MainForm main = Till.Register();
            InputBox scan = Till.Get<InputBox>(main, "barcodeInput");
            string asked = null;
            Action<string> weigh = kg =>
            {
                Pump.Answer(ask => { asked = ask.Text + "|" + Pump.Says(ask); Till.All(ask).OfType<InputBox>().Single().Text = kg; ask.AcceptButton.PerformClick(); });
                scan.Text = "200001";
                Till.Call(main, "SubmitBarcode");
            };
            // A zero weight is refused: nothing is added and the toast explains why.
            weigh("0");
            Assert.StartsWith("苹果|重量（公斤）", asked);
            Assert.Empty(AppState.Cart);
            Assert.Equal("重量要大于 0", Till.Get<Toast>(main, "toast").Text);
            weigh("0.5");
            weigh("1.25");
            Assert.Equal(new[] { "0.5", "1.25" }, AppState.Cart.Select(l => l.Weight));
            // Price per kg follows from the first line: 6.40 / 0.5 = 12.80. Then 1.25 × 12.80 =
            // 16.00, and the due total is 6.40 + 16.00 = 22.40.
            Assert.Equal(new[] { 6.40m, 16.00m }, AppState.Cart.Select(l => l.LineTotal));
            Assert.Equal(22.40m, Till.Get<TotalsView>(main, "totals").Due);
            main.Close();
        }

        // With a scale: a stable reading is taken without asking; an unsteady one is waited for until it settles.
        [Fact]
        public void WeighedGoodsTakeTheScalesStableReading()
        {
            Till.Open();
            // The port is set before the register opens, so the form reads the scale instead of
            // asking for a weight.
            AppState.Device.ScalePort = "COM7";
            MainForm main = Till.Register();
            InputBox scan = Till.Get<InputBox>(main, "barcodeInput");
            Till.Call(typeof(ScaleReader), "Accept", "ST,GS,+0000.350kg");
            scan.Text = "200001";
            Till.Call(main, "SubmitBarcode");
            Assert.Equal("0.350", AppState.Cart.Single().Weight);

            // US marks an unsteady reading. Nothing is added until the stable line below arrives.
            Till.Call(typeof(ScaleReader), "Accept", "US,GS,+0000.420kg");
            scan.Text = "200001";
            Till.Call(main, "SubmitBarcode");
            Assert.Single(AppState.Cart);
            Till.Call(typeof(ScaleReader), "Accept", "ST,GS,+0000.420kg");
            Pump.Until(() => AppState.Cart.Count == 2);
            Assert.Equal("0.420", AppState.Cart[1].Weight);
            main.Close();
        }

        // Catalog rules: Filter by category and text (title, initials, code), FindAll over Sn, Barcode and GoodsSn,
        // Merge replaces by Id, adds the new and keeps the result on disk.
        [Fact]
        public void CatalogFiltersFindsAndMerges()
        {
            Till.Open();
            Catalog.Sync(null);
            Func<List<Product>, string> titles = list => string.Join(",", list.Select(p => p.DisplayTitle));
            Assert.Equal("牛奶,酸奶,鸡蛋", titles(Catalog.Filter("4", "")));
            // The text is trimmed, and "NN" matches the initials of 牛奶 regardless of case.
            Assert.Equal("牛奶", titles(Catalog.Filter("2", " NN ")));
            Assert.Equal("", titles(Catalog.Filter("1", "牛奶")));
            // Filter matches a code by part ("3000" finds both 300001 variants). FindAll needs the
            // whole code, as "G-BAN" shows.
            Assert.Equal("奶茶 大杯,奶茶 小杯", titles(Catalog.Filter("", "3000")));
            Assert.Equal("香蕉", titles(Catalog.FindAll("6920000000031")));
            Assert.Equal("香蕉", titles(Catalog.FindAll(" g-banana ")));
            Assert.Equal("奶茶 大杯,奶茶 小杯", titles(Catalog.FindAll("300001")));
            Assert.Empty(Catalog.FindAll("G-BAN"));
            Assert.Empty(Catalog.FindAll(""));

            Catalog.Merge(new List<Product>
            {
                new Product { Id = "104", Title = "矿泉水 550ml", Price = "2.50", Sn = "100004" },
                new Product { Id = "900", Title = "新品", Price = "8.80", Sn = "777001" }
            });
            // Reload from disk so the counts below prove that Merge saved its result.
            Catalog.LoadLocal();
            // 13 + 1 new = 14. Id 104 was replaced, not added.
            Assert.Equal(14, Catalog.Products.Count);
            Assert.Equal("矿泉水 550ml", titles(Catalog.FindAll("100004")));
            Assert.Equal("新品", titles(Catalog.Filter("", "xp")));
        }

        // ScaleReader.ParseLine: stable and unsteady marks, no mark, grams to kg, tare, and the lines it refuses.
        [Theory]
        [InlineData("ST,GS,+0001.250kg", true, "1.250", "", true)]
        [InlineData("US,GS,+0000.480kg", true, "0.480", "", false)]
        [InlineData("  0.735 kg", true, "0.735", "", null)]
        [InlineData("ST,NT, 350.0 g", true, "0.350", "", true)]
        [InlineData("ST,NT,+0001.200kg T:0.100", true, "1.200", "0.100", true)]
        [InlineData("ERR OVERLOAD", false, "", "", null)]
        [InlineData("ST,GS,-120.000kg", false, "", "", null)]
        public void ScaleLineParses(string line, bool ok, string weight, string tare, bool? stable)
        {
            string w, t;
            bool? st;
            Assert.Equal(ok, ScaleReader.ParseLine(line, out w, out t, out st));
            Assert.Equal(weight, w);
            Assert.Equal(tare, t);
            // The stable flag is checked only for accepted lines.
            if (ok) Assert.Equal(stable, st);
        }

        // PosClient's envelope: Ok on a numeric code, on a missing code with a success msg (LegacyOk), on a non-numeric
        // string code with one; OrderSn from order_sn, a string code or data.order_sn; Code.
        [Theory]
        [InlineData("{\"code\":1,\"msg\":\"失败\",\"data\":{\"order_sn\":\"W2\"}}", true, "W2", 1)]
        [InlineData("{\"code\":\"10001\",\"msg\":\"操作成功\"}", false, "", 10001)]
        [InlineData("{\"msg\":\"提交成功\",\"order_sn\":\"W1\"}", true, "W1", 0)]
        [InlineData("{\"msg\":\"网络错误\"}", false, "", 0)]
        [InlineData("{\"code\":\"W20260101\",\"msg\":\"订单提交成功\"}", true, "W20260101", 0)]
        [InlineData("{\"code\":\"W20260101\",\"msg\":\"库存不足\"}", false, "W20260101", 0)]
        public void EnvelopeReadsOkOrderSnAndCode(string json, bool ok, string orderSn, int code)
        {
            JObject obj = JObject.Parse(json);
            Assert.Equal(ok, PosClient.Ok(obj));
            Assert.Equal(orderSn, PosClient.OrderSn(obj));
            Assert.Equal(code, PosClient.Code(obj));
        }

        // A product the backend has and this register's catalogue does not, as if added at another till.
        private static void NewOnBackend(string sn, string title)
        {
            var f = PosClient.ShopFields();
            f["sn"] = sn;
            f["title"] = title;
            f["price"] = "8.80";
            // Setup must succeed here, or the later counts would fail for the wrong reason.
            Assert.True(PosClient.Ok(PosClient.PostForm("api/supermarket/saveCatalogProduct", f)));
        }

        // A left click in the middle of a rectangle of a painted control.
        private static void Tap(Control c, Rectangle r)
        {
            // Integer division. For a tile at X 10, width 101, the click lands at X 60.
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
            // Down then up, as a real click delivers them.
            Till.Call(c, "OnMouseDown", e);
            Till.Call(c, "OnMouseUp", e);
        }
    }
}
