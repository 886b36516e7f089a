/*
 * Sends printed output to label and receipt printers in two ways: label bitmaps become a TSPL
 * command stream, and receipt bitmaps go either to a parallel port as an ESC/POS raster or through
 * a normal Windows print job. PrintLabel draws a label and hands it to PrintLabelBitmap, which
 * brings the bitmap to exactly the label's dot size before TsplPrinter.Build packs it at one bit
 * per dot. Each raw byte stream then takes one of two paths chosen by IsLptPort: LptRaw writes
 * straight to the port device, and RawPrinter passes it through the spooler as a RAW job. None of
 * the classes keeps state between calls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DalriBex.Retail
{
    internal static class DocPrinter
    {
        /// <summary>
        /// Treats a name as a parallel port when, after trimming and upper-casing, it starts with
        /// LPT or the device prefix \\.\LPT, so "lpt1:" and "\\.\LPT2" both count. Null, empty or
        /// blank names return false. The answer decides between direct port writes and the Windows
        /// spooler in the classes below.
        /// </summary>
        public static bool IsLptPort(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = name.Trim().ToUpperInvariant();
            return name.StartsWith("LPT") || name.StartsWith(@"\\.\LPT");
        }

        /// <summary>
        /// Checks the printer before drawing, so no bitmap is made when no printer is set. A null
        /// config falls back to the app-wide label settings, and copies below 1 become 1. The drawn
        /// bitmap is disposed once the print call returns.
        /// </summary>
        public static void PrintLabel(Product p, LabelConfig cfg, string shop, string printerName, int copies)
        {
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException(Lang.L("未设置价签打印机", "未設定價籤打印機", "No label printer selected"));
            if (cfg == null) cfg = AppState.Label;
            if (copies < 1) copies = 1;
            using (var bmp = LabelPainter.Draw(p, cfg, shop))
                PrintLabelBitmap(bmp, printerName.Trim(), cfg.WidthMm, cfg.HeightMm, copies);
        }

        public static void PrintLabelBitmap(Bitmap bmp, string printerName, int widthMm, int heightMm, int copies)
        {
            if (bmp == null) return;
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException(Lang.L("未设置价签打印机", "未設定價籤打印機", "No label printer selected"));
            // Non-positive sizes fall back to a 40 × 30 mm label, so the TSPL SIZE line and the
            // target dot size stay positive.
            if (widthMm <= 0) widthMm = 40;
            if (heightMm <= 0) heightMm = 30;
            if (copies < 1) copies = 1;
            // TSPL receives one bit per bitmap pixel. A bitmap already at the label's dot size is
            // sent as it is; any other size is first stretched onto a new canvas of exactly that
            // size.
            int wantW = LabelPainter.Dots(widthMm), wantH = LabelPainter.Dots(heightMm);
            if (bmp.Width == wantW && bmp.Height == wantH)
                TsplPrinter.Print(bmp, printerName.Trim(), widthMm, heightMm, copies);
            else
            {
                using (var sized = new Bitmap(wantW, wantH))
                {
                    using (var g = Graphics.FromImage(sized))
                    {
                        // A new Bitmap starts as transparent black, which Build would read as
                        // dark. Clearing to white first keeps uncovered or transparent areas
                        // blank.
                        g.Clear(Color.White);
                        // Nearest-neighbour sampling keeps each pixel hard black or white instead
                        // of blending edges into greys that the threshold in Build would round
                        // either way. The half-pixel offset samples at pixel centres, so the edge
                        // rows and columns are not shifted.
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.DrawImage(bmp, 0, 0, wantW, wantH);
                    }
                    TsplPrinter.Print(sized, printerName.Trim(), widthMm, heightMm, copies);
                }
            }
        }

        /// <summary>
        /// On the receipt path, parallel ports get the ESC/POS raster directly and any other name
        /// goes through PrintDocument. A blank name leaves the document on the system default
        /// printer.
        /// </summary>
        public static void PrintBitmap(Bitmap bmp, string printerName)
        {
            if (bmp == null) return;
            if (IsLptPort(printerName))
            {
                LptEscPos.PrintBitmap(bmp, printerName);
                return;
            }
            var doc = new PrintDocument();
            if (!string.IsNullOrWhiteSpace(printerName)) doc.PrinterSettings.PrinterName = printerName;
            // Zero margins put the image at the page origin. The handler draws the whole bitmap at
            // its pixel size on a single page and then ends the job.
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            doc.PrintPage += (sender, e) =>
            {
                e.Graphics.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
                e.HasMorePages = false;
            };
            doc.Print();
        }
    }

    internal static class TsplPrinter
    {
        /// <summary>
        /// Builds the whole job in memory first, then picks the transport. Parallel ports are
        /// written directly; every other name is opened as a spooler queue that must accept RAW
        /// data.
        /// </summary>
        public static void Print(Bitmap bitmap, string printerName, int mmW, int mmH, int copies)
        {
            var data = Build(bitmap, mmW, mmH, copies);
            if (string.IsNullOrWhiteSpace(printerName)) throw new InvalidOperationException("No printer");
            if (DocPrinter.IsLptPort(printerName)) LptRaw.Write(printerName, data);
            else RawPrinter.Send(printerName, data);
        }

        /// <summary>
        /// Packs the bitmap into TSPL's 1-bit raster and wraps it in a single-label job. Each row
        /// is padded to whole bytes: a 321-dot-wide bitmap gives rowBytes = (321 + 7) / 8 = 41,
        /// leaving the last 7 bits of each row unused.
        /// </summary>
        static byte[] Build(Bitmap bitmap, int mmW, int mmH, int copies)
        {
            int w = bitmap.Width, h = bitmap.Height;
            int rowBytes = (w + 7) / 8;
            var raster = new byte[rowBytes * h];
            // Every bit starts at 1 and only dark pixels clear theirs. A cleared bit is therefore
            // a dot to print, and the padding bits at the end of each row stay blank.
            for (int i = 0; i < raster.Length; i++) raster[i] = 0xFF;
            var rect = new Rectangle(0, 0, w, h);
            // Locking as 32bpp ARGB gives four bytes per pixel in blue, green, red, alpha order,
            // whatever the source format. Stride supplies each row's byte offset within the locked
            // buffer.
            var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int stride = data.Stride;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int p = y * stride + x * 4;
                        int b = Marshal.ReadByte(data.Scan0, p);
                        int gg = Marshal.ReadByte(data.Scan0, p + 1);
                        int rr = Marshal.ReadByte(data.Scan0, p + 2);
                        // Takes the plain average of the three channels with a midpoint cut-off.
                        // For example, (200 + 100 + 60) / 3 = 120 counts as dark and prints, while
                        // (200 + 150 + 60) / 3 = 136 stays blank. Alpha is not read, so a
                        // transparent pixel counts by its colour values.
                        int lum = (rr + gg + b) / 3;
                        if (lum < 128)
                        {
                            // Bits are packed most significant first: x = 10 lands in byte 1 of
                            // its row with mask 0x80 >> 2 = 0x20.
                            int idx = y * rowBytes + (x >> 3);
                            int mask = 0x80 >> (x & 7);
                            raster[idx] &= (byte)~mask;
                        }
                    }
            }
            finally { bitmap.UnlockBits(data); }

            using (var ms = new MemoryStream())
            {
                // The header sets the label size in millimetres, a 2 mm gap between labels, a
                // fixed speed and density, and clears the image buffer. BITMAP then places the
                // raster at the top-left corner, taking the width in bytes and the height in dots.
                // The raw bytes follow the last comma with no separator.
                WriteText(ms, "SIZE " + mmW + " mm," + mmH + " mm\r\n");
                WriteText(ms, "GAP 2 mm,0 mm\r\n");
                WriteText(ms, "SPEED 3\r\n");
                WriteText(ms, "DENSITY 12\r\n");
                WriteText(ms, "DIRECTION 1\r\n");
                WriteText(ms, "REFERENCE 0,0\r\n");
                WriteText(ms, "CLS\r\n");
                WriteText(ms, "BITMAP 0,0," + rowBytes + "," + h + ",0,");
                ms.Write(raster, 0, raster.Length);
                // The line break ends the binary block before PRINT, which receives the copy count
                // as its first argument.
                WriteText(ms, "\r\nPRINT " + copies + ",1\r\n");
                return ms.ToArray();
            }
        }

        static void WriteText(Stream ms, string text)
        {
            // Commands are encoded as ASCII. Only digits and fixed keywords pass through here, so
            // no character is lost in encoding.
            byte[] b = Encoding.ASCII.GetBytes(text);
            ms.Write(b, 0, b.Length);
        }
    }

    internal static class LptEscPos
    {
        /// <summary>
        /// Wraps the raster between ESC @, which resets the printer, and ESC d with 4, which feeds
        /// four lines after the image. The job is then written straight to the port.
        /// </summary>
        public static void PrintBitmap(Bitmap bmp, string portName)
        {
            if (bmp == null) return;
            byte[] raster = EscPosRaster.FromBitmap(bmp);
            var job = new System.Collections.Generic.List<byte>();
            job.Add(0x1B); job.Add(0x40);
            job.AddRange(raster);
            job.Add(0x1B); job.Add(0x64); job.Add(0x04);
            LptRaw.Write(portName, job.ToArray());
        }
    }

    internal static class LptRaw
    {
        const uint GenericWrite = 0x40000000;
        const uint OpenExisting = 3;
        const uint FileShareWrite = 0x00000002;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security,
            uint disp, uint flags, IntPtr tmpl);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(IntPtr handle, byte[] buffer, int size, out int written, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Writes a whole job to a port device in one WriteFile call. The name is normalised:
        /// "LPT1:" loses its colon and gains the device prefix, giving \\.\LPT1, while a name
        /// already starting with \\.\ is kept. Null or empty data returns without opening the port.
        /// </summary>
        public static void Write(string port, byte[] data)
        {
            if (data == null || data.Length == 0) return;
            string name = (port ?? "").Trim();
            if (name.EndsWith(":")) name = name.Substring(0, name.Length - 1);
            if (!name.StartsWith(@"\\.\", StringComparison.Ordinal)) name = @"\\.\" + name;
            // OPEN_EXISTING only opens a device that is already present. CreateFile reports
            // failure with INVALID_HANDLE_VALUE (-1), which the negative check catches, and the
            // Win32 error code is thrown.
            IntPtr h = CreateFile(name, GenericWrite, FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (h == IntPtr.Zero || h.ToInt64() < 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The handle is closed in every case, including when the write fails and throws.
            try
            {
                int written;
                if (!WriteFile(h, data, data.Length, out written, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { CloseHandle(h); }
        }
    }

    internal static class EscPosRaster
    {
        public static byte[] FromBitmap(Bitmap source)
        {
            // Clamps the width in steps: anything wider than 576 becomes 576, 385 to 576 becomes
            // 384, and 384 or less stays. A 500 × 300 source gives ratio 384 / 500 = 0.768 and
            // height (int)(300 × 0.768) = 230. The height never drops below 1.
            int width = source.Width > 576 ? 576 : (source.Width > 384 ? 384 : source.Width);
            float ratio = width / (float)source.Width;
            int height = Math.Max(1, (int)(source.Height * ratio));
            using (var bmp = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // Redraws the image on a white canvas so that transparent areas come out
                    // blank.
                    g.Clear(Color.White);
                    g.DrawImage(source, 0, 0, width, height);
                    int xBytes = (width + 7) / 8;
                    var list = new System.Collections.Generic.List<byte>();
                    // The GS v 0 header carries a zero mode byte, then the width in bytes and the
                    // height in dots, each as a low byte followed by a high byte. For a 384-dot
                    // width, xBytes = 48 gives 48, 0; a height of 600 gives 600 % 256 = 88 and 600
                    // / 256 = 2.
                    list.Add(0x1D); list.Add(0x76); list.Add(0x30); list.Add(0x00);
                    list.Add((byte)(xBytes % 256)); list.Add((byte)(xBytes / 256));
                    list.Add((byte)(height % 256)); list.Add((byte)(height / 256));
                    for (int y = 0; y < height; y++)
                        for (int xb = 0; xb < xBytes; xb++)
                        {
                            byte value = 0;
                            // Bits are packed most significant first, with 1 meaning print. Bits
                            // past the image width in a row's last byte stay 0, so they print
                            // nothing.
                            for (int bit = 0; bit < 8; bit++)
                            {
                                int x = xb * 8 + bit;
                                if (x >= width) break;
                                Color c = bmp.GetPixel(x, y);
                                // A pixel prints unless its channel sum reaches 620 out of 765, so
                                // only near-white stays blank. Light greys produced by the smooth
                                // resize above still print.
                                if (c.R + c.G + c.B < 620) value |= (byte)(0x80 >> bit);
                            }
                            list.Add(value);
                        }
                    return list.ToArray();
                }
            }
        }
    }

    internal static class RawPrinter
    {
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool StartDocPrinter(IntPtr hPrinter, int level, DOCINFOW di);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Matches the Win32 DOC_INFO_1 layout used with level 1 in StartDocPrinter. Declared as a
        /// class, it is passed by reference, which gives the pointer the API takes. The output file
        /// is left null, so the job goes to the printer itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DOCINFOW
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        /// <summary>
        /// Sends a cash-drawer pulse command (ESC p) to the receipt printer. On a parallel port any
        /// error is swallowed; through the spooler, exceptions from Send reach the caller. A blank
        /// printer name does nothing.
        /// </summary>
        public static void KickDrawer(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return;
            byte[] pulse = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
            if (DocPrinter.IsLptPort(printerName))
            {
                try { LptRaw.Write(printerName, pulse); } catch { }
                return;
            }
            Send(printerName, pulse);
        }

        /// <summary>
        /// Spooler path for raw bytes. The calls nest in this order: OpenPrinter, StartDocPrinter,
        /// StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter, ClosePrinter. The two
        /// finally blocks end the document and close the printer on any failure after each was
        /// opened. Null or empty data returns before the printer is opened.
        /// </summary>
        public static void Send(string printerName, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return;
            IntPtr h;
            if (!OpenPrinter(printerName, out h, IntPtr.Zero))
            {
                int err = Marshal.GetLastWin32Error();
                throw new InvalidOperationException(
                    Lang.L("无法打开打印机（请检查价签机名称与驱动是否支持 RAW TSPL）：", "無法開啟打印機（請檢查價籤機名稱與驅動是否支援 RAW TSPL）：", "Cannot open label printer (use a TSPL-capable driver with RAW): ") + printerName + " (" + err + ")");
            }
            try
            {
                var di = new DOCINFOW();
                di.pDocName = "DalriBexLabel";
                // The RAW data type tells the spooler to pass the bytes to the printer unchanged
                // rather than render them through the driver. A queue that cannot take RAW fails
                // at StartDocPrinter.
                di.pDataType = "RAW";
                if (!StartDocPrinter(h, 1, di))
                {
                    int de = Marshal.GetLastWin32Error();
                    throw new InvalidOperationException(
                        Lang.L("打印机拒绝 RAW 数据（驱动可能把小票当图片打印，请换成标签机专用驱动或勾选直接打印到打印机）", "打印機拒絕 RAW 資料（驅動可能把小票當圖片打印，請換標籤機驅動或勾選直接打印到打印機）", "Printer rejected RAW job — use the label printer driver or disable spooler rendering") + " (" + de + ")");
                }
                try {
                    if (!StartPagePrinter(h)) throw new InvalidOperationException(Lang.L("开始打印页失败", "開始打印頁失敗", "StartPagePrinter failed"));
                    int written;
                    // A short write counts as a failure just as a false return does, so the job is
                    // not ended normally with bytes missing.
                    if (!WritePrinter(h, bytes, bytes.Length, out written) || written != bytes.Length)
                    {
                        int ge = Marshal.GetLastWin32Error();
                        throw new InvalidOperationException(Lang.L("写入打印机失败", "寫入打印機失敗", "WritePrinter failed") + " (" + ge + ")");
                    }
                    EndPagePrinter(h);
                } finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }
    }
}
