/*
 * Draws five custom controls for the retail window: a scale status strip, a totals block, a
 * short-lived toast, pressable tool tiles and a scrollable row list. Each control paints itself in
 * OnPaint, using its own public fields or shared static state such as ScaleReader and
 * AppState.UiScale. ScaleStrip and TotalsView never call Invalidate, so a caller that changes
 * their fields or the scale reading must invalidate them to see the change. ToolTile and RowList
 * keep their own mouse state and repaint when it changes. RowList also tracks a pixel scroll
 * offset and a selection, and raises its events after each change.
 */
using System; 
using System.Drawing; 
using System.Drawing.Drawing2D; 
using System.Windows.Forms; 
 
namespace DalriBex.Retail 
{ 
    /// <summary>
    /// Paints the live scale reading with a status word. Everything except Waiting is read from
    /// ScaleReader each time it paints.
    /// </summary>
    sealed class ScaleStrip : PaintedControl 
    { 
        public bool Waiting; // ready to capture, but the reading is not locked yet 
 
        public ScaleStrip() 
        { 
            BackColor = Theme.Card; 
            Height = 56; 
        } 
 
        protected override void OnPaint(PaintEventArgs e) 
        { 
            Graphics g = e.Graphics; 
            g.Clear(BackColor); 
            // The half-pixel origin, with twice each inset taken off the size, gives equal
            // margins. For a control 400 by 56, the box spans x 16.5–383.5 and y 8.5–47.5.
            RectangleF box = new RectangleF(16.5f, 8.5f, Width - 33, Height - 17); 
            bool fresh = ScaleReader.Fresh; 
            // A reading that is stable but no longer fresh does not count as ok.
            bool ok = fresh && ScaleReader.Stable; 
            // The box takes the reading’s own colour, so a scale still moving does not 
            // read as ready to weigh. 
            Color tint = !fresh ? Theme.Soft : (ok ? Theme.OkSoft : Theme.WarnSoft); 
            // The icon and status text use this accent: grey when stale, green when ok, warning
            // colour when the scale is still moving.
            Color accent = !fresh ? Theme.Muted : (ok ? Theme.Ok : Theme.Warn); 
            Theme.FillRound(g, tint, Color.Transparent, box, 8f); 
            UiIcons.Draw(g, "scale", new Rectangle(28, Height / 2 - 10, 20, 20), accent); 
            string status; 
            // The order of checks matters: no weight first, then a stale reading, then waiting,
            // then stable or moving. Waiting only changes the text when the reading is fresh but
            // unstable. With no weight, the fail message appears only when Status equals one of
            // the two listed texts; any other status gives the no-data message.
            if (ScaleReader.Weight.Length == 0) 
                status = ScaleReader.Status == "打开失败" || ScaleReader.Status == "读取失败" 
                    ? Lang.T("win_scale_fail") : Lang.T("win_scale_nodata"); 
            else if (!fresh) 
                status = Lang.T("win_scale_nodata"); 
            else if (Waiting && !ok) 
                status = Lang.T("win_scale_waiting"); 
            else 
                status = ok ? Lang.T("win_scale_stable") : Lang.T("win_scale_moving"); 
            using (Font f = Theme.FontOf(10, FontStyle.Bold)) 
                Theme.Text(g, status, f, accent, 
                    new Rectangle(56, 0, Width / 2, Height), 
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); 
            // The weight is drawn even when stale, but in the subtle colour instead of ink.
            string weight = FormatScaleKg(ScaleReader.Weight); 
            using (Font f = Theme.FontOf(19, FontStyle.Bold)) 
                Theme.Text(g, weight, f, fresh ? Theme.Ink : Theme.Subtle, 
                    new Rectangle(Width / 2, 0, Width / 2 - 30, Height), 
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter); 
        } 
 
        /// <summary> 
        /// Shows the reading in kilograms with two decimals; a reading that does not 
        /// parse is shown as it came. 
        /// </summary> 
        static string FormatScaleKg(string raw) 
        { 
            // Null and empty readings both give the dashed placeholder.
            if (string.IsNullOrEmpty(raw)) return "--.-- kg"; 
            decimal kg; 
            // NumberStyles.Any with the invariant culture accepts signs, spaces and thousands
            // separators. For example "12.3456" becomes "12.35 kg", and "ERR" comes back as "ERR
            // kg".
            if (decimal.TryParse(raw, 
                    System.Globalization.NumberStyles.Any, 
                    System.Globalization.CultureInfo.InvariantCulture, out kg)) 
                return kg.ToString("0.00", 
                    System.Globalization.CultureInfo.InvariantCulture) + " kg"; 
            return raw + " kg"; 
        } 
    } 
 
