/*
 * Builds the register's feature menu as a scrolling grid of tiles, grouped under section headers.
 * group starts a section and makes its tile list current, and add creates a tile and appends it to
 * that list, so each add must follow a group. A tile click runs its action and then repaints the
 * tile, so State switches and subtitles redraw. Layout runs on Shown and on every scroller resize:
 * it places each header and then its tiles in three or four columns, offset by the current scroll
 * position.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    /// <summary>
    /// Feature menu.
    /// </summary>
    internal static class MoreForm
    {
        public static void Open(MainForm main)
        {
            using (PosDialog form = new PosDialog(Lang.T("win_funcs"), 1120, 820))
            {
                Panel scroller = new Panel();
                scroller.Dock = DockStyle.Fill;
                scroller.AutoScroll = true;
                scroller.BackColor = Theme.Card;
                form.Body.Padding = new Padding(24, 0, 12, 16);
                form.Body.Controls.Add(scroller);

                // Pairs each section header with its tiles, in the order the sections were
                // created, for layout to walk.
                List<KeyValuePair<Label, List<ToolTile>>> sections = new List<KeyValuePair<Label, List<ToolTile>>>();
                List<ToolTile> current = null;

                Action<string> group = title =>
                {
                    Label lab = Ui.Section(title);
                    scroller.Controls.Add(lab);
                    current = new List<ToolTile>();
                    sections.Add(new KeyValuePair<Label, List<ToolTile>>(lab, current));
                };

                // Returns the new tile so that callers can chain a Sub, State or Danger setting
                // onto it.
                Func<string, string, string, Action, ToolTile> add = delegate (string title, string sub, string glyph, Action act)
                {
                    ToolTile tile = new ToolTile();
                    tile.Text = title;
                    tile.Sub = sub;
                    tile.Glyph = glyph;
                    // The action runs first, and Invalidate then repaints the tile so that its
                    // State reflects any setting the action toggled.
                    tile.Click += delegate { act(); tile.Invalidate(); };
                    scroller.Controls.Add(tile);
                    current.Add(tile);
                    return tile;
                };

                group(Lang.L("销售与会员", "銷售與會員", "Sales & members"));
                add(Lang.T("order_history"), Lang.L("查单、补打、退款", "查單、補印、退款", "Find, reprint, refund"), "history", delegate { HistoryForm.Open(form); });
                add(Lang.T("shiftover"), Lang.L("本班汇总与交班", "本更匯總與交更", "Shift summary & close"), "shift", delegate { ShiftForm.Open(form, main); });
                add(Lang.T("pay_method_summary_menu"), Lang.L("今日各收款方式", "今日各收款方式", "Today by tender"), "report", delegate { ReportForm.Open(form, false); });
                add(Lang.T("month_report_menu"), Lang.L("本月营业汇总", "本月營業匯總", "This month"), "month", delegate { ReportForm.Open(form, true); });
                add(Lang.T("pos_ai_menu"), Lang.L("问问今天的生意", "問問今日的生意", "Ask about your sales"), "search", delegate { AiForm.Open(form); });
                add(Lang.T("paid_out_menu"), Lang.L("从钱箱支出现金", "從錢箱支出現金", "Cash out of drawer"), "paidout", delegate { PaidOutForm.Open(form); });
                // The pending-upload subtitle reads the queue count once, when the menu is built.
                add(Lang.T("win_upload"), "", "upload", delegate { main.FlushQueue(true); }).Sub =
                    AppState.Queue.Count == 0 ? Lang.L("没有待上传订单", "沒有待上傳訂單", "Nothing pending") : string.Format(Lang.L("{0} 单待上传", "{0} 單待上傳", "{0} pending"), AppState.Queue.Count);
                add(Lang.T("membership_query"), Lang.L("查会员、选会员", "查會員、選會員", "Find & attach member"), "member", delegate { MemberForm.Open(form); });
                add(Lang.T("member_recharge"), Lang.L("储值充值", "儲值充值", "Stored value top-up"), "recharge", delegate { RechargeForm.Open(form); });

                group(Lang.L("商品与库存", "貨品與庫存", "Products & stock"));
                add(Lang.T("win_goods"), Lang.L("新建或修改商品", "新增或修改貨品", "Create or edit items"), "goods", delegate { ProductEditForm.Open(form); });
                add(Lang.T("stock_in"), Lang.L("扫码入库", "掃碼入庫", "Receive stock"), "stock", delegate { StockInForm.Open(form); });
                add(Lang.T("label_printing"), Lang.L("批量打印价签", "批量列印價籤", "Print shelf labels"), "label", delegate { LabelPrintForm.Open(form); });
                // The item count in this subtitle is also read once, when the menu is built.
                add(Lang.T("sync_data"), string.Format(Lang.L("本地 {0} 个商品", "本機 {0} 件貨品", "{0} items on this register"), Catalog.Products.Count), "sync", delegate { main.SyncCatalog(true); });
                add(Lang.T("win_pickup"), Lang.L("叫号取餐", "叫號取餐", "Call pickup numbers"), "pickup", delegate { PickupForm.Open(form); });

                group(Lang.L("设置", "設定", "Settings"));
                // The settings dialog is owned by the main window rather than by this menu.
                add(Lang.T("win_settings"), Lang.L("打印机、电子秤、钱箱", "打印機、電子磅、錢箱", "Printers, scale, drawer"), "settings", delegate { SettingsForm.Open(main); });
                add(Lang.L("小票样式", "收據樣式", "Receipt design"), Lang.L("版式、内容、实时预览", "版式、內容、即時預覽", "Layout with live preview"), "receipt", delegate { ReceiptDiyForm.Open(form); });
                add(Lang.T("language_settings"), Lang.L("简体 / 繁體 / English", "简体 / 繁體 / English", "简体 / 繁體 / English"), "lang", delegate
                {
                    LanguageForm.Open(form, main);
                    // The caption was captured when the dialog was built; re-read it so 繁體/English don't show stale.
                    form.Title = Lang.T("win_funcs");
                });
                add(Lang.T("currencyset"), Lang.L("金额符号", "金額符號", "Currency symbol"), "currency", delegate
                {
                    // Money.Symbol takes the symbol from AppState.Device.Currency, and
                    // main.ApplyLanguage is called once the currency dialog closes.
                    CurrencyForm.Open(form);
                    main.ApplyLanguage();
                });
                add(Lang.T("setup_menu"), Lang.L("首次使用向导", "首次使用嚮導", "First-run setup"), "setup", delegate { OnboardingForm.Open(form, main); });
                add(Lang.T("win_discount_switch"), Lang.L("允许单品 / 整单折扣", "允許單品 / 整單折扣", "Allow item & order discounts"), "discount",
                    delegate { AppState.Device.DiscountEnabled = !AppState.Device.DiscountEnabled;
                               // Switching discounts off also returns every cart line to Discount
                               // 100, so existing lines go back to their full UnitPrice.
                               if (!AppState.Device.DiscountEnabled) foreach (CartLine line in AppState.Cart) line.Discount = 100;
                               AppState.SaveDevice(); main.ApplyLanguage(); })
                    .State = delegate { return AppState.Device.DiscountEnabled; };
                // Marks the choice as made explicitly, saves it, applies it to the customer
                // screen, and then reactivates this menu.
                add(Lang.T("win_screen"), Lang.L("第二块屏给顾客看", "第二塊屏給顧客看", "Show order to the customer"), "screen",
                    delegate { AppState.Device.CustomerScreen = !AppState.Device.CustomerScreen; AppState.Device.CustomerScreenSet = true; AppState.SaveDevice(); CustomerScreen.Apply(); form.Activate(); })
                    .State = delegate { return AppState.Device.CustomerScreen; };
                add(Lang.T("win_click_lock"), Lang.L("点商品格子加入购物车", "點貨品格子加入購物車", "Tap a tile to add it"), "click",
                    delegate { AppState.Device.ProductClick = !AppState.Device.ProductClick; AppState.SaveDevice(); })
                    .State = delegate { return AppState.Device.ProductClick; };
                // The subtitle shows the nickname, or the username when there is no nickname, and
                // is empty when no user is signed in.
                add(Lang.T("log_out"), AppState.User == null ? "" : (string.IsNullOrEmpty(AppState.User.Nickname) ? AppState.User.Username : AppState.User.Nickname), "logout",
                    delegate
                    {
                        if (!Ui.Confirm(form, Lang.T("win_logout"), true)) return;
                        // The menu is closed before main.Logout runs.
                        form.Close();
                        main.Logout();
                    }).Danger = true;

                Action layout = delegate
                {
                    int width = scroller.ClientSize.Width - 12;
                    // Example: a scroller with a client width of 1012 gives width 1000, which is
                    // four columns, each (1000 - 36) / 4 = 241 pixels wide.
                    int cols = width >= 900 ? 4 : 3;
                    int gap = 12;
                    int th = 76;
                    int tw = (width - gap * (cols - 1)) / cols;
                    // AutoScrollPosition.Y is negative once the panel is scrolled. Starting from 4
                    // minus that offset keeps each control at its logical place when layout reruns
                    // mid-scroll.
                    int pos = 4 - (scroller.AutoScrollPosition.Y < 0 ? -scroller.AutoScrollPosition.Y : 0);
                    foreach (KeyValuePair<Label, List<ToolTile>> section in sections)
                    {
                        section.Key.SetBounds(0, pos, width, 32);
                        pos += 40;
                        for (int i = 0; i < section.Value.Count; i++)
                            section.Value[i].SetBounds((i % cols) * (tw + gap), pos + (i / cols) * (th + gap), tw, th);
                        // Rows are rounded up. Nine tiles in four columns take three rows, so the
                        // next header starts 3 × 88 + 12 = 276 pixels further down.
                        pos += ((section.Value.Count + cols - 1) / cols) * (th + gap) + 12;
                    }
                };
                scroller.Resize += delegate { layout(); };
                form.Shown += delegate { layout(); };
                form.ShowDialog(main);
            }
        }
    }
}
