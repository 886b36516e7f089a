// DalriBex stand-in backend.
//
// A small stand-in for the shop's backend, for development and tests: it is NOT the real
// server. It answers the HTTP calls the register makes (PosClient and its callers) on
// http://127.0.0.1:PORT/, starts from seed.json beside the assembly and keeps everything
// else (tokens, orders, refunds, paid-outs, handovers, payments) in memory while it runs.
//
//   mono stubs/bin/Debug/net48/DalriBex.StandIn.exe 5080
//
// Tests start it in-process with StandIn.Start(port) and stop it with Dispose().

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalriBex.StandIn
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5080;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: DalriBex.StandIn.exe PORT");
                Environment.Exit(2);
            }
            using (StandIn server = StandIn.Start(port))
            {
                Console.WriteLine("DalriBex backend stand-in (not the real server) on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    public sealed class StandIn : IDisposable
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly object gate = new object();
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Func<Call, JObject>> routes = new Dictionary<string, Func<Call, JObject>>(StringComparer.OrdinalIgnoreCase);

        // Seed data (changed in place: stock, balances, new products).
        private readonly JObject seed;
        private readonly List<JObject> users;
        private readonly List<JObject> shops;
        private readonly List<JObject> members;

        // Run-time data.
        private readonly Dictionary<string, JObject> tokens = new Dictionary<string, JObject>();
        private readonly Dictionary<int, DateTime> logins = new Dictionary<int, DateTime>();
        private readonly List<Order> orders = new List<Order>();
        private readonly List<Refund> refunds = new List<Refund>();
        private readonly List<PaidOut> paidOuts = new List<PaidOut>();
        private readonly List<Handover> handovers = new List<Handover>();
        private readonly Dictionary<string, JObject> payments = new Dictionary<string, JObject>();
        private readonly HashSet<string> legsSeen = new HashSet<string>();
        private readonly HashSet<string> untracked = new HashSet<string>();   // product ids whose stock is not kept
        private long seq;
        private int nextId;

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        /// <summary>A fresh stand-in on 127.0.0.1:port with the data of seed.json beside this assembly.</summary>
        public static StandIn Start(int port)
        {
            string dir = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
            return new StandIn(port, Path.Combine(dir, "seed.json"));
        }

        private StandIn(int port, string seedPath)
        {
            Port = port;
            seed = JObject.Parse(File.ReadAllText(seedPath, Encoding.UTF8));
            users = seed["users"].Children<JObject>().ToList();
            shops = seed["shops"].Children<JObject>().ToList();
            members = seed["members"].Children<JObject>().ToList();
            foreach (JObject shop in shops)
                foreach (JObject g in Goods(shop))
                    nextId = Math.Max(nextId, Math.Max(Int(g, "id"), Int(g, "goods_sku_price_id")));
            nextId++;

            routes["api/user/login"] = Login;
            routes["api/shop/list"] = ShopList;
            routes["api/supermarket/goodsList"] = GoodsList;
            routes["api/supermarket/goodsCategory"] = c => Shop(c) == null ? NoShop() : Ok(Shop(c)["categories"].DeepClone());
            routes["api/supermarket/goodsByCode"] = GoodsByCode;
            routes["api/supermarket/addNoCode"] = AddNoCode;
            routes["api/supermarket/saveCatalogProduct"] = SaveProduct;
            routes["api/supermarket/addStore"] = AddStore;
            routes["api/supermarket/getmemberDetails"] = MemberDetails;
            routes["api/supermarket/searchMembers"] = SearchMembers;
            routes["api/supermarket/getCustomBlock"] = CustomBlock;
            routes["api/supermarket/availableAmount"] = AvailableAmount;
            routes["api/supermarket/addOrderzh"] = AddOrder;
            routes["api/shop/checkoutMethods"] = c => Shop(c) == null ? NoShop() : Ok(seed["checkout"].DeepClone());
            routes["api/supermarket/evalRetailPromotions"] = Promotions;
            routes["api/shop/pay/init"] = PayInit;
            routes["api/shop/pay/query"] = PayQuery;
            routes["api/supermarket/orderList"] = OrderList;
            routes["api/supermarket/cash_refund"] = c => RefundOrder(c, "cash");
            routes["api/supermarket/order_refund"] = c => RefundOrder(c, "alipay");
            routes["api/index/fwswddrefundOrder"] = c => RefundOrder(c, "wechat");
            routes["api/supermarket/memberRefund"] = c => RefundOrder(c, "wallet");
            routes["api/supermarket/shiftDaySummary"] = Summary;
            routes["api/supermarket/shiftHandoveraz"] = ShiftHandover;
            routes["api/supermarket/paidOutCategories"] = c => Shop(c) == null ? NoShop() : Ok(seed["paid_out_categories"].DeepClone());
            routes["api/supermarket/paidOut"] = AddPaidOut;
            routes["api/supermarket/rechargePackages"] = c => Shop(c) == null ? NoShop() : Ok(seed["recharge_packages"].DeepClone());
            routes["api/supermarket/customRecharge"] = Recharge;
            routes["api/supermarket/pickupQueueList"] = PickupList;
            routes["api/supermarket/updatePickupStatus"] = PickupUpdate;
            routes["api/supermarket/displayBanners"] = Banners;
            routes["api/ai/ask"] = Ask;

            listener.Prefixes.Add(BaseUrl);
            listener.Prefixes.Add("http://localhost:" + port + "/");   // the same loopback, for a register set to localhost
            listener.Start();
            Thread loop = new Thread(Loop);
            loop.IsBackground = true;
            loop.Start();
        }

        public void Dispose()
        {
            try { listener.Close(); }
            catch (ObjectDisposedException) { }
        }

        // ---------- HTTP ----------

        private sealed class Call
        {
            public JObject Req;
            public JObject User;
            public string Host;

            // The first non-empty field of the names, trimmed.
            public string F(params string[] names)
            {
                foreach (string n in names)
                {
                    JToken v = Req[n];
                    if (v != null && v.Type != JTokenType.Null && v.ToString().Trim().Length > 0) return v.ToString().Trim();
                }
                return "";
            }
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }   // stopped
                ThreadPool.QueueUserWorkItem(delegate { Serve(ctx); });
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath.Trim('/');
                if (path.Equals("health", StringComparison.OrdinalIgnoreCase)) { Reply(ctx, 200, Ok(null)); return; }
                if (path.StartsWith("banner/", StringComparison.OrdinalIgnoreCase)) { BannerPicture(ctx, path); return; }
                Func<Call, JObject> handler;
                if (!routes.TryGetValue(path, out handler)) { Reply(ctx, 404, Fail("没有这个接口: /" + path)); return; }
                Call call = new Call();
                call.Host = ctx.Request.Url.Authority;
                try { call.Req = Read(ctx.Request); }
                catch (JsonException) { Reply(ctx, 200, Fail("请求内容不是有效的 JSON")); return; }
                JObject answer;
                lock (gate)
                {
                    tokens.TryGetValue(ctx.Request.Headers["token"] ?? "", out call.User);
                    if (call.User == null && !path.Equals("api/user/login", StringComparison.OrdinalIgnoreCase)) answer = Fail("请先登录");
                    else answer = handler(call);
                }
                Reply(ctx, 200, answer);
            }
            catch (Exception ex)
            {
                try { Reply(ctx, 500, Fail("stand-in error: " + ex.Message)); }
                catch { }
            }
        }

        private static JObject Read(HttpListenerRequest r)
        {
            JObject req = new JObject();
            AddForm(req, r.Url.Query.TrimStart('?'));
            string text;
            using (StreamReader reader = new StreamReader(r.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            if (text.Trim().Length == 0) return req;
            if ((r.ContentType ?? "").IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (JProperty p in JObject.Parse(text).Properties()) req[p.Name] = p.Value;
            }
            else AddForm(req, text);
            return req;
        }

        private static void AddForm(JObject req, string text)
        {
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                req[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, JObject body)
        {
            Send(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
        }

        private static void Send(HttpListenerContext ctx, int status, string type, byte[] data)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private static JObject Envelope(int code, string msg, JToken data)
        {
            return new JObject { ["code"] = code, ["msg"] = msg, ["data"] = data };
        }

        private static JObject Ok(JToken data, string msg = "成功") { return Envelope(1, msg, data); }
        private static JObject Fail(string msg) { return Envelope(0, msg, null); }
        private static JObject NoShop() { return Fail("没有这个门店"); }

        // ---------- small helpers ----------

        private static decimal Dec(string s)
        {
            decimal d;
            return decimal.TryParse(s, NumberStyles.Number, Inv, out d) ? d : 0m;
        }

        private static int Int(JToken t, string name)
        {
            int n;
            return t != null && t[name] != null && int.TryParse(t[name].ToString(), out n) ? n : 0;
        }

        private static string S(JToken t, string name) { return t == null || t[name] == null ? "" : t[name].ToString(); }
        private static string Money(decimal d) { return Math.Round(d, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv); }
        private static long Unix(DateTime t) { return (long)(t.ToUniversalTime() - Epoch).TotalSeconds; }
        private static bool Same(string a, string b) { return a.Length > 0 && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase); }

        // A machine filter: an event without a machine belongs to every machine.
        private static bool SameMachine(string a, string b) { return a.Length == 0 || b.Length == 0 || a == b; }

        private static IEnumerable<JObject> Goods(JObject shop) { return ((JArray)shop["goods"]).Children<JObject>(); }

        // The shop of the call: shop_id must be one of the signed-in user's shops.
        private JObject Shop(Call c)
        {
            string id = c.F("shop_id");
            if (!c.User["shops"].Any(s => s.ToString() == id)) return null;
            return shops.FirstOrDefault(s => S(s, "shopuid") == id);
        }

        private JObject UserById(int id) { return users.FirstOrDefault(u => Int(u, "user_id") == id); }

        private JObject FindMember(string key)
        {
            if (key.Length == 0) return null;
            return members.FirstOrDefault(m => S(m, "card_no") == key || S(m, "phone") == key);
        }

        private static JObject MemberRow(JObject m)
        {
            return new JObject { ["id"] = m["id"], ["name"] = m["name"], ["phone"] = m["phone"], ["card_no"] = m["card_no"], ["balance"] = Money(Dec(S(m, "balance"))) };
        }

        // The day range of starttime..endtime (yyyy-MM-dd, both inclusive; today when missing).
        private static void Range(Call c, out DateTime from, out DateTime to)
        {
            DateTime d;
            from = DateTime.TryParseExact(c.F("starttime"), "yyyy-MM-dd", Inv, DateTimeStyles.None, out d) ? d : DateTime.Today;
            to = (DateTime.TryParseExact(c.F("endtime"), "yyyy-MM-dd", Inv, DateTimeStyles.None, out d) ? d : from).AddDays(1);
        }

        private static JArray Page(Call c, IEnumerable<JToken> all, int strip)
        {
            int page = Math.Max(1, Int(c.Req, "page"));
            if (Int(c.Req, "strip") > 0) strip = Int(c.Req, "strip");
            return new JArray(all.Skip((page - 1) * strip).Take(strip));
        }

        // ---------- sign-in, shops, catalogue ----------

        private JObject Login(Call c)
        {
            string name = c.F("username"), password = c.F("password");
            if (name.Length == 0 || password.Length == 0) return Fail("请输入账号和密码");
            JObject user = users.FirstOrDefault(u => S(u, "username") == name && S(u, "password") == password);
            if (user == null) return Fail("账号或密码错误");
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = user;
            logins[Int(user, "user_id")] = DateTime.Now;
            JObject info = new JObject { ["user_id"] = user["user_id"], ["username"] = user["username"], ["nickname"] = user["nickname"], ["mobile"] = user["mobile"], ["token"] = token };
            return Ok(new JObject { ["userinfo"] = info }, "登录成功");
        }

        private JObject ShopList(Call c)
        {
            string[] fields = { "shopuid", "name", "phone", "receipt_shop_name", "receipt_thank_you", "tax_mode", "tax_rate_default", "logo_url", "receipt_qrcode_url" };
            var mine = c.User["shops"].Select(id => shops.First(s => S(s, "shopuid") == id.ToString()))
                .Select(s => (JToken)new JObject(fields.Select(f => new JProperty(f, s[f]))));
            return Ok(Page(c, mine, 50));
        }

        private JObject GoodsList(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            JArray all = (JArray)shop["goods"];
            return Ok(new JObject { ["total"] = all.Count, ["data"] = Page(c, all.Select(g => g.DeepClone()), 20) });
        }

        private static List<JObject> ByCode(JObject shop, string code)
        {
            return Goods(shop).Where(g => Same(S(g, "sn"), code) || Same(S(g, "barcode"), code) || Same(S(g, "goods_sn"), code)).ToList();
        }

        private JObject GoodsByCode(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            return Ok(new JArray(ByCode(shop, c.F("code")).Select(g => g.DeepClone())));
        }

        private JObject NewProduct(JObject shop, string title, decimal price, string sn, string onlineType)
        {
            int id = nextId++;
            JObject row = new JObject
            {
                ["id"] = id.ToString(Inv), ["goods_id"] = id.ToString(Inv), ["goods_sku_price_id"] = (nextId++).ToString(Inv),
                ["title"] = title, ["price"] = Money(price), ["sn"] = sn.Length > 0 ? sn : "NC" + id.ToString("D6", Inv),
                ["barcode"] = "", ["goods_sn"] = "", ["category_ids"] = "", ["unit"] = "",
                ["online_type"] = onlineType == "weight" ? "weight" : "normal", ["goods_sku_text"] = "", ["image"] = "", ["stock"] = 0, ["is_variant"] = 0
            };
            ((JArray)shop["goods"]).Add(row);
            return row;
        }

        private JObject AddNoCode(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            decimal price = Dec(c.F("price"));
            if (price <= 0) return Fail("价格必须大于 0");
            string title = c.F("title");
            JObject row = NewProduct(shop, title.Length > 0 ? title : "无码商品", price, "", c.F("online_type"));
            row["cost_price"] = Money(Dec(c.F("cost_price")));
            untracked.Add(S(row, "id"));   // a loose item has no stock to keep
            return Ok(row.DeepClone(), "添加成功");
        }

        private JObject SaveProduct(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            string title = c.F("title"), sn = c.F("sn"), goodsId = c.F("goods_id");
            decimal price = Dec(c.F("price"));
            if (title.Length == 0) return Fail("请输入商品名称");
            if (price <= 0) return Fail("价格必须大于 0");
            int stock = 0;
            if (c.F("stock").Length > 0 && !int.TryParse(c.F("stock"), out stock)) return Fail("库存必须是整数");
            JObject row;
            if (goodsId.Length > 0)
            {
                // Variants share goods_id: the first row of it is the one edited.
                row = Goods(shop).FirstOrDefault(g => S(g, "goods_id") == goodsId);
                if (row == null) return Fail("没有这个商品");
            }
            else row = sn.Length == 0 ? null : ByCode(shop, sn).FirstOrDefault();
            if (row == null && sn.Length == 0) return Fail("请输入条码");
            if (sn.Length > 0 && ByCode(shop, sn).Any(g => row == null ? false : S(g, "goods_id") != S(row, "goods_id"))) return Fail("条码已被其他商品使用");
            if (row == null) row = NewProduct(shop, title, price, sn, c.F("online_type"));
            row["title"] = title;
            row["price"] = Money(price);
            if (sn.Length > 0 && !Same(S(row, "barcode"), sn) && !Same(S(row, "goods_sn"), sn)) row["sn"] = sn;
            if (c.F("stock").Length > 0) row["stock"] = stock;
            if (c.F("online_type").Length > 0) row["online_type"] = c.F("online_type") == "weight" ? "weight" : "normal";
            if (c.Req["category_ids"] != null) row["category_ids"] = c.F("category_ids");
            if (c.Req["unit"] != null) row["unit"] = c.F("unit");
            untracked.Remove(S(row, "id"));
            return Ok(row.DeepClone(), "保存成功");
        }

        private JObject AddStore(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            int n;
            if (!int.TryParse(c.F("goods_num"), out n) || n <= 0) return Fail("入库数量不正确");
            JObject row = ByCode(shop, c.F("sn")).FirstOrDefault();
            if (row == null) return Fail("没有这个商品");
            row["stock"] = Int(row, "stock") + n;
            return Ok(new JObject { ["id"] = row["id"], ["sn"] = row["sn"], ["title"] = row["title"], ["stock"] = row["stock"] }, "入库成功");
        }

        // ---------- members ----------

        private JObject MemberDetails(Call c)
        {
            string key = c.F("cardnumber", "phone", "mobile");
            if (key.Length == 0) return Fail("请输入会员卡号或手机号");
            JObject m = FindMember(key);
            return m == null ? Fail("没有这个会员") : Ok(MemberRow(m));
        }

        private JObject SearchMembers(Call c)
        {
            string key = c.F("keyword");
            Func<JObject, bool> hit = m => new[] { "name", "phone", "card_no" }.Any(f => S(m, f).IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
            return Ok(new JArray(key.Length == 0 ? new JObject[0] : members.Where(hit).Select(MemberRow).ToArray()));
        }

        private JObject CustomBlock(Call c)
        {
            string key = c.F("cardnumber", "phone", "mobile");
            return Ok(new JArray(members.Where(m => Same(S(m, "custom_code"), key)).Select(MemberRow).ToArray()));
        }

        private JObject AvailableAmount(Call c)
        {
            JObject m = FindMember(c.F("mobile", "phone", "cardnumber"));
            return m == null ? Fail("没有这个会员") : Ok(Money(Dec(S(m, "coupon"))));
        }

        // ---------- orders ----------

        private sealed class Leg { public string PayType; public decimal Fee; }

        private sealed class Order
        {
            public string Sn, Shop, Machine;
            public int UserId;
            public long Seq;
            public DateTime PayTime;
            public JObject Member;
            public JObject Row;
            public List<Leg> Legs = new List<Leg>();
            public decimal PayFee { get { return Legs.Sum(l => l.Fee); } }
            public bool Refunded { get { return S(Row, "order_status") == "4"; } }
        }

        // The product of an order line: by goods_id (the row id the client sends), else by code.
        private static JObject LineProduct(JObject shop, JToken line)
        {
            string id = S(line, "goods_id");
            JObject p = id.Length == 0 ? null : Goods(shop).FirstOrDefault(g => S(g, "id") == id);
            if (p != null) return p;
            List<JObject> hits = ByCode(shop, S(line, "sn"));
            return hits.FirstOrDefault(g => S(g, "goods_sku_price_id") == S(line, "goods_sku_price_id")) ?? hits.FirstOrDefault();
        }

        private JObject AddOrder(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            string sn = c.F("order_sn"), payType = c.F("pay_type"), payTime = c.F("pay_time");
            if (sn.Length == 0 || payType.Length == 0) return Fail("缺少订单号或支付方式");
            decimal fee = Dec(c.F("pay_fee"));
            if (fee < 0) return Fail("支付金额不正确");
            Order order = orders.FirstOrDefault(o => o.Sn == sn);
            if (order != null && order.Shop != S(shop, "shopuid")) return Fail("订单号已被使用");
            string legKey = sn + "|" + payType + "|" + Money(fee) + "|" + payTime;
            if (legsSeen.Contains(legKey)) return Placed(order, "订单已提交");   // the same post again: counted once

            JObject member = FindMember(c.F("cardnumber")) ?? FindMember(c.F("member_phone"));
            if (payType == "wallet")
            {
                if (member == null) return Fail("没有这个会员");
                if (fee > Dec(S(member, "balance"))) return Fail("会员余额不足");
            }
            decimal due = Dec(c.F("total_fee"));
            if (order != null && order.PayFee + fee > Dec(S(order.Row, "total_fee")) + 0.01m) return Fail("支付金额超过应付金额");
            if (order == null && fee > due + 0.01m) return Fail("支付金额超过应付金额");

            if (order == null)
            {
                JToken gj = c.Req["goodsjson"];
                JArray lines;
                try { lines = gj is JArray ? (JArray)gj : JArray.Parse(gj == null ? "[]" : gj.ToString()); }
                catch (JsonException) { return Fail("商品明细格式不正确"); }
                if (lines.Count == 0) return Fail("订单没有商品");

                // Stock: normal goods by goods_num, each product once however many lines it has.
                var want = new Dictionary<JObject, int>();
                var names = new Dictionary<JObject, string>();
                foreach (JToken line in lines)
                {
                    JObject p = LineProduct(shop, line);
                    if (p == null || untracked.Contains(S(p, "id")) || S(p, "online_type") == "weight" || S(line, "online_type") == "weight") continue;
                    want[p] = (want.ContainsKey(p) ? want[p] : 0) + Math.Max(1, Int(line, "goods_num"));
                    if (!names.ContainsKey(p)) names[p] = S(line, "title").Length > 0 ? S(line, "title") : S(p, "title");
                }
                foreach (var kv in want)
                    if (kv.Value > Int(kv.Key, "stock")) return Fail("商品" + names[kv.Key] + "库存不足");
                foreach (var kv in want) kv.Key["stock"] = Int(kv.Key, "stock") - kv.Value;

                DateTime when;
                if (!DateTime.TryParseExact(payTime, "yyyy-MM-dd HH:mm:ss", Inv, DateTimeStyles.None, out when)) when = DateTime.Now;
                order = new Order { Sn = sn, Shop = S(shop, "shopuid"), Machine = c.F("machineNumber", "machine_number"), Seq = ++seq, PayTime = when, Member = member };
                int uid;
                order.UserId = int.TryParse(c.F("user_id"), out uid) && uid > 0 ? uid : Int(c.User, "user_id");
                JObject cashier = UserById(order.UserId) ?? c.User;
                decimal rate = Dec(S(shop, "tax_rate_default"));
                if (rate > 1) rate = rate / 100m;
                decimal tax = S(shop, "tax_mode") == "inclusive" ? due - due / (1 + rate) : due * rate;
                JArray items = new JArray(lines.Select(l => new JObject
                {
                    ["goods_id"] = S(l, "goods_id"), ["goods_sku_price_id"] = S(l, "goods_sku_price_id"), ["goods_sku_text"] = S(l, "goods_sku_text"),
                    ["title"] = S(l, "title"), ["sn"] = S(l, "sn"), ["goods_sn"] = S(l, "goods_sn"), ["goods_num"] = Math.Max(1, Int(l, "goods_num")),
                    ["goods_weight"] = S(l, "goods_weight"), ["goods_price"] = S(l, "goods_price"), ["pay_price"] = S(l, "pay_price"),
                    ["online_type"] = S(l, "online_type").Length > 0 ? S(l, "online_type") : "normal", ["discount"] = S(l, "discount")
                }));
                order.Row = new JObject
                {
                    ["order_sn"] = sn, ["shop_id"] = order.Shop, ["pay_type"] = "", ["pay_fee"] = "0.00",
                    ["total_amount"] = Money(Dec(c.F("total_amount"))), ["total_fee"] = Money(due),
                    ["discount_fee"] = Money(Dec(c.F("discount_fee"))), ["coupon_fee"] = Money(Dec(c.F("coupon_fee"))),
                    ["cash_price"] = "0.00", ["cash_change"] = "0.00", ["refund_fee"] = "0.00", ["tax_amount"] = Money(tax),
                    ["member_phone"] = c.F("member_phone"), ["cardnumber"] = c.F("cardnumber"), ["transaction_id"] = "",
                    ["machineNumber"] = order.Machine, ["machine_number"] = order.Machine, ["user_id"] = order.UserId,
                    ["cash_user_sn"] = S(cashier, "nickname"), ["createtime"] = Unix(DateTime.Now), ["paytime"] = Unix(when),
                    ["pay_time"] = when.ToString("yyyy-MM-dd HH:mm:ss", Inv), ["order_status"] = 2,
                    ["queue_no"] = orders.Count(o => o.Shop == order.Shop && o.PayTime.Date == when.Date) + 1, ["pickup_status"] = 1,
                    ["order_item"] = items
                };
                // The coupon used comes off the member's coupon amount, once per order.
                decimal coupon = Dec(c.F("coupon_fee"));
                if (member != null && coupon > 0) member["coupon"] = Money(Math.Max(0, Dec(S(member, "coupon")) - coupon));
                orders.Add(order);
            }

            legsSeen.Add(legKey);
            order.Legs.Add(new Leg { PayType = payType, Fee = fee });
            if (payType == "wallet") member["balance"] = Money(Dec(S(member, "balance")) - fee);
            JObject row = order.Row;
            row["pay_type"] = string.Join(",", order.Legs.Select(l => l.PayType));
            row["pay_fee"] = Money(order.PayFee);
            if (payType == "cash")
            {
                row["cash_price"] = Money(Dec(S(row, "cash_price")) + Math.Max(fee, Dec(c.F("cash_price"))));
                row["cash_change"] = Money(Dec(S(row, "cash_change")) + Dec(c.F("cash_change")));
            }
            string tid = c.F("transaction_id");
            if (tid.Length > 0) row["transaction_id"] = S(row, "transaction_id").Length == 0 ? tid : S(row, "transaction_id") + "," + tid;
            return Placed(order, "订单提交成功");
        }

        private static JObject Placed(Order order, string msg)
        {
            JObject data = new JObject { ["order_sn"] = order.Sn, ["queue_no"] = order.Row["queue_no"], ["pay_type"] = order.Row["pay_type"], ["pay_fee"] = order.Row["pay_fee"] };
            JObject env = Ok(data, msg);
            env["order_sn"] = order.Sn;
            return env;
        }

        private JObject OrderList(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            DateTime from, to;
            Range(c, out from, out to);
            string sn = c.F("order_sn"), machine = c.F("machine_number");
            var hits = orders.Where(o => o.Shop == S(shop, "shopuid") && o.PayTime >= from && o.PayTime < to && SameMachine(o.Machine, machine)
                    && o.Sn.IndexOf(sn, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(o => o.PayTime).ThenByDescending(o => o.Seq).Select(o => o.Row.DeepClone()).ToList();
            return Ok(new JObject { ["total"] = hits.Count, ["data"] = Page(c, hits, 20) });
        }

        // ---------- payments ----------

        private JObject Promotions(Call c)
        {
            if (Shop(c) == null) return NoShop();
            JToken rule = seed["promotion"];
            decimal subtotal = Dec(c.F("subtotal")), every = Dec(S(rule, "every")), off = Dec(S(rule, "off"));
            decimal discount = every > 0 && (bool)seed["checkout"]["retail_auto_promo_enabled"] ? Math.Floor(subtotal / every) * off : 0;
            return Ok(new JObject { ["promotion_discount"] = Money(Math.Min(discount, Math.Max(0, subtotal))), ["name"] = rule["name"] });
        }

        private JObject PayInit(Call c)
        {
            if (Shop(c) == null) return NoShop();
            string type = c.F("pay_type");
            decimal amount = Dec(c.F("amount"));
            JToken method = seed["checkout"]["methods"].FirstOrDefault(m => S(m, "pay_type") == type && S(m, "is_voucher") != "True" && S(m, "is_custom") != "True" && S(m, "ready") != "False");
            if (method == null) return Fail("不支持的支付方式");
            if (amount <= 0) return Fail("支付金额不正确");
            string no = "P" + DateTime.Now.ToString("yyyyMMddHHmmss", Inv) + (++seq).ToString("D4", Inv);
            JObject pay = new JObject { ["out_trade_no"] = no, ["order_sn"] = c.F("order_sn"), ["pay_type"] = type, ["amount"] = Money(amount), ["currency"] = c.F("currency"), ["paid"] = false };
            payments[no] = pay;
            return Ok(pay.DeepClone(), "支付已发起");
        }

        // A pending payment is paid by the time it is asked about.
        private JObject PayQuery(Call c)
        {
            JObject pay;
            if (!payments.TryGetValue(c.F("out_trade_no"), out pay)) return Fail("没有这笔支付");
            if (!(bool)pay["paid"])
            {
                pay["paid"] = true;
                pay["transaction_id"] = "T" + S(pay, "out_trade_no").Substring(1);
            }
            return Ok(pay.DeepClone());
        }

        // ---------- refunds ----------

        private sealed class Refund
        {
            public Order Order;
            public decimal Amount;
            public List<Leg> Parts = new List<Leg>();
            public int UserId;
            public long Seq;
            public DateTime Time;
        }

        private JObject RefundOrder(Call c, string kind)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            Order o = orders.FirstOrDefault(x => x.Sn == c.F("order_sn") && x.Shop == S(shop, "shopuid"));
            if (o == null) return Fail("没有这个订单");
            if (c.F("refund_password") != S(shop, "refund_password")) return Fail("退款密码错误");
            if (o.Refunded) return Fail("这单已经退过款");
            if (kind == "wallet" && !o.Legs.Any(l => l.PayType == "wallet")) return Fail("这单不是会员卡支付的");
            decimal amount = kind == "wechat" ? Dec(c.F("refund_fee")) / 100m : Dec(c.F(kind == "alipay" ? "refund_amount" : "refund_fee"));
            if (amount <= 0) amount = o.PayFee;
            if (amount > o.PayFee + 0.001m) return Fail("退款金额不能大于实付金额");

            // The refund goes back leg by leg; a wallet leg goes back to the member's balance.
            Refund r = new Refund { Order = o, Amount = amount, UserId = Int(c.User, "user_id"), Seq = ++seq, Time = DateTime.Now };
            decimal left = amount;
            foreach (Leg leg in o.Legs)
            {
                decimal part = Math.Min(left, leg.Fee);
                if (part <= 0) continue;
                r.Parts.Add(new Leg { PayType = leg.PayType, Fee = part });
                left -= part;
                if (leg.PayType == "wallet" && o.Member != null) o.Member["balance"] = Money(Dec(S(o.Member, "balance")) + part);
            }
            refunds.Add(r);
            o.Row["order_status"] = 4;
            o.Row["refund_fee"] = Money(amount);
            o.Row["refund_time"] = Unix(r.Time);
            return Ok(new JObject { ["order_sn"] = o.Sn, ["refund_fee"] = Money(amount), ["order_status"] = 4 }, "退款成功");
        }

        // ---------- shift, summaries, paid-outs ----------

        private sealed class PaidOut
        {
            public string Shop, Machine, CategoryId, CategoryName, Remark;
            public decimal Amount;
            public int UserId;
            public long Seq;
            public DateTime Time;
        }

        private sealed class Handover
        {
            public string Shop, Machine, Mode;
            public int UserId;
            public long Seq;
            public DateTime Time;
        }

        // Handed over already: a later handover on that machine closed it ("separate" only closes its own cashier's).
        private bool Closed(string shop, string machine, int user, long s)
        {
            return handovers.Any(h => h.Shop == shop && SameMachine(machine, h.Machine) && h.Seq > s && (h.Mode != "separate" || h.UserId == user));
        }

        private sealed class Tally
        {
            public readonly List<string> Keys = new List<string>();
            public readonly Dictionary<string, decimal> Sum = new Dictionary<string, decimal>();
            public readonly Dictionary<string, int> Count = new Dictionary<string, int>();

            public void Add(string key, decimal value, int count)
            {
                if (!Sum.ContainsKey(key)) { Keys.Add(key); Sum[key] = 0; Count[key] = 0; }
                Sum[key] += value;
                Count[key] += count;
            }
        }

        private JObject PayRow(string type, decimal total)
        {
            JObject row = new JObject { ["pay_type"] = type, ["total"] = Money(total) };
            JToken method = seed["checkout"]["methods"].FirstOrDefault(m => S(m, "pay_type") == type);
            if (method != null) row["pay_display_name"] = method["name"];
            return row;
        }

        private JObject Summary(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            string shopId = S(shop, "shopuid");
            DateTime from, to;
            Range(c, out from, out to);
            string machine = c.F("machine_number", "machineNumber"), type = c.F("summary_type").ToLowerInvariant();
            int me = Int(c.User, "user_id");
            Func<string, string, int, long, bool> counted = (s, m, u, q) => s == shopId && SameMachine(m, machine);

            decimal turnover = 0, discount = 0, cash = 0, refunded = 0, cashRefund = 0, paidOut = 0, tax = 0, taxable = 0;
            int count = 0;
            Tally byType = new Tally(), refundByType = new Tally(), byCategory = new Tally(), daily = new Tally();
            foreach (Order o in orders.Where(x => x.PayTime >= from && x.PayTime < to && counted(x.Shop, x.Machine, x.UserId, x.Seq)).OrderBy(x => x.PayTime))
            {
                count++;
                turnover += o.PayFee;
                discount += Dec(S(o.Row, "discount_fee"));
                daily.Add(o.PayTime.ToString("yyyy-MM-dd", Inv), o.PayFee, 1);
                foreach (Leg leg in o.Legs)
                {
                    byType.Add(leg.PayType, leg.Fee, o.Legs.First(l => l.PayType == leg.PayType) == leg ? 1 : 0);
                    if (leg.PayType == "cash") cash += leg.Fee;
                }
                if (!o.Refunded) { tax += Dec(S(o.Row, "tax_amount")); taxable += o.PayFee; }
            }
            foreach (Refund r in refunds.Where(x => x.Time >= from && x.Time < to && counted(x.Order.Shop, x.Order.Machine, x.UserId, x.Seq)))
            {
                refunded += r.Amount;
                foreach (Leg part in r.Parts)
                {
                    refundByType.Add(part.PayType, part.Fee, 1);
                    if (part.PayType == "cash") cashRefund += part.Fee;
                }
            }
            foreach (PaidOut p in paidOuts.Where(x => x.Time >= from && x.Time < to && counted(x.Shop, x.Machine, x.UserId, x.Seq)))
            {
                paidOut += p.Amount;
                byCategory.Add(p.CategoryId + "|" + p.CategoryName, p.Amount, 1);
            }

            DateTime start = logins.ContainsKey(me) ? logins[me] : from;
            Handover last = handovers.Where(h => h.Shop == shopId && SameMachine(machine, h.Machine) && (h.Mode != "separate" || h.UserId == me)).LastOrDefault();
            if (last != null) start = last.Time;

            JObject data = new JObject();
            data["summary_type"] = type.Length > 0 ? type : "day";
            data["starttime"] = from.ToString("yyyy-MM-dd", Inv);
            data["turnover"] = Money(turnover);
            data["order_count"] = count;
            data["net_revenue"] = Money(turnover - refunded);
            data["total"] = new JArray(byType.Keys.Select(k => { JObject row = PayRow(k, byType.Sum[k]); row["count"] = byType.Count[k]; return row; }));
            data["refund"] = new JArray(refundByType.Keys.Select(k => PayRow(k, refundByType.Sum[k])));
            data["refund_amount"] = Money(refunded);
            data["cash_received"] = Money(cash);
            data["cash_refund"] = Money(cashRefund);
            data["paid_out"] = Money(paidOut);
            data["paid_out_by_category"] = new JArray(byCategory.Keys.Select(k => new JObject
            {
                ["category_id"] = k.Split('|')[0], ["category_name"] = k.Split('|')[1], ["total"] = Money(byCategory.Sum[k]), ["count"] = byCategory.Count[k]
            }));
            data["total_cash_amount"] = Money(cash - cashRefund - paidOut);
            data["discount_amount"] = Money(discount);
            if (Dec(S(shop, "tax_rate_default")) > 0)
            {
                data["tax_rate_pct"] = S(shop, "tax_rate_default");
                data["tax_fee_amount"] = Money(tax);
                data["tax_net_amount"] = Money(S(shop, "tax_mode") == "inclusive" ? taxable - tax : taxable);
            }
            if (type == "month" || to - from > TimeSpan.FromDays(1))
                data["daily"] = new JArray(daily.Keys.Select(k => new JObject { ["date"] = k, ["amount"] = Money(daily.Sum[k]), ["count"] = daily.Count[k] }));
            data["nickname"] = c.User["nickname"];
            data["user_id"] = me;
            data["machine_number"] = machine;
            data["logintime"] = Unix(start);
            data["endtime"] = Unix(DateTime.Now);
            return Ok(data);
        }

        private JObject ShiftHandover(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            string shopId = S(shop, "shopuid"), machine = c.F("machine_number", "machineNumber"), mode = c.F("prior_mode").ToLowerInvariant();
            if (machine.Length == 0) return Fail("缺少机器号");
            if (mode.Length > 0 && mode != "separate" && mode != "combine") return Fail("交班方式只能是 separate 或 combine");
            int user;
            if (!int.TryParse(c.F("user_id"), out user) || user <= 0) user = Int(c.User, "user_id");
            List<Order> open = orders.Where(o => o.Shop == shopId && SameMachine(o.Machine, machine) && !Closed(o.Shop, o.Machine, o.UserId, o.Seq)).ToList();
            List<string> others = open.Where(o => o.UserId != user).Select(o => S(UserById(o.UserId), "nickname")).Distinct().ToList();
            if (others.Count > 0 && mode.Length == 0)
                return Envelope(2, "本机还有其他收银员（" + string.Join("、", others) + "）未交班的订单，要分开交班还是合并交班？", new JObject { ["others"] = new JArray(others) });

            Handover h = new Handover { Shop = shopId, Machine = machine, UserId = user, Mode = mode == "separate" ? "separate" : "all", Seq = ++seq, Time = DateTime.Now };
            handovers.Add(h);
            List<Order> closed = open.Where(o => Closed(o.Shop, o.Machine, o.UserId, o.Seq)).ToList();
            return Ok(new JObject
            {
                ["machine_number"] = machine, ["user_id"] = user, ["prior_mode"] = mode, ["handover_time"] = Unix(h.Time),
                ["order_count"] = closed.Count, ["turnover"] = Money(closed.Sum(o => o.PayFee))
            }, "交班成功");
        }

        private JObject AddPaidOut(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            JToken cat = seed["paid_out_categories"].FirstOrDefault(x => S(x, "id") == c.F("category_id"));
            if (cat == null) return Fail("没有这个支出类别");
            decimal amount = Dec(c.F("amount"));
            if (amount <= 0) return Fail("金额必须大于 0");
            PaidOut p = new PaidOut
            {
                Shop = S(shop, "shopuid"), Machine = c.F("machine_number", "machineNumber"), CategoryId = S(cat, "id"), CategoryName = S(cat, "name"),
                Remark = c.F("remark"), Amount = amount, UserId = Int(c.User, "user_id"), Seq = ++seq, Time = DateTime.Now
            };
            paidOuts.Add(p);
            return Ok(new JObject
            {
                ["id"] = paidOuts.Count, ["category_id"] = p.CategoryId, ["category_name"] = p.CategoryName, ["amount"] = Money(amount), ["remark"] = p.Remark, ["createtime"] = Unix(p.Time)
            }, "支出已登记");
        }

        // ---------- recharge, pickup, banners, assistant ----------

        private JObject Recharge(Call c)
        {
            if (Shop(c) == null) return NoShop();
            JObject m = FindMember(c.F("cardnumber")) ?? FindMember(c.F("phone"));
            if (m == null) return Fail("没有这个会员");
            decimal pay = Dec(c.F("pay_fee")), bonus = 0;
            if (pay <= 0) return Fail("充值金额必须大于 0");
            int package = Int(c.Req, "package_id");
            if (package != 0)
            {
                JToken p = seed["recharge_packages"].FirstOrDefault(x => Int(x, "id") == package);
                if (p == null) return Fail("没有这个充值套餐");
                if (pay < Dec(S(p, "pay_amount"))) return Fail("充值金额不够这个套餐");
                bonus = Dec(S(p, "bonus_amount"));
            }
            m["balance"] = Money(Dec(S(m, "balance")) + pay + bonus);
            JObject data = MemberRow(m);
            data["pay_fee"] = Money(pay);
            data["bonus_amount"] = Money(bonus);
            data["pay_type"] = c.F("pay_type");
            return Ok(data, "充值成功");
        }

        private JObject PickupList(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            return Ok(new JArray(orders.Where(o => o.Shop == S(shop, "shopuid") && !o.Refunded && S(o.Row, "pickup_status") == "1").OrderBy(o => o.PayTime)
                .Select(o => new JObject { ["order_sn"] = o.Sn, ["queue_no"] = o.Row["queue_no"], ["pickup_status"] = o.Row["pickup_status"], ["pay_time"] = o.Row["pay_time"], ["pay_fee"] = o.Row["pay_fee"] })));
        }

        private JObject PickupUpdate(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            Order o = orders.FirstOrDefault(x => x.Sn == c.F("order_sn") && x.Shop == S(shop, "shopuid"));
            if (o == null) return Fail("没有这个订单");
            int status;
            if (!int.TryParse(c.F("pickup_status"), out status) || status < 1 || status > 3) return Fail("取餐状态不正确");
            o.Row["pickup_status"] = status;
            return Ok(new JObject { ["order_sn"] = o.Sn, ["queue_no"] = o.Row["queue_no"], ["pickup_status"] = status }, "已更新");
        }

        private JObject Banners(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            return Ok(new JObject
            {
                ["banners"] = new JArray(shop["banners"].Select(b => new JObject { ["id"] = b["id"], ["title"] = b["title"], ["image_url"] = "http://" + c.Host + "/banner/" + S(b, "id") + ".png" }))
            });
        }

        // GET banner/N.png: a coloured picture with the banner's title.
        private void BannerPicture(HttpListenerContext ctx, string path)
        {
            string id = Path.GetFileNameWithoutExtension(path);
            byte[] png = null;
            lock (gate)
            {
                JToken b = shops.SelectMany(s => s["banners"]).FirstOrDefault(x => S(x, "id") == id);
                if (b != null)
                    using (Bitmap bmp = new Bitmap(800, 450))
                    using (Graphics g = Graphics.FromImage(bmp))
                    using (Font font = new Font(FontFamily.GenericSansSerif, 40f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (MemoryStream ms = new MemoryStream())
                    {
                        g.Clear(ColorTranslator.FromHtml(S(b, "color").Length > 0 ? S(b, "color") : "#1565C0"));
                        g.DrawString(S(b, "title"), font, Brushes.White, new RectangleF(0, 0, 800, 450), center);
                        bmp.Save(ms, ImageFormat.Png);
                        png = ms.ToArray();
                    }
            }
            if (png == null) Reply(ctx, 404, Fail("没有这张图片"));
            else Send(ctx, 200, "image/png", png);
        }

        // Answers from the stored orders: today's figures, or yesterday's / this month's when asked.
        private JObject Ask(Call c)
        {
            JObject shop = Shop(c);
            if (shop == null) return NoShop();
            string q = c.F("message");
            if (q.Length == 0) return Fail("请输入问题");
            bool zh = q.Any(ch => ch >= '\u4e00' && ch <= '\u9fff');
            string lower = q.ToLowerInvariant();
            DateTime from = DateTime.Today, to = from.AddDays(1);
            string zhName = "今天", enName = "Today";
            if (q.Contains("昨天") || lower.Contains("yesterday")) { from = from.AddDays(-1); to = DateTime.Today; zhName = "昨天"; enName = "Yesterday"; }
            else if (q.Contains("本月") || q.Contains("这个月") || lower.Contains("month")) { from = new DateTime(from.Year, from.Month, 1); zhName = "本月"; enName = "This month"; }

            List<Order> hits = orders.Where(o => o.Shop == S(shop, "shopuid") && o.PayTime >= from && o.PayTime < to).ToList();
            decimal turnover = hits.Sum(o => o.PayFee);
            decimal refunded = refunds.Where(r => r.Order.Shop == S(shop, "shopuid") && r.Time >= from && r.Time < to).Sum(r => r.Amount);
            var best = hits.Where(o => !o.Refunded).SelectMany(o => o.Row["order_item"])
                .GroupBy(i => S(i, "title")).Select(g => new { Title = g.Key, Qty = g.Sum(i => S(i, "online_type") == "weight" ? 1 : Int(i, "goods_num")) })
                .OrderByDescending(x => x.Qty).FirstOrDefault();
            string range = from.ToString("yyyy-MM-dd", Inv) + (to - from > TimeSpan.FromDays(1) ? " ~ " + DateTime.Today.ToString("yyyy-MM-dd", Inv) : "");
            string answer = zh
                ? string.Format("{0}（{1}）共 {2} 单，营业额 {3} 元，退款 {4} 元，净收入 {5} 元。", zhName, range, hits.Count, Money(turnover), Money(refunded), Money(turnover - refunded))
                    + (best == null ? "还没有卖出商品。" : "卖得最多的是" + best.Title + "（" + best.Qty + " 件）。")
                : string.Format("{0} ({1}): {2} order(s), sales {3}, refunds {4}, net {5}.", enName, range, hits.Count, Money(turnover), Money(refunded), Money(turnover - refunded))
                    + (best == null ? " Nothing sold yet." : " Best seller: " + best.Title + " (" + best.Qty + ").");
            JArray metrics = new JArray
            {
                new JObject { ["label"] = zh ? "营业额" : "Sales", ["value"] = Money(turnover) },
                new JObject { ["label"] = zh ? "订单数" : "Orders", ["value"] = hits.Count.ToString(Inv) },
                new JObject { ["label"] = zh ? "退款" : "Refunds", ["value"] = Money(refunded) },
                new JObject { ["label"] = zh ? "净收入" : "Net", ["value"] = Money(turnover - refunded) }
            };
            return Ok(new JObject { ["answer"] = answer, ["metrics"] = metrics });
        }
    }
}
