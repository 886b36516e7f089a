/*
 * Shows a modal list of three languages, one button each, with the active one marked. Clicking a
 * button saves the code to device settings, switches the active language, re-applies it to the
 * owner and the main window, and closes the dialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    // language is per-machine, so it lives in device settings
    internal static class LanguageForm
    {
        public static void Open(Form owner, MainForm main)
        {
            using (PosDialog form = new PosDialog(Lang.T("language_settings"), 460, 380))
            {
                string[] codes = new string[] { "zh-CN", "zh-HK", "en" };
                string[] keys = new string[] { "win_lang_zh", "win_lang_hk", "win_lang_en" };
                for (int i = 0; i < codes.Length; i++)
                {
                    // Copying into a per-iteration local gives each click handler its own code. A
                    // C# for-loop variable is shared across iterations, so capturing i would make
                    // every handler use index 3.
                    string code = codes[i];
                    FlatButton row = new FlatButton();
                    row.Text = Lang.T(keys[i]);
                    row.Font = Theme.FontOf(13f, FontStyle.Bold);
                    row.Selected = Lang.Current == code;
                    if (row.Selected) row.Glyph = "check";
                    // Rows are 56 tall on a 68 pitch, which leaves a 12 px gap. The third row (i =
                    // 2) starts at y = 8 + 136 = 144.
                    row.SetBounds(24, 8 + i * 68, 410, 56);
                    row.Click += delegate
                    {
                        // The code is stored and saved before the UI is switched. The owner and
                        // main window are then re-translated; main may be null, so it is guarded.
                        AppState.Device.Language = code;
                        AppState.SaveDevice();
                        Lang.Use(code);
                        Lang.Apply(owner);
                        if (main != null) main.ApplyLanguage();
                        form.DialogResult = DialogResult.OK;
                    };
                    form.Body.Controls.Add(row);
                }
                form.ShowDialog(owner);
            }
        }
    }

}
