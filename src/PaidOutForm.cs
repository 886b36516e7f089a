/*
 * Records a paid-out from the till. It fetches categories from the backend and shows them as
 * single-select chips, then collects an amount and a remark. On confirm it validates the input and
 * posts it to the paidOut endpoint. The chip handlers and the confirm handler share the captured
 * catId: chips write it and confirm reads it. If the category load fails, the error is logged and
 * the dialog still opens, showing a "no categories" note instead of chips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    // Money taken out of the till for something unrelated to a sale.
    internal static class PaidOutForm
    {
        public static void Open(IWin32Window owner)
        {
            using (PosDialog form = new PosDialog(Lang.T("paid_out_menu"), 560, 560))
            {
                form.Body.Controls.Add(At(Ui.Section(Lang.L("支出类别", "支出類別", "Category")), 24, 0, 510, 28));
                FlowLayoutPanel cats = new FlowLayoutPanel();
                cats.BackColor = Theme.Card;
                cats.WrapContents = true;
                form.Body.Controls.Add(At(cats, 24, 32, 510, 112));
                // An empty catId means no category is chosen, and confirm refuses to post while it
                // stays empty.
                string catId = "";
                List<FlatButton> chips = new List<FlatButton>();
                try
                {
                    // If "data" is missing or not an array, the as-cast yields null and no chips
                    // are built. A thrown exception is logged by the catch below.
                    JArray list = PosClient.PostForm("api/Supermarket/paidOutCategories", PosClient.ShopFields())["data"] as JArray;
                    if (list != null)
                        foreach (JToken row in list)
                        {
                            string id = PosClient.Str(row, "id");
                            string name = PosClient.Str(row, "name");
                            FlatButton chip = new FlatButton();
                            // A category with an empty name shows its id instead, so no chip is
                            // blank.
                            chip.Text = name.Length == 0 ? id : name;
                            chip.Font = Theme.FontOf(10.5f, FontStyle.Bold);
                            // Width is the larger of 96 and the text's preferred width. A
                            // preferred width of 80 gives 96, and one of 130 stays 130.
                            chip.Size = new Size(Math.Max(96, chip.PreferredWidth(32)), 44);
                            chip.Margin = new Padding(0, 0, 10, 10);
                            chip.Click += delegate
                            {
                                catId = id;
                                // Enforces single selection: only the clicked chip ends up
                                // Selected, all others are cleared.
                                foreach (FlatButton c in chips) c.Selected = c == chip;
                            };
                            chips.Add(chip);
                            cats.Controls.Add(chip);
                        }
                }
                catch (Exception ex) { AppState.Log("paidout " + ex.Message); }
                // The first category is preselected after the window appears. PerformClick goes
                // through the same handler, so catId and the highlight are set exactly as a user
                // click would set them.
                if (chips.Count > 0) form.Shown += delegate { chips[0].PerformClick(); };
                else cats.Controls.Add(At(Ui.Label(Lang.L("后台还没有支出类别", "後台還沒有支出類別", "No categories set up in admin"), 10.5f, FontStyle.Regular, Theme.Muted), 0, 0, 480, 40));

                form.Body.Controls.Add(At(Ui.Section(Lang.T("win_amount")), 24, 150, 510, 28));
                InputBox amount = Ui.Input("0.00", "currency", 20f);
                // Disabling the IME lets typed digits go straight into the amount box rather than
                // through an input-method composition.
                amount.Box.ImeMode = ImeMode.Disable;
                form.Body.Controls.Add(At(amount, 24, 182, 510, 60));
                form.Body.Controls.Add(At(Ui.Section(Lang.T("win_remark")), 24, 250, 510, 28));
                InputBox remark = Ui.Input(Lang.T("win_hold_note"), "", 12f);
                form.Body.Controls.Add(At(remark, 24, 282, 510, 48));
                Label hint = Ui.Label("", 10.5f, FontStyle.Bold, Theme.Danger);
                form.Body.Controls.Add(At(hint, 24, 336, 510, 28));

                form.AddAction(Lang.T("confirm"), Tone.Primary, delegate
                {
                    hint.Text = "";
                    // Old messages are cleared first. Checks run in order: category before amount,
                    // and each failure keeps the dialog open.
                    if (catId.Length == 0) { hint.Text = Lang.L("先选类别", "先選類別", "Pick a category"); return; }
                    decimal v = Money.Parse(amount.Text);
                    // Zero and negative amounts are rejected, so only a strictly positive value
                    // reaches the server.
                    if (v <= 0) { hint.Text = Lang.T("win_amount_bad"); return; }
                    Dictionary<string, string> f = PosClient.ShopFields();
                    f["category_id"] = catId;
                    // The parsed value is reformatted with Money.Text, so the server gets that
                    // format rather than the raw typed text.
                    f["amount"] = Money.Text(v);
                    f["remark"] = remark.Text.Trim();
                    try
                    {
                        JObject res = PosClient.PostForm("api/Supermarket/paidOut", f);
                        // A backend rejection or a thrown exception is shown in the hint and the
                        // dialog stays open for correction. It closes with OK only after success
                        // and the alert.
                        if (!PosClient.Ok(res)) { hint.Text = PosClient.Msg(res); return; }
                        Ui.Alert(form, Lang.T("win_paid_ok") + "  " + Money.Show(v));
                        form.DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex) { hint.Text = ex.Message; }
                });
                // Cancel has no handler: its DialogResult alone closes the dialog.
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                form.Shown += delegate { amount.Box.Focus(); };
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Sets the bounds and returns the same control, so creation, placement and Add fit on one
        /// line.
        /// </summary>
        private static Control At(Control c, int x, int y, int w, int h) { c.SetBounds(x, y, w, h); return c; }
    }
}
