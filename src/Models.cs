/*
 * Plain data holders shared across the register: the signed-in user and shop, catalog products,
 * cart lines with their pricing rules, held tickets, member cards, receipt, label and device
 * settings, orders waiting to upload, and the data a receipt is printed from. Several amounts,
 * such as Product.Price, CartLine.Weight and MemberCard.Balance, are kept as text. CartLine is the
 * one class here that computes money, rounding each step to cents with midpoints away from zero.
 * String fields start as empty strings rather than null.
 */
using System;
using System.Collections.Generic;

namespace DalriBex.Retail
{
    internal sealed class UserInfo
    {
        public int Id;
        public string Username = "";
        public string Nickname = "";
        public string Mobile = "";
        public string Token = "";
    }

    internal sealed class ShopInfo
    {
        public string Uid = "";
        public string Name = "";
        public string Phone = "";
        public string ReceiptName = "";
        public string Thanks = "";
        public string TaxMode = "exclusive";
        public string TaxRate = "0";
        public string LogoUrl = "";
        public string ReceiptQr = "";
    }

    internal sealed class Product
    {
        public string Id = "";
        public string GoodsId = "";
        public string SkuId = "";
        public string Title = "";
        public string Sn = "";
        public string Barcode = "";
        public string GoodsSn = "";
        public string Price = "0.00";
        public string CategoryIds = "";
        public string Unit = "";
        public string OnlineType = "normal";
        public string SkuText = "";
        public string ImageUrl = "";
        public int Stock;
        public bool Variant;
        public string Initials = "";

        /// <summary>
        /// Appends the SKU text unless the title already contains it (an ordinal match). With Title
        /// "Cola 500ml", SKU text "500ml" gives "Cola 500ml" and SKU text "Red" gives "Cola 500ml
        /// Red".
        /// </summary>
        public string DisplayTitle
        {
            get
            {
                if (string.IsNullOrEmpty(SkuText)) return Title;
                if (Title.IndexOf(SkuText, StringComparison.Ordinal) >= 0) return Title;
                return Title + " " + SkuText;
            }
        }

        /// <summary>
        /// Prefers Sn, then Barcode, then GoodsSn. A null Sn or Barcode is skipped like an empty
        /// one, and a null GoodsSn becomes "".
        /// </summary>
        public string ScanCode
        {
            get
            {
                if (!string.IsNullOrEmpty(Sn)) return Sn;
                if (!string.IsNullOrEmpty(Barcode)) return Barcode;
                return GoodsSn ?? "";
            }
        }

        /// <summary>
        /// Combines the display title with the price, parsed from its text and formatted with the
        /// current currency symbol.
        /// </summary>
        public override string ToString() => DisplayTitle + "    " + Money.Show(Money.Parse(Price));
    }

    internal sealed class CartLine
    {
        public string Key = "";
        public string GoodsId = "";
        public string SkuId = "";
        public string Title = "";
        public string Sn = "";
        public string GoodsSn = "";
        public string SkuText = "";
        public string OnlineType = "normal";
        public string Unit = "";
        /// <summary>
        /// Qty is ignored for lines whose OnlineType is "weight"; those lines use Weight instead.
        /// </summary>
        public int Qty = 1;
        public string Weight = "";
        public decimal UnitPrice;
        /// <summary>
        /// A percentage of UnitPrice, where 100 means full price. MoreForm resets it to 100 on
        /// every cart line when discounts are switched off.
        /// </summary>
        public int Discount = 100;

        /// <summary>
        /// Example: UnitPrice 9.99 at Discount 85 gives 8.4915, which rounds to 8.49.
        /// </summary>
        public decimal EffectiveUnit => decimal.Round(UnitPrice * Discount / 100m, 2, MidpointRounding.AwayFromZero);

        public decimal LineTotal
        {
            get
            {
                if (OnlineType == "weight")
                {
                    decimal kg = Money.Parse(Weight);
                    // An empty, unparsable or non-positive weight parses to 0 or less and is
                    // charged as 1 kg.
                    if (kg <= 0) kg = 1;
                    return decimal.Round(EffectiveUnit * kg, 2, MidpointRounding.AwayFromZero);
                }
                // The unit price is rounded before it is multiplied. For example, 0.99 at 50%
                // becomes 0.495, which rounds away from zero to 0.50, and three of them give 1.50.
                return decimal.Round(EffectiveUnit * Qty, 2, MidpointRounding.AwayFromZero);
            }
        }

