using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Bravato.Ui {
    /// <summary>
    /// The faces and pixel heights of the original forms. A control that is not listed takes its
    /// form's font, and a form that is not listed the default; each call returns a new Font that
    /// the caller may dispose.
    /// </summary>
    public static class OriginalTypography {
        static readonly Dictionary<string, Tuple<string, int, FontStyle>> table = new Dictionary<string, Tuple<string, int, FontStyle>> {
            { "", Tuple.Create("微软雅黑", 12, FontStyle.Regular) },
            { "frmBravatoClientMain.btnStart", Tuple.Create("微软雅黑", 16, FontStyle.Bold) },
            { "frmStatus.mmoLog", Tuple.Create("宋体", 12, FontStyle.Regular) },
            { "MenuItemTextNormal", Tuple.Create("微软雅黑", 12, FontStyle.Regular) }
        };
        static Font Make(params string[] keys) {
            foreach (var key in keys) {
                Tuple<string, int, FontStyle> f;
                if (key != null && table.TryGetValue(key, out f)) return new Font(f.Item1, UiDpi.Px(f.Item2), f.Item3, GraphicsUnit.Pixel);
            }
            return Make("");
        }
        public static Font Form(string form, string control = null) { return Make(control == null ? null : form + "." + control, form); }
        public static Font Theme(string name) { return Make(name); }
    }

    public class LightButton : Button {
        bool hot, down, selected, toolbar;
        public LightButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = LightStyle.Surface; }
        /// <summary>
        /// A selected button keeps the pressed look, as the current page or mode does.
        /// </summary>
        public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }
        /// <summary>
        /// A toolbar button shows its frame only while it is hot, pressed or selected.
        /// </summary>
        public bool Toolbar { get { return toolbar; } set { toolbar = value; Invalidate(); } }
        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(!Enabled ? LightStyle.Surface : down || selected ? LightStyle.Pressed : hot ? LightStyle.Hot : BackColor);
            if (!toolbar || hot || down || selected) LightStyle.Frame(g, ClientRectangle, Focused, Enabled);
            var area = new Rectangle(Padding.Left, Padding.Top, Math.Max(1, Width - Padding.Horizontal), Math.Max(1, Height - Padding.Vertical));
            // An image without text is centred; with text it sits at the left and the text beside it.
            if (Image != null) {
                int x = string.IsNullOrEmpty(Text) ? area.X + (area.Width - Image.Width) / 2 : area.X + 4;
                g.DrawImage(Image, x, area.Y + (area.Height - Image.Height) / 2, Image.Width, Image.Height);
                if (!string.IsNullOrEmpty(Text)) { area.X = x + Image.Width + 2; area.Width = Math.Max(1, Width - Padding.Right - area.X); }
            }
            TextRenderer.DrawText(g, Text, Font, area, Enabled ? ForeColor : LightStyle.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | (ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix));
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -3, -3));
        }
    }

    public class LightCheckBox : CheckBox {
        bool hot;
        public LightCheckBox() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e) {
            const int boxSize = 13;
            e.Graphics.Clear(BackColor);
            // Asset names as the grid's check boxes use them; without the asset the classic box is drawn.
            Image image = LightStyle.Asset("check-" + (CheckState == CheckState.Indeterminate ? "mixed" : Checked ? "checked" : "unchecked") + (!Enabled ? "disabled" : hot ? "hot" : "normal"));
            int top = Math.Max(0, (Height - boxSize) / 2);
            if (image != null) e.Graphics.DrawImageUnscaled(image, 0, top);
            else ControlPaint.DrawCheckBox(e.Graphics, 0, top, boxSize, boxSize, (Checked ? ButtonState.Checked : ButtonState.Normal) | ButtonState.Flat | (Enabled ? 0 : ButtonState.Inactive));
            Rectangle text = new Rectangle(boxSize + 3, 0, Math.Max(1, Width - boxSize - 3), Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, text, Enabled ? ForeColor : LightStyle.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | (ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix));
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, text);
        }
    }

    public class LightComboBox : ComboBox {
        public LightComboBox() { FlatStyle = FlatStyle.Flat; BackColor = LightStyle.Surface; }
        protected virtual int DropButtonWidth { get { return SystemInformation.VerticalScrollBarWidth; } }
        /// <summary>
        /// True draws the classic raised drop button instead of the flat arrow.
        /// </summary>
        protected virtual bool ClassicDropButton { get { return false; } }
        protected override void WndProc(ref Message m) {
            const int windowsPaint = 0x000F;
            base.WndProc(ref m);
            if (m.Msg != windowsPaint || !IsHandleCreated) return;
            // The frame and the drop button are painted over the native ones after each paint.
            using (Graphics g = CreateGraphics()) {
                var button = new Rectangle(Width - DropButtonWidth - 1, 1, DropButtonWidth, Math.Max(1, Height - 2));
                if (ClassicDropButton) ControlPaint.DrawComboButton(g, button, Enabled ? ButtonState.Normal : ButtonState.Inactive);
                else { using (var b = new SolidBrush(LightStyle.Surface)) g.FillRectangle(b, button); LightStyle.Arrow(g, button, Enabled ? LightStyle.Ink : LightStyle.Muted); }
                LightStyle.Frame(g, ClientRectangle, Focused, Enabled);
            }
        }
    }

    public class LightListView : ListView {
        public LightListView() { BackColor = LightStyle.Surface; }
    }
}

