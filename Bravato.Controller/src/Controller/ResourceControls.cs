using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
/// <summary>
/// Scales the pixel values of a form description by the screen DPI, so a view built from it keeps
/// its designed proportions. Properties then hold scaled pixels.
/// </summary>
public static class ResourceScale {
    static readonly string[] Keys = { "Left", "Top", "Width", "Height", "ClientWidth", "ClientHeight", "Font.Height", "DefaultRowHeight", "FixedRowHeight", "TitleParams.RowHeight", "DropWidth", "DropHeight", "ColWidths" };
    public static void Apply(Dictionary<string, object> node) {
        var props = J.Map(J.Get(node, "props"));
        foreach (string key in Keys.Where(props.ContainsKey))
            props[key] = props[key] is int ? (object)UiDpi.Px((int)props[key]) : J.List(props[key]).Select(v => (object)UiDpi.Px(Convert.ToInt32(v))).ToArray();
        foreach (object child in J.List(J.Get(node, "children"))) Apply(J.Map(child));
    }
}
/// <summary>
/// A DFM splitter; dragging is wired by the form that owns it. Beveled draws a raised edge.
/// </summary>
public sealed class DfmSplitter : Control {
    public bool Beveled;
    public DfmSplitter() { TabStop = false; }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (Beveled) ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Raised);
    }
}
/// <summary>
/// A DFM chart: shows its title (Title.Text.Strings) over an empty plot area.
/// </summary>
public sealed class NativeHistoryChart : Control {
    public NativeHistoryChart() { DoubleBuffered = true; BackColor = Color.White; }
    public void Configure(Dictionary<string, object> p) { Text = string.Join(" ", J.List(J.Get(p, "Title.Text.Strings")).Select(Convert.ToString)); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(0, 0, Width, Font.Height + 8), ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
/// <summary>
/// A text field showing the ticked items, comma-separated, with a drop-down list to tick them.
/// Selected holds item indexes; with KeepCheckOrder they stay in the order they were ticked,
/// otherwise in list order.
/// </summary>
public sealed class CheckListEdit : UserControl {
    readonly TextBox edit = new LightTextBox { BorderStyle = BorderStyle.None, ReadOnly = true, BackColor = Color.White };
    readonly Button arrow = new LightButton { Text = "▾", FlatStyle = FlatStyle.Flat, TabStop = false };
    readonly List<int> order = new List<int>();
    string[] items;
    ToolStripDropDown drop;
    CheckedListBox list;
    bool filling;
    public bool KeepCheckOrder;
    public Size DropSize = new Size(150, 160);
    public Font DropFont;
    public CheckListEdit(params string[] values) {
        items = values; BackColor = Color.White;
        arrow.FlatAppearance.BorderSize = 0; arrow.BackColor = Color.White;
        Controls.Add(edit); Controls.Add(arrow);
        arrow.Click += (s, e) => Open(); edit.Click += (s, e) => Open();
        FontChanged += (s, e) => edit.Font = Font;
        // The text box is centred vertically; the arrow fills the right 18 pixels.
        Resize += (s, e) => { edit.SetBounds(4, (Height - edit.PreferredHeight) / 2, Math.Max(1, Width - 24), edit.PreferredHeight); arrow.SetBounds(Width - 18, 1, 17, Math.Max(1, Height - 2)); };
        edit.KeyDown += (s, e) => { if (e.KeyData == Keys.F4 || e.KeyData == (Keys.Alt | Keys.Down)) { Open(); e.Handled = e.SuppressKeyPress = true; } };
    }
    public int[] Selected {
        get { return (KeepCheckOrder ? order : (IEnumerable<int>)order.OrderBy(i => i)).ToArray(); }
        set { order.Clear(); order.AddRange((value ?? new int[0]).Where(i => i >= 0 && i < items.Length).Distinct()); Display(); }
    }
    public string[] SelectedText { get { return Selected.Select(i => items[i]).ToArray(); } }
    /// <summary>
    /// Replaces the items and clears the selection.
    /// </summary>
    public void SetItems(IEnumerable<string> values) { items = values.ToArray(); order.Clear(); Display(); }
    void Display() { edit.Text = string.Join(",", SelectedText); }
    void Open() {
        if (!Enabled) return;
        if (drop != null && drop.Visible) { drop.Close(); return; }
        if (drop == null) {
            list = new LightCheckedListBox { BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = DropFont ?? Font };
            // ItemCheck fires before the state changes: a newly ticked item goes to the end.
            list.ItemCheck += (s, e) => { if (filling) return; order.Remove(e.Index); if (e.NewValue == CheckState.Checked) order.Add(e.Index); Display(); };
            drop = new ToolStripDropDown { Padding = new Padding(1), AutoClose = true, BackColor = Color.White };
            LightStyle.ReleaseKeyboardOnClose(drop);
            drop.Items.Add(new ToolStripControlHost(list) { Padding = Padding.Empty, Margin = Padding.Empty, AutoSize = false });
        }
        filling = true;
        try { list.Items.Clear(); for (int i = 0; i < items.Length; i++) list.Items.Add(items[i], order.Contains(i)); }
        finally { filling = false; }
        // At least the control's width; the height fits the items up to DropSize's height.
        list.Size = new Size(Math.Max(Width, DropSize.Width), Math.Min(DropSize.Height, Math.Max(1, items.Length) * list.ItemHeight + 6));
        drop.Items[0].Size = list.Size;
        drop.Show(this, new Point(0, Height));
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        using (Pen pen = new Pen(Color.Silver)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
    protected override void Dispose(bool disposing) { if (disposing && drop != null) drop.Dispose(); base.Dispose(disposing); }
}
}
