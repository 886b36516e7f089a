/*
 * Reads a weighing scale over a serial port on a background thread. It publishes the latest
 * weight, tare, stability and raw frame through static volatile fields and a Changed event. Start
 * closes any earlier session, opens the configured port and runs Loop, which can send a poll
 * command, splits the byte stream into frames at delimiters and passes the last frame of each read
 * that contains a number to Accept. Accept parses it with ParseLine, works out stability and
 * raises Changed only when the weight or the stability changes. A generation counter lets Stop end
 * a loop without joining its thread. The file also holds a pole-display writer that runs in the
 * background and a currency picker dialog.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DalriBex.Retail
{
    /// <summary>
    /// The scale is an INPUT DEVICE: most indicators stream their display continuously over RS-232, so a
    /// background thread reads that stream and keeps the latest reading.
    /// </summary>
    internal static class ScaleReader
    {
        private static SerialPort port;
        private static Thread thread;
        private static volatile bool run;
        /// <summary>
        /// Incremented by every Start and Stop; a loop exits once the value differs from the one it
        /// started with, so an old thread stops even after a new session has set run back to true.
        /// </summary>
        private static int generation;

        /// <summary>
        /// Kilograms as "0.000" invariant text, or empty when no reading is known.
        /// </summary>
        public static volatile string Weight = "";
        public static volatile string Tare = "";
        public static volatile string LastLine = "";
        /// <summary>The port name while open, otherwise why it is not.</summary>
        public static volatile string Status = "未连接";
        public static volatile bool Stable;
        /// <summary>
        /// Written with Interlocked.Exchange and read with Interlocked.Read, because a 64-bit long
        /// is not read or written atomically on a 32-bit process.
        /// </summary>
        public static long LastFrameTicks;
        // When the Stable flag is absent, a weight that has not moved is treated as settled — but only
        // after it has been still for a moment, so the item still jumping on the plate reads as unsettled.
        private static long sameSince;
        /// <summary>
        /// -1 makes the first reading count as a change and start the stillness timer.
        /// </summary>
        private static decimal lastValue = -1;
        /// <summary>
        /// The last "weight|stable" key announced; it suppresses repeat events for identical
        /// readings.
        /// </summary>
        private static string lastNotified = "";

        /// <summary>
        /// Raised on whichever thread calls Notify: Start's caller or the reader thread. Handler
        /// exceptions are swallowed.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// True from a successful open until Stop; a read failure changes Status but not this.
        /// </summary>
        public static bool Connected { get { return run && port != null; } }

        /// <summary>Fresh = a weight is known AND its frame arrived within the last 1.5 seconds.</summary>
        public static bool Fresh
        {
            get
            {
                // 15 × TicksPerSecond / 10 = 15,000,000 ticks, or 1.5 s.
                return Weight.Length > 0 && DateTime.UtcNow.Ticks - Interlocked.Read(ref LastFrameTicks) < 15 * TimeSpan.TicksPerSecond / 10;
            }
        }

        public static void Start()
        {
            // Closes the previous port and retires its loop before opening again, so only one
            // session reads at a time.
            Stop();
            string name = NormalizePort(AppState.Device.ScalePort);
            Weight = ""; Stable = false; lastNotified = ""; lastValue = -1;
            if (name.Length == 0) { Status = "未选择串口"; Notify(); return; }
            try
            {
                // A baud rate of zero or below falls back to 9600.
                int baud = AppState.Device.ScaleBaud <= 0 ? 9600 : AppState.Device.ScaleBaud;
                var p = new SerialPort(name, baud, Parity.None, 8, StopBits.One);
                p.Handshake = Handshake.None;
                p.DtrEnable = true; p.RtsEnable = true;
                // A short read timeout keeps the reading loop responsive to Stop and to polling.
                p.ReadTimeout = 60;
                p.WriteTimeout = 200;
                p.ReadBufferSize = 4096;
                p.Encoding = Encoding.ASCII;
                p.Open();
                // Discards bytes already buffered when the port opens, so the first frame parsed
                // was received after the open.
                try { p.DiscardInBuffer(); } catch { }
                port = p; run = true; Status = name;
                // The new value is captured by this thread's loop; any later Start or Stop changes
                // it and ends the loop.
                int gen = Interlocked.Increment(ref generation);
                thread = new Thread(delegate() { Loop(p, gen); });
                thread.IsBackground = true;
                thread.Priority = ThreadPriority.AboveNormal;
                thread.Name = "ScaleReader";
                thread.Start();
            }
            catch (Exception ex)
            {
                // On failure port stays null and run stays false, so Connected reports false.
                Status = "打开失败"; AppState.Log("scale " + ex.Message); Notify();
            }
        }

        public static void Stop()
        {
            run = false;
            // The loop sees the new generation at its next check, after a read times out or fails.
            Interlocked.Increment(ref generation);
            SerialPort p = port; port = null;
            try { if (p != null) p.Close(); } catch { }
        }

        /// <summary>
        /// Example: " \\.\com3: " is trimmed, loses the trailing colon and the device prefix, and
        /// becomes "COM3".
        /// </summary>
        public static string NormalizePort(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string n = raw.Trim();
            if (n.EndsWith(":")) n = n.Substring(0, n.Length - 1);
            if (n.StartsWith("\\\\.\\", StringComparison.OrdinalIgnoreCase)) n = n.Substring(4);
            return n.ToUpperInvariant();
        }

        private static byte[] PollBytes()
        {
            // Empty or NONE means no polling, so the scale is expected to stream on its own; ENQ
            // sends the single byte 0x05, and anything else is sent as ASCII with CRLF, so "p"
            // becomes "P\r\n".
            string cmd = (AppState.Device.ScalePoll ?? "").Trim().ToUpperInvariant();
            if (cmd.Length == 0 || cmd == "NONE") return null;
            if (cmd == "ENQ") return new byte[] { 0x05 };
            return Encoding.ASCII.GetBytes(cmd + "\r\n");
        }

        private static bool IsDelimiter(char c)
        {
            return c == '\r' || c == '\n' || c == 0x02 || c == 0x03 || c == '=';
        }

        private static void Loop(SerialPort p, int gen)
        {
            byte[] buf = new byte[512];
            var sb = new StringBuilder(64);
            byte[] poll = PollBytes();
            // Starting at 0 makes the first pass poll at once.
            long nextPoll = 0;
            while (run && gen == generation)
            {
                if (poll != null)
                {
                    long now = DateTime.UtcNow.Ticks;
                    // Polls at most once per 120 ms; with the 60 ms read timeout that is about
                    // every other pass when the scale is silent.
                    if (now - nextPoll > TimeSpan.TicksPerMillisecond * 120)
                    {
                        nextPoll = now;
                        try { p.Write(poll, 0, poll.Length); } catch { }
                    }
                }
                int n;
                // A timeout only means no data arrived; the loop goes round and checks run and
                // generation again.
                try { n = p.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch (Exception ex)
                {
                    // Failures are reported only for the current session, so the error from a port
                    // closed by Stop stays silent.
                    if (run && gen == generation)
                    {
                        Status = "读取失败"; AppState.Log("scale read " + ex.Message); Notify();
                    }
                    Thread.Sleep(200);
                    // Ends the loop once the port is closed; otherwise it retries after a 200 ms
                    // pause.
                    if (!p.IsOpen) break;
                    continue;
                }
                // Only the last valid frame of each read is accepted; earlier frames in the same
                // chunk are dropped.
                string latest = null;
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buf[i];
                    if (c == '\0') continue;
                    if (IsDelimiter(c))
                    {
                        if (sb.Length > 0)
                        {
                            string s = sb.ToString();
                            // A frame with no decimal number, such as a header line, is discarded.
                            if (Number.IsMatch(s)) latest = s;
                            sb.Length = 0;
                        }
                        continue;
                    }
                    sb.Append(c);
                    // Handles streams without delimiters: past 96 characters, the text from the
                    // second-last number up to the last number is taken as a complete frame, and
                    // the buffer keeps only the text from the last number on; with fewer than two
                    // numbers, the last 32 characters are kept.
                    if (sb.Length > 96)
                    {
                        string cur = sb.ToString();
                        MatchCollection ms = Number.Matches(cur);
                        if (ms.Count >= 2)
                        {
                            // Take the last complete frame and keep only the one still arriving.
                            Match last = ms[ms.Count - 1];
                            latest = cur.Substring(ms[ms.Count - 2].Index, last.Index - ms[ms.Count - 2].Index);
                            sb.Remove(0, last.Index);
                        }
                        else sb.Remove(0, sb.Length - 32);
                    }
                }
                if (latest != null) Accept(latest);
            }
        }

        private static void Accept(string line)
        {
            string w, t; bool? st;
            if (!ParseLine(line, out w, out t, out st)) return;
            decimal value;
            decimal.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
            long now = DateTime.UtcNow.Ticks;
            // The stillness timer restarts whenever the parsed value changes.
            if (value != lastValue) { lastValue = value; sameSince = now; }
            // A flag in the frame decides; without one, the weight must hold the same value for
            // 3,500,000 ticks.
            bool stable = st.HasValue ? st.Value : (now - sameSince) >= 3500000L; // 350 ms
            Weight = w; Tare = t ?? ""; Stable = stable;
            // Keeps at most the last 80 characters of the frame.
            LastLine = line.Length <= 80 ? line : line.Substring(line.Length - 80);
            Interlocked.Exchange(ref LastFrameTicks, now);
            // Once frames arrive again, Status returns to the port name after an earlier
            // read-failure message.
            if (Status != NormalizePort(AppState.Device.ScalePort)) Status = NormalizePort(AppState.Device.ScalePort);
            string key = w + "|" + (stable ? "1" : "0");
            // 1.230 unstable followed by 1.230 stable raises two events; further identical stable
            // frames raise none.
            if (key != lastNotified) { lastNotified = key; Notify(); }
        }

        private static void Notify()
        {
            // The handler is copied to a local, so an unsubscribe between the check and the call
            // cannot make it null.
            Action h = Changed;
            if (h == null) return;
            try { h(); } catch { }
        }

        /// <summary>
        /// A decimal point is required (1–5 digits, point, 1–4 digits), so a bare "120" does not
        /// match; a sign and spaces before the digits are allowed and removed before parsing.
        /// </summary>
        private static readonly Regex Number = new Regex(@"[-+]?\s*\d{1,5}\.\d{1,4}", RegexOptions.Compiled);
        /// <summary>
        /// Checked before StableMark in ParseLine, so text such as "UNSTABLE", which also contains
        /// "STAB", reads as unstable.
        /// </summary>
        private static readonly Regex Unstable = new Regex(@"\bUS\b|UNST|MOTION|不稳定", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex StableMark = new Regex(@"\bST\b|STAB|稳定|^\s*S[\s,]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// A digit followed by a standalone g, as in "250.0 g"; "250.0kg" does not match, because
        /// the k sits between the digit and the g.
        /// </summary>
        private static readonly Regex Grams = new Regex(@"\d\s*g\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex Kilo = new Regex(@"kg|千克|公斤", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// "tare" or a standalone T, an optional ":" or "=", then a decimal number; the captured
        /// text is kept as it is and is not converted to kilograms.
        /// </summary>
        private static readonly Regex TareMark = new Regex(@"(?:tare|\bT)\s*[:=]?\s*(-?\d+\.\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Indicator frames carry several numbers — stability flag, weight and tare. The weight is
        /// normalised to kilograms here, so a gram value does not slip through as a 1000x error.
        /// </summary>
        public static bool ParseLine(string line, out string weight, out string tare, out bool? stable)
        {
            weight = ""; tare = ""; stable = null;
            if (string.IsNullOrWhiteSpace(line)) return false;
            line = line.Trim();
            if (Unstable.IsMatch(line)) stable = false;
            else if (StableMark.IsMatch(line)) stable = true;

            // The first number in the line is taken as the weight: "ST,GS,+0001.250kg" is marked
            // stable and gives 1.250.
            Match m = Number.Match(line);
            if (!m.Success) return false;
            decimal v;
            if (!decimal.TryParse(m.Value.Replace(" ", "").Replace("+", ""), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v)) return false;
            // Grams are converted only when no kilogram mark is present: "250.0 g" becomes 0.25
            // and is stored as "0.250".
            if (Grams.IsMatch(line) && !Kilo.IsMatch(line)) v = v / 1000m;
            // Readings outside −99 to 99999 kg after conversion are rejected.
            if (v < -99m || v > 99999m) return false;
            weight = v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
            Match tm = TareMark.Match(line);
            if (tm.Success) tare = tm.Groups[1].Value;
            return true;
        }
    }

    /// <summary>The pole display (VFD), reached over RS-232.</summary>
    internal static class PoleDisplay
    {
        private static readonly object gate = new object();

        /// <summary>
        /// Returns at once; the write runs on the thread pool, and the lock keeps two quick calls
        /// from opening the port at the same time. Each call opens and closes the port.
        /// </summary>
        public static void Show(decimal due, decimal change)
        {
            string name = AppState.Device.DisplayPort;
            if (string.IsNullOrWhiteSpace(name)) return;
            ThreadPool.QueueUserWorkItem(delegate { lock (gate) { Write(name, due, change); } });
        }

        private static void Write(string name, decimal due, decimal change)
        {
            SerialPort p = null;
            try
            {
                // A baud rate of zero or below falls back to 2400.
                p = new SerialPort(ScaleReader.NormalizePort(name), AppState.Device.DisplayBaud <= 0 ? 2400 : AppState.Device.DisplayBaud,
                    Parity.None, 8, StopBits.One);
                p.Open();
                string txt = "TOTAL " + due.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                // The change amount is appended only when it is positive.
                if (change > 0) txt += "  CHANGE " + change.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                byte[] data = Encoding.ASCII.GetBytes("\f" + txt + "\r\n");
                p.Write(data, 0, data.Length);
            }
            catch (Exception ex) { AppState.Log("display " + ex.Message); }
            finally { try { if (p != null) p.Close(); } catch { } }
        }
    }

    /// <summary>Lets the cashier pick the shop's currency from a fixed list, each shown with its symbol.</summary>
    internal static class CurrencyForm
    {
        public static void Open(System.Windows.Forms.IWin32Window owner)
        {
            // Twelve codes in three columns, with column i % 3 and row i / 3, giving four rows; i
            // = 4 lands at x = 196, y = 72.
            string[] codes = new string[] { "CNY", "HKD", "TWD", "USD", "SGD", "MYR", "THB", "EUR", "GBP", "MXN", "AED", "RUB" };
            using (PosDialog form = new PosDialog(Lang.T("currencyset"), 560, 360))
            {
                for (int i = 0; i < codes.Length; i++)
                {
                    string code = codes[i];
                    var b = new FlatButton();
                    b.Text = code + "   " + SymbolOf(code);
                    b.Font = Theme.FontOf(12, System.Drawing.FontStyle.Bold);
                    // Highlights the currency that is currently saved.
                    b.Selected = AppState.Device.Currency == code;
                    b.SetBounds(24 + (i % 3) * 172, 8 + (i / 3) * 64, 160, 52);
                    // A click saves at once and closes the dialog with OK; closing it any other
                    // way leaves the currency unchanged.
                    b.Click += delegate { AppState.Device.Currency = code; AppState.SaveDevice(); form.DialogResult = System.Windows.Forms.DialogResult.OK; };
                    form.Body.Controls.Add(b);
                }
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Switches the device currency for a moment so that Money.Symbol reports the symbol for
        /// code, then puts the saved value back.
        /// </summary>
        private static string SymbolOf(string code)
        {
            string saved = AppState.Device.Currency;
            AppState.Device.Currency = code;
            string s = Money.Symbol();
            AppState.Device.Currency = saved;
            return s;
        }
    }
}
