/*
 * Draws a fixed set of line icons designed on a 24-unit grid, plus a few owner-drawn WinForms
 * controls that use them. UiIcons.Draw saves the Graphics state, moves and scales the 24-unit
 * design box to fit the target rectangle, builds a round-capped 1.8-unit pen and a brush of the
 * same colour, and hands them with the lowercased kind to Paint. Make renders the same drawing
 * into a new transparent bitmap. PaintedControl gives its subclasses double-buffered user painting
 * and S for scaling pixel sizes by AppState.UiScale. Chip paints a pill with a dot and a label,
 * and ChipBar paints a row of pill items that scrolls by wheel or drag and reports clicks through
 * Picked. HeaderClock draws the "month" icon beside a time string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    // Iconset: 1.8px, round-cap, rounded-line, fill stejné barvy jako tah (ne šedá).
    internal static class UiIcons
    {
        /// <summary>
        /// Returns a new square bitmap holding one icon; the bitmap is not disposed here, only the
        /// Graphics used to draw into it.
        /// </summary>
        public static Image Make(string kind, int size, Color color)
        {
            Bitmap bitmap = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Clearing to transparent leaves every pixel outside the icon's strokes
                // see-through, so the image can sit on any background.
                g.Clear(Color.Transparent);
                Draw(g, kind, new Rectangle(0, 0, size, size), color);
            }
            return bitmap;
        }

        /// <summary>
        /// Fits the 24x24 design box to the smaller side of r, anchored at r's top-left. For a
        /// 48x32 rectangle, scale is 32/24 ≈ 1.33, so the icon fills the left 32x32 and the pen's
        /// 1.8 units become about 2.4 pixels. An empty or negative rectangle draws nothing.
        /// </summary>
        public static void Draw(Graphics g, string kind, Rectangle r, Color color)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            // The translate, scale and smoothing changes below are undone by the Restore after
            // drawing, so they do not leak into the caller's later painting.
            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(r.X, r.Y);
            float scale = Math.Min(r.Width, r.Height) / 24f;
            g.ScaleTransform(scale, scale);
            using (Pen pen = new Pen(color, 1.8f))
            using (SolidBrush brush = new SolidBrush(color))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // A null kind becomes an empty string and falls to Paint's default circle;
                // lowercasing lets "Close" and "close" pick the same case.
                Paint(g, (kind ?? "").ToLowerInvariant(), pen, brush);
            }
            g.Restore(state);
        }

        /// <summary>
        /// Strokes a rounded-rectangle outline built by Theme.Round, in the same 24-unit design
        /// coordinates as the other shapes; the path is disposed right after drawing.
        /// </summary>
        static void Rr(Graphics g, Pen pen, float x, float y, float w, float h, float rad)
        {
            using (GraphicsPath p = Theme.Round(new RectangleF(x, y, w, h), rad)) g.DrawPath(pen, p);
        }

        /// <summary>
        /// Every coordinate here is in the 24-unit design space set up by Draw, with (12,12) as the
        /// centre. An unknown kind draws a plain circle. Paired case labels such as wallet and
        /// recharge draw the same icon. Only label, wifi and server use the fill brush.
        /// </summary>
        static void Paint(Graphics g, string kind, Pen pen, Brush fill)
        {
            switch (kind)
            {
                case "close":
                    g.DrawLine(pen, 6, 6, 18, 18);
                    g.DrawLine(pen, 18, 6, 6, 18);
                    break;
                case "plus":
                    g.DrawLine(pen, 12, 5, 12, 19);
                    g.DrawLine(pen, 5, 12, 19, 12);
                    break;
                case "minus":
                    g.DrawLine(pen, 5, 12, 19, 12);
                    break;
                case "left":
                    g.DrawLines(pen, Pts(15, 5, 8, 12, 15, 19));
                    break;
                case "right":
                    g.DrawLines(pen, Pts(9, 5, 16, 12, 9, 19));
                    break;
                case "down":
                    g.DrawLines(pen, Pts(6, 9, 12, 15, 18, 9));
                    break;
                case "check":
                    g.DrawLines(pen, Pts(5, 12.5f, 10, 17.5f, 19, 7));
                    break;
                case "search":
                    g.DrawEllipse(pen, 4, 4, 13, 13);
                    g.DrawLine(pen, 15, 15, 20, 20);
                    break;
                case "scan":
                    g.DrawLines(pen, Pts(3, 8, 3, 4, 7, 4));
                    g.DrawLines(pen, Pts(17, 4, 21, 4, 21, 8));
                    g.DrawLines(pen, Pts(21, 16, 21, 20, 17, 20));
                    g.DrawLines(pen, Pts(7, 20, 3, 20, 3, 16));
                    g.DrawLine(pen, 7, 8, 7, 16);
                    g.DrawLine(pen, 10.5f, 8, 10.5f, 16);
                    g.DrawLine(pen, 13.5f, 8, 13.5f, 16);
                    g.DrawLine(pen, 17, 8, 17, 16);
                    break;
                case "settings":
                    g.DrawEllipse(pen, 8.5f, 8.5f, 7, 7);
                    // Eight gear spokes at 45° steps, each running from radius 6.5 to 9.5 around
                    // (12,12). For i = 2, a = π/2, so the spoke runs from (12,18.5) to (12,21.5).
                    // The outer circle drawn after the loop has radius 6.5, so the spokes start on
                    // its edge.
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        g.DrawLine(pen, 12 + (float)Math.Cos(a) * 6.5f, 12 + (float)Math.Sin(a) * 6.5f,
                                        12 + (float)Math.Cos(a) * 9.5f, 12 + (float)Math.Sin(a) * 9.5f);
                    }
                    g.DrawEllipse(pen, 5.5f, 5.5f, 13, 13);
                    break;
                case "label":
                    g.DrawPolygon(pen, Pts(3, 12, 11, 4, 20, 4, 20, 13, 12, 21));
                    g.FillEllipse(fill, 14.5f, 7.5f, 3, 3);
                    break;
                case "history":
                    g.DrawEllipse(pen, 3.5f, 3.5f, 17, 17);
                    g.DrawLines(pen, Pts(12, 7.5f, 12, 12, 15.5f, 14));
                    break;
                case "shift":
                    g.DrawLine(pen, 4, 8, 19, 8);
                    g.DrawLines(pen, Pts(15, 4, 19, 8, 15, 12));
                    g.DrawLine(pen, 20, 16, 5, 16);
                    g.DrawLines(pen, Pts(9, 12, 5, 16, 9, 20));
                    break;
                case "wallet":
                case "recharge":
                    Rr(g, pen, 3, 6, 18, 14, 3);
                    g.DrawLine(pen, 3, 10, 21, 10);
                    g.DrawLine(pen, 15, 15, 17.5f, 15);
                    g.DrawLines(pen, Pts(6, 6, 15, 3, 17, 6));
                    break;
                case "upload":
                    g.DrawLine(pen, 12, 16, 12, 4);
                    g.DrawLines(pen, Pts(7, 9, 12, 4, 17, 9));
                    g.DrawLines(pen, Pts(4, 15, 4, 20, 20, 20, 20, 15));
                    break;
                case "receipt":
                    g.DrawLines(pen, Pts(5, 3, 5, 21, 8, 19, 10.5f, 21, 13.5f, 19, 16, 21, 19, 19, 19, 3, 5, 3));
                    g.DrawLine(pen, 9, 8, 15, 8);
                    g.DrawLine(pen, 9, 12, 15, 12);
                    break;
                case "sync":
                    // GDI+ arc angles run clockwise from the positive x axis. Two 140° sweeps on
                    // the same circle leave two 40° gaps, where the arrowheads sit.
                    g.DrawArc(pen, 4, 4, 16, 16, 200, 140);
                    g.DrawArc(pen, 4, 4, 16, 16, 20, 140);
                    g.DrawLines(pen, Pts(19.5f, 3.5f, 19.5f, 8, 15, 8));
                    g.DrawLines(pen, Pts(4.5f, 20.5f, 4.5f, 16, 9, 16));
                    break;
                case "report":
                    g.DrawLine(pen, 4, 20, 20, 20);
                    g.DrawLine(pen, 7, 16, 7, 12);
                    g.DrawLine(pen, 12, 16, 12, 6);
                    g.DrawLine(pen, 17, 16, 17, 9);
                    break;
                case "month":
                    Rr(g, pen, 3.5f, 5, 17, 15.5f, 2.5f);
                    g.DrawLine(pen, 3.5f, 10, 20.5f, 10);
                    g.DrawLine(pen, 8, 3, 8, 7);
                    g.DrawLine(pen, 16, 3, 16, 7);
                    break;
                case "paidout":
                    Rr(g, pen, 2.5f, 6, 19, 12, 2);
                    g.DrawEllipse(pen, 9.5f, 9.5f, 5, 5);
                    // These strokes are only 0.2 units long, so with the pen's round caps they
                    // show as dots on each side of the coin.
                    g.DrawLine(pen, 6, 12, 6.2f, 12);
                    g.DrawLine(pen, 18, 12, 18.2f, 12);
                    break;
                case "lang":
                    g.DrawEllipse(pen, 3.5f, 3.5f, 17, 17);
                    g.DrawEllipse(pen, 8.5f, 3.5f, 7, 17);
                    g.DrawLine(pen, 3.5f, 12, 20.5f, 12);
                    break;
                case "discount":
                    g.DrawLine(pen, 18, 6, 6, 18);
                    g.DrawEllipse(pen, 5, 5, 4.5f, 4.5f);
                    g.DrawEllipse(pen, 14.5f, 14.5f, 4.5f, 4.5f);
                    break;
                case "stock":
                    g.DrawPolygon(pen, Pts(12, 3, 20, 7.5f, 20, 16.5f, 12, 21, 4, 16.5f, 4, 7.5f));
                    g.DrawLines(pen, Pts(4, 7.5f, 12, 12, 20, 7.5f));
                    g.DrawLine(pen, 12, 12, 12, 21);
                    break;
                case "currency":
                    g.DrawEllipse(pen, 3.5f, 3.5f, 17, 17);
                    g.DrawLines(pen, Pts(8.5f, 7.5f, 12, 12, 15.5f, 7.5f));
                    g.DrawLine(pen, 12, 12, 12, 17);
                    g.DrawLine(pen, 9, 13, 15, 13);
                    break;
                case "screen":
                    Rr(g, pen, 3, 4, 18, 12.5f, 2);
                    g.DrawLine(pen, 8, 20, 16, 20);
                    g.DrawLine(pen, 12, 16.5f, 12, 20);
                    break;
                case "setup":
                    g.DrawLine(pen, 5, 21, 5, 3);
                    g.DrawPolygon(pen, Pts(5, 4, 19, 4, 16, 8.5f, 19, 13, 5, 13));
                    break;
                case "goods":
                case "bag":
                    g.DrawPolygon(pen, Pts(5, 8, 19, 8, 18, 21, 6, 21));
                    g.DrawArc(pen, 8.5f, 3, 7, 8, 180, 180);
                    break;
                case "bell":
                case "pickup":
                    g.DrawLines(pen, Pts(6, 16, 6, 10.5f));
                    g.DrawArc(pen, 6, 4.5f, 12, 12, 180, 180);
                    g.DrawLine(pen, 18, 10.5f, 18, 16);
                    g.DrawLine(pen, 4, 16.5f, 20, 16.5f);
                    g.DrawLine(pen, 10, 20, 14, 20);
                    break;
                case "click":
                    g.DrawPolygon(pen, Pts(6, 4, 18, 12, 12.5f, 13.5f, 10, 19));
                    break;
                case "logout":
                    g.DrawLines(pen, Pts(10, 4, 5, 4, 5, 20, 10, 20));
                    g.DrawLine(pen, 10, 12, 20, 12);
                    g.DrawLines(pen, Pts(16, 8, 20, 12, 16, 16));
                    break;
                case "user":
                case "member":
                    g.DrawEllipse(pen, 8, 3.5f, 8, 8);
                    // Only the top half (180° to 360°) of this ellipse is drawn, which forms the
                    // shoulders beneath the head circle.
                    g.DrawArc(pen, 4, 14, 16, 14, 180, 180);
                    break;
                case "scale":
                    g.DrawLine(pen, 12, 4, 12, 19);
                    g.DrawLine(pen, 5, 7, 19, 7);
                    g.DrawLine(pen, 8, 19.5f, 16, 19.5f);
                    g.DrawLines(pen, Pts(3, 14, 5, 7.5f, 7, 14));
                    // Each 180° sweep starting at 0° is the lower half of its small ellipse,
                    // giving a bowl under each triangular hanger of the balance.
                    g.DrawArc(pen, 3, 11, 4, 6, 0, 180);
                    g.DrawLines(pen, Pts(17, 14, 19, 7.5f, 21, 14));
                    g.DrawArc(pen, 17, 11, 4, 6, 0, 180);
                    break;
                case "cart":
                    g.DrawLines(pen, Pts(2.5f, 4, 5, 4, 7.5f, 15, 18, 15, 20.5f, 7.5f, 6, 7.5f));
                    g.DrawEllipse(pen, 7.5f, 18, 2.5f, 2.5f);
                    g.DrawEllipse(pen, 15.5f, 18, 2.5f, 2.5f);
                    break;
                case "trash":
                    g.DrawLine(pen, 4, 6.5f, 20, 6.5f);
                    g.DrawLines(pen, Pts(9, 6.5f, 9.5f, 3.5f, 14.5f, 3.5f, 15, 6.5f));
                    g.DrawLines(pen, Pts(6, 6.5f, 7, 20.5f, 17, 20.5f, 18, 6.5f));
                    break;
                case "print":
                    g.DrawLines(pen, Pts(7, 8, 7, 3.5f, 17, 3.5f, 17, 8));
                    Rr(g, pen, 3.5f, 8, 17, 9, 2);
                    g.DrawRectangle(pen, 7, 14, 10, 6.5f);
                    break;
                case "pause":
                    Rr(g, pen, 4, 4, 16, 16, 3);
                    g.DrawLine(pen, 10, 9, 10, 15);
                    g.DrawLine(pen, 14, 9, 14, 15);
                    break;
                case "recall":
                    // A 290° sweep starting at 120° leaves a 70° gap on the left, where the
                    // arrowhead is drawn.
                    g.DrawArc(pen, 4, 4, 16, 16, 120, 290);
                    g.DrawLines(pen, Pts(3.5f, 9, 5, 13.5f, 9, 11.5f));
                    break;
                case "tag":
                    g.DrawPolygon(pen, Pts(3, 12, 11, 4, 20, 4, 20, 13, 12, 21));
                    g.DrawLine(pen, 13, 15, 16.5f, 8.5f);
                    break;
                case "box":
                    Rr(g, pen, 4, 4, 16, 16, 3);
                    g.DrawLine(pen, 9, 12, 15, 12);
                    g.DrawLine(pen, 12, 9, 12, 15);
                    break;
                case "nocode":
                    Rr(g, pen, 3, 5, 18, 14, 2);
                    g.DrawLine(pen, 7, 9, 7, 15);
                    g.DrawLine(pen, 10, 9, 10, 15);
                    // A diagonal stroke from bottom-left to top-right across the barcode outline.
                    g.DrawLine(pen, 4, 20, 20, 4);
                    break;
                case "expand":
                    g.DrawLines(pen, Pts(4, 9, 4, 4, 9, 4));
                    g.DrawLines(pen, Pts(15, 4, 20, 4, 20, 9));
                    g.DrawLines(pen, Pts(20, 15, 20, 20, 15, 20));
                    g.DrawLines(pen, Pts(9, 20, 4, 20, 4, 15));
                    break;
                case "grid":
                    Rr(g, pen, 4, 4, 6.5f, 6.5f, 1.5f);
                    Rr(g, pen, 13.5f, 4, 6.5f, 6.5f, 1.5f);
                    Rr(g, pen, 4, 13.5f, 6.5f, 6.5f, 1.5f);
                    Rr(g, pen, 13.5f, 13.5f, 6.5f, 6.5f, 1.5f);
                    break;
                case "coupon":
                    g.DrawPolygon(pen, Pts(3, 7, 21, 7, 21, 10, 19.5f, 12, 21, 14, 21, 17, 3, 17, 3, 14, 4.5f, 12, 3, 10));
                    g.DrawLine(pen, 14, 9, 14, 15);
                    break;
                case "wifi":
                    // Both arcs share the centre (12,15) and sweep 90° around straight up (225° to
                    // 315°); the filled dot is centred at (12,18) beneath them.
                    g.DrawArc(pen, 3, 6, 18, 18, 225, 90);
                    g.DrawArc(pen, 7, 10, 10, 10, 225, 90);
                    g.FillEllipse(fill, 10.5f, 16.5f, 3, 3);
                    break;
                case "lock":
                    Rr(g, pen, 5, 11, 14, 10, 2);
                    g.DrawArc(pen, 8, 4, 8, 10, 180, 180);
                    g.DrawLine(pen, 8, 9, 8, 11);
                    g.DrawLine(pen, 16, 9, 16, 11);
                    g.DrawLine(pen, 12, 15, 12, 17);
                    break;
                case "server":
                    Rr(g, pen, 4, 4, 16, 7, 2);
                    Rr(g, pen, 4, 13, 16, 7, 2);
                    g.FillEllipse(fill, 7f, 6.5f, 2, 2);
                    g.FillEllipse(fill, 7f, 15.5f, 2, 2);
                    break;
                case "shop":
                    g.DrawLine(pen, 4, 10, 20, 10);
                    g.DrawLine(pen, 5.5f, 5, 18.5f, 5);
                    g.DrawLine(pen, 5.5f, 5, 4, 10);
                    g.DrawLine(pen, 18.5f, 5, 20, 10);
                    Rr(g, pen, 5.5f, 10, 13, 10, 1);
                    g.DrawLine(pen, 10, 20, 10, 15);
                    g.DrawLine(pen, 14, 20, 14, 15);
                    g.DrawLine(pen, 10, 15, 14, 15);
                    break;
                default:
                    g.DrawEllipse(pen, 5, 5, 14, 14);
                    break;
            }
        }

        /// <summary>
        /// Turns a flat list x0, y0, x1, y1, … into points; Pts(15, 5, 8, 12, 15, 19) gives (15,5),
        /// (8,12), (15,19). Integer division drops an odd trailing value.
        /// </summary>
        static PointF[] Pts(params float[] v)
        {
            PointF[] output = new PointF[v.Length / 2];
            for (int i = 0; i < output.Length; i++) output[i] = new PointF(v[i * 2], v[i * 2 + 1]);
            return output;
        }
    }

    /// <summary>
    /// Base for controls that paint themselves entirely in OnPaint.
    /// </summary>
    internal abstract class PaintedControl : Control
    {
        protected PaintedControl()
        {
            // With UserPaint and AllPaintingInWmPaint, all drawing happens in OnPaint without a
            // separate background erase. Double buffering avoids flicker, and ResizeRedraw
            // repaints the whole control whenever its size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            // Clearing Selectable keeps these controls from taking focus. Clearing
            // StandardDoubleClick stops quick clicks from being turned into DoubleClick events.
            SetStyle(ControlStyles.StandardDoubleClick | ControlStyles.Selectable, false);
        }

        /// <summary>
        /// Scales a design pixel size by AppState.UiScale and truncates toward zero; with a scale
        /// of 1.25, S(6) gives 7 (from 7.5) and S(16) gives 20.
        /// </summary>
        protected int S(int px) { return (int)(px * AppState.UiScale); }
    }

    // Chip: barva tečky je jeho význam, text je popis. Read-only, ne klikatelný.
    internal sealed class Chip : PaintedControl
    {
        /// <summary>
        /// The three colours are public fields, so changing them does not repaint by itself; only a
        /// Text change invalidates (see OnTextChanged).
        /// </summary>
        public Color Dot = Theme.Ok;
        public Color Fore = Theme.Ink2;
        public Color Back = Theme.Soft;

        public Chip()
        {
            Font = Theme.FontOf(9.5f, FontStyle.Bold);
            Height = 30;
        }

        /// <summary>
        /// Width that fits the whole label: measured text plus 34 for the dot and padding. The text
        /// box starts at x = 26 and ends 4 pixels before the right edge. A label measuring 60
        /// pixels gives 94.
        /// </summary>
        public int Preferred()
        {
            return TextRenderer.MeasureText(Text ?? "", Font).Width + 34;
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's background makes the area outside the pill's rounded ends
            // blend into what is behind the chip. A radius of half the height gives fully round
            // ends.
            g.Clear(Ui.BackOf(Parent));
            Theme.FillRound(g, Back, Color.Transparent, new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(Dot))
                g.FillEllipse(brush, 12, Height / 2f - 4, 8, 8);
            Theme.Text(g, Text, Font, Fore, new Rectangle(26, 0, Width - 30, Height),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    // Horizontálně scrollovatelná řada čipů. Při posunu se okraje vyblednou přechodem do pozadí.
    internal sealed class ChipBar : PaintedControl
    {
        /// <summary>
        /// Picked carries the Key of the item released on. Items holds (Key = id, Value = visible
        /// label) pairs. rects is parallel to Items in unscrolled content coordinates and is
        /// rebuilt only during painting. offset is the horizontal scroll in pixels. dragX is the
        /// press position, or -1 when no press is active. dragOffset is the offset at the press,
        /// and dragged becomes true once movement passes the drag threshold.
        /// </summary>
        public event Action<string> Picked;
        public readonly List<KeyValuePair<string, string>> Items = new List<KeyValuePair<string, string>>();
        public string SelectedId = "";
        private readonly List<Rectangle> rects = new List<Rectangle>();
        private int hover = -1;
        private int offset;
        private int dragX = -1;
        private int dragOffset;
        private bool dragged;

        public ChipBar()
        {
            Font = Theme.FontOf(10.5f, FontStyle.Bold);
            BackColor = Theme.Page;
            Height = 40;
        }

        /// <summary>
        /// Copies the given pairs into Items and scrolls back to the start. A null selection is
        /// stored as an empty string.
        /// </summary>
        public void SetItems(List<KeyValuePair<string, string>> items, string selected)
        {
            Items.Clear();
            Items.AddRange(items);
            SelectedId = selected ?? "";
            offset = 0;
            Invalidate();
        }

        /// <summary>
        /// Lays out each item as label width + 32, at least 64, with an 8-pixel gap. Labels
        /// measuring 40 and 100 give a 72-wide rect at x 0 and a 132-wide rect at x 80, so ContentW
        /// is 212. A 20-pixel label still gets 64.
        /// </summary>
        void Measure(Graphics g)
        {
            rects.Clear();
            int x = 0;
            foreach (KeyValuePair<string, string> item in Items)
            {
                int w = TextRenderer.MeasureText(g, item.Value, Font, Size.Empty, TextFormatFlags.NoPadding).Width + 32;
                rects.Add(new Rectangle(x, 2, Math.Max(64, w), Height - 4));
                x += Math.Max(64, w) + 8;
            }
        }

        /// <summary>
        /// Right edge of the last rect, not counting a trailing gap. Because rects is filled in
        /// OnPaint, ContentW, MaxOffset and Hit reflect the layout of the last paint, and are 0, 0
        /// and -1 before the first paint.
        /// </summary>
        int ContentW { get { return rects.Count == 0 ? 0 : rects[rects.Count - 1].Right; } }
        /// <summary>
        /// Furthest scroll allowed: with content 212 wide in a control 150 wide, offset can go to
        /// 62; content that fits gives 0.
        /// </summary>
        int MaxOffset { get { return Math.Max(0, ContentW - Width); } }

        /// <summary>
        /// Returns the index of the item under x once scrolling is applied, or -1. Only the
        /// horizontal position is tested.
        /// </summary>
        int Hit(int x)
        {
            for (int i = 0; i < rects.Count; i++)
            {
                Rectangle r = rects[i];
                r.Offset(-offset, 0);
                if (x >= r.Left && x < r.Right) return i;
            }
            return -1;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch (delta 120) scrolls 60 pixels. Wheeling down gives a negative delta,
            // which raises offset and reveals items further right. The result is clamped to
            // 0..MaxOffset.
            offset = Math.Max(0, Math.Min(MaxOffset, offset - e.Delta / 2));
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While the left button is held after a press, moving more than 6 pixels makes it a
            // drag. From then on, offset follows the pointer: pressing at x 100 with offset 20 and
            // moving to 70 gives offset 50, clamped to MaxOffset.
            if (dragX >= 0 && e.Button == MouseButtons.Left)
            {
                if (Math.Abs(e.X - dragX) > 6) dragged = true;
                if (dragged) { offset = Math.Max(0, Math.Min(MaxOffset, dragOffset - (e.X - dragX))); Invalidate(); }
                // Returning here keeps the hover highlight and cursor unchanged while the button
                // is down.
                return;
            }
            int h = Hit(e.X);
            if (h != hover)
            {
                hover = h;
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = -1;
            Invalidate();
        }

        /// <summary>
        /// Records the press for any button, but MouseMove only turns it into a drag while the left
        /// button is held.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            dragX = e.X;
            dragOffset = offset;
            dragged = false;
        }

        /// <summary>
        /// A release that ended a drag selects nothing, and neither does any button other than
        /// left. Otherwise the item under the release point becomes selected and Picked fires, even
        /// when that item was already selected. The Items.Count check guards against rects and
        /// Items being out of step after SetItems.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            bool wasDrag = dragged;
            dragX = -1;
            dragged = false;
            if (wasDrag || e.Button != MouseButtons.Left) return;
            int h = Hit(e.X);
            if (h < 0 || h >= Items.Count) return;
            SelectedId = Items[h].Key;
            Invalidate();
            if (Picked != null) Picked(SelectedId);
        }

        /// <summary>
        /// Measuring on every paint keeps rects in line with the current items and font. Offset is
        /// clamped again because items or width may have shrunk since it was set. Chips lying
        /// wholly outside the visible width are skipped.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));
            Measure(g);
            offset = Math.Min(offset, MaxOffset);
            for (int i = 0; i < Items.Count; i++)
            {
                Rectangle r = rects[i];
                r.Offset(-offset, 0);
                if (r.Right < 0 || r.Left > Width) continue;
                bool on = Items[i].Key == SelectedId;
                // The fill is Theme.Dark for the selected chip and Theme.Card for all others,
                // hovered or not; hover shows only through the stronger border colour.
                Color fill = on ? Theme.Dark : i == hover ? Theme.Card : Theme.Card;
                Color line = on ? Theme.Dark : i == hover ? Theme.LineStrong : Theme.Line;
                // The half-pixel inset makes the one-pixel border fall on pixel centres, so it
                // stays crisp after anti-aliasing.
                Theme.FillRound(g, fill, line, new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), r.Height / 2f);
                Theme.Text(g, Items[i].Value, Font, on ? Color.White : Theme.Ink2, r,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // Each fade is drawn only when content is scrolled out of view on that side.
            if (offset > 0) Fade(g, true);
            if (offset < MaxOffset) Fade(g, false);
        }

        /// <summary>
        /// Paints a 28-pixel horizontal gradient at one edge. It runs from the opaque parent
        /// background at the edge to the same colour at zero alpha inward, so chips appear to fade
        /// into the background.
        /// </summary>
        void Fade(Graphics g, bool left)
        {
            Color back = Ui.BackOf(Parent);
            Rectangle r = left ? new Rectangle(0, 0, 28, Height) : new Rectangle(Width - 28, 0, 28, Height);
            using (LinearGradientBrush brush = new LinearGradientBrush(r, left ? back : Color.FromArgb(0, back), left ? Color.FromArgb(0, back) : back, 0f))
                g.FillRectangle(brush, r);
        }
    }

    // Hodiny v hlavičce: ikona kalendáře a text času.
    internal sealed class HeaderClock : PaintedControl
    {
        public string TimeText
        {
            get { return timeText; }
            // Null is stored as an empty string, and setting the same text again does not repaint.
            set { string next = value ?? ""; if (timeText == next) return; timeText = next; Invalidate(); }
        }
        private string timeText = "";

        public HeaderClock()
        {
            BackColor = Theme.Card;
            Font = Theme.FontOf(11, FontStyle.Bold);
        }

        // Šířka potřebná pro ikonu a text času.
        public int PreferredWidth()
        {
            // When no time is set, a sample string is measured so the width does not collapse. The
            // total is icon room S(18), gap S(6), text width and S(4) margin, so it follows the
            // width of the current text.
            string sample = timeText.Length > 0 ? timeText : "00:00  31/12/2025";
            return S(18) + S(6) + TextRenderer.MeasureText(sample, Font).Width + S(4);
        }

        /// <summary>
        /// Draws the icon at S(16) on the left, centred vertically. The text starts S(6) after it
        /// and ends with an ellipsis when the control is too narrow.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int icon = S(16);
            Rectangle r = new Rectangle(0, (Height - icon) / 2, icon, icon);
            UiIcons.Draw(g, "month", r, Theme.Muted);
            Theme.Text(g, timeText, Font, Theme.Ink2,
                new Rectangle(r.Right + S(6), 0, Width - r.Right - S(8), Height),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
