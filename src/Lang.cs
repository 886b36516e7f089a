/*
 * Translates Windows UI text from three embedded XML string tables. A set of built-in strings
 * covers keys that the tables lack. Use must run first: it picks the language, loads that table
 * and the English table, and only then can T return table text. T looks a key up in the current
 * table, then in English, then in Extras, and finally falls back to the key itself. F, Apply and
 * Bind all build on T. L and Extra instead pick one of three literals by reading Current directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

namespace DalriBex.Retail
{
    /// <summary>
    /// Windows UI translations. The three XML tables are shared with the
    /// Android register and are embedded as resources. Keys a desktop
    /// screen needs that the tables do not carry are kept here.
    /// </summary>
    internal static class Lang
    {
        /// <summary>
        /// Only these three codes are recognised. Use maps any other value to ZhCN.
        /// </summary>
        public const string ZhCN = "zh-CN";
        public const string ZhHK = "zh-HK";
        public const string En = "en";

        /// <summary>
        /// Use sets this field together with table. Assigning it directly changes what L and Extra
        /// return, but T keeps reading whichever XML table was last loaded.
        /// </summary>
        public static string Current = ZhCN;

        /// <summary>
        /// This starts empty, so a T call made before Use skips the XML lookups. For example,
        /// T("win_cart") then returns "购物车" from Extras, because Current defaults to ZhCN.
        /// </summary>
        private static Dictionary<string, string> table = new Dictionary<string, string>();
        /// <summary>
        /// Use loads this once, and it is reloaded only while it is still empty. It backs every
        /// language's lookup, and it becomes the table itself when the chosen language's table has
        /// no entries.
        /// </summary>
        private static Dictionary<string, string> english = new Dictionary<string, string>();

        public static void Use(string code)
        {
            // Normalises the code before anything reads it, so an unknown code such as "fr" or
            // null behaves exactly like "zh-CN".
            if (code != ZhHK && code != En) code = ZhCN;
            Current = code;
            // The embedded resource looked up is "i18n." + code + ".xml", for example
            // "i18n.zh-HK.xml". A missing resource yields an empty dictionary rather than an
            // error.
            table = Load(code == ZhCN ? ZhCN : code);
            // English is always loaded so a missing key has somewhere to fall back to.
            if (english.Count == 0) english = Load(En);
            // This must follow the English load on the previous line. Otherwise an empty table
            // would be replaced by a still-empty English dictionary. After the swap, both fields
            // refer to the same dictionary object.
            if (table.Count == 0) table = english;
        }

        /// <summary>Look up a key. An unknown key is shown as itself, so a
        /// missing translation is visible instead of blank.</summary>
        public static string T(string key)
        {
            // Null or empty keys return an empty string instead of echoing the key, so an untagged
            // caller gets blank text.
            if (string.IsNullOrEmpty(key)) return "";
            string v;
            // An entry present with an empty value counts as missing, so lookup falls through to
            // English. Only XML values pass through Clean.
            if (table.TryGetValue(key, out v) && v.Length > 0) return Clean(v);
            // A key missing from the current table but present in English shows the English text
            // even in Chinese mode. It wins over an Extras entry with the same name, because
            // Extras is consulted only after both tables.
            if (english.TryGetValue(key, out v) && v.Length > 0) return Clean(v);
            // Extras strings are returned as written, without Clean, so their trailing colons and
            // "{0}" placeholders survive.
            v = Extra(key);
            // An unknown key comes back unchanged, so "win_typo" shows on screen as "win_typo".
            return v.Length > 0 ? v : key;
        }

        /// <summary>Pick a wording that only exists in one language. Chinese
        /// register terms differ between Simplified and Traditional, so a
        /// single Chinese string never reads right in both places.</summary>
        public static string L(string zh, string hk, string en)
        {
            // The test uses the same order as Extra: English, then Traditional, then Simplified
            // for every other value of Current.
            if (Current == En) return en;
            if (Current == ZhHK) return hk;
            return zh;
        }

        /// <summary>
        /// Substitutes args into a translated string using Android placeholder syntax. .NET-style
        /// "{0}" placeholders, as used by several Extras entries, are not touched here.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            string s = T(key);
            // A null args array returns the translated text unchanged. A single null argument
            // arrives as a one-element array instead and becomes an empty string.
            if (args == null) return s;
            // Android format strings are Java positional ("%1$s", "%2$s")
            // or plain "%s". Replace the positional ones first so a "%s"
            // match does not swallow part of "%2$s".
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument fills both its "$s" and "$d" forms. For example, "%1$s of %2$d"
                // with args (3, 10) becomes "3 of 10". An integer goes through ToString, so it is
                // formatted with the current culture.
                string v = args[i] == null ? "" : args[i].ToString();
                s = s.Replace("%" + (i + 1) + "$s", v).Replace("%" + (i + 1) + "$d", v);
            }
            for (int i = 0; i < args.Length; i++)
            {
                // Each plain "%s" consumes the next argument, counting from the first one again,
                // even if positional placeholders already used it. "%s items" with args (4) gives
                // "4 items". Ordinal comparison keeps the match culture-independent.
                int at = s.IndexOf("%s", StringComparison.Ordinal);
                // The loop ends when no "%s" is left. Surplus "%s" markers beyond the argument
                // count stay in the text, and surplus arguments are ignored.
                if (at < 0) break;
                // The offset of 2 skips exactly the two characters "%s".
                s = s.Substring(0, at) + (args[i] == null ? "" : args[i].ToString()) + s.Substring(at + 2);
            }
            return s;
        }

        /// <summary>Translate every control that was tagged with a key.
        /// Tag format is "i18n:key" so controls that carry their own tag
        /// are left alone.</summary>
        public static void Apply(Control root)
        {
            // Recursion walks the control tree depth-first. This guard covers a null root passed
            // by the caller.
            if (root == null) return;
            // Using "as" means a non-string Tag, such as an object stored by other code, is
            // silently skipped instead of throwing.
            string tag = root.Tag as string;
            if (tag != null && tag.StartsWith("i18n:"))
                root.Text = T(tag.Substring(5));
            foreach (Control c in root.Controls) Apply(c);
        }

        public static void Bind(Control control, string key)
        {
            // Storing the key in Tag lets a later Apply, run after Use switches language,
            // retranslate this control. The control must not be null, because Tag is written
            // before anything else.
            control.Tag = "i18n:" + key;
            control.Text = T(key);
        }

        private static string Clean(string value)
        {
            // These replacements target the two-character sequences backslash-n and
            // backslash-quote as they appear in Android XML, not real newlines. Trimming runs
            // before the quote check so that surrounding whitespace does not hide the quotes.
            value = value.Replace("\\n", "\n").Replace("\\'", "'").Trim();
            // Only a value that starts and ends with a double quote loses them. "\"Total:\""
            // becomes "Total:", and the colon is then removed by the trim below. A lone quote of
            // length 1 is left alone.
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                value = value.Substring(1, value.Length - 2);
            // POS function keys are shown beside a button, not inside it.
            // This applies to every language.
            value = System.Text.RegularExpressions.Regex.Replace(value, @"\s*[\(（]\s*F\d{1,2}\s*[\)）]\s*$", "");
            // A label reads "Name:" on Android only because a field sits
            // after it. On a desktop the colon would hang in the air next
            // to the value.
            value = value.TrimEnd(':', '：', ' ');
            return value;
        }

        private static Dictionary<string, string> Load(string code)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Resource names are case-sensitive and must match the default-namespace prefix
            // exactly. Any mismatch returns null, which is handled on the next line.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("i18n." + code + ".xml");
            if (s == null) return map;
            // The using block disposes the stream after parsing. If the XML is malformed,
            // XDocument.Load throws and the exception propagates out of Use.
            using (s)
            foreach (XElement el in XDocument.Load(s).Descendants("string"))
            {
                XAttribute name = el.Attribute("name");
                // Elements without a name attribute are skipped. A repeated name keeps the last
                // value in document order because the indexer overwrites.
                if (name != null) map[name.Value] = el.Value ?? "";
            }
            return map;
        }

        /// <summary>Keys a screen needs that the Android table does not carry.</summary>
        private static string Extra(string key)
        {
            string zh, hk, en;
            // Returns an empty string for keys Extras does not know, which tells T to fall back to
            // the key itself.
            if (!Extras(key, out zh, out hk, out en)) return "";
            // The language choice mirrors L. Codes other than En and ZhHK read the Simplified
            // column.
            return Current == En ? en : (Current == ZhHK ? hk : zh);
        }

        private static bool Extras(string key, out string zh, out string hk, out string en)
        {
            // The out parameters are assigned up front, so the false path at the end leaves all
            // three as empty strings.
            zh = hk = en = "";
            // Column and label names for the desktop screens.
            switch (key)
            {
                case "win_server": zh = "服务器"; hk = "伺服器"; en = "Server"; return true;
                case "win_scan_here": zh = "扫码枪或者键盘输入"; hk = "掃碼槍或者鍵盤輸入"; en = "Scan gun or keyboard"; return true;
                case "win_search_hint": zh = "搜索名称 / 拼音 / 条码"; hk = "搜尋名稱 / 條碼"; en = "Search name or barcode"; return true;
                case "win_click_off": zh = "已关闭点选加购，请扫码"; hk = "已關閉點選加購，請掃碼"; en = "Tap-to-add is off. Please scan."; return true;
                case "win_looking_up": zh = "正在查找"; hk = "正在查找"; en = "Looking up"; return true;
                case "win_pick_variant": zh = "选择规格"; hk = "選擇規格"; en = "Choose an option"; return true;
                case "win_scale_waiting": zh = "等待稳定"; hk = "等待穩定"; en = "Settling"; return true;
                case "win_scale_place": zh = "请把商品放上秤盘"; hk = "請把貨品放上磅"; en = "Place the item on the scale"; return true;
                case "win_scale_empty": zh = "秤上没有重量，已改为手动输入"; hk = "磅上沒有重量，已改為手動輸入"; en = "No weight on the scale. Enter it manually."; return true;
                case "win_scale_stable": zh = "稳定"; hk = "穩定"; en = "Stable"; return true;
                case "win_scale_moving": zh = "称重中"; hk = "稱重中"; en = "Weighing"; return true;
                case "win_scale_nodata": zh = "没有读数"; hk = "沒有讀數"; en = "No reading"; return true;
                case "win_scale_fail": zh = "串口打不开，去设置检查端口"; hk = "串口打不開，去設定檢查端口"; en = "Port failed. Check settings."; return true;
                case "win_cashier": zh = "收银员"; hk = "收銀員"; en = "Cashier"; return true;
                case "win_member": zh = "会员"; hk = "會員"; en = "Member"; return true;
                case "win_vip": zh = "VIP"; hk = "VIP"; en = "VIP"; return true;
                // These "{0}" placeholders use .NET composite format, so callers have to fill them
                // with string.Format. F only handles the "%" forms.
                case "win_goods_count": zh = "{0} 个商品"; hk = "{0} 件貨品"; en = "{0} items"; return true;
                case "win_cart": zh = "购物车"; hk = "購物車"; en = "Cart"; return true;
                case "win_held": zh = "已挂单"; hk = "已暫存"; en = "Order held"; return true;
                case "win_printed": zh = "已发送到打印机"; hk = "已傳送到打印機"; en = "Sent to printer"; return true;
                case "win_synced": zh = "已同步 {0} 个商品"; hk = "已同步 {0} 件貨品"; en = "Synced {0} items"; return true;
                case "win_badge_weight": zh = "称重"; hk = "秤重"; en = "Weighed"; return true;
                case "win_cart_empty_hint": zh = "扫码或点左侧商品加入"; hk = "掃碼或點左邊貨品加入"; en = "Scan or tap an item to add it"; return true;
                case "win_full_price": zh = "原价"; hk = "原價"; en = "Full price"; return true;
                case "win_discount_pick": zh = "选一个折扣，或自己输入"; hk = "選一個折扣，或自行輸入"; en = "Pick a discount or enter your own"; return true;
                case "win_discount_custom": zh = "自定义（100 是原价，90 是九折）"; hk = "自訂（100 是原價，90 是九折）"; en = "Custom (100 = full price, 90 = 10% off)"; return true;
                case "win_qty_bad": zh = "数量要大于 0"; hk = "數量要大於 0"; en = "Quantity must be greater than 0"; return true;
                case "win_add_to_cart": zh = "加入购物车"; hk = "加入購物車"; en = "Add to cart"; return true;
                case "win_delete_hold_q": zh = "删除这张挂单？"; hk = "刪除這張暫存單？"; en = "Delete this held order?"; return true;
                case "win_paid_legs": zh = "已收款项"; hk = "已收款項"; en = "Payments"; return true;
                case "win_pay_method": zh = "支付方式"; hk = "付款方式"; en = "Payment method"; return true;
                case "win_exact": zh = "刚好"; hk = "剛好"; en = "Exact"; return true;
                case "win_still_due": zh = "还差"; hk = "尚欠"; en = "Remaining"; return true;
                case "win_this_pay": zh = "本次收款"; hk = "本次收款"; en = "This payment"; return true;
                case "win_goods_total": zh = "商品合计"; hk = "貨品合計"; en = "Items total"; return true;
                case "win_paid_so_far": zh = "已付"; hk = "已付"; en = "Paid"; return true;
                case "win_member_optional": zh = "可选：输入手机号或扫会员码"; hk = "可選：輸入手機號或掃會員碼"; en = "Optional: phone or member code"; return true;
                case "win_no_coupon": zh = "这张券当前不可用"; hk = "這張券目前不可用"; en = "This coupon cannot be used now"; return true;
                case "win_wait_pay": zh = "等待顾客确认付款…"; hk = "等待顧客確認付款…"; en = "Waiting for the customer to confirm…"; return true;
                case "win_pay_timeout": zh = "付款超时，请到后台核对后再收"; hk = "付款逾時，請到後台核對後再收"; en = "Payment timed out. Check the back office before retrying."; return true;
                case "win_paid_done": zh = "收款完成"; hk = "收款完成"; en = "Payment complete"; return true;
                case "win_enter_shop": zh = "进入店铺"; hk = "進入店鋪"; en = "Open store"; return true;
                case "win_retail": zh = "零售收银"; hk = "零售收銀"; en = "Retail POS"; return true;
                case "win_weight": zh = "重量（公斤）"; hk = "重量（公斤）"; en = "Weight (kg)"; return true;
                case "win_weight_bad": zh = "重量要大于 0"; hk = "重量要大於 0"; en = "Weight must be greater than 0"; return true;
                case "win_no_barcode": zh = "没有这个条码："; hk = "沒有這個條碼："; en = "Unknown barcode: "; return true;
                case "win_cart_empty": zh = "购物车是空的"; hk = "購物車是空的"; en = "Cart is empty"; return true;
                case "win_sold_review": zh = "本单已结账"; hk = "本單已結賬"; en = "Paid — this order"; return true;
                case "win_hold_note": zh = "备注，可以空着"; hk = "備註，可以留空"; en = "Note, optional"; return true;
                case "win_no_hold": zh = "没有挂单"; hk = "沒有暫存單"; en = "No held orders"; return true;
                case "win_replace_cart": zh = "当前购物车会被换掉"; hk = "目前購物車會被換掉"; en = "This replaces the current cart"; return true;
                case "win_pick_line": zh = "先点中一行商品"; hk = "先點選一行貨品"; en = "Select a line first"; return true;
                case "win_discount_range": zh = "请输入 1 到 100"; hk = "請輸入 1 到 100"; en = "Enter a number from 1 to 100"; return true;
                case "win_discount_hint": zh = "100 是原价，90 是九折"; hk = "100 是原價，90 是九折"; en = "100 = full price, 90 = 10% off"; return true;
                case "win_clear_cart": zh = "清空购物车？"; hk = "清空購物車？"; en = "Clear the cart?"; return true;
                case "win_loose_name": zh = "名称"; hk = "名稱"; en = "Name"; return true;
                case "win_price": zh = "单价"; hk = "單價"; en = "Price"; return true;
                case "win_no_last": zh = "还没有上一单"; hk = "還沒有上一單"; en = "No last receipt"; return true;
                case "win_syncing": zh = "正在同步…"; hk = "正在同步…"; en = "Syncing…"; return true;
                case "win_queue_done": zh = "待上传订单已全部提交"; hk = "待上傳訂單已全部提交"; en = "Pending orders uploaded"; return true;
                case "win_queue_left": zh = "还有 {0} 单没传上去"; hk = "還有 {0} 單未上傳"; en = "{0} orders still pending"; return true;
                case "win_logout": zh = "退出登录？"; hk = "登出？"; en = "Log out?"; return true;
                case "win_due": zh = "应收"; hk = "應收"; en = "Due"; return true;
                case "win_auth": zh = "付款码"; hk = "付款碼"; en = "Payment code"; return true;
                case "win_confirm_pay": zh = "确认收款"; hk = "確認收款"; en = "Take payment"; return true;
                case "win_need_amount": zh = "请输入金额"; hk = "請輸入金額"; en = "Enter an amount"; return true;
                case "win_short": zh = "金额不足"; hk = "金額不足"; en = "Amount is short"; return true;
                case "win_no_over": zh = "扫码和会员余额不能超收"; hk = "掃碼和會員餘額不能超收"; en = "Card and member payments cannot over-tender"; return true;
                case "win_scan": zh = "请扫顾客付款码"; hk = "請掃顧客付款碼"; en = "Scan the customer payment code"; return true;
                case "win_hold_rows": zh = "行"; hk = "行"; en = "lines"; return true;
                case "win_take": zh = "取单"; hk = "取單"; en = "Recall"; return true;
                case "win_recall_btn": zh = "取单"; hk = "取單"; en = "Pickup"; return true;
                case "win_hold_btn": zh = "挂单"; hk = "掛單"; en = "Hold"; return true;
                case "win_delete_hold": zh = "删除"; hk = "刪除"; en = "Delete"; return true;
                case "win_backspace": zh = "删除"; hk = "刪除"; en = "Delete"; return true;
                case "win_settings": zh = "设置"; hk = "設定"; en = "Settings"; return true;
                case "win_full": zh = "全屏"; hk = "全螢幕"; en = "Full screen"; return true;
                case "win_funcs": zh = "功能"; hk = "功能"; en = "Tools"; return true;
                case "win_exit_full": zh = "退出全屏"; hk = "退出全螢幕"; en = "Exit full screen"; return true;
                case "win_hold_ticket": zh = "挂单"; hk = "掛單"; en = "Held order"; return true;
                case "win_receipt_printer": zh = "小票打印机"; hk = "收據打印機"; en = "Receipt printer"; return true;
                case "win_label_printer": zh = "价签打印机"; hk = "價籤打印機"; en = "Label printer"; return true;
                case "win_scale_port": zh = "秤串口"; hk = "磅串口"; en = "Scale port"; return true;
                case "win_display_port": zh = "客显串口"; hk = "客顯串口"; en = "Pole display port"; return true;
                case "win_machine": zh = "机号"; hk = "機號"; en = "Terminal no."; return true;
                case "win_baud": zh = "秤波特率"; hk = "磅波特率"; en = "Scale baud"; return true;
                case "win_drawer": zh = "现金结账开钱箱"; hk = "現金結帳開錢箱"; en = "Drawer on cash pay"; return true;
                case "win_autostart": zh = "开机启动"; hk = "開機啟動"; en = "Start with Windows"; return true;
                case "win_scale_ui": zh = "界面缩放（重启后）"; hk = "介面縮放（重開後）"; en = "UI scale (restart)"; return true;
                case "win_test_print": zh = "试打"; hk = "試印"; en = "Test print"; return true;
                case "win_phone": zh = "电话"; hk = "電話"; en = "Phone"; return true;
                case "win_time": zh = "时间"; hk = "時間"; en = "Time"; return true;
                case "win_change": zh = "找零"; hk = "找零"; en = "Change"; return true;
                case "win_barcode_line": zh = "条码"; hk = "條碼"; en = "Barcode"; return true;
                case "win_footer": zh = "页脚"; hk = "頁尾"; en = "Footer"; return true;
                case "win_shop": zh = "店名"; hk = "店名"; en = "Store name"; return true;
                case "win_copies": zh = "份数"; hk = "份數"; en = "Copies"; return true;
                case "win_pick_goods": zh = "先勾选商品"; hk = "先剔選貨品"; en = "Select products first"; return true;
                case "win_print_labels": zh = "打印价签"; hk = "列印價籤"; en = "Print labels"; return true;
                case "win_reprint": zh = "重打"; hk = "重印"; en = "Reprint"; return true;
                case "win_refund_pwd": zh = "退款密码"; hk = "退款密碼"; en = "Refund password"; return true;
                case "win_refund_ok": zh = "退款已提交"; hk = "退款已提交"; en = "Refund submitted"; return true;
                case "win_shift_submit": zh = "提交交班"; hk = "提交交更"; en = "Close shift"; return true;
                case "win_shift_done": zh = "交班完成"; hk = "交更完成"; en = "Shift closed"; return true;
                case "win_shift_prior": zh = "选「是」分开交班，选「否」合并交班。"; hk = "選「是」分開交更，選「否」合併交更。"; en = "Yes = separate shift, No = combine."; return true;
                case "win_paid_ok": zh = "支出已记录"; hk = "支出已記錄"; en = "Paid out recorded"; return true;
                case "win_remark": zh = "备注"; hk = "備註"; en = "Remark"; return true;
                case "win_net_ok": zh = "网络正常"; hk = "網絡正常"; en = "Online"; return true;
                case "win_net_down": zh = "网络中断"; hk = "網絡中斷"; en = "Offline"; return true;
                // These connection messages differ only by cause, so a caller can show a specific
                // reason for each kind of failure instead of one generic message.
                case "win_cert":
                    zh = "连不上服务器：这台电脑不信任网站证书。"; hk = "連不上伺服器：這部電腦不信任網站證書。"; en = "Cannot connect: this PC does not trust the server certificate."; return true;
                case "win_clock":
                    zh = "连不上服务器：请先把收银机的日期和时间改成今天。"; hk = "連不上伺服器：請先把收銀機的日期和時間改成今天。"; en = "Cannot connect: set the register date and time to today."; return true;
                case "win_tls":
                    zh = "连不上服务器：系统没有 TLS 1.2。Windows 7 请安装补丁 KB3140245。"; hk = "連不上伺服器：系統沒有 TLS 1.2。Windows 7 請安裝修補程式 KB3140245。"; en = "Cannot connect: TLS 1.2 is missing. On Windows 7 install update KB3140245."; return true;
                case "win_cert_name":
                    zh = "连不上服务器：证书和服务器地址不一致。"; hk = "連不上伺服器：證書和伺服器地址不一致。"; en = "Cannot connect: the certificate does not match the server address."; return true;
                case "win_offline":
                    zh = "连不上服务器：请检查网络和服务器地址。"; hk = "連不上伺服器：請檢查網絡和伺服器地址。"; en = "Cannot connect: check the network and the server address."; return true;
                case "win_pending": zh = "待上传"; hk = "待上傳"; en = "Pending"; return true;
                case "win_upload": zh = "上传离线单"; hk = "上傳離線單"; en = "Upload offline orders"; return true;
                case "win_no_member": zh = "未选会员"; hk = "未選會員"; en = "No member"; return true;
                case "win_balance": zh = "余额"; hk = "餘額"; en = "Balance"; return true;
                case "win_use_member": zh = "使用此会员"; hk = "使用此會員"; en = "Use this member"; return true;
                case "win_recharge_ok": zh = "充值成功"; hk = "充值成功"; en = "Recharge complete"; return true;
                case "win_amount_bad": zh = "金额要大于 0"; hk = "金額要大於 0"; en = "Amount must be greater than 0"; return true;
                case "win_find_member": zh = "查询"; hk = "查詢"; en = "Search"; return true;
                case "win_member_hint": zh = "输入手机号或卡号"; hk = "輸入手機號或卡號"; en = "Phone or card number"; return true;
                case "win_member_card": zh = "会员信息"; hk = "會員信息"; en = "Member"; return true;
                case "win_clear_member": zh = "清除会员"; hk = "清除會員"; en = "Clear member"; return true;
                // The three language names carry the same text in every column, so each option
                // reads in its own script whatever language is active.
                case "win_lang_zh": zh = "简体中文"; hk = "简体中文"; en = "简体中文"; return true;
                case "win_lang_hk": zh = "繁體中文"; hk = "繁體中文"; en = "繁體中文"; return true;
                case "win_lang_en": zh = "English"; hk = "English"; en = "English"; return true;
                // This entry takes two placeholders, {0} and {1}, and the English text keeps the
                // same order.
                case "win_items": zh = "共 {0} 件    优惠 {1}"; hk = "共 {0} 件    優惠 {1}"; en = "{0} items    discount {1}"; return true;
                case "win_pieces": zh = "{0} 件"; hk = "{0} 件"; en = "{0} items"; return true;
                case "win_off": zh = "优惠"; hk = "優惠"; en = "Discount"; return true;
                case "win_your_order": zh = "您的订单"; hk = "您的訂單"; en = "Your order"; return true;
                case "win_scan_wait": zh = "请扫描顾客付款码"; hk = "請掃描顧客付款碼"; en = "Scan the customer payment code"; return true;
                case "win_company": zh = "DalriBex by SelviFen LLC USA"; hk = "DalriBex by SelviFen LLC USA"; en = "DalriBex by SelviFen LLC USA"; return true;
                case "win_cart_prev": zh = "上一页"; hk = "上一頁"; en = "Prev"; return true;
                case "win_cart_next": zh = "下一页"; hk = "下一頁"; en = "Next"; return true;
                case "win_cart_page": zh = "第 {0} / {1} 页"; hk = "第 {0} / {1} 頁"; en = "Page {0} / {1}"; return true;
                case "win_stock_removed": zh = "已移除无库存行"; hk = "已移除無庫存行"; en = "Removed out-of-stock lines"; return true;
                case "win_scale_live": zh = "秤读数"; hk = "磅讀數"; en = "Scale"; return true;
                case "win_goods_prev": zh = "◀ 商品"; hk = "◀ 貨品"; en = "◀ Items"; return true;
                case "win_goods_next": zh = "商品 ▶"; hk = "貨品 ▶"; en = "Items ▶"; return true;
                case "win_print_sec": zh = "打印"; hk = "列印"; en = "Printing"; return true;
                case "win_device_sec": zh = "外设"; hk = "外設"; en = "Devices"; return true;
                case "win_local_sec": zh = "本机"; hk = "本機"; en = "This register"; return true;
                case "win_shift_days": zh = "天数"; hk = "天數"; en = "Days"; return true;
                case "win_eat_in": zh = "堂食金额"; hk = "堂食金額"; en = "Dine-in"; return true;
                case "win_eat_in_qty": zh = "堂食单数"; hk = "堂食單數"; en = "Dine-in orders"; return true;
                case "win_shift_end": zh = "结束时间"; hk = "結束時間"; en = "Ended"; return true;
                case "win_shift_start": zh = "开始时间"; hk = "開始時間"; en = "Started"; return true;
                case "win_net": zh = "净收"; hk = "淨收"; en = "Net"; return true;
                case "win_orders": zh = "单数"; hk = "單數"; en = "Orders"; return true;
                case "win_refund_amt": zh = "退款金额"; hk = "退款金額"; en = "Refunded"; return true;
                case "win_service_fee": zh = "服务费"; hk = "服務費"; en = "Service fee"; return true;
                case "win_takeout": zh = "外卖金额"; hk = "外賣金額"; en = "Takeout"; return true;
                case "win_summary_type": zh = "汇总"; hk = "匯總"; en = "Summary"; return true;
                case "win_today": zh = "当日"; hk = "當日"; en = "Today"; return true;
                case "win_refund_col": zh = "退款"; hk = "退款"; en = "Refund"; return true;
                case "win_local_only": zh = "本单保存在本机，网络恢复后上传"; hk = "本單保存在本機，網絡恢復後上傳"; en = "Saved on this register. Uploads when online."; return true;
                case "win_order_no": zh = "单号"; hk = "單號"; en = "No."; return true;
                case "win_pay": zh = "支付"; hk = "支付"; en = "Pay"; return true;
                case "win_tender": zh = "收款"; hk = "收款"; en = "Tender"; return true;
                case "win_sync_page": zh = "正在同步商品，第 {0} 页"; hk = "正在同步貨品，第 {0} 頁"; en = "Syncing products, page {0}"; return true;
                case "win_none": zh = "没有商品。点「同步数据」从后台拉下来。"; hk = "沒有貨品。點「同步數據」從後台拉下來。"; en = "No products. Use Sync Data."; return true;
                case "win_unit": zh = "单位"; hk = "單位"; en = "Unit"; return true;
                case "win_price_label": zh = "价格"; hk = "價格"; en = "Price"; return true;
                case "win_status": zh = "状态"; hk = "狀態"; en = "Status"; return true;
                case "win_time_col": zh = "时间"; hk = "時間"; en = "Time"; return true;
                case "win_amount": zh = "金额"; hk = "金額"; en = "Amount"; return true;
                case "win_qty": zh = "数量"; hk = "數量"; en = "Qty"; return true;
                case "win_goods": zh = "商品"; hk = "貨品"; en = "Item"; return true;
                case "win_scale_prefix": zh = "秤"; hk = "磅"; en = "Scale"; return true;
                case "win_discount_switch": zh = "打折开关"; hk = "打折開關"; en = "Discounts"; return true;
                case "win_coupon": zh = "优惠券"; hk = "優惠券"; en = "Coupon"; return true;
                case "win_stock_ok": zh = "入库已提交"; hk = "入庫已提交"; en = "Stock added"; return true;
                case "win_screen": zh = "顾客副屏"; hk = "顧客副屏"; en = "Customer screen"; return true;
                case "win_setup_steps": zh = "先选语言和本机打印机、秤、钱箱，再同步商品。"; hk = "先選語言和本機打印機、磅、錢箱，再同步貨品。"; en = "Choose language, printer, scale and drawer, then sync products."; return true;
                case "win_pickup": zh = "取餐队列"; hk = "取餐隊列"; en = "Pickup queue"; return true;
                case "win_click_lock": zh = "商品点击"; hk = "貨品點擊"; en = "Tap to add"; return true;
                case "win_picked": zh = "已取餐"; hk = "已取餐"; en = "Picked up"; return true;
            }
            // Any key not matched above ends here with all outputs empty, and Extra treats that as
            // not found.
            return false;
        }
    }
}
