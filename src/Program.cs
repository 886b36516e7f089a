/*
 * Starts the Windows Forms app: sounds, a UI-thread error handler, the certificate callback, saved
 * state, language and autostart, then a login-then-main-window loop that repeats only after a
 * logout.
 */
using System;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            PosSounds.Init();
            PosSounds.HookUiClicks();
            // Logs UI-thread exceptions and shows their message, so they don't end the app.
            Application.ThreadException += (sender, e) =>
            {
                AppState.Log("ui " + e.Exception);
                MessageBox.Show(e.Exception.Message, "DalriBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Enabled before any request, including login, so every HTTPS call goes through
            // NetTrust.Validate.
            NetTrust.Enable();
            AppState.Load();
            Lang.Use(AppState.Device.Language);
            AutoStart.Apply(AppState.Device.AutoStart);
            // Ends when login is cancelled or the main window closes without a logout request; the
            // flag is reset on each pass.
            while (true)
            {
                AppState.LogoutRequested = false;
                using (var login = new LoginForm())
                {
                    if (login.ShowDialog() != DialogResult.OK) break;
                }
                Application.Run(new MainForm());
                if (!AppState.LogoutRequested) break;
            }
        }
    }

    internal static class AutoStart
    {
        const string Name = "TalvaTix";
        /// <summary>
        /// Writes or removes the current user's Run entry, quoting the path for spaces; DeleteValue
        /// with false ignores a missing value, and errors are only logged.
        /// </summary>
        public static void Apply(bool enabled)
        {
            try
            {
                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true);
                if (key == null) return;
                if (enabled) key.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
                else key.DeleteValue(Name, false);
                key.Close();
            }
            catch (Exception ex) { AppState.Log("autostart " + ex.Message); }
        }
    }
}