    /// <summary> 
    /// Sub-total, the cart discount, then the amount to pay. 
    /// </summary> 
    sealed class TotalsView : PaintedControl 
    { 
        /// <summary>
        /// These are plain fields read only in OnPaint; assigning them does not repaint the
        /// control.
        /// </summary>
        public decimal Subtotal, Off, Due; 
        public int Pieces; 
 
        public TotalsView() 
        { 
            BackColor = Theme.Card; 
            Height = 72; 
        } 
 
        protected override void OnPaint(PaintEventArgs e) 
        { 
            Graphics g = e.Graphics; 
            g.Clear(BackColor); 
            // The rule across the bill. 
            using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, 0, 0, Width, 0); 
            int inset = 20; 
            using (Font f = Theme.FontOf(10.5f)) 
            { 
                string left = Lang.T("receipt_subtotal") + " · " 
                    + string.Format(Lang.T("win_pieces"), Pieces); 
                Theme.Text(g, left, f, Theme.Muted, 
                    new Rectangle(inset, 8, Width - inset * 2, 24), 
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); 
                // Laid out from the right edge: the discount, its label, then the subtotal, 
                // each measured so they never overlap. 
                string money = Money.Show(Subtotal); 
                // Only a positive discount is shown with a minus sign in danger colour. Zero or a
                // negative Off is shown as Money.Show(0) in the subtle colour.
                string offText = Off > 0 ? "-" + Money.Show(Off) : Money.Show(0); 
                Color offColor = Off > 0 ? Theme.Danger : Theme.Subtle; 
                string offLabel = Lang.T("win_off"); 
                Size sOff = TextRenderer.MeasureText(offText, f); 
                Size sOffLabel = TextRenderer.MeasureText(offLabel, f); 
                Size sMoney = TextRenderer.MeasureText(money, f); 
                // The gap grows with the UI scale: at a scale of 1.5 it is 15 pixels.
                int gap = (int)(10 * AppState.UiScale); 
                // x moves leftwards past each piece. With Width 400, a 60-wide discount and a gap
                // of 10, the discount sits at 320–380. The 40-wide label then sits at 270–310, and
                // the subtotal ends at 260.
                int x = Width - inset; 
                Theme.Text(g, offText, f, offColor, 
                    new Rectangle(x - sOff.Width, 8, sOff.Width, 24), 
                    TextFormatFlags.VerticalCenter); 
                x -= sOff.Width + gap; 
                Theme.Text(g, offLabel, f, Theme.Muted, 
                    new Rectangle(x - sOffLabel.Width, 8, sOffLabel.Width, 24), 
                    TextFormatFlags.VerticalCenter); 
                x -= sOffLabel.Width + gap; 
                Theme.Text(g, money, f, Theme.Ink2, 
                    new Rectangle(x - sMoney.Width, 8, sMoney.Width, 24), 
                    TextFormatFlags.VerticalCenter); 
            } 
            int dueTop = 32 + S(5); 
            using (Font f = Theme.FontOf(12, FontStyle.Bold)) 
                Theme.Text(g, Lang.T("win_due"), f, Theme.Ink, 
                    new Rectangle(inset, dueTop, Width / 2, 32), 
                    TextFormatFlags.VerticalCenter); 
            // The amount is right-aligned in a box from a third of the width to the right inset.
            // The label box on the left is half the width.
            using (Font f = Theme.FontOf(24, FontStyle.Bold)) 
                Theme.Text(g, Money.Show(Due), f, Theme.Ink, 
                    new Rectangle(Width / 3, dueTop - 2, Width * 2 / 3 - inset, 36), 
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter); 
        } 
    } 
 
    /// <summary> 
    /// A brief confirmation at the bottom of the window. No modal box. Click dismisses. 
    /// </summary> 
    sealed class Toast : PaintedControl 
    { 
        /// <summary>
        /// Each toast owns its timer. The Tick handler stops it and hides the toast, so every Show
        /// gives one timed hide.
        /// </summary>
        Timer timer = new Timer(); 
        bool danger; 
 
        public Toast() 
        { 
            Visible = false; 
            Font = Theme.FontOf(11, FontStyle.Bold); 
            // Stopping inside Tick makes the timer fire once rather than repeat.
            timer.Tick += delegate { timer.Stop(); Visible = false; }; 
        } 
 
        /// <summary> 
        /// Shows a message, placed at the bottom centre of its parent. 
        /// </summary> 
        public void Show(string text, bool isDanger) 
        { 
            // A null message is shown as empty text.
            Text = text ?? ""; 
            danger = isDanger; 
            Size measured = TextRenderer.MeasureText(Text, Font); 
            Control host = Parent; 
            // Width is the text plus 64 pixels, capped at the parent's width less 40 (or 600 with
            // no parent), then raised to at least 200. With a parent 800 wide, text 150 gives 214
            // and text 900 gives 760. In a parent 200 wide the cap is 160, so the toast is 200.
            int width = Math.Min(measured.Width + 64, 
                host == null ? 600 : host.ClientSize.Width - 40); 
            Size = new Size(Math.Max(200, width), 48); 
            // Without a parent the size is set but the location is left as it was.
            if (host != null) 
                Location = new Point((host.ClientSize.Width - Width) / 2, 
                    host.ClientSize.Height - Height - 28); 
            Visible = true; 
            BringToFront(); 
            Invalidate(); 
            // Stopping first means a second Show restarts the countdown: 3.2 s for danger, 2.2 s
            // otherwise.
            timer.Stop(); 
            timer.Interval = isDanger ? 3200 : 2200; 
            timer.Start(); 
        } 
 
        protected override void OnClick(EventArgs e) 
        { 
            base.OnClick(e); 
            // A click hides the toast at once. The timer keeps running, and its Tick only hides it
            // again.
            Visible = false; 
        } 
 
        protected override void OnPaint(PaintEventArgs e) 
        { 
            Graphics g = e.Graphics; 
            // Clearing with the parent's back colour makes the corners outside the rounded shape
            // blend into the parent.
            g.Clear(Ui.BackOf(Parent)); 
            Theme.FillRound(g, danger ? Theme.Danger : Theme.Dark, Color.Transparent, 
                new RectangleF(0, 0, Width - 1, Height - 1), 10); 
            UiIcons.Draw(g, danger ? "close" : "check", 
                new Rectangle(16, Height / 2 - 9, 18, 18), Color.White); 
            Theme.Text(g, Text, Font, Color.White, 
                new Rectangle(42, 0, Width - 56, Height), 
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); 
        } 
    } 
 
    /// <summary> 
    /// A shortcut for a tool, a whole tile you can press. 
    /// </summary> 
    sealed class ToolTile : PaintedControl 
    { 
        /// <summary>
        /// Danger switches the badge, icon and title to the danger colours.
        /// </summary>
        public bool Danger; 
        public Func<bool> State;   // when set, a switch is drawn and shown lit when it holds 
        /// <summary>
        /// hover and down only affect drawing. The press itself reaches callers through the base
        /// control's events.
        /// </summary>
        bool hover, down; 
        public string Glyph = ""; 
        public string Sub = ""; 
 
        public ToolTile() 
        { 
            BackColor = Theme.Card; 
            Cursor = Cursors.Hand; 
        } 
 
        protected override void OnMouseEnter(EventArgs e) 
        { 
            hover = true; Invalidate(); 
            base.OnMouseEnter(e); 
        } 
 
        protected override void OnMouseLeave(EventArgs e) 
        { 
            // down is cleared on leave, so a press dragged off the tile does not stay drawn as
            // pressed.
            hover = false; down = false; Invalidate(); 
            base.OnMouseLeave(e); 
        } 
 
        protected override void OnMouseDown(MouseEventArgs e) 
        { 
            down = true; Invalidate(); 
            base.OnMouseDown(e); 
        } 
 
        protected override void OnMouseUp(MouseEventArgs e) 
        { 
            down = false; Invalidate(); 
            base.OnMouseUp(e); 
        } 
 
        protected override void OnPaint(PaintEventArgs e) 
        { 
            Graphics g = e.Graphics; 
            g.Clear(Ui.BackOf(Parent)); 
            // A pressed look takes priority over the hover look.
            Color back = down ? Theme.Soft : (hover ? Theme.Hover : Theme.Card); 
            Color edge = hover ? Theme.LineStrong : Theme.Line; 
            Theme.FillRound(g, back, edge, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 
                10f); 
            // The badge is the height less 28, capped by S(44). A tile 60 high gets at most 32.
            int badge = Math.Min(Height - 28, S(44)); 
            int x = 14; 
            RectangleF box = new RectangleF(x, (Height - badge) / 2f, badge, badge); 
            // A danger tool gets a red badge, every other tool a blue one. 
            Color art = Danger ? Theme.DangerSoft : Theme.BlueSoft; 
            Color ink = Danger ? Theme.Danger : Theme.Blue; 
            Theme.FillRound(g, art, Color.Transparent, box, 10f); 
            // The icon is inset by 24% of the badge on each side. A 40-pixel badge gives an icon
            // of about 21 pixels.
            UiIcons.Draw(g, Glyph, Rectangle.Round(RectangleF.Inflate(box, 
                -badge * 0.24f, -badge * 0.24f)), ink); 
            int textX = (int)box.Right + 14; 
            // A switch on the right when the tool has an on/off. 
            int swWidth = State != null ? 52 : 8; 
            using (Font f = Theme.FontOf(11.5f, FontStyle.Bold)) 
            using (Font s2 = Theme.FontOf(9, FontStyle.Regular)) 
            { 
                // The title sits at the bottom of the top half and the sub line at the top of the
                // bottom half, so the two meet near the middle.
                int half = Height / 2; 
                Theme.Text(g, Text, f, Danger ? Theme.Danger : Theme.Ink, 
                    new Rectangle(textX, 4, Width - textX - swWidth, half - 2), 
                    TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis); 
                Theme.Text(g, Sub, s2, Theme.Muted, 
                    new Rectangle(textX, half + 3, Width - textX - swWidth, half - 6), 
                    TextFormatFlags.EndEllipsis); 
            } 
            if (State != null) 
            { 
                // State is called only while painting, so a change in its value shows at the next
                // repaint.
                bool on = State(); 
                // The 40 by 22 track sits 14 pixels from the right edge. The 18-pixel knob stays 2
                // pixels inside the left end when off and inside the right end when on.
                RectangleF sw = new RectangleF(Width - 54, (Height - 22) / 2f, 40, 22); 
                Theme.FillRound(g, on ? Theme.Blue : Theme.LineStrong, Color.Transparent, sw, 11); 
                g.SmoothingMode = SmoothingMode.AntiAlias; 
                using (SolidBrush b = new SolidBrush(Color.White)) 
                    g.FillEllipse(b, on ? sw.Right - 20 : sw.X + 2, sw.Y + 2, 18, 18); 
            } 
        } 
    } 
 
    /// <summary> 
    /// One row of a RowList: a title and a sub line on the left, a value on the right. 
    /// </summary> 
    sealed class RowItem 
    { 
        /// <summary>
        /// Right is the value text. RightSub, when not empty, moves Right into the top half of the
        /// row.
        /// </summary>
        public string Title = "", Sub = "", Right = "", RightSub = ""; 
        public bool Checked; 
        /// <summary>
        /// Tag is not read by RowList; it travels with the row for the caller.
        /// </summary>
        public object Tag; 
        public Color RightSubColor = Theme.Muted; 
    } 
 
    /// <summary>
    /// A vertical list of fixed-height rows, scrolled by a pixel offset. It selects a row on click,
    /// toggles checks when Checkable, and raises Activated on a double click of the same row.
    /// </summary>
    sealed class RowList : PaintedControl 
    { 
        /// <summary>
        /// Editing Items directly does not repaint, clamp the offset or fix SelectedIndex. SetItems
        /// and RemoveSelected do all three.
        /// </summary>
        public readonly System.Collections.Generic.List<RowItem> Items 
            = new System.Collections.Generic.List<RowItem>(); 
        /// <summary>
        /// -1 means no row is selected; Selected also returns null for any index out of range.
        /// </summary>
        public int SelectedIndex = -1; 
        public bool Checkable; 
        public string Empty = ""; 
        public event Action SelectionChanged; 
        public event Action Activated; 
        public event Action CheckedChanged; 
 
        /// <summary>
        /// offset is how many pixels the list is scrolled, kept between 0 and MaxOffset. dragY of
        /// -1 means no press is in progress.
        /// </summary>
        int offset, dragOffset, dragY = -1; 
        DateTime lastClick = DateTime.MinValue; 
        int lastIndex = -1; 
        bool dragged; 
        int RowH { get { return S(60); } } 
        /// <summary>
        /// If rows were 60 high, ten rows in a 400-pixel view would give a MaxOffset of 200. A list
        /// shorter than the view gives 0.
        /// </summary>
        int MaxOffset { get { return Math.Max(0, Items.Count * RowH - ClientSize.Height); } } 
 
        public RowList() { BackColor = Theme.Card; } 
 
        /// <summary>
        /// Replacing the items selects the first row, scrolls back to the top and always raises
        /// SelectionChanged, even for an empty list.
        /// </summary>
        public void SetItems(System.Collections.Generic.IEnumerable<RowItem> items) 
        { 
            Items.Clear(); Items.AddRange(items); 
            SelectedIndex = Items.Count > 0 ? 0 : -1; 
            offset = 0; 
            Invalidate(); 
            if (SelectionChanged != null) SelectionChanged(); 
        } 
 
        public RowItem Selected 
        { get { return SelectedIndex < 0 || SelectedIndex >= Items.Count ? null : Items[SelectedIndex]; } } 
 
        public void RemoveSelected() 
        { 
            if (Selected == null) return; 
            Items.RemoveAt(SelectedIndex); 
            // The selection moves to the row that took the removed one's place, or to the new last
            // row. Emptying the list leaves -1.
            if (SelectedIndex >= Items.Count) SelectedIndex = Items.Count - 1; 
            offset = Math.Min(offset, MaxOffset); 
            Invalidate(); 
            if (SelectionChanged != null) SelectionChanged(); 
        } 
 
        public void MoveBy(int delta) 
        { 
            if (Items.Count == 0) return; 
            // The index is clamped, so from -1 a delta of 1 selects row 0. SelectionChanged fires
            // even when the index does not change.
            SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex + delta)); 
            int y = SelectedIndex * RowH; 
            // The list scrolls just enough to show the selected row. Going up aligns it to the
            // top; going down aligns it to the bottom. With rows 60 high in a 200-pixel view, row
            // 5 at y 300 sets offset to 160.
            if (y < offset) offset = y; 
            if (y + RowH > offset + ClientSize.Height) offset = y + RowH - ClientSize.Height; 
            Invalidate(); 
            if (SelectionChanged != null) SelectionChanged(); 
        } 
 
        protected override void OnMouseWheel(MouseEventArgs e) 
        { 
            base.OnMouseWheel(e); 
            // Each 120-unit notch scrolls one row height. A positive Delta scrolls towards the
            // top.
            offset = Math.Max(0, Math.Min(MaxOffset, offset - e.Delta * RowH / 120)); 
            Invalidate(); 
        } 
 
        protected override void OnMouseDown(MouseEventArgs e) 
        { 
            base.OnMouseDown(e); 
            // The press point and the offset at that moment are kept, so the drag is measured from
            // the start and not step by step.
            dragY = e.Y; 
            dragOffset = offset; 
            dragged = false; 
        } 
 
        protected override void OnMouseMove(MouseEventArgs e) 
        { 
            base.OnMouseMove(e); 
            if (dragY < 0 || e.Button != MouseButtons.Left) return; 
            // A small movement is still a click, not a drag. 
            if (Math.Abs(e.Y - dragY) > 8) dragged = true; 
            if (!dragged) return; 
            // Moving the pointer down lowers the offset, so the content follows the pointer.
            offset = Math.Max(0, Math.Min(MaxOffset, dragOffset - (e.Y - dragY))); 
            Invalidate(); 
        } 
 
        protected override void OnMouseUp(MouseEventArgs e) 
        { 
            base.OnMouseUp(e); 
            // Drag state is cleared before any early return, so the next press starts fresh.
            bool wasDragged = dragged; 
            dragY = -1; 
            dragged = false; 
            if (wasDragged || e.Button != MouseButtons.Left) return; 
            // The row is found from the content position. A click below the last row selects
            // nothing.
            int i = (e.Y + offset) / RowH; 
            if (i < 0 || i >= Items.Count) return; 
            DateTime now = DateTime.UtcNow; 
            // A double click is a second click on the same row within the system double-click
            // time. It is tracked here rather than through the control's DoubleClick event.
            bool doubleClick = i == lastIndex && 
                (now - lastClick).TotalMilliseconds <= System.Windows.Forms.SystemInformation.DoubleClickTime; 
            lastClick = now; 
            lastIndex = i; 
            SelectedIndex = i; 
            // In a checkable list every click toggles the check, and Activated is never raised.
            if (Checkable) 
            { 
                Items[i].Checked = !Items[i].Checked; 
                if (CheckedChanged != null) CheckedChanged(); 
            } 
            Invalidate(); 
            if (SelectionChanged != null) SelectionChanged(); 
            if (doubleClick && Activated != null && !Checkable) 
            { 
                // Clearing lastIndex stops a third quick click from counting as a second double
                // click.
                lastIndex = -1; 
                Activated(); 
            } 
        } 
 
        protected override void OnPaint(PaintEventArgs e) 
        { 
            Graphics g = e.Graphics; 
            g.Clear(BackColor); 
            if (Items.Count == 0) 
            { 
                using (Font f = Theme.FontOf(11)) 
                    Theme.Text(g, Empty, f, Theme.Muted, ClientRectangle, 
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak); 
                return; 
            } 
            using (Font title = Theme.FontOf(11.5f, FontStyle.Bold)) 
            using (Font secondary = Theme.FontOf(9.5f)) 
            using (Font value = Theme.FontOf(12, FontStyle.Bold)) 
            { 
                // Painting starts at the first row the offset reaches and stops once a row begins
                // below the view.
                int first = offset / RowH; 
                for (int i = first; i < Items.Count; i++) 
                { 
                    Rectangle r = new Rectangle(0, i * RowH - offset, ClientSize.Width, RowH); 
                    if (r.Y > ClientSize.Height) break; 
                    RowItem it = Items[i]; 
                    if (i == SelectedIndex) 
                    { 
                        using (SolidBrush b = new SolidBrush(Theme.BlueSoft)) g.FillRectangle(b, r); 
                        using (SolidBrush b = new SolidBrush(Theme.Blue)) g.FillRectangle(b, r.X, r.Y, 3, r.Height); 
                    } 
                    // Each row has a separator line from x 16 to the right edge along its bottom.
                    using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, 16, r.Bottom - 1, r.Right, r.Bottom - 1); 
                    // The value column is a third of the row width, capped at S(180).
                    int vw = Math.Min(r.Width / 3, S(180)); 
                    int half = r.Height / 2; 
                    int left = 16; 
                    if (Checkable) 
                    { 
                        RectangleF box = new RectangleF(16, r.Y + (r.Height - 22) / 2f, 22, 22); 
                        Theme.FillRound(g, it.Checked ? Theme.Blue : Theme.Card, 
                            it.Checked ? Theme.Blue : Theme.LineStrong, box, 6); 
                        if (it.Checked) UiIcons.Draw(g, "check", 
                            Rectangle.Round(RectangleF.Inflate(box, -4f, -4f)), Color.White); 
                        // With a check box, the text starts at 52: the box's 16 plus 22, plus a
                        // 14-pixel gap.
                        left = 52; 
                    } 
                    Theme.Text(g, it.Title, title, Theme.Ink, new Rectangle(left, r.Y + 6, 
                        r.Width - vw - left - 16, half - 4), 
                        TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis); 
                    Theme.Text(g, it.Sub, secondary, Theme.Muted, new Rectangle(left, r.Y + half + 3, 
                        r.Width - vw - left - 16, half - 6), TextFormatFlags.EndEllipsis); 
                    // With a second line the value takes the top half and the sub line the 
                    // bottom half; otherwise the value is centred in the row. 
                    if (it.RightSub.Length > 0) 
                    { 
                        Theme.Text(g, it.Right, value, Theme.Ink, 
                            new Rectangle(r.Right - vw - 16, r.Y + 6, vw, half - 4), 
                            TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis 
                            | TextFormatFlags.Right); 
                        Theme.Text(g, it.RightSub, secondary, it.RightSubColor, 
                            new Rectangle(r.Right - vw - 16, r.Y + half + 3, vw, half - 6), 
                            TextFormatFlags.EndEllipsis | TextFormatFlags.Right); 
                    } 
                    else 
                        Theme.Text(g, it.Right, value, Theme.Ink, 
                            new Rectangle(r.Right - vw - 16, r.Y, vw, r.Height), 
                            TextFormatFlags.EndEllipsis | TextFormatFlags.Right 
                            | TextFormatFlags.VerticalCenter); 
                } 
            } 
        } 
    } 
} 