namespace Bravato {
    using Bravato.Ui;

    /// <summary>
    /// A VCL label: without WordWrap the caption stays on one line and ends in an ellipsis.
    /// </summary>
    public class VclLabel : Label {
        bool wordWrap = true;
        public bool WordWrap { get { return wordWrap; } set { wordWrap = value; Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e) {
            if (wordWrap) { base.OnPaint(e); return; }
            var flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | (UseMnemonic ? 0 : TextFormatFlags.NoPrefix) |
                (TextAlign == ContentAlignment.MiddleCenter ? TextFormatFlags.HorizontalCenter : TextAlign == ContentAlignment.MiddleRight ? TextFormatFlags.Right : 0);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : LightStyle.Muted, flags);
        }
    }

    /// <summary>
    /// A VCL panel shows its caption in the middle.
    /// </summary>
    public class VclPanel : Panel {
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    public class VclCheckBox : LightCheckBox { }

    public class VclComboBox : LightComboBox { }

    /// <summary>
    /// A split button: its right part shows the arrow of the menu the click opens.
    /// </summary>
    public class VclSplitButton : LightButton {
        public VclSplitButton() { Padding = new Padding(0, 0, 16, 0); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var part = new Rectangle(Width - 16, 0, 16, Height);
            using (var pen = new Pen(LightStyle.Border)) e.Graphics.DrawLine(pen, part.X, 3, part.X, Height - 4);
            LightStyle.Arrow(e.Graphics, part, Enabled ? LightStyle.Ink : LightStyle.Muted);
        }
    }

    /// <summary>
    /// An edit with a button at its right. A click on either raises Click, which opens the
    /// picker; a wallet's button shows or hides the masked address instead.
    /// </summary>
    public class PickerEdit : UserControl {
        readonly LightTextBox box = new LightTextBox { Dock = DockStyle.Fill, AutoSize = false };
        readonly Label button = new Label { Dock = DockStyle.Right, Width = 20, Text = "…", TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, BackColor = LightStyle.Surface };
        Image normal, hot;
        public bool IsWallet;
        public PickerEdit() {
            BackColor = LightStyle.Surface;
            Controls.Add(box); Controls.Add(button);
            box.Click += (s, e) => OnClick(e);
            box.TextChanged += (s, e) => OnTextChanged(e);
            button.Click += (s, e) => { if (IsWallet) Mask = !Mask; else OnClick(e); };
            button.MouseEnter += (s, e) => { if (hot != null) button.Image = hot; };
            button.MouseLeave += (s, e) => { if (normal != null) button.Image = normal; };
        }
        public override string Text { get { return box.Text; } set { box.Text = value; } }
        public bool ReadOnly { get { return box.ReadOnly; } set { box.ReadOnly = value; } }
        public bool Mask { get { return box.PasswordChar != '\0'; } set { box.PasswordChar = value ? '*' : '\0'; } }
        public void SetImages(Image image, Image hotImage) {
            normal = image; hot = hotImage ?? image;
            if (image != null) { button.Image = image; button.Text = ""; }
        }
    }
}
