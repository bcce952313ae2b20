/*
 * A WinForms control that draws a strip of label/value metric cells, wrapping them onto extra rows
 * when the width runs out. UpdateValues rebuilds the value strings, the tooltip and the accessible
 * name, then raises LayoutHeightChanged and repaints. MetricBounds does the layout, and both
 * GetPreferredSize and OnPaint call it, so the reported height matches what is drawn. A non-empty
 * Text replaces the cells with one ellipsized line.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
public sealed class NativeStatusBar : Control {
    /// <summary>
    /// Indexed in step with values, which holds 8 or 9 entries, so this array must stay at least as
    /// long as values; the last label shows only when a portal string is passed.
    /// </summary>
    readonly string[] labels = new[] { "矿机数", "在线", "离线", "总算力", "工作显卡", "停摆显卡", "显卡总功耗", "流量", "网页群控" };
    /// <summary>
    /// Empty until UpdateValues runs, so paint draws no cells and the preferred height is one row.
    /// </summary>
    string[] values = new string[0];
    readonly ToolTip hints = new ToolTip();
    event EventHandler layoutHeightChanged;
    /// <summary>
    /// Each add or remove retries its CompareExchange until no other thread has changed the field
    /// between the read and the swap, so no handler is lost.
    /// </summary>
    public event EventHandler LayoutHeightChanged { add { EventHandler a = layoutHeightChanged, b; do { b = a; EventHandler c = (EventHandler)Delegate.Combine(b, value); a = Interlocked.CompareExchange(ref layoutHeightChanged, c, b); } while (!ReferenceEquals(a, b)); } remove { EventHandler a = layoutHeightChanged, b; do { b = a; EventHandler c = (EventHandler)Delegate.Remove(b, value); a = Interlocked.CompareExchange(ref layoutHeightChanged, c, b); } while (!ReferenceEquals(a, b)); } }
    public NativeStatusBar() { DoubleBuffered = true; BackColor = Color.FromArgb(248, 248, 248); }
    public void UpdateValues(int machines, int selected, int online, int working, int stopped, double power, double rate, string portal = "", string[] hashrates = null) {
        // Example: machines 10, selected 2, online 7 gives "10(2)" and an offline count of "3"; a
        // null or empty hashrates array shows "0".
        values = new[] { machines + "(" + selected + ")", online.ToString(), (machines - online).ToString(), hashrates == null || hashrates.Length == 0 ? "0" : string.Join("；", hashrates), working.ToString(), stopped.ToString(), power.ToString("0") + " W", rate.ToString("0.00") + " KB/s" };
        // An empty portal keeps eight cells, and any other value adds a ninth.
        if (portal != "") { Array.Resize(ref values, 9); values[8] = portal; }
        string summary = "";
        // Builds "label value  |  label value …" for the accessible name and the tooltip.
        for (int i = 0; i < values.Length; i++) summary += (i > 0 ? "  |  " : "") + labels[i] + " " + values[i];
        AccessibleName = summary;
        hints.SetToolTip(this, summary + "\n总算力：统计全部在线挖矿设备，按币种、算法分别汇总；离线、停矿和无效数据不计入。");
        // Clearing Text switches painting back from single-message mode to the cell layout.
        Text = ""; NotifyHeight(); Invalidate();
    }
    int RowHeight { get { return Math.Max(UiDpi.Px(24), Font.Height + UiDpi.Px(6)); } }
    int Measure(string text) { return TextRenderer.MeasureText(text, Font, Size.Empty, TextFormatFlags.NoPadding).Width; }
    Rectangle[] MetricBounds(int width) {
        var bounds = new Rectangle[values.Length]; int x = 0, y = 0, available = Math.Max(1, width);
        for (int i = 0; i < values.Length; i++) {
            // Clamping to the available width lets an oversized cell fill one row instead of
            // overflowing it.
            int w = Math.Min(available, Measure(labels[i]) + Measure(values[i]) + UiDpi.Px(15));
            // Wraps only when x > 0, so the first cell of a row never moves down and no empty row
            // appears.
            if (x > 0 && x + w > available) { x = 0; y += RowHeight; }
            bounds[i] = new Rectangle(x, y, w, RowHeight); x += w;
        }
        return bounds;
    }
    public override Size GetPreferredSize(Size proposedSize) {
        // A proposed width of 0 falls back to the current width.
        int width = proposedSize.Width > 0 ? proposedSize.Width : Width;
        var b = MetricBounds(width);
        // Cells are placed in order, so the last one sits on the lowest row and its bottom gives
        // the total height.
        return new Size(width, b.Length == 0 ? RowHeight : b[b.Length - 1].Bottom);
    }
    void NotifyHeight() { EventHandler h = layoutHeightChanged; if (h != null) h(this, EventArgs.Empty); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); NotifyHeight(); Invalidate(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); NotifyHeight(); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding;
        if (Text != "") { TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, flags | TextFormatFlags.EndEllipsis); return; }
        var bounds = MetricBounds(Width);
        for (int i = 0; i < bounds.Length; i++) {
            var cell = bounds[i]; int labelWidth = Measure(labels[i]), gap = UiDpi.Px(3), gap2 = UiDpi.Px(4);
            var labelRect = new Rectangle(cell.Left + gap, cell.Top, labelWidth, cell.Height);
            // Value width is the cell minus the left gap, the label, the inner gap and the right
            // margin, with a floor of 0.
            var valueRect = new Rectangle(labelRect.Right + gap2, cell.Top, Math.Max(0, cell.Width - gap - labelWidth - gap2 - UiDpi.Px(3)), cell.Height);
            // A per-cell clip keeps ellipsized text and the separator inside the cell, and the
            // saved state is restored before the next cell.
            var state = e.Graphics.Save(); e.Graphics.SetClip(cell, CombineMode.Intersect);
            // Cells 0, 1, 2 and 5 get blue labels, and the rest get black.
            TextRenderer.DrawText(e.Graphics, labels[i], Font, labelRect, (i == 0 || i == 1 || i == 2 || i == 5) ? Color.Blue : Color.Black, flags);
            TextRenderer.DrawText(e.Graphics, values[i], Font, valueRect, i == 8 && values[i] == "离线" ? SystemColors.GrayText : Color.Black, flags | TextFormatFlags.EndEllipsis);
            using (var pen = new Pen(Color.LightGray)) e.Graphics.DrawLine(pen, cell.Right - 1, cell.Top + UiDpi.Px(3), cell.Right - 1, cell.Bottom - UiDpi.Px(3));
            e.Graphics.Restore(state);
        }
    }
    /// <summary>
    /// The tooltip component belongs to this control, so it is disposed here.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) hints.Dispose(); base.Dispose(disposing); }
}
}
