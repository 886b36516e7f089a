/*
 * Holds the app's shared point-of-sale state in static fields. This covers device, receipt and
 * label settings, the signed-in user and shop, the live cart with member, coupon, promotion and
 * order percentage, and a snapshot of the last sale. Load must run before settings are used. It
 * reads each JSON file from the local application data folder and falls back to defaults. The Save
 * methods write back through Write under the same file names, so a renamed file must be renamed in
 * both places.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DalriBex.Retail
{
    internal static class AppState
    {
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalvaTix");

        public static DeviceConfig Device = new DeviceConfig();
        public static ReceiptConfig Receipt = new ReceiptConfig();
        public static LabelConfig Label = new LabelConfig();
        public static UserInfo User;
        public static ShopInfo Shop;
        public static List<CartLine> Cart = new List<CartLine>();
        public static MemberCard Member;
        /// <summary>
        /// Coupon and promotion are subtracted after the whole-order percentage by CartMath.Due,
        /// which floors the result at zero.
        /// </summary>
        public static decimal CouponFee;
        public static decimal PromoFee;
        public static int OrderOffPercent; // manual whole-order discount %, 0-99
        public static ReceiptDocument LastReceipt;
        // Snapshot of the last sold order, shown after the cart has been cleared.
        public static List<CartLine> SoldLines;
        public static decimal SoldSubtotal;
        public static decimal SoldOff;
        public static decimal SoldDue;
        public static int SoldPieces;

        /// <summary>
        /// True only while the cart is empty and a snapshot exists, so adding the first item to the
        /// cart hides the review without clearing the snapshot.
        /// </summary>
        public static bool SoldReviewActive
        {
            get { return Cart.Count == 0 && SoldLines != null && SoldLines.Count > 0; }
        }

        public static void BeginSoldReview(ReceiptDocument doc)
        {
            // All snapshot fields are reset first, so a null or empty document leaves the review
            // cleared rather than showing the previous sale.
            SoldLines = null;
            SoldSubtotal = SoldOff = SoldDue = 0m;
            SoldPieces = 0;
            SoldOrderSn = "";
            if (doc == null || doc.Lines == null || doc.Lines.Count == 0) return;
            SoldLines = new List<CartLine>();
            foreach (CartLine original in doc.Lines)
            {
                // A JSON round trip gives new CartLine instances, so later edits to the receipt's
                // lines do not reach the snapshot.
                SoldLines.Add(JsonConvert.DeserializeObject<CartLine>(JsonConvert.SerializeObject(original)));
            }
            SoldSubtotal = doc.Total;
            SoldDue = doc.Pay;
            // The receipt keeps the coupon apart from other discounts, and both are summed here;
            // for example Discount 18.89 and Coupon 5 give SoldOff 23.89.
            SoldOff = doc.Discount + doc.Coupon;
            if (SoldOff < 0) SoldOff = 0m;
            SoldPieces = CartMath.Count(SoldLines);
            SoldOrderSn = doc.OrderSn ?? "";
        }

        public static void ClearSoldReview()
        {
            SoldLines = null;
            SoldDue = SoldOff = SoldSubtotal = 0m;
            SoldPieces = 0;
            SoldOrderSn = "";
        }
        // Set when the user asks to leave the application.
        public static bool LogoutRequested;

        // Persistence
        public static List<HoldTicket> Holds = new List<HoldTicket>();
        public static List<QueuedOrder> Queue = new List<QueuedOrder>();
        // Order number from the last completed sale.
        public static string SoldOrderSn = "";

        // Screen scale factor used by every form. 1.0 = as designed.
        public static float UiScale = 1f;

        public static void Load()
        {
            Directory.CreateDirectory(Dir);
            Device = Read<DeviceConfig>("device.json") ?? new DeviceConfig();
            Receipt = Read<ReceiptConfig>("receipt.json") ?? new ReceiptConfig();
            Label = Read<LabelConfig>("label.json") ?? new LabelConfig();
            Holds = Read<List<HoldTicket>>("holds.json") ?? new List<HoldTicket>();
            Queue = Read<List<QueuedOrder>>("queue.json") ?? new List<QueuedOrder>();
            // A stored scale outside 0.8 to 1.6 is reset to 1 before forms read UiScale.
            if (Device.UiScale < 0.8f || Device.UiScale > 1.6f) Device.UiScale = 1f;
            UiScale = Device.UiScale;
            // A blank base URL or machine number gets a default here, but the change stays in
            // memory until SaveDevice is called.
            if (string.IsNullOrWhiteSpace(Device.BaseUrl)) Device.BaseUrl = "https://pos-admin.example/";
            if (string.IsNullOrWhiteSpace(Device.MachineNumber)) Device.MachineNumber = "001";
        }

        public static void SaveDevice() { Write("device.json", Device); }
        public static void SaveReceipt() { Write("receipt.json", Receipt); }
        public static void SaveLabel() { Write("label.json", Label); }
        public static void SaveHolds() { Write("holds.json", Holds); }
        public static void SaveQueue() { Write("queue.json", Queue); }

        // Catalog cache is per shop on this machine.
        public static string CatalogPath()
        {
            string shop = Shop == null ? "none" : Shop.Uid;
            // Characters not allowed in file names become underscores, so a shop uid a/b maps to
            // catalog-a_b.json; with no shop the file is catalog-none.json.
            foreach (char c in Path.GetInvalidFileNameChars()) shop = shop.Replace(c, '_');
            return Path.Combine(Dir, "catalog-" + shop + ".json");
        }

        public static T Read<T>(string name) where T : class
        {
            string path = Path.Combine(Dir, name);
            // A missing file and an unreadable one both give null, which Load turns into a default
            // object.
            if (!File.Exists(path)) return null;
            try { return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)); }
            catch (Exception e)
            {
                // Kept aside, so the next save does not overwrite what could not be read.
                Log("read " + name + " " + e.Message);
                try { File.Copy(path, path + ".bad", true); } catch { }
                return null;
            }
        }

        public static void Write(string name, object value)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name);
            string tmp = path + ".tmp";
            // The new content is fully written to a .tmp file before it replaces the old file, so
            // a failed serialization or write leaves the previous file in place.
            File.WriteAllText(tmp, JsonConvert.SerializeObject(value, Formatting.Indented));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        // Diagnostic log, one line per event. Purely additive.
        public static void Log(string line)
        {
            // Any failure to write the log is swallowed, so logging never stops the caller.
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "pos.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