        public decimal OriginalTotal
        {
            get
            {
                if (OnlineType == "weight")
                {
                    decimal kg = Money.Parse(Weight);
                    if (kg <= 0) kg = 1;
                    return decimal.Round(UnitPrice * kg, 2, MidpointRounding.AwayFromZero);
                }
                return decimal.Round(UnitPrice * Qty, 2, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// For the 0.99 × 3 line at 50%, the original total is 2.97, so 1.47 is shown as saved. A
        /// discount above 100 would make the line cost more than the original, and the saving is
        /// then clamped to 0.
        /// </summary>
        public decimal OffAmount
        {
            get
            {
                decimal saved = OriginalTotal - LineTotal;
                return saved < 0 ? 0 : saved;
            }
        }
    }

    internal sealed class HoldTicket
    {
        public List<CartLine> Lines = new List<CartLine>();
        public MemberCard Member;
        public string Note = "";
        public string When = "";
    }

    internal sealed class MemberCard
    {
        public string Name = "";
        public string Phone = "";
        public string CardNo = "";
        public string Number = "";
        public string Balance = "0.00";
    }

    internal sealed class ReceiptConfig
    {
        public bool ShowItemCode;
        public int Divider;

        public int PaperType = 1;
        public bool AutoPrint = true;
        public bool ShowShopName = true;
        public string CustomShopName = "";
        public bool ShowPhone = true;
        public bool ShowCashier = true;
        public bool ShowTime = true;
        public bool ShowMember = true;
        public bool ShowBarcode = true;
        public bool ShowDiscount = true;
        public bool ShowChange = true;
        public bool ShowFooter = true;
        public string Footer = "谢谢惠顾";
        public int ShopNameSize = 2;
        public int FontSize = 1;
        public bool ShowGst = true;
        public bool ShowTopLogo = true;
        public bool ShowQr = true;
        public bool ShowOrderNo = true;
        public string HeaderNote = "";
        public int FeedLines = 3;
    }

    /// <summary>
    /// The sizes are in millimetres. The 40×30 default is also the first choice offered in the
    /// label dialog.
    /// </summary>
    internal sealed class LabelConfig
    {
        public bool ShowShop = true;
        public bool ShowPrice = true;
        public bool ShowBarcode = true;
        public bool ShowUnit = true;
        public int WidthMm = 40;
        public int HeightMm = 30;
    }

    internal sealed class DeviceConfig
    {
        public bool AutoStart;
        public bool CustomerScreen;
        /// <summary>
        /// MoreForm sets this flag whenever the customer-screen switch is toggled, recording that
        /// the choice was made explicitly.
        /// </summary>
        public bool CustomerScreenSet;
        public bool FullScreen;
        public string BaseUrl = "https://goadmin.example/";
        public string ReceiptPrinter = "";
        public string LabelPrinter = "";
        public bool KickDrawer = true;
        public string ScalePort = "";
        public int ScaleBaud = 9600;
        public string ScalePoll = "";
        public string DisplayPort = "";
        public int DisplayBaud = 2400;
        public string MachineNumber = "001";
        public float UiScale = 1f;
        public string LastUsername = "";

        public string Language = "zh-CN";
        public bool DiscountEnabled = true;
        public bool ProductClick = true;
        /// <summary>
        /// Money.Symbol reads this code case-insensitively and falls back to ¥ for any code it does
        /// not list.
        /// </summary>
        public string Currency = "CNY";
    }

    /// <summary>
    /// The number of these queued orders is shown on the upload tile of the feature menu.
    /// </summary>
    internal sealed class QueuedOrder
    {
        public string OrderSn = "";
        public string Body = "";
        public string Summary = "";
        public string Created = "";
        public string LastError = "";
    }

    internal sealed class ReceiptDocument
    {
        public string ShopName = "";
        public string Phone = "";
        public string Cashier = "";
        public string When = "";
        public string OrderSn = "";
        public string PayType = "";
        public string PayCode = "";
        public string Member = "";
        public List<CartLine> Lines = new List<CartLine>();
        public decimal Total;
        public decimal Discount;
        public decimal Pay;
        public decimal Coupon;
        public decimal Gst;
        public decimal Tender;
        public decimal Change;
        public bool LocalOnly;
    }
}
