/*
 * Builds the receipt designer: a scrolling column of controls on the left edits a cloned
 * ReceiptConfig, and a picture on the right shows that config drawn over sample data. Each control
 * writes its value into the clone through a setter delegate and then calls changed, which restarts
 * a short timer so a burst of edits draws the preview once. The builders place controls at a
 * shared running y offset, so their call order is the top-to-bottom order on screen. Save stores
 * the clone in AppState and persists it, Reset persists fresh defaults and reopens the dialog, and
 * Cancel leaves the stored design untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    /// <summary>
    /// The receipt designer: every switch redraws the live preview.
    /// </summary>
    internal static class ReceiptDiyForm
    {
        public static void Open(IWin32Window owner)
        {
            // Works on a copy so that cancelling discards every edit; AppState.Receipt changes
            // only through Save or Reset.
            ReceiptConfig cfg = ReceiptPainter.Clone(AppState.Receipt);

            using (PosDialog form = new PosDialog(Lang.L("小票样式", "收據樣式", "Receipt design"), 1160, 820))
            {
                // --- left: the controls ------------------------------------
                Panel left = new Panel();
                left.AutoScroll = true;
                left.BackColor = Theme.Card;
                form.Body.Controls.Add(left);

                // --- right: the preview ------------------------------------
                CardPanel previewCard = new CardPanel();
                previewCard.Fill = Theme.Soft;
                previewCard.Border = Theme.Soft;
                previewCard.BackColor = Theme.Soft;
                form.Body.Controls.Add(previewCard);
                Label previewTitle = Ui.Label(Lang.L("预览", "預覽", "Preview"), 10f, FontStyle.Bold, Theme.Muted);
                previewCard.Controls.Add(previewTitle);
                Panel scroller = new Panel();
                scroller.AutoScroll = true;
                scroller.BackColor = Theme.Soft;
                previewCard.Controls.Add(scroller);
                PictureBox paper = new PictureBox();
                paper.SizeMode = PictureBoxSizeMode.StretchImage;
                paper.BackColor = Color.White;
                scroller.Controls.Add(paper);

                Timer debounce = new Timer();
                debounce.Interval = 120;
                // Draws the sample receipt with the current settings and scales it into the paper
                // box. The width is the scroller width less 48, capped at 330 for 58mm paper and
                // 420 for 80mm, and never under 120. The height keeps the bitmap's aspect, so a
                // 576 by 1400 bitmap shown 330 wide is 802 tall.
                Action render = delegate
                {
                    // Stopping here also covers direct calls from Resize and Shown, so a pending
                    // tick does not draw the same state a second time.
                    debounce.Stop();
                    Bitmap preview = ReceiptPainter.Draw(ReceiptPainter.Sample(), cfg);
                    Image old = paper.Image;
                    int width = Math.Min(scroller.ClientSize.Width - 48, cfg.PaperType == 0 ? 330 : 420);
                    if (width < 120) width = 120;
                    int height = preview.Height * width / preview.Width;
                    paper.Image = preview;
                    paper.SetBounds(Math.Max(0, (scroller.ClientSize.Width - width) / 2), 8, width, height);
                    // The previous bitmap is disposed only after the box holds the new one, so the
                    // control never points at a disposed image.
                    if (old != null) old.Dispose();
                };
                debounce.Tick += delegate { render(); };
                // Restarting the 120 ms timer on each edit means typing in a text box redraws the
                // preview once, 120 ms after the last keystroke.
                Action changed = delegate { debounce.Stop(); debounce.Start(); };

                // --- control builders --------------------------------------
                int y = 0;
                // Each builder adds its controls at the current y and then advances y by its row
                // height: 38 for a heading, 48 for a segment row and 52 for a text row.
                Action<string> Section = delegate(string caption)
                {
                    Label label = Ui.Section(caption);
                    label.SetBounds(0, y, 540, 32);
                    left.Controls.Add(label);
                    y += 38;
                };
                Action<string, string[], int, Action<int>> segment = delegate(string label, string[] options, int selected, Action<int> set)
                {
                    Label l = Ui.Label(label, 11f, FontStyle.Regular, Theme.Ink);
                    l.SetBounds(0, y, 140, 40);
                    left.Controls.Add(l);
                    Segmented seg = new Segmented(options, selected);
                    seg.SetBounds(150, y + 1, 390, 38);
                    seg.Changed += delegate(int index) { set(index); changed(); };
                    left.Controls.Add(seg);
                    y += 48;
                };
                Func<string, string, string, Action<string>, InputBox> text = delegate(string label, string placeholder, string value, Action<string> set)
                {
                    Label l = Ui.Label(label, 11f, FontStyle.Regular, Theme.Ink);
                    l.SetBounds(0, y, 140, 44);
                    left.Controls.Add(l);
                    InputBox box = Ui.Input(placeholder, "", 11f);
                    box.Text = value ?? "";
                    box.SetBounds(150, y, 390, 44);
                    // Every keystroke writes straight into the config; a null starting value is
                    // shown as an empty box.
                    box.Box.TextChanged += delegate { set(box.Text); changed(); };
                    left.Controls.Add(box);
                    y += 52;
                    return box;
                };
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<Func<bool>, Action<bool>>>> toggles
                    = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<Func<bool>, Action<bool>>>>();
                // Only queues the label with its getter and setter. The switches are created later
                // by layoutToggles, so consecutive toggle calls share one grid.
                Action<string, Func<bool>, Action<bool>> toggle = delegate(string label, Func<bool> get, Action<bool> set)
                {
                    toggles.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<Func<bool>, Action<bool>>>(label, new System.Collections.Generic.KeyValuePair<Func<bool>, Action<bool>>(get, set)));
                };
                System.Collections.Generic.List<ToggleRow> rows = new System.Collections.Generic.List<ToggleRow>();
                // Lays the queued switches in two columns 258 pixels wide with a 24 pixel gap,
                // reading each starting state from its getter. Fourteen switches make seven rows
                // and move y down by 7 × 46 + 8 = 330, while a single switch moves it by 54. The
                // queue is then cleared so the next section starts its own grid at the new y.
                Action layoutToggles = delegate
                {
                    int columns = 2;
                    int width = (540 - 24) / columns;
                    for (int i = 0; i < toggles.Count; i++)
                    {
                        System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<Func<bool>, Action<bool>>> item = toggles[i];
                        ToggleRow row = new ToggleRow(item.Key, item.Value.Key());
                        row.SetBounds((i % columns) * (width + 24), y + (i / columns) * 46, width, 44);
                        Action<bool> setter = item.Value.Value;
                        row.Changed += delegate(bool on) { setter(on); changed(); };
                        left.Controls.Add(row);
                        rows.Add(row);
                    }
                    y += ((toggles.Count + columns - 1) / columns) * 46 + 8;
                    toggles.Clear();
                };

                Section(Lang.L("版式", "版式", "Layout"));
                segment(Lang.L("纸张宽度", "紙張闊度", "Paper"), new[] { "58mm", "80mm" }, cfg.PaperType == 0 ? 0 : 1, delegate(int i) { cfg.PaperType = i == 0 ? 0 : 1; });
                // A stored size at or below 0 selects S, 2 or more selects L, and anything else
                // selects M; the chosen index is stored as is.
                segment(Lang.L("正文字号", "正文字號", "Text size"), new[] { Lang.L("小", "小", "S"), Lang.L("标准", "標準", "M"), Lang.L("大", "大", "L") }, cfg.FontSize <= 0 ? 0 : (cfg.FontSize >= 2 ? 2 : 1), delegate(int i) { cfg.FontSize = i; });
                // The store name size is kept one above the segment index, so a stored 3 or more
                // selects XL and picking M stores 1.
                segment(Lang.L("店名字号", "店名字號", "Store name"), new[] { Lang.L("标准", "標準", "M"), Lang.L("大", "大", "L"), Lang.L("特大", "特大", "XL") }, cfg.ShopNameSize <= 1 ? 0 : (cfg.ShopNameSize >= 3 ? 2 : 1), delegate(int i) { cfg.ShopNameSize = i + 1; });
                segment(Lang.L("分隔线", "分隔線", "Divider"), new[] { Lang.L("虚线", "虛線", "Dashed"), Lang.L("实线", "實線", "Solid"), Lang.L("双线", "雙線", "Double"), Lang.L("点线", "點線", "Dotted") }, Math.Max(0, Math.Min(3, cfg.Divider)), delegate(int i) { cfg.Divider = i; });
                // The stored line count maps to the nearest option at or above it, so a stored 1
                // selects "2" and a stored 4 selects "5". Picking an option stores its number, not
                // its index.
                segment(Lang.L("末尾走纸", "末尾走紙", "Feed after"), new[] { "0", "2", "3", "5" }, cfg.FeedLines <= 0 ? 0 : (cfg.FeedLines <= 2 ? 1 : (cfg.FeedLines <= 3 ? 2 : 3)), delegate(int i) { cfg.FeedLines = new[] { 0, 2, 3, 5 }[i]; });
                y += 6;

                Section(Lang.L("文字", "文字", "Text"));
                // The placeholder is the shop's current name, or empty when no shop is loaded.
                text(Lang.L("店名", "店名", "Store name"), AppState.Shop == null ? "" : AppState.Shop.Name, cfg.CustomShopName, delegate(string v) { cfg.CustomShopName = v; });
                text(Lang.L("抬头语", "抬頭語", "Header note"), Lang.L("例如：欢迎光临", "例如：歡迎光臨", "e.g. Welcome!"), cfg.HeaderNote, delegate(string v) { cfg.HeaderNote = v; });
                text(Lang.L("页脚", "頁尾", "Footer"), Lang.T("receipt_thank_you_footer"), cfg.Footer, delegate(string v) { cfg.Footer = v; });
                y += 6;

                Section(Lang.L("显示内容", "顯示內容", "Show on receipt"));
                toggle("Logo", delegate { return cfg.ShowTopLogo; }, delegate(bool v) { cfg.ShowTopLogo = v; });
                toggle(Lang.L("店名", "店名", "Store name"), delegate { return cfg.ShowShopName; }, delegate(bool v) { cfg.ShowShopName = v; });
                toggle(Lang.L("电话", "電話", "Phone"), delegate { return cfg.ShowPhone; }, delegate(bool v) { cfg.ShowPhone = v; });
                toggle(Lang.L("单号", "單號", "Order no."), delegate { return cfg.ShowOrderNo; }, delegate(bool v) { cfg.ShowOrderNo = v; });
                toggle(Lang.L("时间", "時間", "Time"), delegate { return cfg.ShowTime; }, delegate(bool v) { cfg.ShowTime = v; });
                toggle(Lang.L("收银员", "收銀員", "Cashier"), delegate { return cfg.ShowCashier; }, delegate(bool v) { cfg.ShowCashier = v; });
                toggle(Lang.L("会员", "會員", "Member"), delegate { return cfg.ShowMember; }, delegate(bool v) { cfg.ShowMember = v; });
                toggle(Lang.L("商品条码", "貨品條碼", "Item barcode"), delegate { return cfg.ShowItemCode; }, delegate(bool v) { cfg.ShowItemCode = v; });
                toggle(Lang.L("优惠", "優惠", "Discounts"), delegate { return cfg.ShowDiscount; }, delegate(bool v) { cfg.ShowDiscount = v; });
                toggle("GST", delegate { return cfg.ShowGst; }, delegate(bool v) { cfg.ShowGst = v; });
                toggle(Lang.L("实收与找零", "實收與找零", "Tender & change"), delegate { return cfg.ShowChange; }, delegate(bool v) { cfg.ShowChange = v; });
                toggle(Lang.L("订单条码", "訂單條碼", "Order barcode"), delegate { return cfg.ShowBarcode; }, delegate(bool v) { cfg.ShowBarcode = v; });
                toggle(Lang.L("二维码", "二維碼", "QR code"), delegate { return cfg.ShowQr; }, delegate(bool v) { cfg.ShowQr = v; });
                toggle(Lang.L("页脚", "頁尾", "Footer"), delegate { return cfg.ShowFooter; }, delegate(bool v) { cfg.ShowFooter = v; });
                layoutToggles();

                Section(Lang.L("打印", "列印", "Printing"));
                toggle(Lang.T("receipt_auto_print_checkout"), delegate { return cfg.AutoPrint; }, delegate(bool v) { cfg.AutoPrint = v; });
                layoutToggles();

                // An empty 12 pixel panel below the last row extends the AutoScroll area past the
                // final switch, leaving a margin when scrolled to the bottom.
                Panel bottom = new Panel();
                bottom.SetBounds(0, y, 10, 12);
                left.Controls.Add(bottom);

                // --- layout ------------------------------------------------
                Action layout = delegate
                {
                    // Fixes the control column at 564 wide and gives the preview card the rest of
                    // the body, at least 200. The scroller sits under the 40 pixel title strip.
                    int total = form.Body.ClientSize.Width;
                    int height = form.Body.ClientSize.Height;
                    left.SetBounds(24, 4, 564, height - 8);
                    previewCard.SetBounds(left.Right + 16, 4, Math.Max(200, total - left.Right - 40), height - 8);
                    previewTitle.SetBounds(20, 12, previewCard.Width - 40, 24);
                    scroller.SetBounds(8, 40, previewCard.Width - 16, previewCard.Height - 48);
                };
                // Resizing lays out again and redraws at once, skipping the timer, because the
                // preview width depends on the scroller size.
                form.Body.Resize += delegate { layout(); render(); };

                form.AddAction(Lang.T("save"), Tone.Primary, delegate
                {
                    // The clone itself becomes the live config; the dialog closes right after, so
                    // no further edits reach it.
                    AppState.Receipt = cfg;
                    AppState.SaveReceipt();
                    form.DialogResult = DialogResult.OK;
                });
                form.AddAction(Lang.T("win_test_print"), Tone.Secondary, delegate
                {
                    try
                    {
                        // Prints the sample receipt with the unsaved settings to the configured
                        // receipt printer. Any failure is shown in an alert, and the dialog stays
                        // open.
                        using (Bitmap shot = ReceiptPainter.Draw(ReceiptPainter.Sample(), cfg))
                        {
                            DocPrinter.PrintBitmap(shot, AppState.Device.ReceiptPrinter);
                        }
                    }
                    catch (Exception ex) { Ui.Alert(form, ex.Message); }
                });
                form.AddAction(Lang.L("恢复默认", "還原預設", "Reset"), Tone.Ghost, delegate
                {
                    if (!Ui.Confirm(form, Lang.L("恢复默认样式？", "還原預設樣式？", "Reset to the default design?"), false)) return;
                    AppState.Receipt = new ReceiptConfig();
                    // Reset keeps the auto print choice as currently set in the dialog, and every
                    // other setting goes back to the ReceiptConfig defaults.
                    AppState.Receipt.AutoPrint = cfg.AutoPrint;
                    AppState.SaveReceipt();
                    // Retry closes this dialog, and the check after ShowDialog uses it to reopen
                    // the designer.
                    form.DialogResult = DialogResult.Retry;
                });
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;

                // The first layout and draw wait for Shown, when the body has its final size.
                form.Shown += delegate { layout(); render(); };
                DialogResult result = form.ShowDialog(owner);
                // The timer and the last preview bitmap are not part of the dialog's control tree,
                // so they are disposed here once it closes.
                debounce.Dispose();
                if (paper.Image != null) paper.Image.Dispose();

                // After a reset the designer opens again and clones the new defaults from
                // AppState.Receipt.
                if (result == DialogResult.Retry) Open(owner);
            }
        }
    }
}
