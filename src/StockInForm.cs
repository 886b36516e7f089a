/*
 * Builds the modal dialogs of a point-of-sale client and a shared image cache. Each dialog's Open
 * method creates its controls, wires closures that share local variables such as the picked
 * product, and then blocks in ShowDialog until the dialog closes. Server calls go through
 * PosClient form or JSON posts, and each reply is checked with PosClient.Ok before anything is
 * shown as done. The stock-in dialog sends a scanned code and a quantity, then raises the local
 * stock. The product editor looks a code up in Catalog and saves the whole item. The pickup and
 * assistant dialogs list or query the server, and the setup dialog opens other dialogs in order.
 * ImageCache serves pictures from memory, then disk, then a one-time background download that
 * repaints the asking control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    /// <summary>
    /// 快速进货 — bulk stock-in by barcode.
    ///
    /// A stockkeeper walks the delivery boxes with a scanner, typing a
    /// number after every beep: scan, type a number, scan the next.
    ///
    /// The quantity is posted to /api/Supermarket/addStore and, once the
    /// server accepts it, added to the local item as well.
    ///
    /// Nothing else moves: price, unit and the goods id are never sent,
    /// so receiving stock can't corrupt the item.
    /// </summary>
    internal static class StockInForm
    {
        /// <summary>
        /// Everything the dialog needs lives in locals captured by the handlers below, so the
        /// picked product, the search text and the quantity box share one state for as long as the
        /// dialog is open.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            using (var form = new PosDialog(Lang.T("stock_in"), 900, 640))
            {
                var search = Ui.Input(Lang.L("扫条码或输入名称", "掃條碼或輸入名稱", "Scan a barcode or type a name"), "scan", 13f);
                form.Body.Controls.Add(search);

                var list = new RowList();
                list.Empty = Lang.T("win_none");
                form.Body.Controls.Add(list);

                var side = new CardPanel();
                side.Fill = Theme.Soft;
                side.Border = Theme.Soft;
                side.BackColor = Theme.Soft;
                form.Body.Controls.Add(side);

                var pickedTitle = Ui.Label(Lang.L("未选择商品", "未選擇貨品", "No item selected"), 13f, FontStyle.Bold, Theme.Ink);
                pickedTitle.TextAlign = ContentAlignment.TopLeft;
                side.Controls.Add(pickedTitle);

                var pickedSub = Ui.Label("", 10f, FontStyle.Regular, Theme.Muted);
                pickedSub.TextAlign = ContentAlignment.TopLeft;
                side.Controls.Add(pickedSub);

                var qtyLab = Ui.Label(Lang.L("入库数量", "入庫數量", "Quantity"), 10f, FontStyle.Bold, Theme.Muted);
                side.Controls.Add(qtyLab);

                var minus = new FlatButton { Glyph = "minus", Text = "" };
                side.Controls.Add(minus);
                var qty = Ui.Input("", "", 18f);
                // Keeping the input method off lets digits typed after a scan go straight into the
                // box instead of into a composition window.
                qty.Box.ImeMode = ImeMode.Disable;
                qty.Box.TextAlign = HorizontalAlignment.Center;
                // Each receive starts from a quantity of 1, and the box is reset to 1 after every
                // successful post.
                qty.Text = "1";
                side.Controls.Add(qty);
                var plus = new FlatButton { Glyph = "plus", Text = "" };
                side.Controls.Add(plus);

                var hint = Ui.Label("", 10.5f, FontStyle.Bold, Theme.Danger);
                hint.TextAlign = ContentAlignment.TopLeft;
                side.Controls.Add(hint);

                // The item being received, or null. The selection, Enter and a successful post all
                // set it through take, and the Receive action reads it.
                Product current = null;
                minus.Click += delegate
                {
                    int n;
                    // The count is only lowered while it is above 1, so the button never takes it
                    // below 1. Text that does not parse is left as it is.
                    if (int.TryParse(qty.Text, out n) && n > 1) qty.Text = (n - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                };
                plus.Click += delegate
                {
                    int n;
                    int.TryParse(qty.Text, out n);
                    // A failed parse leaves n at 0, and Math.Max clamps negatives, so "abc" or
                    // "-5" becomes 1 while "4" becomes 5.
                    qty.Text = (Math.Max(0, n) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                };

                // Updates both side labels together with current, so the side panel always shows
                // the item that Receive will use. Passing null clears the pick and shows the
                // placeholder.
                Action<Product> take = delegate(Product p)
                {
                    current = p;
                    pickedTitle.Text = p == null ? Lang.L("未选择商品", "未選擇貨品", "No item selected") : p.DisplayTitle;
                    pickedSub.Text = p == null ? "" : (p.ScanCode + "   ·   " + Lang.L("当前库存 ", "目前庫存 ", "On hand ") + p.Stock.ToString(System.Globalization.CultureInfo.InvariantCulture));
                };

                // Lists up to 200 of a keyword's matches.
                Action<string> showList = delegate(string keyword)
                {
                    var all = Catalog.Filter("", keyword);
                    var rows = new List<RowItem>();
                    // The cap bounds the rows built per keystroke. With 350 matches, only the
                    // first 200 in Catalog.Filter's order are listed.
                    for (int i = 0; i < Math.Min(all.Count, 200); i++)
                    {
                        var p = all[i];
                        rows.Add(new RowItem
                        {
                            Title = p.DisplayTitle,
                            Sub = p.ScanCode,
                            Right = p.Stock.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            RightSub = Lang.L("库存", "庫存", "Stock"),
                            Tag = p
                        });
                    }
                    list.SetItems(rows);
                    if (keyword.Length == 0)
                    {
                        // Nothing is preselected on an empty keyword, so the
                        // form never quietly points at an item nobody
                        // looked at.
                        list.SelectedIndex = -1;
                        list.Invalidate();
                        take(null);
                    }
                };
                // The list is rebuilt on every change to the search text, including each character
                // a scanner types.
                search.Box.TextChanged += delegate { showList(search.Text.Trim()); };
                list.SelectionChanged += delegate
                {
                    var r = list.Selected;
                    // A row without a selection clears the pick instead of keeping the last item.
                    take(r == null ? null : (Product)r.Tag);
                };
                // Enter takes it and moves on — scanner then quantity
                // then scanner again, one hand, nobody reading the screen.
                search.Box.KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    if (e.KeyCode != Keys.Return) return;
                    e.SuppressKeyPress = true;
                    // Exactly one match is taken outright. With zero or several matches, the
                    // highlighted row is used if there is one; otherwise current stays as it was.
                    var found = Catalog.FindAll(search.Text.Trim());
                    if (found.Count == 1) take(found[0]);
                    else if (list.Selected != null) take((Product)list.Selected.Tag);
                    qty.Box.Focus();
                    // Selecting the text lets the next digits typed replace the quantity instead
                    // of being appended to it.
                    qty.Box.SelectAll();
                };
                showList("");
                take(null);
                // Sizes come from the body each time. With a body 860 wide, listW = 860 − 48 − 320
                // − 20 = 472, and the side panel starts at 24 + 472 + 20 = 516.
                Action layout = delegate
                {
                    int width = form.Body.ClientSize.Width;
                    int height = form.Body.ClientSize.Height;
                    int sideW = 320;
                    int listW = width - 48 - sideW - 20;
                    search.SetBounds(24, 4, listW, 52);
                    list.SetBounds(24, 64, listW, height - 72);
                    side.SetBounds(24 + listW + 20, 4, sideW, height - 12);
                    // Inside the 320-wide panel, pad = 280. Minus spans 20–76, the quantity box
                    // spans 84–236 (280 − 128 = 152 wide) and plus spans 244–300, which leaves 8
                    // pixels between each pair.
                    int pad = sideW - 40;
                    pickedTitle.SetBounds(20, 20, pad, 56);
                    pickedSub.SetBounds(20, 78, pad, 44);
                    qtyLab.SetBounds(20, 136, pad, 24);
                    minus.SetBounds(20, 164, 56, 56);
                    qty.SetBounds(84, 164, pad - 128, 56);
                    plus.SetBounds(20 + pad - 56, 164, 56, 56);
                    hint.SetBounds(20, 232, pad, 80);
                };
                form.Body.Resize += delegate { layout(); };
                form.AddAction(Lang.L("确认入库", "確認入庫", "Receive"), Tone.Primary, delegate
                {
                    hint.Text = "";
                    // With no item picked, the text in the search box is
                    // taken as the barcode, so a scanned code can be
                    // received without pressing Enter or clicking a row.
                    string scan = current != null ? current.ScanCode : search.Text.Trim();
                    if (scan.Length == 0) { hint.Text = Lang.L("先扫码或选商品", "先掃碼或選貨品", "Scan or pick an item first"); return; }
                    int n;
                    // Only whole numbers above zero are sent. "0", "2.5" and an empty box stop
                    // here with the hint.
                    if (!int.TryParse(qty.Text.Trim(), out n) || n <= 0) { hint.Text = Lang.T("win_qty_bad"); return; }

                    // Only the shop fields, the code and the count go to the server, so this call
                    // does not change the item's other details.
                    var f = PosClient.ShopFields();
                    f["sn"] = scan;
                    f["goods_num"] = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    try
                    {
                        var resp = PosClient.PostForm("api/Supermarket/addStore", f);
                        // A rejected post shows the server's message and changes nothing locally,
                        // so the same scan can be corrupted or retried as needed.
                        if (!PosClient.Ok(resp)) { hint.Text = PosClient.Msg(resp); return; }
                        // When nothing was picked, the scanned code is looked up now. If the code
                        // is not in the local catalogue, only the server count changes.
                        Product received = current ?? Catalog.FindCode(scan);
                        if (received != null) received.Stock += n;
                        // The item title is added to the alert only when an item was picked before
                        // the post.
                        Ui.Alert(form, Lang.T("win_stock_ok") + (current == null ? "" : "  ·  " + current.DisplayTitle + " +" + n));
                        // Straight back to scanning: next delivery box, next beep.
                        search.Text = "";
                        qty.Text = "1";
                        take(null);
                        search.Box.Focus();
                    }
                    catch (Exception ex) { hint.Text = ex.Message; }
                });
                // A Cancel result closes the modal dialog without posting anything.
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                // Layout runs once the dialog is shown and again on every body resize, and focus
                // starts in the search box so the first scan lands there.
                form.Shown += delegate { layout(); search.Box.Focus(); };
                form.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// 商品管理 — a barcode-led add/edit form.
    ///
    /// Scanning — or typing a code already on file — loads the item, so
    /// the same form edits and creates; a brand-new code gets a zero
    /// price and stock filled in.
    /// </summary>
    internal static class ProductEditForm
    {
        /// <summary>
        /// The same controls serve both new and existing items. The existing local captures
        /// whichever catalogue item the last lookup found, and it decides which fields the save
        /// sends.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            using (var form = new PosDialog(Lang.T("win_goods"), 560, 600))
            {
                Product existing = null;
                int y = 4;
                // Each call stacks a caption and a box at y, then moves y down by 84, so the call
                // order below is the top-to-bottom order. After four fields y is 340, where the
                // status label goes.
                Func<string, InputBox> add = delegate(string caption)
                {
                    var l = Ui.Label(caption, 10f, FontStyle.Bold, Theme.Muted);
                    l.SetBounds(24, y, 510, 24);
                    form.Body.Controls.Add(l);
                    var box = Ui.Input("", "", 13f);
                    box.SetBounds(24, y + 26, 510, 48);
                    form.Body.Controls.Add(box);
                    y += 84;
                    return box;
                };

                var code = add(Lang.T("barcode"));
                code.IconKind = "scan";
                code.Box.ImeMode = ImeMode.Disable;
                var title = add(Lang.T("win_loose_name"));
                var price = add(Lang.T("win_price"));
                price.Box.ImeMode = ImeMode.Disable;
                var stock = add(Lang.L("库存", "庫存", "Stock"));
                stock.Box.ImeMode = ImeMode.Disable;

                var state = Ui.Label(Lang.L("扫码后自动带出已有商品", "掃碼後自動帶出已有貨品", "Scan to load an existing item"), 10f, FontStyle.Regular, Theme.Muted);
                state.SetBounds(24, y, 510, 28);
                form.Body.Controls.Add(state);

                Action lookup = delegate
                {
                    // The previous match is kept so that a change from a known item to an unknown
                    // code clears that item's values, which keeps them from being saved under the
                    // new code.
                    Product before = existing;
                    existing = Catalog.FindCode(code.Text.Trim());
                    if (existing == null)
                    {
                        if (before != null) title.Text = price.Text = stock.Text = "";
                        state.Text = Lang.L("新商品", "新貨品", "New item");
                        state.ForeColor = Theme.Blue;
                        // The defaults fill only empty boxes, so values typed for a new item
                        // before the lookup survive it.
                        if (price.Text.Length == 0) price.Text = "0.00";
                        if (stock.Text.Length == 0) stock.Text = "0";
                    }
                    else
                    {
                        state.Text = Lang.L("修改已有商品", "修改已有貨品", "Editing existing item");
                        state.ForeColor = Theme.Ok;
                        title.Text = existing.Title;
                        // The stored price is parsed and formatted again, so the box shows it in
                        // the same form that save sends.
                        price.Text = Money.Text(Money.Parse(existing.Price));
                        stock.Text = existing.Stock.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // Focus moves to the name after every lookup, so a scan is followed by typing
                    // the name.
                    title.Box.Focus();
                    title.Box.SelectAll();
                };
                // A scanner sends Enter after the barcode.
                code.Box.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode != Keys.Return) return;
                    e.SuppressKeyPress = true;
                    lookup();
                };
                // Leaving the code box looks it up only while the name is still empty, so tabbing
                // away after editing a name does not overwrite it with catalogue values.
                code.Box.Leave += delegate { if (code.Text.Trim().Length > 0 && title.Text.Length == 0) lookup(); };

                form.AddAction(Lang.T("save"), Tone.Primary, delegate
                {
                    if (code.Text.Trim().Length == 0 || title.Text.Trim().Length == 0) { state.Text = Lang.L("条码和名称都要填", "條碼和名稱都要填", "Barcode and name are required"); state.ForeColor = Theme.Danger; return; }
                    // A new item starts with 0.00, so its price must be changed before it can be
                    // saved.
                    if (Money.Parse(price.Text) <= 0) { state.Text = Lang.T("win_amount_bad"); state.ForeColor = Theme.Danger; return; }

                    var f = PosClient.ShopFields();
                    // The goods id is sent only for a matched item that has one, which lets the
                    // server tell an update from a new item.
                    if (existing != null && existing.GoodsId.Length > 0) f["goods_id"] = existing.GoodsId;
                    f["title"] = title.Text.Trim();
                    f["price"] = Money.Text(Money.Parse(price.Text));
                    // For a matched item, the code it was found under is sent rather than the
                    // current box text.
                    f["sn"] = existing == null ? code.Text.Trim() : existing.ScanCode;
                    // Stock is sent trimmed, as it was typed.
                    f["stock"] = stock.Text.Trim();
                    // A new item gets "normal" with no categories or unit, while a matched item
                    // keeps its own values.
                    f["online_type"] = existing == null ? "normal" : existing.OnlineType;
                    f["category_ids"] = existing == null ? "" : existing.CategoryIds;
                    f["unit"] = existing == null ? "" : existing.Unit;
                    try
                    {
                        var r = PosClient.PostForm("api/supermarket/saveCatalogProduct", f);
                        if (!PosClient.Ok(r)) { state.Text = PosClient.Msg(r); state.ForeColor = Theme.Danger; return; }
                        Ui.Alert(form, Lang.L("已保存。点「同步数据」刷新收银台。", "已儲存。點「同步數據」刷新收銀台。", "Saved. Sync data to refresh the register."));
                        // Setting the result closes the modal dialog. The local catalogue is not
                        // changed here, which is why the alert asks for a sync.
                        form.DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex) { state.Text = ex.Message; state.ForeColor = Theme.Danger; }
                });
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                form.Shown += delegate { code.Box.Focus(); };
                form.ShowDialog(owner);
            }
        }
    }

    internal static class OnboardingForm
    {
        /// <summary>
        /// One row per setup step, each with a button that opens it.
        /// </summary>
        public static void Open(IWin32Window owner, MainForm main)
        {
            using (var form = new PosDialog(Lang.T("setup_menu"), 560, 600))
            {
                var hint = Ui.Label(Lang.T("win_setup_steps"), 11f, FontStyle.Regular, Theme.Ink2);
                hint.TextAlign = ContentAlignment.TopLeft;
                hint.SetBounds(24, 4, 510, 56);
                form.Body.Controls.Add(hint);

                // Order is deliberate: language first so every dialog
                // after it opens in the language the cashier will see,
                // then the settings, then the receipt, and the catalogue
                // sync last.
                var steps = new[] {
                    new KeyValuePair<string, string>(Lang.T("language_settings"), "lang"),
                    new KeyValuePair<string, string>(Lang.T("win_settings"), "settings"),
                    new KeyValuePair<string, string>(Lang.L("小票样式", "收據樣式", "Receipt design"), "receipt"),
                    new KeyValuePair<string, string>(Lang.T("sync_data"), "sync"),
                };
                for (int i = 0; i < steps.Length; i++)
                {
                    // The loop variable is copied because a for-loop variable is shared by every
                    // iteration. Without the copy, each click handler would see the final value of
                    // i, not its own tile's index.
                    int n = i;
                    var tile = new ToolTile();
                    tile.Text = (i + 1) + ".  " + steps[i].Key;
                    tile.Glyph = steps[i].Value;
                    // Tiles sit 86 apart, 76 tall, so the fourth starts at 68 + 3 × 86 = 326.
                    tile.SetBounds(24, 68 + i * 86, 510, 76);
                    tile.Click += delegate
                    {
                        // Indexes 0, 1 and 2 open the language, settings and receipt dialogs. Any
                        // other index, here the fourth tile, starts a catalogue sync on the main
                        // form.
                        if (n == 0) LanguageForm.Open(form, main);
                        else if (n == 1) SettingsForm.Open(main);
                        else if (n == 2) ReceiptDiyForm.Open(form);
                        else main.SyncCatalog(true);
                    };
                    form.Body.Controls.Add(tile);
                }
                form.AddAction(Lang.T("confirm"), Tone.Primary, null).DialogResult = DialogResult.OK;
                form.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// 待处理取餐 — orders waiting for pickup. Marking one as picked up
    /// sets its pickup_status to 3 on the server and removes it from the
    /// list.
    /// </summary>
    internal static class PickupForm
    {
        /// <summary>
        /// Loads the queue when the dialog is shown and on Refresh, and posts a status change for
        /// the chosen row.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            using (var form = new PosDialog(Lang.T("win_pickup"), 620, 600))
            {
                var list = new RowList(); list.Dock = DockStyle.Fill;
                list.Empty = Lang.L("没有待取餐订单", "沒有待取餐訂單", "No orders waiting");
                form.Body.Controls.Add(list);

                Action load = delegate
                {
                    var rows = new List<RowItem>();
                    try
                    {
                        var resp = PosClient.PostForm("api/Supermarket/pickupQueueList", PosClient.ShopFields());
                        var data = resp["data"] as JArray;
                        if (data != null)
                            foreach (JToken o in data)
                                rows.Add(new RowItem
                                {
                                    Title = "#" + PosClient.Str(o, "queue_no"),
                                    Sub = PosClient.Str(o, "order_sn"),
                                    Tag = PosClient.Str(o, "order_sn")
                                });
                    }
                    catch (Exception ex) { list.Empty = ex.Message; }
                    list.SetItems(rows);
                };

                form.AddAction(Lang.T("win_picked"), Tone.Primary, delegate
                {
                    var sel = list.Selected;
                    // With no row selected, the button does nothing.
                    if (sel == null) return;
                    var f = PosClient.ShopFields();
                    f["order_sn"] = (string)sel.Tag;
                    f["pickup_status"] = "3";
                    try
                    {
                        var resp = PosClient.PostForm("api/Supermarket/updatePickupStatus", f);
                        // A rejected update leaves the row in the list and shows the server's
                        // message.
                        if (!PosClient.Ok(resp)) { Ui.Alert(form, PosClient.Msg(resp)); return; }
                        // Picked up — drop it from the list.
                        list.RemoveSelected();
                    }
                    catch (Exception ex) { Ui.Alert(form, ex.Message); }
                });
                form.AddAction(Lang.L("刷新", "重新整理", "Refresh"), Tone.Secondary, load);
                form.AddAction(Lang.T("cancel"), Tone.Ghost, null).DialogResult = DialogResult.Cancel;
                form.Shown += delegate { load(); };
                form.ShowDialog(owner);
            }
        }
    }

    internal static class AiForm
    {
        /// <summary>
        /// Asks the store assistant a question; the log above shows each
        /// question this cashier has asked and what came back for it.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            using (var form = new PosDialog(Lang.T("pos_ai_menu"), 720, 620))
            {
                var log = new System.Windows.Forms.TextBox();
                log.Multiline = true; log.ReadOnly = true;
                log.BorderStyle = System.Windows.Forms.BorderStyle.None;
                log.BackColor = Theme.Soft; log.Font = Theme.FontOf(11f, FontStyle.Regular);
                log.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
                form.Body.Controls.Add(log);
                var box = Ui.Input(Lang.L("问点什么，比如今天卖了多少", "問點甚麼，例如今日賣了多少", "Ask something, e.g. today's sales"), "search", 12f);
                form.Body.Controls.Add(box);
                // The log fills the body above a 50-tall input box pinned 60 from the bottom.
                // These bounds are set only when the body is resized.
                form.Body.Resize += delegate
                {
                    int w = form.Body.ClientSize.Width, h = form.Body.ClientSize.Height;
                    log.SetBounds(24, 4, w - 48, h - 72);
                    box.SetBounds(24, h - 60, w - 48, 50);
                };

                Action ask = delegate
                {
                    var q = box.Text.Trim();
                    // An empty question sends nothing, so Enter or Confirm on a blank box does
                    // nothing.
                    if (q.Length == 0) return;
                    box.Text = "";
                    // The box is cleared and the question echoed before the call, so the log shows
                    // what was asked even if the call fails.
                    log.AppendText("› " + q + "\r\n");
                    // Built as a JObject: the question is the cashier's
                    // own wording and can contain anything a JSON string
                    // cannot hold unescaped.
                    var args = new JObject();
                    // With no shop loaded, an empty shop id is sent instead of throwing on the
                    // null shop.
                    args["shop_id"] = AppState.Shop == null ? "" : AppState.Shop.Uid;
                    args["message"] = q;
                    try
                    {
                        // The JSON post gets 60000 as its extra argument, while the other calls in
                        // this document pass none.
                        var resp = PosClient.PostJson("api/ai/ask", args.ToString(Formatting.None), 60000);
                        // A rejected reply logs the server's message followed by a blank line,
                        // matching the spacing of a full answer.
                        if (!PosClient.Ok(resp)) { log.AppendText(PosClient.Msg(resp) + "\r\n\r\n"); return; }
                        var data = resp["data"];
                        string answer = data == null ? "" : PosClient.Str(data, "answer");
                        log.AppendText(answer + "\r\n");
                        // The figures behind the answer, set out plainly
                        // alongside it.
                        var metrics = data == null ? null : data["metrics"] as JArray;
                        // Metrics are optional: a reply with no array, or with a value that is not
                        // an array, shows just the answer.
                        if (metrics != null)
                            foreach (JToken m in metrics)
                                log.AppendText("• " + PosClient.Str(m, "label") + ": " + PosClient.Str(m, "value") + "\r\n");
                        log.AppendText("\r\n");
                    }
                    catch (Exception ex) { log.AppendText(ex.Message + "\r\n\r\n"); }
                };
                // Enter in the box and the Confirm button both call ask, so either one sends the
                // question.
                box.Box.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode != Keys.Return) return;
                    e.SuppressKeyPress = true;
                    ask();
                };
                form.AddAction(Lang.T("confirm"), Tone.Primary, ask);
                form.Shown += delegate { box.Box.Focus(); };
                form.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// Remote images, fetched once and kept.
    ///
    /// Fetching a picture on every repaint would stall the UI and hammer
    /// the server, so each one is downloaded once on the thread pool,
    /// stored on disk and then served from memory.
    /// </summary>
    internal static class ImageCache
    {
        /// <summary>
        /// Decoded images keyed by URL. The lock on this dictionary guards reads and writes,
        /// because Get can run while downloads finish on pool threads.
        /// </summary>
        private static readonly Dictionary<string, Image> Memory = new Dictionary<string, Image>();
        /// <summary>
        /// URLs with a download in flight. The lock guards it so that only one fetch per URL is
        /// queued at a time.
        /// </summary>
        private static readonly HashSet<string> Pending = new HashSet<string>();

        /// A decoded image, or null if it is not available yet — in which
        /// case it is fetched and the control is repainted when that
        /// lands. Null for an empty URL, so callers can hand the database
        /// value in untouched.
        public static Image Get(string url, Control refresh)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            lock (Memory)
            {
                Image img;
                // A memory hit returns the same Image instance to every caller.
                if (Memory.TryGetValue(url, out img)) return img;
            }

            // The disk copy is what lets a picture survive a restart with
            // the network down. Keyed by a hash of the url.
            string cached = System.IO.Path.Combine(AppState.Dir, "images",
                Hash(url) + ".img");
            if (System.IO.File.Exists(cached))
            {
                try
                {
                    // Image.FromFile keeps the file locked while the image lives, so a Bitmap copy
                    // is kept and the original is disposed. This leaves the file free to be
                    // replaced or deleted.
                    using (Image disk = Image.FromFile(cached))
                    {
                        var copy = new Bitmap(disk);
                        lock (Memory) Memory[url] = copy;
                        return copy;
                    }
                }
                catch { try { System.IO.File.Delete(cached); } catch { } return null; }
            }

            bool start;
            // HashSet.Add returns false when the URL is already pending. A second caller during a
            // download then just gets null, and no second fetch is queued.
            lock (Pending) start = Pending.Add(url);
            if (!start) return null;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // The download runs on a pool thread and writes straight to the cache file. It
                    // never fills Memory, so the next Get loads the file from disk and moves it
                    // into memory.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cached));
                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    // HttpWebRequest.Timeout is in milliseconds, so the request gives up after 8
                    // seconds.
                    req.Timeout = 8000;
                    req.Method = "GET";
                    using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                    using (var src = resp.GetResponseStream())
                    using (var dst = System.IO.File.Create(cached))
                    {
                        var buf = new byte[8192];
                        int n;
                        while (src != null && (n = src.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, n);
                    }
                    // BeginInvoke moves the repaint to the control's UI thread, because the
                    // control must not be touched from this pool thread.
                    if (refresh != null && !refresh.IsDisposed)
                        refresh.BeginInvoke(new Action(delegate
                        {
                            // The control is asked to paint again now
                            // that the picture has landed.
                            refresh.Invalidate();
                            // A picture box shows only the image it was
                            // given, so the downloaded one is loaded
                            // into it here.
                            var pb = refresh as PictureBox;
                            // A PictureBox receives its own Bitmap copy, so the file is not left
                            // locked by the image it shows.
                            if (pb != null && System.IO.File.Exists(cached))
                                using (Image a = Image.FromFile(cached)) pb.Image = new Bitmap(a);
                        }));
                }
                catch (Exception ex) { AppState.Log("image " + ex.Message); }
                finally { lock (Pending) Pending.Remove(url); }
            });
            // A download in progress always returns null at once, and the control is repainted
            // when the picture arrives.
            return null;
        }

        /// <summary>
        /// SHA-1 gives 20 bytes, written as 40 lowercase hex characters. Each URL maps to a
        /// fixed-length file name that holds none of the URL's own characters.
        /// </summary>
        private static string Hash(string url)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var b = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(url));
                var s = new System.Text.StringBuilder();
                foreach (var x in b) s.Append(x.ToString("x2"));
                return s.ToString();
            }
        }
    }
}
