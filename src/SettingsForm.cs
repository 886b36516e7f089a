/*
 * Builds a scrollable form for this machine's device settings: printers, cash drawer, scale, pole
 * display, machine number, UI scale, autostart and full screen. Rows are laid out by a running y
 * cursor shared by local helper delegates. Controls start from the live AppState.Device object;
 * Save writes them back, persists them and reapplies autostart, the scale reader and the main
 * window. "Connect & test" writes and saves the scale fields at once. A 50 ms timer mirrors the
 * scale reader's state into a live strip until the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    internal static class SettingsForm
    {
        public static void Open(IWin32Window owner)
        {
            // cfg is the shared device object, not a copy taken by this form. The connect handler
            // mutates and saves it even if the dialog is later cancelled.
            DeviceConfig cfg = AppState.Device;
            using (PosDialog form = new PosDialog(Lang.T("win_settings"), 780, 820))
            {
                Panel scroller = new Panel();
                scroller.Dock = DockStyle.Fill;
                scroller.AutoScroll = true;
                scroller.BackColor = Theme.Card;
                form.Body.Padding = new Padding(24, 0, 12, 8);
                form.Body.Controls.Add(scroller);

                // y is the top of the next row. Only Section advances it; after Caption or Pick
                // the caller adds the row height itself.
                int y = 0;
                Action<string> Section = delegate(string text)
                {
                    Label h = Ui.Section(text);
                    h.SetBounds(0, y, 700, 32);
                    scroller.Controls.Add(h);
                    y += 40;
                };
                Func<string, Label> Caption = delegate(string text)
                {
                    Label l = Ui.Label(text, 10f, FontStyle.Regular, Theme.Ink);
                    l.SetBounds(0, y, 188, 44);
                    scroller.Controls.Add(l);
                    return l;
                };
                // The caption takes the left column (0–188) and the field starts at 192, 4 px down
                // to sit centred in a 44-tall row. A null value shows as empty.
                Func<string, string, IEnumerable<string>, PickField> Pick = delegate(string caption, string value, IEnumerable<string> items)
                {
                    Caption(caption);
                    PickField box = new PickField();
                    box.Font = Theme.FontOf(10f, FontStyle.Regular);
                    box.SetItems(items);
                    box.Text = value ?? "";
                    box.SetBounds(192, y + 4, 396, 38);
                    scroller.Controls.Add(box);
                    return box;
                };
                // The list starts with an empty entry and three LPT ports, then adds installed
                // printer names. If enumeration throws, the error is swallowed and only those
                // first four remain.
                List<string> ports = new List<string>(new string[] { "", "LPT1:", "LPT2:", "LPT3:" });
                try { foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) ports.Add(p); } catch { }
                List<string> comPorts = new List<string>(new string[] { "" });
                try { comPorts.AddRange(SerialPort.GetPortNames()); } catch { }

                Section(Lang.T("win_print_sec"));
                PickField receipt = Pick(Lang.T("win_receipt_printer"), cfg.ReceiptPrinter, ports);
                FlatButton rt = new FlatButton();
                rt.Text = Lang.T("win_test_print");
                rt.Font = Theme.FontOf(9.5f, FontStyle.Bold);
                rt.SetBounds(596, y + 4, 104, 36);
                rt.Click += delegate
                {
                    try
                    {
                        // The test prints a sample receipt with the current receipt settings to
                        // the printer name typed in the field now, which need not be the saved
                        // one.
                        using (Bitmap bmp = ReceiptPainter.Draw(ReceiptPainter.Sample(), AppState.Receipt))
                            DocPrinter.PrintBitmap(bmp, receipt.Text.Trim());
                    }
                    catch (Exception ex) { Ui.Alert(form, ex.Message); }
                };
                scroller.Controls.Add(rt);
                y += 48;
                PickField label = Pick(Lang.T("win_label_printer"), cfg.LabelPrinter, ports);
                FlatButton lt = new FlatButton();
                lt.Text = Lang.T("win_test_print");
                lt.Font = Theme.FontOf(9.5f, FontStyle.Bold);
                lt.SetBounds(596, y + 4, 104, 36);
                lt.Click += delegate
                {
                    // The label test uses the first catalog product, or null when the catalog is
                    // empty, and prints one copy.
                    try { DocPrinter.PrintLabel(Catalog.Products.Count > 0 ? Catalog.Products[0] : null, AppState.Label, CartMath.ShopTitle(), label.Text.Trim(), 1); }
                    catch (Exception ex) { Ui.Alert(form, ex.Message); }
                };
                scroller.Controls.Add(lt);
                y += 48;
                ToggleRow drawer = new ToggleRow(Lang.T("win_drawer"), cfg.KickDrawer);
                drawer.Font = Theme.FontOf(10f, FontStyle.Regular);
                drawer.SetBounds(0, y, 700, 44);
                scroller.Controls.Add(drawer);
                y += 56;

                Section(Lang.L("电子秤", "電子磅", "Scale"));
                PickField scale = Pick(Lang.T("win_scale_port"), cfg.ScalePort, comPorts);
                y += 48;
                // The baud is stored as an int and shown as invariant text, so it matches the
                // listed options regardless of locale.
                PickField baud = Pick(Lang.T("win_baud"), cfg.ScaleBaud.ToString(CultureInfo.InvariantCulture), new string[] { "2400", "4800", "9600", "19200", "38400" });
                y += 48;
                PickField poll = Pick(Lang.L("取数指令", "取數指令", "Poll command"), cfg.ScalePoll, new string[] { "", "ENQ", "W", "P", "R" });
                Label hint = Ui.Label(Lang.L("连续发数的秤留空", "連續發數的磅留空", "Leave empty for streaming scales"), 9f, FontStyle.Regular, Theme.Muted);
                // The hint sits under the poll field at y + 44, so y then advances 64 rather than
                // 48 to clear both.
                hint.SetBounds(192, y + 44, 396, 34);
                scroller.Controls.Add(hint);
                y += 64;
                ScaleStrip live = new ScaleStrip();
                live.SetBounds(-16, y, 732, 60);
                scroller.Controls.Add(live);
                FlatButton connect = new FlatButton();
                connect.Text = Lang.L("连接并测试", "連接並測試", "Connect & test");
                connect.Font = Theme.FontOf(10f, FontStyle.Bold);
                y += 64;
                // The button is at least 228 px scaled by UiScale: at 1.25 that is 285, unless the
                // text needs more.
                int connectWidth = Math.Max(connect.PreferredWidth(48), (int)(228f * AppState.UiScale));
                connect.SetBounds(192, y, connectWidth, 40);
                scroller.Controls.Add(connect);
                Label raw = Ui.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
                // The raw-line label fills the rest of the 700 px row after a scaled 12 px gap.
                raw.SetBounds(connect.Right + (int)(12f * AppState.UiScale), y, 700 - connect.Right - (int)(12f * AppState.UiScale), 40);
                scroller.Controls.Add(raw);
                connect.Click += delegate
                {
                    // The test applies and saves only the scale fields before restarting the
                    // reader, so it uses what is typed. A non-numeric or non-positive baud keeps
                    // the previous value.
                    cfg.ScalePort = ScaleReader.NormalizePort(scale.Text.Trim());
                    int b;
                    if (int.TryParse(baud.Text.Trim(), out b) && b > 0) cfg.ScaleBaud = b;
                    cfg.ScalePoll = poll.Text.Trim();
                    AppState.SaveDevice();
                    ScaleReader.Start();
                };
                y += 56;

                Section(Lang.L("客显", "客顯", "Pole display"));
                PickField display = Pick(Lang.T("win_display_port"), cfg.DisplayPort, comPorts);
                y += 56;

                Section(Lang.T("win_local_sec"));
                Caption(Lang.T("win_machine"));
                InputBox machine = Ui.Input("001", "", 10f);
                machine.Text = cfg.MachineNumber;
                machine.SetBounds(192, y, 396, 42);
                scroller.Controls.Add(machine);
                y += 52;
                Caption(Lang.T("win_scale_ui"));
                // displayed percentages, stored as factors: pick the index, not a parsed string
                float[] scales = { 0.9f, 1.0f, 1.1f, 1.25f, 1.4f };
                // The default is index 1 (100%). Neighbouring factors differ by at least 0.1, so
                // the 0.03 tolerance can match at most one. A stored value matching none keeps
                // 100%.
                int current = 1;
                for (int s = 0; s < scales.Length; s++) if (Math.Abs(scales[s] - cfg.UiScale) < 0.03f) current = s;
                Segmented uiSeg = new Segmented(new string[] { "90%", "100%", "110%", "125%", "140%" }, current);
                uiSeg.Font = Theme.FontOf(10f, FontStyle.Bold);
                uiSeg.SetBounds(192, y + 1, 508, 38);
                scroller.Controls.Add(uiSeg);
                y += 52;
                ToggleRow auto = new ToggleRow(Lang.T("win_autostart"), cfg.AutoStart);
                auto.Font = Theme.FontOf(10f, FontStyle.Regular);
                auto.SetBounds(0, y, 700, 44);
                scroller.Controls.Add(auto);
                y += 48;
                ToggleRow full = new ToggleRow(Lang.T("win_full"), cfg.FullScreen);
                full.Font = Theme.FontOf(10f, FontStyle.Regular);
                full.SetBounds(0, y, 700, 44);
                scroller.Controls.Add(full);
                y += 56;
                // breathing room under the last row so the scroll bottom is not flush
                Panel tail = new Panel();
                // This tiny empty panel sets the scrollable extent 8 px below the last row.
                tail.SetBounds(0, y, 10, 8);
                scroller.Controls.Add(tail);

                // raw scale feed while this is open
                System.Windows.Forms.Timer feed = new System.Windows.Forms.Timer();
                feed.Interval = 50;
                string sig = "";
                feed.Tick += delegate
                {
                    // The four reader values joined together act as a change signature, so 50 ms
                    // polling repaints only when something actually changed.
                    string now = ScaleReader.Weight + ScaleReader.Stable + ScaleReader.Fresh + ScaleReader.Status;
                    if (now == sig) return;
                    sig = now;
                    live.Invalidate();
                    raw.Text = ScaleReader.Status + (ScaleReader.LastLine.Length > 0 ? "  ·  " + ScaleReader.LastLine : "");
                };
                feed.Start();
                // A Forms timer keeps ticking after its form closes, so it is stopped and disposed
                // here to stop it touching disposed controls.
                form.FormClosed += delegate { feed.Stop(); feed.Dispose(); };

                form.AddAction(Lang.T("save"), Tone.Primary, delegate
                {
                    cfg.ReceiptPrinter = receipt.Text.Trim();
                    cfg.LabelPrinter = label.Text.Trim();
                    cfg.KickDrawer = drawer.Checked;
                    cfg.ScalePort = ScaleReader.NormalizePort(scale.Text.Trim());
                    int b;
                    if (int.TryParse(baud.Text.Trim(), out b) && b > 0) cfg.ScaleBaud = b;
                    cfg.ScalePoll = poll.Text.Trim();
                    cfg.DisplayPort = display.Text.Trim();
                    // A blank machine number falls back to "001", so the saved number is never
                    // empty.
                    cfg.MachineNumber = machine.Text.Trim().Length == 0 ? "001" : machine.Text.Trim();
                    // The segment labels and scales hold five entries each in the same order, so
                    // the index maps straight to the factor.
                    cfg.UiScale = scales[uiSeg.SelectedIndex];
                    cfg.AutoStart = auto.Checked;
                    cfg.FullScreen = full.Checked;
                    AppState.SaveDevice();
                    AutoStart.Apply(cfg.AutoStart);
                    ScaleReader.Start();
                    MainForm main = owner as MainForm;
                    // Chrome and language are re-applied only when the owner is the main window;
                    // other owners get just the saved settings.
                    if (main != null) { main.ApplyChrome(); main.ApplyLanguage(); }
                    form.DialogResult = DialogResult.OK;
                });
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                form.ShowDialog(owner);
            }
        }

    }
}
