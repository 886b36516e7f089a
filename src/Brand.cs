/*
 * Supplies the window icon and two logo images, each loaded once and kept in a static cache. The
 * icon comes from the running executable. The logos come from embedded resources through LoadRaw,
 * and CropOpaque then trims their transparent margin so the mark fills its space. Failures are
 * logged or turned into null, and a null result is not cached, so the next call tries again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    internal static class Brand
    {
        private static Image colorCached;
        private static Image whiteCached;
        private static Icon appIconCached;

        /// <summary>
        /// Icon of the running executable, cached after the first call.
        /// </summary>
        public static Icon AppIcon()
        {
            if (appIconCached != null) return appIconCached;
            try
            {
                string exe = System.Windows.Forms.Application.ExecutablePath;
                if (string.IsNullOrEmpty(exe)) return null;
                using (Icon ico = Icon.ExtractAssociatedIcon(exe))
                {
                    // The icon from ExtractAssociatedIcon is disposed by the using block, so a
                    // clone is kept instead.
                    if (ico != null) appIconCached = (Icon)ico.Clone();
                }
            }
            catch (Exception ex)
            {
                AppState.Log("icon " + ex.Message);
            }
            return appIconCached;
        }

        public static void ApplyFormIcon(System.Windows.Forms.Form form)
        {
            if (form == null) return;
            try
            {
                Icon ico = AppIcon();
                // A null icon leaves the form's existing icon unchanged.
                if (ico != null) form.Icon = ico;
            }
            catch (Exception ex)
            {
                AppState.Log("icon " + ex.Message);
            }
        }

        /// <summary>
        /// DalriBex full-color logo on transparent/light background.
        /// </summary>
        public static Image ColorLogo()
        {
            if (colorCached != null) return colorCached;
            colorCached = CropOpaque(LoadRaw("brand.dalribex-color.png"), true);
            return colorCached;
        }

        /// <summary>
        /// White mark on transparent for dark sidebars.
        /// </summary>
        public static Image WhiteLogo()
        {
            if (whiteCached != null) return whiteCached;
            whiteCached = CropOpaque(LoadRaw("brand.dalribex-white.png"), false);
            return whiteCached;
        }

        private static Image LoadRaw(string name)
        {
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                if (s == null)
                    s = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.posvoxlogo.png");
                if (s == null) return null;
                // Image.FromStream needs its stream to stay open for the image's lifetime, so the
                // resource is copied into a MemoryStream that the image keeps.
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                s.Dispose();
                ms.Position = 0;
                return Image.FromStream(ms);
            }
            catch { return null; }
        }

        /// <summary>
        /// Crop transparent padding; color art skips near-white pixels.
        /// </summary>
        private static Image CropOpaque(Image src, bool skipWhite = true)
        {
            if (src == null) return null;
            try
            {
                using (Bitmap bmp = new Bitmap(src))
                {
                    int minX = bmp.Width, minY = bmp.Height, maxX = 0, maxY = 0;
                    bool found = false;
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        for (int x = 0; x < bmp.Width; x++)
                        {
                            Color c = bmp.GetPixel(x, y);
                            // Pixels with alpha below 16 count as transparent, and for color art,
                            // pixels with every channel above 248 also count as background.
                            if (c.A < 16) continue;
                            if (skipWhite && c.R > 248 && c.G > 248 && c.B > 248) continue;
                            found = true;
                            if (x < minX) minX = x;
                            if (y < minY) minY = y;
                            if (x > maxX) maxX = x;
                            if (y > maxY) maxY = y;
                        }
                    }
                    // With no content pixel found, an uncropped copy is returned.
                    if (!found) return new Bitmap(src);
                    // The box is widened by 2 pixels on each side and clamped to the image; for a
                    // 200 by 100 image with content from x 10 to 150 and y 20 to 80, the crop is x
                    // 8, y 18, 145 wide and 65 high.
                    minX = Math.Max(0, minX - 2);
                    minY = Math.Max(0, minY - 2);
                    maxX = Math.Min(bmp.Width - 1, maxX + 2);
                    maxY = Math.Min(bmp.Height - 1, maxY + 2);
                    Rectangle r = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
                    return bmp.Clone(r, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                }
            }
            catch { return new Bitmap(src); }
        }
    }
}
