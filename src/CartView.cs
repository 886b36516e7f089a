using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    // The register's cart: the cart lines, or the last sale's lines while it is still on screen.
    internal sealed class CartView : PaintedControl
    {
        public event Action<CartLine, int> QtyStep;
        public event Action<CartLine> LineActivated;
        private string selectedKey = "";
        private int offset;
        private DateTime lastClick = DateTime.MinValue;
        private string lastKey = "";

        public CartView() { BackColor = Theme.Card; }

        /// <summary>
        /// The row height follows the UI scale, and every hit test and scroll uses it.
        /// </summary>
        private int RowH { get { return S(68); } }

        private static IList<CartLine> Lines()
        {
            // While a sold order is under review, the snapshot is shown instead of the empty cart.
            // Selection highlight and the − and + buttons are off.
            if (AppState.SoldReviewActive) return AppState.SoldLines;
            return AppState.Cart;
        }

        public string SelectedKey
        {
            get { return selectedKey; }
            set { selectedKey = value ?? ""; Invalidate(); }
        }

        public void Select(string key)
        {
            SelectedKey = key;
            IList<CartLine> lines = Lines();
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Key == selectedKey) ScrollTo(i);
        }

        public void MoveSelection(int delta)
        {
            IList<CartLine> lines = Lines();
            if (lines.Count == 0) return;
            int at = -1;
            for (int i = 0; i < lines.Count; i++) if (lines[i].Key == selectedKey) at = i;
            // With nothing selected, the last line is picked. Otherwise the move stops at either
            // end.
            at = Math.Max(0, Math.Min(lines.Count - 1, at < 0 ? lines.Count - 1 : at + delta));
            Select(lines[at].Key);
        }

        public void RefreshLines()
        {
            // The offset is clamped again because the list may have shrunk since the last scroll.
            offset = Math.Max(0, Math.Min(offset, MaxOffset()));
            Invalidate();
        }

        /// <summary>
        /// This is content height minus view height, and never below zero.
        /// </summary>
        private int MaxOffset() { return Math.Max(0, Lines().Count * RowH - ClientSize.Height); }

        private void ScrollTo(int i)
        {
            int y = i * RowH;
            if (y < offset) offset = y;
            // The view scrolls just far enough to show the whole row.
            if (y + RowH > offset + ClientSize.Height) offset = y + RowH - ClientSize.Height;
            offset = Math.Max(0, Math.Min(offset, MaxOffset()));
            Invalidate();
        }

        // The − and + buttons of a row, shown on the selected one.
        private Rectangle Minus(Rectangle row) { return new Rectangle(row.Right - S(224), row.Y + (row.Height - S(30)) / 2, S(30), S(30)); }
        private Rectangle Plus(Rectangle row) { return new Rectangle(row.Right - S(154), row.Y + (row.Height - S(30)) / 2, S(30), S(30)); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch (delta 120) scrolls one row.
            offset = Math.Max(0, Math.Min(MaxOffset(), offset - e.Delta * RowH / 120));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            IList<CartLine> lines = Lines();
            int i = (e.Y + offset) / RowH;
            if (i < 0 || i >= lines.Count) return;
            CartLine line = lines[i];
            Rectangle row = new Rectangle(0, i * RowH - offset, ClientSize.Width, RowH);
            // The − and + buttons are hit-tested only on the selected row, and not during review.
            if (line.Key == selectedKey && !AppState.SoldReviewActive)
            {
                if (Minus(row).Contains(e.Location)) { if (QtyStep != null) QtyStep(line, -1); return; }
                if (Plus(row).Contains(e.Location)) { if (QtyStep != null) QtyStep(line, +1); return; }
            }
            DateTime now = DateTime.UtcNow;
            // Double clicks are detected here from two clicks on the same line within the system
            // double-click time.
            bool twice = line.Key == lastKey && (now - lastClick).TotalMilliseconds <= SystemInformation.DoubleClickTime;
            lastClick = now;
            lastKey = line.Key;
            SelectedKey = line.Key;
            if (twice && LineActivated != null)
            {
                // The last key is cleared so a third quick click does not activate the line again.
                lastKey = "";
                LineActivated(line);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            IList<CartLine> lines = Lines();
            if (lines.Count == 0)
            {
                int mid = ClientSize.Height / 2;
                UiIcons.Draw(g, "cart", new Rectangle(ClientSize.Width / 2 - 22, mid - 52, 44, 44), Theme.Subtle);
                using (Font f = Theme.FontOf(11f))
                    Theme.Text(g, Lang.T("win_cart_empty"), f, Theme.Muted, new Rectangle(16, mid, ClientSize.Width - 32, 32),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            bool review = AppState.SoldReviewActive;
            using (Font title = Theme.FontOf(11.5f, FontStyle.Bold))
            using (Font sub = Theme.FontOf(9.5f))
            using (Font money = Theme.FontOf(12.5f, FontStyle.Bold))
            using (Font qtyFont = Theme.FontOf(11f, FontStyle.Bold))
            using (Pen rule = new Pen(Theme.Line))
                for (int i = offset / RowH; i < lines.Count; i++)
                {
                    Rectangle r = new Rectangle(0, i * RowH - offset, ClientSize.Width, RowH);
                    if (r.Y > ClientSize.Height) break;
                    CartLine c = lines[i];
                    bool sel = c.Key == selectedKey && !review;
                    if (sel)
                    {
                        using (SolidBrush b = new SolidBrush(Theme.BlueSoft)) g.FillRectangle(b, r);
                        using (SolidBrush b = new SolidBrush(Theme.Blue)) g.FillRectangle(b, r.X, r.Y, 3, r.Height);
                    }
                    g.DrawLine(rule, S(16), r.Bottom - 1, r.Right - S(16), r.Bottom - 1);

                    string qty = c.OnlineType == "weight"
                        ? c.Weight + " kg × " + Money.Show(c.UnitPrice)
                        : c.Qty + " × " + Money.Show(c.UnitPrice);
                    if (c.Discount > 0 && c.Discount < 100) qty += "   ·   " + DiscountDialog.Caption(c.Discount);
                    // The selected row reserves extra width on the right for the − and + buttons.
                    int right = sel ? S(234) : S(130);
                    int half = r.Height / 2;
                    Theme.Text(g, c.Title, title, review ? Theme.Muted : Theme.Ink,
                        new Rectangle(S(20), r.Y + 6, r.Width - right - S(20), half - 6),
                        TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                    Theme.Text(g, qty, sub, c.Discount < 100 ? Theme.Danger : Theme.Muted,
                        new Rectangle(S(20), r.Y + half + 2, r.Width - right - S(20), half - 6), TextFormatFlags.EndEllipsis);
                    Theme.Text(g, Money.Show(c.LineTotal), money, review ? Theme.Muted : Theme.Ink,
                        new Rectangle(r.Right - S(124), r.Y, S(104), r.Height),
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    if (!sel) continue;
                    Rectangle minus = Minus(r), plus = Plus(r);
                    Theme.FillRound(g, Theme.Card, Theme.LineStrong, minus, minus.Height / 2f);
                    Theme.FillRound(g, Theme.Card, Theme.LineStrong, plus, plus.Height / 2f);
                    UiIcons.Draw(g, "minus", Rectangle.Inflate(minus, -S(7), -S(7)), Theme.Ink2);
                    UiIcons.Draw(g, "plus", Rectangle.Inflate(plus, -S(7), -S(7)), Theme.Ink2);
                    string n = c.OnlineType == "weight" ? c.Weight : c.Qty.ToString();
                    Theme.Text(g, n, qtyFont, Theme.Ink, new Rectangle(minus.Right, r.Y, plus.Left - minus.Right, r.Height),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
        }
    }
}
