/*
 * Shows a read-only payment summary for either today or the current calendar month. A single load
 * delegate sends shop fields, this machine's number and a date range to shiftDaySummary. On
 * success it fills the key/value view through SummaryView.Fill; on failure it clears the view and
 * shows the error in its empty text. Load runs when the window is first shown and again on each
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    // Day / month summary: the backend already totals the takings by payment,
    // so this reads shiftDaySummary rather than recomputing it from the orders.
    internal static class ReportForm
    {
        public static void Open(IWin32Window owner, bool month)
        {
            using (PosDialog form = new PosDialog(Lang.T(month ? "month_report_menu" : "pay_method_summary_menu"), 820, 760))
            {
                KvView view = Ui.KvInScrollPanel(form.Body);
                // This placeholder stays until the first load either fills the view or replaces
                // the text with an error.
                view.Empty = Lang.L("正在加载…", "正在載入…", "Loading…");
                Action load = delegate
                {
                    try
                    {
                        Dictionary<string, string> f = PosClient.ShopFields();
                        f["machine_number"] = AppState.Device.MachineNumber;
                        if (month)
                        {
                            // For a 30-day month, begin is the 1st; AddMonths(1) gives the 1st of
                            // the next month, and AddDays(-1) steps back to the 30th.
                            DateTime begin = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                            f["starttime"] = begin.ToString("yyyy-MM-dd");
                            f["endtime"] = begin.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
                            f["summary_type"] = "month";
                        }
                        else
                        {
                            // The day report sends today as both start and end, and sends no
                            // summary_type.
                            f["starttime"] = DateTime.Now.ToString("yyyy-MM-dd");
                            f["endtime"] = DateTime.Now.ToString("yyyy-MM-dd");
                        }
                        JObject res = PosClient.PostForm("api/Supermarket/shiftDaySummary", f);
                        if (PosClient.Ok(res)) SummaryView.Fill(view, res["data"], false);
                        else { view.Clear(); view.Empty = PosClient.Msg(res); }
                    }
                    catch (Exception ex)
                    {
                        view.Clear();
                        view.Empty = ex.Message;
                    }
                    // The host is resynced and redrawn after every outcome, success or error, so
                    // the view always matches its new contents.
                    view.SyncHost();
                    view.Invalidate();
                };
                form.AddAction(Lang.L("刷新", "重新整理", "Refresh"), Tone.Secondary, load);
                form.AddAction(Lang.T("confirm"), Tone.Primary, null).DialogResult = DialogResult.OK;
                // Load once the window is shown, then sync the table again after layout settles.
                form.Shown += delegate
                {
                    load();
                    form.BeginInvoke(new Action(delegate { view.SyncHost(); view.Invalidate(); }));
                };
                form.ShowDialog(owner);
            }
        }
    }
}
