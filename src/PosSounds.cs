/*
 * Plays a softened click when the left button is released over clickable controls. Init loads the
 * embedded WAV once and lowers its volume with SoftenWav. HookUiClicks installs UiClickFilter,
 * which calls PlayClick; PlayClick drops clicks that come within 40 ms or while one is still
 * playing, and otherwise plays the sound on a pool thread. Nothing plays until Init has loaded a
 * sound.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    // Subtle click sound on left-button release over interactive controls (Win32 winmm.dll).
    // Synchronous mode (SND_SYNC) on a pool thread so the buffer is fully consumed before return.
    internal static class PosSounds
    {
        // Ignore clicks closer together than this.
        private const int ClickGapMs = 40;
        private const int WmLButtonUp = 0x0202;
        private const uint SndSync = 0x0000;
        private const uint SndNoDefault = 0x0002;
        /// <summary>
        /// With SND_MEMORY, PlaySound reads its first argument as a WAV image in memory.
        /// SND_NODEFAULT suppresses the system default sound when playback fails.
        /// </summary>
        private const uint SndMemory = 0x0004;
        // ~35% volume so the embedded WAV stays soft.
        private const int GainPercent = 35;

        /// <summary>
        /// Stays null until Init finds the resource, and PlayClick returns early while it is null.
        /// </summary>
        private static byte[] clickWav;
        // Tick of the last played click.
        private static int lastClickTick;
        // 0 = idle, 1 = a playback is running
        private static int playBusy;
        /// <summary>
        /// Guards against adding a second filter, which would play two clicks per release.
        /// </summary>
        private static bool uiHooked;

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(
            byte[] pszSound, IntPtr hmod, uint fdwSound);

        public static void Init()
        {
            // A missing resource leaves clickWav null, so a later Init call tries again.
            if (clickWav != null) return;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("sound.pos_click.wav")) {
                if (s == null) return;
                byte[] raw = ReadAll(s);
                clickWav = SoftenWav(raw, GainPercent) ?? raw;
            }
        }

        /// <summary>Subtle click on every left-button release on interactive controls.</summary>
        public static void HookUiClicks()
        {
            if (uiHooked) return;
            uiHooked = true;
            Application.AddMessageFilter(new UiClickFilter());
        }

        public static void PlayClick()
        {
            byte[] wav = clickWav;
            if (wav == null || wav.Length == 0) return;
            int now = Environment.TickCount;
            // lastClickTick is updated before the busy check, so a click dropped because one is
            // playing still restarts the 40 ms window.
            if (now - lastClickTick < ClickGapMs) return;
            lastClickTick = now;
            // Only the caller that switches playBusy from 0 to 1 queues playback; others drop
            // their click rather than wait.
            if (Interlocked.CompareExchange(ref playBusy, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(PlaySync, wav);
        }

        private static void PlaySync(object state)
        {
            // The finally block releases playBusy even if PlaySound throws; otherwise every later
            // click would be dropped.
            try {
                PlaySound((byte[])state, IntPtr.Zero, SndSync | SndMemory | SndNoDefault);
            } catch { }
            finally { Interlocked.Exchange(ref playBusy, 0); }
        }

        private static byte[] ReadAll(Stream s)
        {
            using (MemoryStream ms = new MemoryStream()) {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>Scale the PCM volume and silence the last few samples.</summary>
        private static byte[] SoftenWav(byte[] wav, int gainPercent)
        {
            if (wav == null || wav.Length < 44) return wav;
            // Only the 'R' of "RIFF" and the 'W' of "WAVE" are checked; anything else is returned
            // unchanged.
            if (wav[0] != 'R' || wav[8] != 'W') return wav;
            if (gainPercent >= 100) return wav;
            int dataPos = -1;
            int dataLen = 0;
            int p = 12;
            // Chunks follow the 12-byte RIFF header, each with an 8-byte id and size header, and
            // odd sizes are padded by one byte. A negative size or one that runs past the buffer
            // stops the search.
            while (p + 8 <= wav.Length) {
                int chunkSize = BitConverter.ToInt32(wav, p + 4);
                if (chunkSize < 0) break;
                int dataStart = p + 8;
                int next = dataStart + chunkSize;
                if (next > wav.Length) break;
                if (wav[p] == 'd' && wav[p + 1] == 'a' && wav[p + 2] == 't' && wav[p + 3] == 'a') {
                    dataPos = dataStart;
                    dataLen = chunkSize;
                    break;
                }
                p = next + (chunkSize & 1);
            }
            // Data is handled as 16-bit little-endian signed samples, so an odd byte length is
            // left unchanged.
            if (dataPos < 0 || dataLen < 2 || (dataLen & 1) != 0) return wav;
            // Works on a copy, so the raw bytes stay as loaded.
            byte[] w = (byte[])wav.Clone();
            int samples = dataLen / 2;
            int fadeSamples = Math.Min(samples, 8); // avoids a hard click at stop
            for (int i = 0; i < samples; i++) {
                int o = dataPos + i * 2;
                // Example at 35%: sample 10000 becomes 3500 and −10000 becomes −3500. The last
                // eight samples, or all of them if there are fewer, are set to zero.
                int v = (short)(w[o] | (w[o + 1] << 8)) * gainPercent / 100;
                if (i >= samples - fadeSamples) v = 0;
                if (v > 32767) v = 32767;
                if (v < -32768) v = -32768;
                w[o] = (byte)(v & 0xFF);
                w[o + 1] = (byte)((v >> 8) & 0xFF);
            }
            return w;
        }

        private sealed class UiClickFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WmLButtonUp) return false;
                Control c = Control.FromHandle(m.HWnd);
                if (c == null || !c.Visible) return false;
                if (!ShouldPlay(c)) return false;
                PosSounds.PlayClick();
                // Always returns false, so the release still reaches its control and the sound is
                // only a side effect.
                return false;
            }

            private static bool ShouldPlay(Control leaf)
            {
                if (leaf is TextBoxBase) return false;
                // Walks from the control up through its parents. A text box or a disabled control
                // reached before any match means silence, and the first listed clickable type
                // means a click.
                for (Control c = leaf; c != null; c = c.Parent) {
                    if (c is TextBoxBase) return false;
                    if (!c.Enabled) return false;
                    if (c is FlatButton || c is IButtonControl) return true;
                    if (c is PaintedControl || c is ToggleRow || c is Segmented) return true;
                    if (c is ProductGrid || c is CartView) return true;
                    if (c is ListBox || c is ListView) return true;
                }
                return false;
            }
        }
    }
}
