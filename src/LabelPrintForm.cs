/*
 * Shows a modal dialog for printing shelf labels, with a searchable, checkable product list on the
 * left and a live preview, option toggles, a size picker and a copy count on the right. Every
 * control edits the shared AppState.Label object in place, and each edit calls redraw, which
 * renders the selected product, or the first catalog product, through LabelPainter. Layout is
 * recomputed on Shown, on body resize and after a size change, because the preview's height
 * follows the label's aspect ratio. Printing sends each checked product to DocPrinter with the
 * chosen copy count, and both dialog buttons persist the label settings first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    internal static class LabelPrintForm
    {
        public static void Open(IWin32Window owner)
        {
            using (PosDialog form = new PosDialog(Lang.T("label_printing"), 1080, 740))
            {
                // cfg is the shared AppState.Label object, not a copy, so toggles and size picks
                // take effect in memory at once; SaveLabel only persists them.
                LabelConfig cfg = AppState.Label;

                InputBox search = Ui.Input(Lang.T("win_search_hint"), "search", 12f);
                form.Body.Controls.Add(search);

                Label count = Ui.Label("", 10f, FontStyle.Regular, Theme.Muted);
                form.Body.Controls.Add(count);

                RowList list = new RowList();
                list.Checkable = true;
                list.Empty = Lang.T("win_none");
                form.Body.Controls.Add(list);

                CardPanel side = new CardPanel();
                side.Fill = Theme.Soft;
                side.Border = Theme.Soft;
                side.BackColor = Theme.Soft;
                form.Body.Controls.Add(side);

                PictureBox preview = new PictureBox();
                preview.SizeMode = PictureBoxSizeMode.Zoom;
                preview.BackColor = Theme.Soft;
                side.Controls.Add(preview);

                List<Control> rows = new List<Control>();
                Action redraw = delegate
                {
                    RowItem current = list.Selected;
                    // With no row selected, the preview falls back to the first catalog product;
                    // with an empty catalog, null goes to the painter.
                    Product show = current == null ? (Catalog.Products.Count > 0 ? Catalog.Products[0] : null) : current.Tag as Product;
                    Image old = preview.Image;
                    preview.Image = LabelPainter.Draw(show, cfg, CartMath.ShopTitle());
                    // The old bitmap is disposed only after the new one is assigned, so the
                    // PictureBox never paints a disposed image.
                    if (old != null) old.Dispose();
                };
                // Builds one ToggleRow and wires its change to the setter plus a redraw. It also
                // records the row in rows so that layout stacks the rows in creation order.
                Action<string, bool, Action<bool>> toggle = delegate (string text, bool on, Action<bool> set)
                {
                    ToggleRow row = new ToggleRow(text, on);
                    row.Changed += delegate (bool value) { set(value); redraw(); };
                    side.Controls.Add(row);
                    rows.Add(row);
                };
                toggle(Lang.T("win_shop"), cfg.ShowShop, delegate (bool value) { cfg.ShowShop = value; });
                toggle(Lang.T("win_price_label"), cfg.ShowPrice, delegate (bool value) { cfg.ShowPrice = value; });
                toggle(Lang.T("win_barcode_line"), cfg.ShowBarcode, delegate (bool value) { cfg.ShowBarcode = value; });
                toggle(Lang.T("win_unit"), cfg.ShowUnit, delegate (bool value) { cfg.ShowUnit = value; });
                Size[] sizes = new Size[] { new Size(40, 30), new Size(50, 30), new Size(60, 40) };
                int sizeIndex = 0;
                // Selects the segment that matches the stored size. A stored size not in the list
                // leaves 40×30 highlighted, while cfg keeps its own values until the user picks.
                for (int i = 0; i < sizes.Length; i++)
                    if (sizes[i].Width == cfg.WidthMm && sizes[i].Height == cfg.HeightMm) sizeIndex = i;
                // The captions must stay in the same order as sizes, because Changed uses the
                // segment index to look up sizes.
                Segmented sizeSeg = new Segmented(new string[] { "40×30", "50×30", "60×40" }, sizeIndex);
                side.Controls.Add(sizeSeg);

                Label copiesLab = Ui.Label(Lang.T("win_copies"), 11f, FontStyle.Regular, Theme.Ink);
                side.Controls.Add(copiesLab);
                Segmented copies = new Segmented(new string[] { "1", "2", "3", "5", "10" }, 0);
                side.Controls.Add(copies);

                Action fill = delegate
                {
                    List<Product> found = Catalog.Filter("", search.Text);
                    List<RowItem> items = new List<RowItem>();
                    // At most 500 rows are built, but the count label reports every match, so a
                    // search with 800 hits shows 500 rows and says 800.
                    for (int i = 0, cap = Math.Min(found.Count, 500); i < cap; i++)
                    {
                        Product p = found[i];
                        RowItem row = new RowItem();
                        row.Title = p.DisplayTitle;
                        row.Sub = p.ScanCode;
                        row.Right = Money.Show(Money.Parse(p.Price));
                        row.Tag = p;
                        items.Add(row);
                    }
                    list.SetItems(items);
                    count.Text = string.Format(Lang.T("win_goods_count"), found.Count);
                };
                search.Box.TextChanged += delegate { fill(); };
                list.SelectionChanged += delegate { redraw(); };

                fill();

                Action layout = delegate
                {
                    int width = form.Body.ClientSize.Width;
                    int height = form.Body.ClientSize.Height;
                    int sideWidth = 360;
                    // Example: a body 1000 pixels wide gives listWidth 1000 - 48 - 360 - 20 = 572.
                    // The side panel then starts at 24 + 572 + 20 = 616 and ends 24 pixels from
                    // the right edge.
                    int listWidth = width - 48 - sideWidth - 20;
                    search.SetBounds(24, 4, listWidth, 48);
                    count.SetBounds(24, 56, listWidth, 24);
                    list.SetBounds(24, 84, listWidth, height - 92);

                    side.SetBounds(24 + listWidth + 20, 4, sideWidth, height - 12);
                    int pw = sideWidth - 40;
                    // The preview carries the real aspect ratio, so the size the cashier picks below is what they see.
                    int ph = Math.Max(72, Math.Min(220, (int)((float)pw * cfg.HeightMm / Math.Max(1, cfg.WidthMm))));
                    preview.SetBounds(20, 16, pw, ph);
                    // With pw 320, a 40×30 label gives 240, which is clamped to 220, so the
                    // toggles start at y 248. A 50×30 label gives 192 and y 220. The 208 floor
                    // applies only when ph is below 180.
                    int y = Math.Max(208, 16 + ph + 12);
                    foreach (Control row in rows) { row.SetBounds(20, y, sideWidth - 40, 44); y += 46; }
                    // The size picker, the copies caption and the copies picker are placed
                    // relative to where the last toggle row ended.
                    sizeSeg.SetBounds(20, y + 6, sideWidth - 40, 38);
                    copiesLab.SetBounds(20, y + 54, sideWidth - 40, 28);
                    copies.SetBounds(20, y + 84, sideWidth - 40, 38);
                };
                // layout runs before redraw so the preview box takes the new aspect ratio before
                // the new bitmap is painted into it.
                sizeSeg.Changed += delegate (int i)
                {
                    cfg.WidthMm = sizes[i].Width;
                    cfg.HeightMm = sizes[i].Height;
                    layout();
                    redraw();
                };
                form.Body.Resize += delegate { layout(); };

                form.AddAction(Lang.T("win_print_labels"), Tone.Primary, delegate
                {
                    // The settings are saved even when nothing is checked and the alert below
                    // returns early.
                    AppState.SaveLabel();
                    List<Product> picked = new List<Product>();
                    // Only rows currently in the list are scanned, which means at most the first
                    // 500 matches of the current search.
                    foreach (RowItem row in list.Items)
                        if (row.Checked) picked.Add((Product)row.Tag);
                    if (picked.Count == 0) { Ui.Alert(form, Lang.T("win_pick_goods")); return; }
                    // Maps the segment index back to the same numbers its captions show.
                    int copiesOf = new int[] { 1, 2, 3, 5, 10 }[copies.SelectedIndex];
                    try
                    {
                        // Makes one print call per product. An exception stops the loop, so the
                        // products after the failing one are not printed, and the exception's
                        // message is shown.
                        foreach (Product p in picked) DocPrinter.PrintLabel(p, cfg, CartMath.ShopTitle(), AppState.Device.LabelPrinter, copiesOf);
                    }
                    catch (Exception ex) { Ui.Alert(form, ex.Message); }
                });
                form.AddAction(Lang.T("cancel"), Tone.Secondary, delegate { AppState.SaveLabel(); form.Close(); });
                form.Shown += delegate { layout(); redraw(); search.Box.Focus(); };
                form.ShowDialog(owner);
                // redraw disposes only the bitmaps it replaces, so the last one is released here.
                if (preview.Image != null) preview.Image.Dispose();
            }
        }
    }
}
