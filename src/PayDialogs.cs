using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    /// Asks for the customer's payment code; the scanner types it and Enter confirms.
    internal static class ScanAuthDialog
    {
        // returns the code, or "" when cancelled or left empty
        public static string Ask(IWin32Window owner, string payType)
        {
            using (PosDialog form = new PosDialog(CartMath.PayName(payType), 460, 250))
            {
                var hint = Ui.Label(Lang.L("请扫描顾客的付款码", "請掃描顧客的付款碼", "Scan the customer's payment code"),
                    10.5f, FontStyle.Regular, Theme.Muted);
                hint.SetBounds(24, 8, 412, 24);
                form.Body.Controls.Add(hint);

                var code = Ui.Input("", "scan", 15f);
                code.Box.ImeMode = ImeMode.Disable;
                code.SetBounds(24, 38, 412, 50);
                form.Body.Controls.Add(code);

                FlatButton ok = form.AddAction(Lang.T("confirm"), Tone.Primary, null);
                ok.DialogResult = DialogResult.OK;
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                // The scanner ends its input with Enter, and AcceptButton turns that into OK
                // without a click.
                form.AcceptButton = ok;
                // Focus and select-all make the next scan replace any leftover text instead of
                // appending to it.
                form.Shown += delegate { code.Box.Focus(); code.Box.SelectAll(); };

                // Cancel and a blank scan both return an empty string, which callers treat as "no
                // payment code".
                if (form.ShowDialog(owner) != DialogResult.OK) return "";
                return (code.Text ?? "").Trim();
            }
        }
    }

    /// Shows the change to hand back after a sale.
    internal static class DoneDialog
    {
        public static void Show(IWin32Window owner, decimal change)
        {
            using (PosDialog form = new PosDialog(Lang.L("收款完成", "收款完成", "Payment received"), 440, 320))
            {
                // Docked: the amount fills what the caption leaves, centred.
                var amount = Ui.Label(Money.Show(change), 40f, FontStyle.Bold, Theme.Ink);
                amount.Dock = DockStyle.Fill;
                amount.TextAlign = ContentAlignment.MiddleCenter;
                form.Body.Controls.Add(amount);

                var caption = Ui.Label(Lang.T("win_change"), 12f, FontStyle.Regular, Theme.Muted);
                caption.Dock = DockStyle.Top;
                caption.Height = 32;
                caption.TextAlign = ContentAlignment.MiddleCenter;
                // The caption is added after the Fill label, so it is docked first and the amount
                // takes only the space left below it.
                form.Body.Controls.Add(caption);

                FlatButton ok = form.AddAction(Lang.T("confirm"), Tone.Primary, null);
                ok.DialogResult = DialogResult.OK;
                form.AcceptButton = ok;
                // Focusing OK lets the cashier dismiss the dialog with Enter.
                form.Shown += delegate { ok.Focus(); };
                form.ShowDialog(owner);
            }
        }
    }
}
