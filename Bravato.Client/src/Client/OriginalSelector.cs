/*
 * A popup form that lists headings and clickable link choices in a scrolling panel loaded from a
 * resource. It is placed just below or above an anchor control and follows that control when the
 * owner or anchor moves. It closes on deactivation once shown, on Escape, or when the owner is
 * minimized. Callers add rows with Heading and Choice, optionally between BeginChoices and
 * EndChoices, and size the form with FitRows before Open, because Open keeps the current Size as
 * the preferred size. ConstrainRows re-lays the rows whenever the panel resizes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using Bravato.Ui;

namespace Bravato.Client {
    public sealed class OriginalSelector : OriginalForm {
        public readonly Panel Area;
        ToolTip hints = new ToolTip();
        Control anchorControl;
        Form ownerForm;
        /// <summary>
        /// displayed is set on Shown and gates closing on deactivation and resizing in FitRows;
        /// positionQueued merges repeated anchor notifications; arranging stops ConstrainRows from
        /// re-entering through the SizeChanged events it causes itself.
        /// </summary>
        bool displayed, updating, positionQueued, arranging;
        Point savedScroll;
        Size preferredSize;

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wparam, IntPtr lparam);

        public OriginalSelector(string resource) : base(resource) {
            Area = View.Get<Panel>("ScrollBox1");
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            DoubleBuffered = true;
            Area.BackColor = View.BackColor = Color.White;
            // DoubleBuffered is protected on Panel, so reflection is used to turn it on for the
            // scroll area.
            typeof(Control).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(Area, true, null);
            Shown += (s, e) => displayed = true;
            // Leaving the window closes the list.
            Deactivate += (s, e) => { if (displayed && !IsDisposed) Close(); };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); } };
            Area.SizeChanged += (s, e) => ConstrainRows();
        }

        /// <summary>
        /// Clamps the size to the work area and flips above the anchor only when the box does not
        /// fit below and there is more room above. The height is then cut to the chosen side, with
        /// a 2px gap. With a work area of 0–1000, an anchor at 900–920 and a height of 300, there
        /// are 78px below and 898px above, so y is 900−300−2=598. The value of x is kept inside the
        /// work area.
        /// </summary>
        public static Rectangle DropBounds(Rectangle anchor, Size size, Rectangle work, int left) {
            int width = Math.Max(1, Math.Min(size.Width, work.Width));
            int height = Math.Max(1, Math.Min(size.Height, work.Height));
            int spaceBelow = Math.Max(0, work.Bottom - anchor.Bottom - 2), spaceAbove = Math.Max(0, anchor.Top - work.Top - 2);
            bool above = height > spaceBelow && spaceAbove > spaceBelow;
            height = Math.Max(1, Math.Min(height, Math.Max(1, above ? spaceAbove : spaceBelow)));
            int x = Math.Max(work.Left, Math.Min(left, work.Right - width));
            int desired = above ? anchor.Top - height - 2 : anchor.Bottom + 2;
            return new Rectangle(x, Math.Max(work.Top, Math.Min(desired, work.Bottom - height)), width, height);
        }

        public void Open(Form owner, Control anchor, bool alignRight) {
            // Subscribes to the owner and the anchor, which Dispose unsubscribes; Reposition runs
            // before Show so the form first appears in place.
            ownerForm = owner; anchorControl = anchor; preferredSize = Size;
            owner.Move += AnchorChanged; owner.Resize += AnchorChanged;
            anchor.LocationChanged += AnchorChanged; anchor.SizeChanged += AnchorChanged;
            Reposition();
            Show(owner);
            ConstrainRows();
        }
        void AnchorChanged(object sender, EventArgs e) {
            // Many moves arrive as one queued Reposition through BeginInvoke, which needs the
            // window handle.
            if (positionQueued || IsDisposed || !IsHandleCreated) return;
            positionQueued = true;
            BeginInvoke(new Action(() => { positionQueued = false; if (!IsDisposed) Reposition(); }));
        }
        public void Reposition() {
            if (anchorControl == null || anchorControl.IsDisposed || ownerForm == null || ownerForm.IsDisposed) return;
            if (ownerForm.WindowState == FormWindowState.Minimized) { Close(); return; }
            Rectangle anchor = anchorControl.RectangleToScreen(anchorControl.ClientRectangle);
            Rectangle bounds = DropBounds(anchor, preferredSize, Screen.FromControl(anchorControl).WorkingArea, anchor.Left);
            // Bounds is assigned only when it changes, to avoid needless moves and resize events.
            if (Bounds != bounds) Bounds = bounds;
            ConstrainRows();
        }
        public void BeginChoices() {
            // Nested calls are ignored. The scroll position is saved as a positive Y because
            // AutoScrollPosition reads back negated. Message 11, sent with 0 here and 1 in
            // EndChoices, brackets the rebuild.
            if (updating) return;
            updating = true;
            savedScroll = new Point(0, -Area.AutoScrollPosition.Y);
            if (Area.IsHandleCreated) SendMessage(Area.Handle, 11, IntPtr.Zero, IntPtr.Zero);
            Area.SuspendLayout();
        }
        public void EndChoices() {
            if (!updating) return;
            // The scroll position is restored only after layout and ConstrainRows have set the new
            // scroll extent; the finally block always clears the flag and repaints.
            try { Area.ResumeLayout(true); ConstrainRows(); Area.AutoScrollPosition = savedScroll; }
            finally {
                updating = false;
                if (Area.IsHandleCreated) SendMessage(Area.Handle, 11, new IntPtr(1), IntPtr.Zero);
                Area.Invalidate(true);
            }
        }
        public void ClearChoices() {
            // Copied with ToArray because disposing a control removes it from the collection being
            // enumerated.
            foreach (Control item in Area.Controls.Cast<Control>().ToArray()) item.Dispose();
            Area.AutoScrollPosition = Point.Empty; Area.AutoScrollMinSize = Size.Empty;
        }
        public void ClearRetry() { Control old = Area.Controls["retry"]; if (old != null) old.Dispose(); }
        public void ShowRetry(Action retry) {
            ClearRetry();
            // This finds the lowest control bottom in content coordinates, defaulting to 10, by
            // adding back the scroll offset. A bottom of 150 scrolled by −50 gives 200, so the
            // link is placed at 208−50=158 in client coordinates.
            int row = Area.Controls.Cast<Control>().Select(c => c.Bottom - Area.AutoScrollPosition.Y).DefaultIfEmpty(10).Max();
            LinkLabel label = Choice("刷新未完成，点击重试", 10, row + 8 + Area.AutoScrollPosition.Y, retry, null);
            // Named so that ClearRetry can find and remove it.
            label.Name = "retry";
            Area.AutoScrollMinSize = new Size(0, row + 45);
            ConstrainRows();
        }
        void ConstrainRows() {
            if (arranging || Area == null) return;
            arranging = true;
            try {
                // The usable width leaves room for a vertical scrollbar and a 12px margin.
                int width = Math.Max(1, Area.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 12);
                if (Name == "frmSelBill") {
                    // Grid layout for frmSelBill: links fill columns of at least 80px, and a width
                    // of 330 gives 4 columns spaced 82px apart, 30px per row. Any non-link label
                    // ends the current row and spans the full width.
                    int columns = Math.Max(1, width / 80), spacing = Math.Max(1, width / columns), y = 8, column = 0;
                    int savedView = -Area.AutoScrollPosition.Y;
                    // Scrolled to the top first because SetBounds works in client coordinates; the
                    // saved view is restored after layout.
                    Area.AutoScrollPosition = Point.Empty;
                    Area.SuspendLayout();
                    foreach (Label label in Area.Controls.OfType<Label>()) {
                        if (label is LinkLabel) {
                            label.SetBounds(8 + column * spacing, y, Math.Max(1, spacing - 4), 28);
                            if (++column == columns) { column = 0; y += 30; }
                        } else {
                            if (column > 0) { y += 30; column = 0; }
                            label.SetBounds(10, y, width - 10, 28); y += 30;
                        }
                    }
                    // A partly filled last row adds one more 30px row to the scroll height.
                    Area.AutoScrollMinSize = new Size(0, y + (column > 0 ? 30 : 0) + 8);
                    Area.ResumeLayout();
                    Area.AutoScrollPosition = new Point(0, savedView);
                }
                else foreach (Label label in Area.Controls.OfType<Label>()) label.Width = Math.Max(1, width - label.Left);
            }
            finally { arranging = false; }
        }
        public Label Heading(string text, int y) {
            Label label = new Label {
                Text = text, ForeColor = Color.DimGray, Font = Font, TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true, Bounds = new Rectangle(10, y, Math.Max(100, Area.ClientSize.Width - 30), 25)
            };
            Area.Controls.Add(label);
            // The tooltip shows the full text, since AutoEllipsis may cut it.
            hints.SetToolTip(label, text);
            return label;
        }
        public LinkLabel Choice(string text, int x, int y, Action choose, object data = null) {
            LinkLabel label = new LinkLabel {
                Text = text, Font = Font, AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(5, 0, 5, 0),
                Bounds = new Rectangle(x, y, Name == "frmSelBill" ? 70 : Math.Max(250, TextRenderer.MeasureText(text, Font).Width + 14), 28), LinkColor = Color.FromArgb(35, 55, 75),
                ActiveLinkColor = Color.RoyalBlue, VisitedLinkColor = Color.Black,
                LinkBehavior = LinkBehavior.NeverUnderline, UseMnemonic = false, Tag = data,
                Margin = Padding.Empty, TabStop = true
            };
            label.MouseEnter += (s, e) => label.BackColor = LightStyle.Hot;
            label.MouseLeave += (s, e) => label.BackColor = Color.White;
            // data goes into Tag; a click only runs the given action.
            label.LinkClicked += (s, e) => choose();
            Area.Controls.Add(label);
            hints.SetToolTip(label, text);
            return label;
        }
        public void FitRows(int rows, int maxHeight, int minWidth) {
            // The window is sized only before it is shown: width 300–520, height rows*30+48 within
            // 180–420, so 10 rows give 348.
            if (!displayed) {
                int naturalWidth = Area.Controls.Cast<Control>().Select(c => c.Right + 32).DefaultIfEmpty(minWidth).Max();
                ClientSize = new Size(Math.Min(520, Math.Max(300, Math.Max(minWidth, naturalWidth))), Math.Min(420, Math.Max(180, rows * 30 + 48)));
            }
            Area.AutoScrollMinSize = new Size(0, rows * 30 + 12);
            ConstrainRows();
        }
        protected override void Dispose(bool value) {
            if (value) {
                // Unhooking keeps the owner and anchor from calling back into this disposed form.
                if (ownerForm != null) { ownerForm.Move -= AnchorChanged; ownerForm.Resize -= AnchorChanged; }
                if (anchorControl != null) { anchorControl.LocationChanged -= AnchorChanged; anchorControl.SizeChanged -= AnchorChanged; }
                hints.Dispose();
            }
            base.Dispose(value);
        }
    }
}
