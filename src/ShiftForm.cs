/*
 * Shows the current shift's summary and performs the shift handover. On Shown it posts today's
 * date and the machine number to shiftDaySummary and fills a scrolling key-value view in shift
 * mode through SummaryView.Fill, or puts the error text in the view's Empty message. The submit
 * action calls Handover, which may ask the cashier to choose a separate or combined handover and
 * resend, and on success closes the dialog and logs out.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DalriBex.Retail;

namespace DalriBex.Retail
{
    // Shift summary -> shift handover.
    internal static class ShiftForm
    {
        public static void Open(IWin32Window owner, MainForm main)
        {
            using(var form = new PosDialog(Lang.T("shiftover"), 860, 780))
            {
                var view = Ui.KvInScrollPanel(form.Body);
                view.Empty = Lang.L("正在加载…", "正在載入…", "Loading…");
                form.AddAction(Lang.T("win_shift_submit"), Tone.Primary, delegate { Handover(form, main, ""); });
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                form.Shown += delegate
                {
                    try
                    {
                        var post = PosClient.ShopFields();
                        post["machine_number"] = AppState.Device.MachineNumber;
                        post["starttime"] = DateTime.Now.ToString("yyyy-MM-dd");
                        post["endtime"] = DateTime.Now.ToString("yyyy-MM-dd");
                        JObject body = PosClient.PostForm("api/Supermarket/shiftDaySummary", post);
                        if(PosClient.Ok(body))
                        {
                            SummaryView.Fill(view, body["data"], true);
                        }
                        else
                        {
                            view.Empty = PosClient.Msg(body);
                        }
                    }
                    catch(Exception ex)
                    {
                        view.Empty = ex.Message;
                    }
                    // Defers the host sync and repaint until after the Shown handler has returned.
                    form.BeginInvoke((Action)(delegate { view.SyncHost(); view.Invalidate(); }));
                };
                form.ShowDialog(owner);
            }
        }

        private static void Handover(Form form, MainForm main, string prior)
        {
            // The confirmation is asked only on the first call; the repeat call carrying a chosen
            // mode skips it.
            if(prior.Length == 0 && !Ui.Confirm(form, Lang.L("确认交班？交班后会退出登录。", "確認交更？交更後會登出。", "Close this shift? You will be logged out."), false)) return;
            try
            {
                var post = PosClient.ShopFields();
                post["user_id"] = AppState.User == null ? "" : AppState.User.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                post["machine_number"] = AppState.Device.MachineNumber;
                if(!string.IsNullOrEmpty(prior)) post["prior_mode"] = prior;
                JObject body = PosClient.PostForm("api/Supermarket/shiftHandoveraz", post);
                // Code 2 means the server wants a handover mode; the choice resends the request
                // with "separate" or "combine", and a negative pick aborts.
                if(PosClient.Code(body) == 2)
                {
                    int pick = Ui.Choice(form, Lang.T("shiftover"), PosClient.Msg(body), new[] { Lang.L("分开交班", "分開交更", "Separate"), Lang.L("合并交班", "合併交更", "Combine") });
                    if(pick < 0) return;
                    Handover(form, main, pick == 0 ? "separate" : "combine");
                    return;
                }
                if(!PosClient.Ok(body)) { Ui.Alert(form, PosClient.Msg(body)); return; }
                Ui.Alert(form, Lang.T("win_shift_done"));
                // The dialog is closed before logging out.
                form.Close();
                main.Logout();
            }
            catch(Exception ex) { Ui.Alert(form, ex.Message); }
        }
    }
}
