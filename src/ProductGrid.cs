/*
 * Shows products as a paged grid of clickable tiles and reports clicks and page changes through
 * its two events. The number of tiles per page comes from the client size and the UI scale, so
 * Columns, Rows and Cell are recomputed on every paint, hit test and resize rather than cached.
 * The page number and the hover and pressed indices are shared state; the indices are absolute
 * positions in Items, and changing them invalidates the control so that OnPaint redraws from that
 * state. A click counts only when press and release land on the same tile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    internal sealed class ProductGrid : Control
    {
        /// <summary>
        /// Space in pixels between tiles, also used as each tile's inner padding. Unlike the
        /// minimum tile size, it is not multiplied by the UI scale.
        /// </summary>
        const int Gap = 12;
        public event Action<Product> ItemActivated;
        public event Action PageChanged;
        public List<Product> Items = new List<Product>();
        /// <summary>
        /// hover and pressed are absolute indices into Items, or -1 for none. page is zero-based.
        /// </summary>
        int page, hover = -1, pressed = -1;

        public ProductGrid()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so clicking the grid does not move keyboard focus to it.
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardDoubleClick, false);
            BackColor = Theme.Page;
        }

        public int Page { get { return page; } }
        public int PageCount
        {
            get
            {
                int per = CellsPerPage();
                // Ceiling division with a floor of one page. For example, 45 items at 20 per page
                // give (45 + 19) / 20 = 3 pages, and an empty list still reports 1, so page 0
                // stays valid.
                return per <= 0 || Items.Count == 0 ? 1 : (Items.Count + per - 1) / per;
            }
        }

        public void NextPage() { GoTo(page + 1); }
        public void PrevPage() { GoTo(page - 1); }
        void GoTo(int target)
        {
            // Clamps the target into 0 to PageCount - 1. As a result, Next on the last page and
            // Prev on the first do nothing, and PageChanged fires only on a real move. Hover is
            // cleared because the index under the mouse would now point at a tile on another page.
            target = Math.Max(0, Math.Min(PageCount - 1, target));
            if (target == page) return;
            page = target; hover = -1;
            Invalidate();
            if (PageChanged != null) PageChanged();
        }

        public void SetItems(List<Product> items)
        {
            // Replacing the list returns to the first page and raises PageChanged even when the
            // count is unchanged. A null argument becomes an empty list, so this call never leaves
            // Items null.
            Items = items ?? new List<Product>();
            page = 0; hover = -1;
            Invalidate();
            if (PageChanged != null) PageChanged();
        }

        int MinTileW { get { return (int)(150 * AppState.UiScale); } }
        int MinTileH { get { return (int)(112 * AppState.UiScale); } }

        /// <summary>
        /// Counts how many minimum-size tiles fit with a gap between each pair; adding one Gap to
        /// the width treats every tile as owning a trailing gap. At 800 px and scale 1, (800 + 12)
        /// / (150 + 12) = 5 columns. At least one column is kept even when the control is narrower
        /// than a tile.
        /// </summary>
        int Columns() { return Math.Max(1, (ClientSize.Width + Gap) / (MinTileW + Gap)); }
        int Rows() { return Math.Max(1, (ClientSize.Height + Gap) / (MinTileH + Gap)); }
        int CellsPerPage() { return Columns() * Rows(); }

        Rectangle Cell(int local)
        {
            int cols = Columns(), rows = Rows();
            int w = (ClientSize.Width - Gap * (cols - 1)) / cols;
            // Tiles stretch to share the width equally, but their height is capped at 150 scaled
            // pixels, so a tall control leaves space below the last row. For example, 800 × 500 at
            // scale 1 gives 5 columns of (800 - 48) / 5 = 150 px and (512 / 124 =) 4 rows of
            // min(150, (500 - 36) / 4) = 116 px.
            int h = Math.Min((int)(150 * AppState.UiScale), (ClientSize.Height - Gap * (rows - 1)) / rows);
            int col = local % cols, row = local / cols;
            return new Rectangle(col * (w + Gap), row * (h + Gap), w, h);
        }

        /// <summary>
        /// Tests only the tiles of the current page and returns the absolute Items index. Gaps,
        /// empty cells and blank space give -1.
        /// </summary>
        int Hit(Point pt)
        {
            int per = CellsPerPage();
            int start = page * per;
            int end = Math.Min(Items.Count, start + per);
            for (int i = start; i < end; i++)
                if (Cell(i - start).Contains(pt)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = Hit(e.Location);
            // The cursor and the repaint change only when the mouse crosses onto a different tile
            // or off all tiles.
            if (h != hover)
            {
                hover = h;
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }
        /// <summary>
        /// Leaving the control clears both the hover and any press in progress, so the next release
        /// cannot match an earlier press.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; pressed = -1; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { pressed = Hit(e.Location); Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int h = Hit(e.Location);
            int was = pressed;
            pressed = -1;
            Invalidate();
            // Activation needs a left-button release on the same tile that was pressed. Only the
            // two end points are compared, so moving off that tile and back within the control
            // still counts.
            if (e.Button == MouseButtons.Left && h >= 0 && h == was && h < Items.Count && ItemActivated != null)
                ItemActivated(Items[h]);
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Wheel down (negative delta) goes to the next page and wheel up to the previous one.
            // Each wheel event moves exactly one page, whatever the size of its delta.
            if (e.Delta < 0) NextPage(); else if (e.Delta > 0) PrevPage();
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A resize changes how many tiles fit on a page, so the page is pulled back when it
            // now lies past the last one. PageChanged is raised on every resize so listeners see
            // the new PageCount even when the page stays the same.
            int last = PageCount - 1;
            if (page > last) page = Math.Max(0, last);
            Invalidate();
            if (PageChanged != null) PageChanged();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            // With an empty list, draws a centred icon and message in place of tiles and returns.
            if (Items.Count == 0)
            {
                var box = new Rectangle(0, ClientSize.Height / 2 - 60, ClientSize.Width, 120);
                UiIcons.Draw(g, "grid", new Rectangle(ClientSize.Width / 2 - 20, box.Y, 40, 40), Theme.Subtle);
                using (var f = Theme.FontOf(11f))
                    Theme.Text(g, Lang.T("win_none"), f, Theme.Muted,
                        new Rectangle(24, box.Y + 52, ClientSize.Width - 48, 48),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
                return;
            }
            int per = CellsPerPage();
            int start = page * per;
            int end = Math.Min(Items.Count, start + per);
            // The four fonts are made once per paint, shared by every tile on the page, and
            // disposed when the loop ends.
            using (var titleFont = Theme.FontOf(10.5f, FontStyle.Bold))
            using (var priceF = Theme.FontOf(12.5f, FontStyle.Bold))
            using (var smallF = Theme.FontOf(8.5f, FontStyle.Bold))
            using (var monoF = Theme.FontOf(13f, FontStyle.Bold))
                for (int i = start; i < end; i++)
                    PaintTile(g, Items[i], Cell(i - start), i == hover, i == pressed, titleFont, priceF, smallF, monoF);
        }

        void PaintTile(Graphics g, Product p, Rectangle rect, bool isHover, bool isDown, Font titleFont, Font priceFont, Font smallFont, Font monoFont)
        {
            Color border = isDown ? Theme.Blue : isHover ? Theme.LineStrong : Theme.Line;
            Color back = isDown ? Theme.BlueSoft : Theme.Card;
            // Insets the rectangle by half a pixel so the one-pixel border falls on whole pixels
            // instead of straddling two.
            Theme.FillRound(g, back, border, new RectangleF(rect.X + 0.5f, rect.Y + 0.5f, rect.Width - 1, rect.Height - 1), 10);

            int pad = Gap;
            // The thumbnail side is at most 44 px and shrinks on short tiles: a 116 px tile gives
            // min(44, 52) = 44, and an 80 px tile gives min(44, 34) = 34.
            int imgSize = Math.Min(44, rect.Height / 2 - 6);
            var img = new Rectangle(rect.X + pad, rect.Y + pad, imgSize, imgSize);
            var bg = ImageCache.Get(p.ImageUrl, this);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (bg != null)
            {
                // Save and Restore put back the clip and interpolation set for the rounded
                // thumbnail, so the title, the price and the following tiles are drawn unclipped.
                var st = g.Save();
                using (var path = Theme.Round(img, 8))
                {
                    g.SetClip(path);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bg, Fit(bg.Size, img));
                }
                g.Restore(st);
            }
            else
            {
                // Without an image, the tile shows the title's first character, upper-cased, over
                // a faint tint (alpha 28) of a colour picked from the title. An empty title shows
                // "?".
                Color dot = Theme.Accent(p.Title);
                Theme.FillRound(g, Color.FromArgb(28, dot), Color.Transparent, img, 8);
                string ch = string.IsNullOrEmpty(p.Title) ? "?" : p.Title.Substring(0, 1).ToUpperInvariant();
                Theme.Text(g, ch, monoFont, dot, img, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            int tx = img.Right + 10;
            var titleRect = new Rectangle(tx, rect.Y + pad - 2, rect.Right - pad - tx, Math.Max(imgSize + 4, 40));
            Theme.Text(g, p.DisplayTitle, titleFont, Theme.Ink, titleRect,
                TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);

            // The price text is parsed and re-formatted through Money, so every tile shows one
            // money format whatever text the product carries.
            string price = Money.Show(Money.Parse(p.Price));
            bool byWeight = p.OnlineType == "weight";
            int priceH = priceFont.Height;
            var priceRect = new Rectangle(rect.X + pad, rect.Bottom - pad - priceH, rect.Width - pad * 2, priceH);
            Theme.Text(g, price, priceFont, Theme.Ink, priceRect, TextFormatFlags.VerticalCenter);
            // Weighed goods get a unit suffix placed just past the measured width of the price,
            // defaulting to kg when the product has no unit. They also get a badge at the right
            // end of the price row.
            if (byWeight)
            {
                string unit = "/" + (string.IsNullOrEmpty(p.Unit) ? "kg" : p.Unit);
                int pw = TextRenderer.MeasureText(g, price, priceFont, Size.Empty, TextFormatFlags.NoPadding).Width;
                using (var small = Theme.FontOf(9.5f))
                    Theme.Text(g, unit, small, Theme.Muted, new Rectangle(priceRect.X + pw + 2, priceRect.Y + 2, 60, priceH), TextFormatFlags.VerticalCenter);
                Badge(g, Lang.T("win_badge_weight"), smallFont, Theme.Warn, Theme.WarnSoft, rect, pad, priceRect);
            }
        }

        static void Badge(Graphics g, string text, Font font, Color fore, Color back, Rectangle rect, int pad, Rectangle priceRect)
        {
            var size = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding);
            // The pill is the text width plus 6 px on each side and 20 px tall. It is vertically
            // centred on the price row and aligned to the tile's right padding, and a radius of
            // half its height rounds both ends fully.
            var r = new Rectangle(rect.Right - pad - size.Width - 12, priceRect.Y + (priceRect.Height - 20) / 2, size.Width + 12, 20);
            Theme.FillRound(g, back, Color.Transparent, r, 10);
            Theme.Text(g, text, font, fore, r, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Cover scaling: the larger of the two ratios fills the box on both axes, and the overflow
        /// is centred and left to the caller's clip. A 200 × 100 image in a 44 × 44 box scales by
        /// max(0.22, 0.44) = 0.44 to 88 × 44, placed at x offset (44 - 88) / 2 = -22. A zero or
        /// negative image size returns the box unchanged.
        /// </summary>
        static Rectangle Fit(Size img, Rectangle box)
        {
            if (img.Width <= 0 || img.Height <= 0) return box;
            float scale = Math.Max((float)box.Width / img.Width, (float)box.Height / img.Height);
            int w = (int)(img.Width * scale), h = (int)(img.Height * scale);
            return new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
        }
    }
}
