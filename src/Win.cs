/*
 * Provides the app's shared WinForms widgets and modal dialogs: an editable field with a pick-list
 * dropdown, a switch row, a segmented selector, a borderless card dialog, and static helpers that
 * build alert, confirm, choice and prompt dialogs from them. The three owner-drawn controls paint
 * everything themselves. They first clear to the nearest opaque ancestor colour from Ui.BackOf,
 * and their setters raise Changed only when the value really changes. PosDialog supplies Header,
 * Body and Footer panels. The Ui helpers fill Body, add footer buttons through AddAction, and run
 * ShowDialog inside a using block, so every helper dialog is disposed once it returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    // An editable field with a dropdown button: a TextBox filled from a pick list.
    // Used wherever the value can come from a known set but must stay editable.
    internal class PickField : Panel
    {
        /// <summary>
        /// Public so callers can reach the TextBox directly; PickField.Text reads and writes this
        /// box, not the panel's own text.
        /// </summary>
        public readonly TextBox Box = new TextBox();
        /// <summary>
        /// One item per SetItems entry; each item's Tag carries the real value behind its display
        /// text.
        /// </summary>
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private bool focused;
        private bool dropHover;
        /// <summary>
        /// Width in pixels of the dropdown strip at the right edge; LayoutInner replaces the
        /// initial 48 with a scaled value.
        /// </summary>
        private int dropW = 48;
        /// <summary>
        /// Exists only while the list is open: ShowMenu creates it and MenuClosed removes and
        /// disposes it.
        /// </summary>
        private Panel menuAnchor;

        public PickField()
        {
            // Fully owner-drawn and double-buffered; ResizeRedraw repaints the rounded border at
            // every new size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Height = 40;
            Cursor = Cursors.Default;

            // A borderless box whose colour matches the card fill, so the painted rounded outline
            // is the field's only visible frame.
            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = Theme.Card;
            Box.ForeColor = Theme.Ink;
            Box.Font = Theme.FontOf(10F);
            Controls.Add(Box);

            menu.Font = Box.Font;
            menu.ShowImageMargin = false;
            // The Tag value is copied, not the display text, so the "(empty)" item writes an empty
            // string. Focus then returns to the box so the focused border stays lit.
            menu.ItemClicked += delegate(object sender, ToolStripItemClickedEventArgs e)
            {
                PosSounds.PlayClick();
                string value = e.ClickedItem.Tag as string;
                Box.Text = value != null ? value : (e.ClickedItem.Text ?? "");
                menu.Close();
                Box.Focus();
            };

            // Tracks the inner box's focus, not the panel's; OnPaint uses it for the border and
            // arrow colour.
            Box.Enter += delegate { focused = true; Invalidate(); };
            Box.Leave += delegate { focused = false; Invalidate(); };
            Box.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Alt+Down opens the list as a combo box does; Handled stops the key going
                // further.
                if (e.Alt && e.KeyCode == Keys.Down) { ShowMenu(); e.Handled = true; }
            };

            MouseLeave += delegate { dropHover = false; Invalidate(); };
            // The panel gets mouse events only where the child TextBox doesn't cover it. A repaint
            // happens only when the hover state flips, not on every move.
            MouseMove += delegate(object sender, MouseEventArgs e)
            {
                bool inside = InDrop(e.Location);
                Cursor = inside ? Cursors.Hand : Cursors.IBeam;
                if (inside != dropHover) { dropHover = inside; Invalidate(); }
            };
            MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (InDrop(e.Location)) ShowMenu();
            };
            // LayoutInner is also called once right away, so the box is placed before any resize
            // happens.
            Resize += delegate { LayoutInner(); };
            LayoutInner();
        }

        /// <summary>
        /// Tests x only, so any height inside the strip counts. With Width 300 and dropW 48, any x
        /// of 252 or more is a hit.
        /// </summary>
        private bool InDrop(Point p) { return p.X >= Width - dropW; }

        public override Font Font
        {
            get { return base.Font; }
            // The same font goes to the box and the menu, so typed text and list items match.
            set { base.Font = value; Box.Font = value; menu.Font = value; Invalidate(); }
        }

        public override string Text
        {
            get { return Box.Text; }
            // Null is stored as an empty string, so the getter never returns null from here.
            set { Box.Text = value ?? ""; }
        }

        public void SetItems(IEnumerable<string> items)
        {
            // Replaces the whole list. A null argument leaves it empty, and null entries become
            // empty strings.
            menu.Items.Clear();
            if (items == null) return;
            foreach (string s in items)
            {
                string value = s ?? "";
                // An empty value gets a localized placeholder label, while its Tag keeps the empty
                // string, so picking it clears the box.
                menu.Items.Add(value.Length == 0
                    ? Lang.L("（空）", "（空）", "(empty)")
                    : value).Tag = value;
            }
        }

        private void ShowMenu()
        {
            // With no items, nothing opens and no anchor is created.
            if (menu.Items.Count == 0) return;
            // ContextMenuStrip has no DropDownAlign, so it is shown below a hidden
            // anchor over the dropdown button, which reads like a combo dropdown.
            menuAnchor = new Panel { Visible = false, Size = new Size(dropW, Height) };
            Controls.Add(menuAnchor);
            // The anchor covers the drop strip exactly, so the menu's top-left lands at the
            // strip's bottom-left: with Width 300 and dropW 48, at (252, Height) in panel
            // coordinates.
            menuAnchor.SetBounds(Width - dropW, 0, dropW, Height);
            menuAnchor.BringToFront();

            // Subscribed on each opening and removed again in MenuClosed, so handlers don't pile
            // up across openings.
            menu.Closed += MenuClosed;
            menu.Show(menuAnchor, 0, menuAnchor.Height);
        }

        private void MenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            menu.Closed -= MenuClosed;
            // The null check makes a repeated Closed event harmless once the anchor is gone.
            if (menuAnchor != null)
            {
                Controls.Remove(menuAnchor);
                menuAnchor.Dispose();
                menuAnchor = null;
            }
            Invalidate();
        }

        private void LayoutInner()
        {
            // Scales with AppState.UiScale, with a floor of 44. At scale 1.5 this gives 72; at 0.8
            // it would give 38, so 44 is used.
            dropW = Math.Max(44, (int)(48 * AppState.UiScale));
            // Leaves a 12 px left inset and stops at the split. For example, Width 300 and dropW
            // 48 give 240; the floor of 24 keeps very narrow fields usable.
            int inputW = Math.Max(24, Width - dropW - 12);
            // Centres the box vertically by its preferred height, never closer than 2 px to the
            // top.
            Box.SetBounds(12, Math.Max(2, (Height - Box.PreferredHeight) / 2),
                inputW, Box.PreferredHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the ancestor colour makes the corners outside the rounded rectangle
            // blend into the parent.
            g.Clear(Ui.BackOf(Parent));
            Color border = focused ? Theme.Blue : Theme.LineStrong;
            // The half-pixel offsets keep the one-pixel border inside the control's bounds.
            Theme.FillRound(g, Theme.Card, border,
                new RectangleF(0.5F, 0.5F, Width - 1.5F, Height - 1.5F), 8);

            int split = Width - dropW;
            // Separator between the input and the strip, kept 8 px short of the top and bottom.
            using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, split, 8, split, Height - 8);
            // The hover fill is a rounded rectangle inset inside the strip, so it doesn't touch
            // the outer border.
            if (dropHover)
            {
                using (SolidBrush fill = new SolidBrush(Theme.Soft))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath rr = Theme.Round(new RectangleF(split + 1, 4,
                        dropW - 3, Height - 8), 6))
                        g.FillPath(fill, rr);
                }
            }
            // An 18×18 arrow centred in the strip; with dropW 48 it starts 15 px right of the
            // split.
            Rectangle arrow = new Rectangle(split + (dropW - 18) / 2, (Height - 18) / 2, 18, 18);
            UiIcons.Draw(g, "down", arrow, focused || dropHover ? Theme.Blue : Theme.Subtle);
        }
    }

    // A switch row: label on the left, a toggle on the right; the whole row toggles.
    internal class ToggleRow : Control
    {
        /// <summary>
        /// Backing value; Checked is the only path that changes it after construction and raises
        /// Changed.
        /// </summary>
        private bool on;
        public event Action<bool> Changed;
        /// <summary>
        /// Optional second line. When it is empty, the label is drawn as a single vertically
        /// centred line.
        /// </summary>
        public string Note = "";

        public ToggleRow(string text, bool value)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so clicking doesn't take focus. With StandardDoubleClick off, quick
            // successive clicks each toggle instead of becoming a double-click.
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardDoubleClick, false);
            Text = text;
            on = value;
            Height = 44;
            Cursor = Cursors.Hand;
            Font = Theme.FontOf(11F, FontStyle.Regular);
        }

        public bool Checked
        {
            get { return on; }
            set
            {
                // Setting the same value is ignored, so Changed fires only on a real change,
                // whether from code or from a click.
                if (on == value) return;
                on = value;
                Invalidate();
                if (Changed != null) Changed(on);
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // A click anywhere in the row flips the value, not just a click on the track.
            Checked = !Checked;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));

            // A 40×22 track placed 2 px from the right edge and centred vertically; the knob is 18
            // px across with a 2 px inset.
            int w = 40, h = 22;
            RectangleF track = new RectangleF(Width - w - 2, (Height - h) / 2F, w, h);
            Theme.FillRound(g, on ? Theme.Blue : Theme.LineStrong, Color.Transparent, track, h / 2F);

            float d = h - 4;
            // With Width 300 the track spans x 258–298, so the knob sits at 278 when on and at 260
            // when off.
            float knobX = on ? track.Right - d - 2 : track.X + 2;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush knob = new SolidBrush(Color.White))
                g.FillEllipse(knob, knobX, track.Y + 2, d, d);

            // The text area stops 12 px before the track, so long labels ellipsize rather than run
            // under it.
            Rectangle textBox = new Rectangle(0, 0, Width - w - 12, Height);
            if (Note.Length > 0)
            {
                // With a note, the title is bottom-aligned in the upper half and the note sits in
                // the lower half in a smaller muted font, which is disposed after drawing.
                Theme.Text(g, Text, Font, Theme.Ink, new Rectangle(0, 2, textBox.Width, Height / 2),
                    TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                using (Font sub = Theme.FontOf(9F, FontStyle.Regular))
                    Theme.Text(g, Note, sub, Theme.Muted,
                        new Rectangle(0, Height / 2 + 2, textBox.Width, Height / 2 - 2),
                        TextFormatFlags.EndEllipsis);
            }
            else
            {
                Theme.Text(g, Text, Font, Theme.Ink, textBox,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
    }

    // A pill-shaped single selector with equal segments — "mode A / mode B" choices
    // such as pickup or delivery, dine-in or takeout.
    internal class Segmented : Control
    {
        /// <summary>
        /// Segment labels in display order; the segment count equals their number.
        /// </summary>
        private readonly string[] options;
        private int index;
        public event Action<int> Changed;

        public Segmented(string[] options, int selected)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardDoubleClick, false);
            // A null argument becomes an empty array, so the rest of the code never checks for
            // null.
            this.options = options ?? new string[0];
            // Clamps the start index. With no options, Min gives -1 and Max lifts it to 0, so
            // index is 0 even then.
            index = Math.Max(0, Math.Min(this.options.Length - 1, selected));
            Height = 38;
            Cursor = Cursors.Hand;
            Font = Theme.FontOf(10.5F, FontStyle.Bold);
        }

        public int SelectedIndex
        {
            get { return index; }
            set
            {
                // Out-of-range or unchanged values are ignored, not clamped, so Changed fires only
                // for a real new index.
                if (value < 0 || value >= options.Length || value == index) return;
                index = value;
                Invalidate();
                if (Changed != null) Changed(index);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (options.Length == 0) return;
            // Maps x proportionally to a segment: Width 300, 3 options, a click at x 150 gives
            // 150*3/300 = 1. The clamps cover clicks at or past the edges.
            SelectedIndex = Math.Min(options.Length - 1, Math.Max(0, e.X * options.Length / Math.Max(1, Width)));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));
            Theme.FillRound(g, Theme.Soft, Theme.Line,
                new RectangleF(0.5F, 0.5F, Width - 1.5F, Height - 1.5F), 8);
            if (options.Length == 0) return;

            // Width minus a 3 px inset on each side, split evenly: Width 300 and 3 options give 98
            // px per segment.
            float segW = (Width - 6F) / options.Length;
            for (int i = 0; i < options.Length; i++)
            {
                RectangleF seg = new RectangleF(3 + i * segW, 3, segW, Height - 6);
                // Only the selected segment gets the raised card fill; the others show the soft
                // track behind muted text.
                if (i == index)
                    Theme.FillRound(g, Theme.Card, Theme.LineStrong, seg, 6);
                Theme.Text(g, options[i], Font, i == index ? Theme.Ink : Theme.Muted,
                    Rectangle.Round(seg), TextFormatFlags.EndEllipsis
                    | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    // A card-style dialog — rounded, border, no system title bar.
    internal class PosDialog : Form
    {
        public readonly Panel Header = new Panel();      // title row at the top
        public readonly Panel Body = new Panel();        // content area below the title row
        public readonly Panel Footer = new Panel();      // bottom action row
        private readonly Label titleLabel = new Label();
        /// <summary>
        /// Holds the footer buttons, laid out right to left in the order AddAction adds them.
        /// </summary>
        private readonly FlowLayoutPanel actions = new FlowLayoutPanel();
        public readonly FlatButton CloseButton = new FlatButton();

        public PosDialog(string title, int width, int height)
        {
            // No system frame; the Header panel supplies the title, dragging and the close button.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // Autoscaling is off, so the sizes given to Theme.Place are not rescaled by WinForms.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            // The line-coloured form background shows through the 1 px padding as a border around
            // the card-coloured docked panels.
            BackColor = Theme.Line;
            Padding = new Padding(1);
            Font = Theme.FontOf(11F);
            // KeyPreview lets OnKeyDown see Escape even when a child control has focus.
            KeyPreview = true;
            Text = title ?? "DalriBex";
            Theme.Place(this, width, height);

            // WinForms docks the last-added control first, so the later Header and Footer claim
            // their edges and Body fills what remains.
            Body.Dock = DockStyle.Fill;
            Body.BackColor = Theme.Card;
            Body.Padding = new Padding(24, 8, 24, 16);
            Controls.Add(Body);

            Footer.Dock = DockStyle.Bottom;
            Footer.Height = 76;
            Footer.BackColor = Theme.Card;
            // A hairline along the top edge separates the footer from the body.
            Footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen line = new Pen(Theme.Line))
                    e.Graphics.DrawLine(line, 0, 0, Footer.Width, 0);
            };

            actions.Dock = DockStyle.Fill;
            // Right to left, so the first button added sits at the right edge.
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.WrapContents = false;
            actions.Padding = new Padding(20, 15, 20, 0);
            actions.BackColor = Theme.Card;
            Footer.Controls.Add(actions);
            Footer.Visible = false;                       // info-only dialogs have no footer
            Controls.Add(Footer);

            Header.Dock = DockStyle.Top;
            Header.Height = 64;
            Header.BackColor = Theme.Card;

            titleLabel.Text = Text;
            titleLabel.Font = Theme.FontOf(15F, FontStyle.Bold);
            titleLabel.ForeColor = Theme.Ink;
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;
            titleLabel.AutoEllipsis = true;
            Header.Controls.Add(titleLabel);

            CloseButton.Tone = Tone.Ghost;
            CloseButton.Glyph = "close";
            CloseButton.Text = "";
            CloseButton.Size = new Size(40, 40);
            // Closes with Cancel, the same result as pressing Escape.
            CloseButton.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Header.Controls.Add(CloseButton);

            Header.Resize += delegate
            {
                // The 40 px close button keeps 12 px from the right edge; the title gets the width
                // minus 90, at least 40.
                CloseButton.SetBounds(Header.Width - 52, 12, 40, 40);
                titleLabel.SetBounds(24, 0, Math.Max(40, Header.Width - 90), Header.Height);
            };
            Controls.Add(Header);   // after its Resize handler, so docking lays out the title and close button
            MouseEventHandler drag = delegate(object s, MouseEventArgs e)
            {
                // Only left-button presses call Native.DragWindow. The title label is wired too,
                // because it covers most of the header and would otherwise take the press.
                if (e.Button == MouseButtons.Left) Native.DragWindow(this);
            };
            Header.MouseDown += drag;
            titleLabel.MouseDown += drag;
        }

        public string Title
        {
            get { return titleLabel.Text; }
            // Updates both the visible label and the form's Text; the constructor copies the title
            // to the label only once.
            set { titleLabel.Text = value; Text = value; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000;     // CS_DROPSHADOW — a soft shadow behind the card
                return cp;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape is marked handled and closes as Cancel; other keys go to the base handling.
            if (e.KeyCode == Keys.Escape) { e.Handled = true; DialogResult = DialogResult.Cancel; Close(); }
            else base.OnKeyDown(e);
        }

        // Right-aligned footer buttons; the first one added sits at the right edge.
        public FlatButton AddAction(string text, Tone tone, Action click = null)
        {
            // The first action makes the footer visible; dialogs without actions keep it hidden.
            Footer.Visible = true;
            FlatButton b = new FlatButton();
            b.Text = text;
            b.Tone = tone;
            b.Font = Theme.FontOf(11.5F, FontStyle.Bold);
            // Sized from PreferredWidth(48), but never narrower than 120 px, at a fixed height of
            // 46.
            int w = b.PreferredWidth(48);
            b.Size = new Size(Math.Max(120, w), 46);
            // A left margin on each button puts the gap between neighbouring buttons.
            b.Margin = new Padding(10, 0, 0, 0);
            // The callback runs on click alongside any DialogResult the caller sets on the
            // returned button.
            if (click != null) b.Click += delegate { click(); };
            actions.Controls.Add(b);
            return b;
        }
    }

    internal static class Ui
    {
        // The nearest opaque background behind a control — used to paint transparent
        // labels and input chrome that should blend into their surroundings.
        public static Color BackOf(Control c)
        {
            // Walks up the parent chain and returns the first fully opaque colour, skipping
            // transparent ones; Theme.Page is the result when none is found.
            while (c != null)
            {
                if (c.BackColor.A == 255) return c.BackColor;
                c = c.Parent;
            }
            return Theme.Page;
        }

        public static Label Label(string text, float size, FontStyle style, Color color)
        {
            // UseMnemonic is off so '&' shows literally; a null text becomes empty.
            return new Label { Text = text ?? "", Font = Theme.FontOf(size, style),
                ForeColor = color, BackColor = Color.Transparent, AutoEllipsis = true, UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleLeft };
        }

        // Editable input box with a borderless text area inside the padded chrome.
        public static InputBox Input(string placeholder, string icon, float size)
        {
            // A null icon becomes an empty string before it reaches InputBox.
            return new InputBox { Placeholder = placeholder, IconKind = icon ?? "",
                BoxFont = Theme.FontOf(size) };
        }

        // KvView sized for scrolling containers: AutoScroll hides a Dock=Fill child,
        // so it is Dock=Top here and taller than the panel exactly when needed.
        public static KvView KvInScrollPanel(Control parent)
        {
            Panel scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.BackColor = Theme.Card;
            // The 2 px right padding keeps the row highlight away from the scrollbar.
            scroll.Padding = new Padding(0, 0, 2, 0);   // keep the row highlight off the scrollbar
            parent.Controls.Add(scroll);

            KvView view = new KvView();
            view.HostScroll = true;          // the host panel is the scrollbar surface
            view.BackColor = Theme.Card;
            view.Dock = DockStyle.Top;
            view.TabStop = true;
            view.ScrollHost = scroll;
            scroll.Controls.Add(view);

            // Each size change of the scroll panel re-syncs the view with its host and repaints
            // it.
            scroll.Resize += delegate { view.SyncHost(); view.Invalidate(); };
            return view;
        }

        static int TextHeight(string text, Font font, int width)
        {
            // Word-wrapped height at a fixed width with unlimited height available; null text
            // measures as empty.
            return TextRenderer.MeasureText(text ?? "", font, new Size(width, int.MaxValue),
                TextFormatFlags.WordBreak).Height;
        }

        static PosDialog MessageDialog(string title, string text, out Label body)
        {
            // 460 px wide; the text is measured at 412 px, which is 460 minus Body's 24 px left
            // and right padding.
            PosDialog f = new PosDialog(title, 460, 200);
            body = new Label();
            body.Text = text ?? "";
            body.Font = Theme.FontOf(12F, FontStyle.Regular);
            body.ForeColor = Theme.Ink2;
            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(0, 4, 0, 0);
            f.Body.Controls.Add(body);
            // Dock=Fill takes whatever height is left over, so the dialog is sized
            // by its text instead of a fixed height that would clip longer messages.
            int textH = TextHeight(body.Text, body.Font, 412);
            // Height is 64 header, the text height clamped to 36–360, plus 32, plus the 76 px
            // footer. For example, textH 20 gives 208, and textH 500 caps at 532.
            f.ClientSize = new Size(460, 64 + Math.Min(360, Math.Max(36, textH)) + 32 + 76);
            return f;
        }

        public static void Alert(IWin32Window owner, string text)
        {
            Alert(owner, text, "DalriBex");
        }

        public static void Alert(IWin32Window owner, string text, string title)
        {
            Label body;
            using (PosDialog f = MessageDialog(title, text, out body))
            {
                FlatButton ok = f.AddAction(Lang.T("confirm"), Tone.Primary, null);
                // A button with a DialogResult closes the modal dialog with that result;
                // AcceptButton lets Enter press it.
                ok.DialogResult = DialogResult.OK;
                f.AcceptButton = ok;
                f.ShowDialog(owner);
            }
        }

        public static bool Confirm(IWin32Window owner, string text, bool danger)
        {
            Label body;
            using (PosDialog f = MessageDialog("DalriBex", text, out body))
            {
                // Danger tone marks destructive confirmations. OK is added first, so it sits
                // rightmost with Cancel to its left.
                FlatButton ok = f.AddAction(Lang.T("confirm"), danger ? Tone.Danger : Tone.Primary, null);
                ok.DialogResult = DialogResult.OK;
                FlatButton cancel = f.AddAction(Lang.T("cancel"), Tone.Secondary, null);
                cancel.DialogResult = DialogResult.Cancel;
                f.AcceptButton = ok;
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }

        // Multi-option picker over the same card dialog. Returns the chosen index,
        // or -1 when the user cancels. The first option is styled primary.
        public static int Choice(IWin32Window owner, string title, string text, params string[] options)
        {
            Label body;
            using (PosDialog form = MessageDialog(title, text, out body))
            {
                // Captured by the click delegates; it stays -1 unless an option button was
                // pressed.
                int picked = -1;
                for (int i = 0; i < options.Length; i++)
                {
                    // A per-iteration copy, because a for-loop variable is shared, so without it
                    // every closure would see options.Length.
                    int index = i;
                    // Setting the form's DialogResult closes the modal dialog after picked is
                    // recorded.
                    form.AddAction(options[i], i == 0 ? Tone.Primary : Tone.Secondary,
                        delegate { picked = index; form.DialogResult = DialogResult.OK; });
                }
                // Added last, so the ghost-styled cancel sits leftmost in the footer.
                FlatButton cancel = form.AddAction(Lang.T("cancel"), Tone.Ghost, null);
                cancel.DialogResult = DialogResult.Cancel;
                // Cancel, Escape and the close button all give Cancel, which maps to -1.
                return form.ShowDialog(owner) == DialogResult.OK ? picked : -1;
            }
        }

        public static string Ask(IWin32Window owner, string title, string label, string value, bool numeric)
        {
            return Ask(owner, title, label, value, numeric, false);
        }

        public static string Ask(IWin32Window owner, string title, string label, string value, bool numeric, bool secret)
        {
            using (PosDialog f = new PosDialog(title, 460, 250))
            {
                Label lab = Label(label, 10.5F, FontStyle.Regular, Theme.Muted);
                lab.SetBounds(24, 8, 412, 24);
                f.Body.Controls.Add(lab);

                InputBox box = Input("", "", 15F);
                box.Text = value ?? "";
                box.SetBounds(24, 38, 412, 50);
                // IME input is turned off for numeric and secret prompts; numeric does nothing
                // else, and the raw text is returned.
                if (numeric || secret) box.Box.ImeMode = ImeMode.Disable;
                if (secret) box.Box.UseSystemPasswordChar = true;
                f.Body.Controls.Add(box);

                FlatButton ok = f.AddAction(Lang.T("confirm"), Tone.Primary, null);
                ok.DialogResult = DialogResult.OK;
                FlatButton cancel = f.AddAction(Lang.T("cancel"), Tone.Secondary, null);
                cancel.DialogResult = DialogResult.Cancel;
                f.AcceptButton = ok;
                // Focus and select all once the dialog is visible, so typing replaces the preset
                // value.
                f.Shown += delegate { box.Box.Focus(); box.Box.SelectAll(); };
                // Returns null on cancel and the text, possibly empty, on OK, so callers can tell
                // the two apart.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }

        public static Label Section(string text)
        {
            Label l = Label(text, 10F, FontStyle.Bold, Theme.Muted);
            l.Height = 32;
            // Bottom-aligned in a 32 px row, so the heading sits close to the content below it.
            l.TextAlign = ContentAlignment.BottomLeft;
            return l;
        }

        public static Panel Divider()
        {
            // A one-pixel line-coloured strip; its width comes from the layout it is placed in.
            return new Panel { Height = 1, BackColor = Theme.Line };
        }
    }
}
