/*
 * Modal dialogs for the till that all follow one pattern. A PosDialog is built inside a using
 * block, controls are placed at fixed pixel bounds on its Body, and buttons are added through
 * AddAction. Input is checked in an apply delegate that writes to a red error label and returns
 * early, so the form closes with OK only after the input passes. Results go back through captured
 * locals, the caller's CartLine, out parameters, or shared AppState, which HoldForm uses to swap
 * held tickets with the cart.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    internal static class Prompt
    {
        public static string Text(IWin32Window owner, string title, string label, string value)
        {
            // Passes the arguments straight to Ui.Ask with the last argument fixed to false, and
            // returns whatever Ui.Ask returns.
            return Ui.Ask(owner, title, label, value, false);
        }
    }

    /// Pick a discount for a cart line.
    internal static class DiscountDialog
    {
        // 100 = full price; otherwise the percentage of the price that is paid
        static readonly int[] Presets = { 100, 95, 90, 88, 85, 80, 75, 70, 50 };

        public static string Caption(int n)
        {
            if (n >= 100) return Lang.T("win_full_price");
            if (Lang.Current == "en") return (100 - n) + "% off";
            return (n % 10 == 0 ? (n / 10).ToString(CultureInfo.InvariantCulture) : n.ToString(CultureInfo.InvariantCulture)) + "\u6298";
        }

        // returns 0 when nothing is chosen
        public static int Pick(IWin32Window owner, string title, int current)
        {
            // Set by a preset click or by a valid custom entry. It stays 0 if the dialog is
            // dismissed, and 0 is what callers read as "nothing chosen".
            int picked = 0;
            using (PosDialog form = new PosDialog(title, 540, 470))
            {
                var hint = Ui.Label(Lang.T("win_discount_pick"), 10.5f, FontStyle.Regular, Theme.Muted);
                hint.SetBounds(24, 4, 492, 24);
                form.Body.Controls.Add(hint);

                var buttons = new System.Collections.Generic.List<FlatButton>();
                for (int i = 0; i < Presets.Length; i++)
                {
                    // The loop takes its own copy of the preset here, because the click delegate
                    // below captures it. Capturing the shared loop index i would make every button
                    // see its final value.
                    int n = Presets[i];
                    var b = new FlatButton();
                    b.Text = Caption(n);
                    b.Font = Theme.FontOf(13f, FontStyle.Bold);
                    b.Selected = n == current;
                    // Lays the nine presets out in a 3x3 grid, with column i % 3 and row i / 3.
                    // For example, i = 4 gives column 1 and row 1, which puts the button at (24 +
                    // 168, 36 + 62) = (192, 98).
                    b.SetBounds(24 + (i % 3) * 168, 36 + (i / 3) * 62, 156, 52);
                    // A preset closes the dialog at once, with no confirmation step.
                    b.Click += delegate { picked = n; form.DialogResult = DialogResult.OK; };
                    form.Body.Controls.Add(b);
                    buttons.Add(b);
                }

                var custom = Ui.Label(Lang.T("win_discount_custom"), 10.5f, FontStyle.Regular, Theme.Muted);
                custom.SetBounds(24, 230, 492, 24);
                form.Body.Controls.Add(custom);

                var input = Ui.Input(Lang.T("win_discount_hint"), "discount", 14f);
                input.Box.ImeMode = ImeMode.Disable;
                input.SetBounds(24, 258, 492, 50);
                // Fills the custom box only when the current discount is a real discount (1 to 99)
                // that no preset button already shows as selected. A current of 0 or 100 leaves
                // the box empty.
                if (current > 0 && current < 100 && Array.IndexOf(Presets, current) < 0)
                    input.Text = current.ToString(CultureInfo.InvariantCulture);
                form.Body.Controls.Add(input);

                var error = Ui.Label("", 10f, FontStyle.Regular, Theme.Danger);
                error.SetBounds(24, 312, 492, 24);
                form.Body.Controls.Add(error);

                Action apply = delegate
                {
                    int n;
                    // Custom values must parse as integers from 1 to 100. An entry of 100 is
                    // accepted and means full price. The dialog stays open and puts the focus back
                    // in the box until the value is valid.
                    if (!int.TryParse(input.Text.Trim(), out n) || n <= 0 || n > 100)
                    {
                        error.Text = Lang.T("win_discount_range");
                        input.Box.Focus();
                        return;
                    }
                    picked = n;
                    form.DialogResult = DialogResult.OK;
                };
                FlatButton ok = form.AddAction(Lang.T("confirm"), Tone.Primary, apply);
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                form.AcceptButton = ok;
                form.Shown += delegate { input.Box.Focus(); };

                // If the dialog closes any other way than OK, 0 is returned, even when picked was
                // set along the way.
                return form.ShowDialog(owner) == DialogResult.OK ? picked : 0;
            }
        }
    }

    internal static class LineEditDialog
    {
        public static bool Edit(IWin32Window owner, CartLine line)
        {
            // A weight line edits its Weight string. Any other line edits its integer Qty.
            bool weight = line.OnlineType == "weight";
            using (PosDialog form = new PosDialog(line.Title, 500, 400))
            {
                var qtyLabel = Ui.Label(weight ? Lang.T("win_weight") : Lang.T("win_qty"), 10.5f, FontStyle.Regular, Theme.Muted);
                qtyLabel.SetBounds(24, 4, 452, 24);
                form.Body.Controls.Add(qtyLabel);

                // − / box / +
                var minus = new FlatButton();
                minus.Glyph = "minus";
                minus.Text = "";
                minus.SetBounds(24, 32, 56, 52);
                form.Body.Controls.Add(minus);
                var qty = Ui.Input("", "", 16f);
                qty.Box.ImeMode = ImeMode.Disable;
                qty.Box.TextAlign = HorizontalAlignment.Center;
                // For weight lines the box shows the stored weight text exactly as it is.
                qty.Text = weight ? line.Weight : line.Qty.ToString(CultureInfo.InvariantCulture);
                qty.SetBounds(88, 32, 324, 52);
                form.Body.Controls.Add(qty);
                var plus = new FlatButton();
                plus.Glyph = "plus";
                plus.Text = "";
                plus.SetBounds(420, 32, 56, 52);
                form.Body.Controls.Add(plus);
                minus.Visible = plus.Visible = !weight;   // weight goods are not counted
                // With the stepper buttons hidden, the box is widened to cover the space they
                // used.
                if (weight) qty.SetBounds(24, 32, 452, 52);
                minus.Click += delegate
                {
                    int n;
                    // Minus does nothing on text it can't parse and never steps below 1.
                    if (int.TryParse(qty.Text.Trim(), out n) && n > 1) qty.Text = (n - 1).ToString(CultureInfo.InvariantCulture);
                };
                plus.Click += delegate
                {
                    int n;
                    int.TryParse(qty.Text.Trim(), out n);
                    // Plus treats unparsable text as 0 and raises negatives to 0 first. So "abc"
                    // or "-5" both become 1.
                    qty.Text = (Math.Max(0, n) + 1).ToString(CultureInfo.InvariantCulture);
                };

                var priceLabel = Ui.Label(Lang.T("win_price"), 10.5f, FontStyle.Regular, Theme.Muted);
                priceLabel.SetBounds(24, 100, 452, 24);
                form.Body.Controls.Add(priceLabel);
                var price = Ui.Input("", "currency", 16f);
                price.Box.ImeMode = ImeMode.Disable;
                price.Text = Money.Text(line.UnitPrice);
                price.SetBounds(24, 128, 452, 52);
                form.Body.Controls.Add(price);

                var error = Ui.Label("", 10f, FontStyle.Regular, Theme.Danger);
                error.SetBounds(24, 188, 452, 24);
                form.Body.Controls.Add(error);

                Action apply = delegate
                {
                    // Every check runs before any field of the line changes. An invalid entry or a
                    // cancel therefore leaves the CartLine exactly as the caller passed it.
                    if (weight)
                    {
                        if (Money.Parse(qty.Text) <= 0) { error.Text = Lang.T("win_weight_bad"); return; }
                    }
                    else
                    {
                        int q;
                        if (!int.TryParse(qty.Text.Trim(), out q) || q <= 0) { error.Text = Lang.T("win_qty_bad"); return; }
                    }
                    // A unit price of zero is allowed. Only negative prices are rejected.
                    if (Money.Parse(price.Text) < 0) { error.Text = Lang.T("win_amount_bad"); return; }
                    // The weight is stored again as text with at most three decimals and no
                    // trailing zeros, so "0.8560" is saved as "0.856".
                    if (weight) line.Weight = Money.Parse(qty.Text).ToString("0.###", CultureInfo.InvariantCulture);
                    else line.Qty = int.Parse(qty.Text.Trim(), CultureInfo.InvariantCulture);
                    line.UnitPrice = Money.Parse(price.Text);
                    form.DialogResult = DialogResult.OK;
                };
                FlatButton ok = form.AddAction(Lang.T("confirm"), Tone.Primary, apply);
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                form.AcceptButton = ok;
                form.Shown += delegate { qty.Box.Focus(); qty.Box.SelectAll(); };
                // True means the caller's line was changed in place.
                return form.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }

    internal static class LooseItemDialog
    {
        public static bool Ask(IWin32Window owner, string title, bool withName, out string name, out string price)
        {
            // C# needs out parameters assigned on every path, so a cancel returns false with both
            // strings empty.
            name = "";
            price = "";
            // The dialog is 80 pixels taller when it has to hold the optional name row.
            using (PosDialog form = new PosDialog(title, 480, withName ? 360 : 280))
            {
                int y = 4;
                InputBox nameBox = null;
                if (withName)
                {
                    var lb = Ui.Label(Lang.T("win_loose_name"), 10.5f, FontStyle.Regular, Theme.Muted);
                    lb.SetBounds(24, y, 432, 24);
                    form.Body.Controls.Add(lb);
                    nameBox = Ui.Input("", "", 13f);
                    nameBox.Text = title;
                    nameBox.SetBounds(24, y + 28, 432, 48);
                    form.Body.Controls.Add(nameBox);
                    // Pushes the price block down by the height of the name row.
                    y += 88;
                }
                var pl = Ui.Label(Lang.T("win_price"), 10.5f, FontStyle.Regular, Theme.Muted);
                pl.SetBounds(24, y, 432, 24);
                form.Body.Controls.Add(pl);
                var priceBox = Ui.Input("0.00", "currency", 18f);
                priceBox.Box.ImeMode = ImeMode.Disable;
                priceBox.SetBounds(24, y + 28, 432, 56);
                form.Body.Controls.Add(priceBox);

                var error = Ui.Label("", 10f, FontStyle.Regular, Theme.Danger);
                error.SetBounds(24, y + 90, 432, 24);
                form.Body.Controls.Add(error);

                // Results are staged in locals because an anonymous method can't capture out
                // parameters. They are copied out only after the dialog returns OK.
                string outName = "", outPrice = "";
                Action ok = delegate
                {
                    // A price must parse to more than zero.
                    if (Money.Parse(priceBox.Text) <= 0) { error.Text = Lang.T("win_amount_bad"); priceBox.Box.Focus(); return; }
                    // Without a name box, or with a blank name, the title is used as the item
                    // name.
                    outName = nameBox == null ? title : (nameBox.Text.Trim().Length == 0 ? title : nameBox.Text.Trim());
                    // The returned price is parsed and then formatted again by Money.Text, so it
                    // comes back in a standard form whatever the cashier typed.
                    outPrice = Money.Text(Money.Parse(priceBox.Text));
                    form.DialogResult = DialogResult.OK;
                };
                FlatButton okBtn = form.AddAction(Lang.T("win_add_to_cart"), Tone.Primary, ok);
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                form.AcceptButton = okBtn;
                form.Shown += delegate { priceBox.Box.Focus(); };
                if (form.ShowDialog(owner) != DialogResult.OK) return false;
                name = outName;
                price = outPrice;
                return true;
            }
        }
    }

    internal static class HoldForm
    {
        public static bool Open(IWin32Window owner)
        {
            // With no held tickets the dialog is not opened at all, and the call returns false.
            if (AppState.Holds.Count == 0)
            {
                Ui.Alert(owner, Lang.T("win_no_hold"));
                return false;
            }
            using (PosDialog form = new PosDialog(Lang.T("win_take"), 620, 560))
            {
                var list = new RowList();
                list.Dock = DockStyle.Fill;
                list.Empty = Lang.T("win_no_hold");
                // Rebuilds every row from AppState.Holds. Each row's Tag keeps its HoldTicket,
                // which take and del read back. fill runs again after a delete.
                Action fill = delegate
                {
                    var rows = new System.Collections.Generic.List<RowItem>();
                    for (int i = 0; i < AppState.Holds.Count; i++)
                    {
                        HoldTicket h = AppState.Holds[i];
                        decimal sum = 0;
                        int qty = 0;
                        // Piece count adds Qty for counted lines but only 1 for each weight line.
                        // A hold with a line of 3 cans and one weighed line shows 4 pieces.
                        foreach (var l in h.Lines) { sum += l.LineTotal; qty += l.OnlineType == "weight" ? 1 : l.Qty; }
                        var row = new RowItem();
                        // Tickets without a note are numbered from 1, in list order.
                        row.Title = string.IsNullOrEmpty(h.Note) ? Lang.T("win_hold_ticket") + " #" + (i + 1) : h.Note;
                        string sub = h.When + "  ·  " + string.Format(Lang.T("win_pieces"), qty);
                        if (h.Member != null && !string.IsNullOrEmpty(h.Member.Name)) sub += "  ·  " + h.Member.Name;
                        row.Sub = sub;
                        row.Right = Money.Show(sum);
                        row.Tag = h;
                        rows.Add(row);
                    }
                    list.SetItems(rows);
                };
                fill();
                form.Body.Controls.Add(list);

                Action take = delegate
                {
                    RowItem r = list.Selected;
                    if (r == null) return;
                    // Taking a ticket into a cart that is not empty needs the cashier to confirm
                    // the replacement first.
                    if (AppState.Cart.Count > 0 && !Ui.Confirm(form, Lang.T("win_replace_cart"), false)) return;
                    HoldTicket h = (HoldTicket)r.Tag;
                    // The cart is cleared before the ticket's lines are added, so the result is
                    // exactly the ticket. The ticket is then removed from the holds and the holds
                    // are saved, so it can't be taken twice.
                    AppState.Cart.Clear();
                    AppState.Cart.AddRange(h.Lines);
                    AppState.Member = h.Member;
                    AppState.Holds.Remove(h);
                    AppState.SaveHolds();
                    form.DialogResult = DialogResult.OK;
                };
                list.Activated += take;
                FlatButton takeBtn = form.AddAction(Lang.T("win_take"), Tone.Primary, take);
                Action del = delegate
                {
                    RowItem r = list.Selected;
                    if (r == null) return;
                    if (!Ui.Confirm(form, Lang.T("win_delete_hold_q"), true)) return;
                    AppState.Holds.Remove((HoldTicket)r.Tag);
                    AppState.SaveHolds();
                    fill();
                    // Deleting the last ticket closes the dialog with Cancel, so Open returns
                    // false.
                    if (AppState.Holds.Count == 0) form.DialogResult = DialogResult.Cancel;
                };
                form.AddAction(Lang.T("win_delete_hold"), Tone.Danger, del);
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                form.AcceptButton = takeBtn;
                form.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    // Up and Down move the list selection by one row, without the list needing
                    // focus.
                    if (e.KeyCode == Keys.Up) { list.MoveBy(-1); e.Handled = true; }
                    if (e.KeyCode == Keys.Down) { list.MoveBy(1); e.Handled = true; }
                };
                return form.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
