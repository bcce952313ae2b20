/*
 * Owner-drawn WinForms pieces and a menu builder. LightUpDown steps an integer shown in a bound
 * TextBox, clamping it to a range, with optional wrap and press-and-hold repeat. LightRadioGroup
 * lays its radio buttons out in a grid that fills column by column. LightMessageBox falls back to
 * an unowned dialog when there is no owner. LightResourceMenu turns a nested dictionary tree into
 * a context menu. It first flattens the tree to look up nodes by name, then builds each item from
 * a referenced action node's props overridden by the item's own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Bravato.Ui {
  /// <summary>
  /// pressed and hover hold what Part returns: 1 for the upper half, -1 for the lower half, 0 for
  /// none.
  /// </summary>
  public sealed class LightUpDown : Control {
    private TextBox associate;
    private int value;
    private int pressed, hover;
    /// <summary>
    /// The first tick comes 400 ms after a press; the tick handler then drops the interval to 65
    /// ms, so holding a half speeds up.
    /// </summary>
    private readonly Timer repeat = new Timer();

    public LightUpDown() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
        ControlStyles.OptimizedDoubleBuffer, true);
      TabStop = false;
      // If pressed is 0, Step returns without changing anything.
      repeat.Tick += (s, e) => { repeat.Interval = 65; Step(pressed); };
    }

    /// <summary>
    /// Value is assigned before TextChanged is wired, so writing the initial text does not run
    /// EditText.
    /// </summary>
    public void Bind(TextBox edit, int initial) {
      associate = edit;
      Value = initial;
      if (edit == null) return;
      edit.KeyDown += EditKey;
      edit.MouseWheel += EditWheel;
      edit.TextChanged += EditText;
    }

    /// <summary>
    /// The clamp applies Maximum before Minimum, so with Minimum 10 and Maximum 5 any value becomes
    /// 10.
    /// </summary>
    public int Minimum, Maximum = 100, Increment = 1;
    public bool Wrap;
    public int Value {
      get { return value; }
      set {
        // Writing the property clamps, e.g. 150 with Maximum 100 becomes 100.
        this.value = Math.Max(Minimum, Math.Min(Maximum, value));
        // Setting Text raises TextChanged, but EditText writes only the field, so the two do not
        // call each other in a loop.
        if (associate != null) associate.Text = this.value.ToString(CultureInfo.InvariantCulture);
        Invalidate();
      }
    }

    /// <summary>
    /// A parsed number is stored as typed, without the clamp; text that does not parse leaves the
    /// last value in place.
    /// </summary>
    private void EditText(object sender, EventArgs e) {
      int value;
      if (int.TryParse(associate.Text, out value)) {
        this.value = value;
        Invalidate();
      }
    }

    /// <summary>
    /// SuppressKeyPress stops the TextBox from also acting on the arrow key.
    /// </summary>
    private void EditKey(object sender, KeyEventArgs e) {
      if (e.Modifiers == Keys.None && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)) {
        Step(e.KeyCode == Keys.Up ? 1 : -1);
        e.Handled = e.SuppressKeyPress = true;
      }
    }

    private void EditWheel(object sender, MouseEventArgs e) {
      // Only the sign of Delta is used, so each wheel message moves one Increment whatever its
      // size.
      if (associate.Focused) Step(Math.Sign(e.Delta));
    }

    /// <summary>
    /// The sum is computed in long so it cannot overflow int, and an Increment below 1 counts as 1.
    /// Wrap jumps to the opposite bound rather than wrapping by the remainder: with range 0..10,
    /// Value 9 and Increment 5, next is 14 and becomes 0.
    /// </summary>
    public void Step(int direction) {
      if (!Enabled || direction == 0) return;
      long next = (long)Value + (long)direction * Math.Max(1, Increment);
      if (Wrap && (next > Maximum || next < Minimum))
        next = next > Maximum ? Minimum : Maximum;
      Value = (int)Math.Max(Minimum, Math.Min(Maximum, next));
    }

    /// <summary>
    /// For Height 21, Height / 2 is 10, so rows 0 to 9 step up and rows 10 to 20 step down.
    /// </summary>
    private int Part(Point p) {
      if (!ClientRectangle.Contains(p)) return 0;
      return p.Y < Height / 2 ? 1 : -1;
    }

    /// <summary>
    /// Capture lets the mouse-up arrive even when released outside the control. The first step
    /// happens at once and repeating starts after 400 ms.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      if (e.Button != MouseButtons.Left) return;
      pressed = Part(e.Location);
      if (associate != null) associate.Focus();
      Capture = true;
      Step(pressed);
      repeat.Interval = 400;
      repeat.Start();
      Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      repeat.Stop(); pressed = 0; Capture = false; Invalidate();
      base.OnMouseUp(e);
    }

    /// <summary>
    /// Losing capture without a mouse-up stops the repeat, so stepping does not carry on.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) {
      if (!Capture) { repeat.Stop(); pressed = 0; Invalidate(); }
      base.OnMouseCaptureChanged(e);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      hover = Part(e.Location); Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) {
      hover = 0; Invalidate(); base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      for (int part = 0; part < 2; part++) {
        int dir = part == 0 ? 1 : -1;
        // The lower half gets Height - Height / 2, so odd heights leave no gap: Height 21 gives 10
        // and 11 pixels.
        var r = new Rectangle(0, part == 0 ? 0 : Height / 2, Width, part == 0 ?
          Height / 2 : Height - Height / 2);
        // The skin state is chosen in order: disabled, then pressed, then hot, then normal.
        string state = !Enabled ? "disabled" : pressed == dir ? "pressed" :
          hover == dir ? "hot" : "normal";
        LightStyle.Skin(e.Graphics, "spin-face-" + state, r);
        int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
        // Each half gets a small triangle centred in it, pointing up for the upper half and down
        // for the lower.
        using (var b = new SolidBrush(Enabled ? LightStyle.Ink : LightStyle.Muted))
          e.Graphics.FillPolygon(b, dir > 0 ?
            new[] { new Point(cx - 3, cy + 1), new Point(cx + 3, cy + 1), new Point(cx, cy - 2) } :
            new[] { new Point(cx - 3, cy - 1), new Point(cx + 3, cy - 1), new Point(cx, cy + 2) });
      }
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        repeat.Dispose();
        // Detaches the handlers so the text box no longer calls into this control after disposal.
        if (associate != null) {
          associate.KeyDown -= EditKey;
          associate.MouseWheel -= EditWheel;
          associate.TextChanged -= EditText;
        }
      }
      base.Dispose(disposing);
    }
  }

  /// <summary>
  /// Set Items and Columns before calling Build. Each radio's TabIndex doubles as its item index.
  /// </summary>
  public sealed class LightRadioGroup : GroupBox {
    public int Columns = 1;
    public string[] Items = new string[0];
    private int selected = -1;

    /// <summary>
    /// Only the radio whose TabIndex equals the value is checked. -1 or an index past the end
    /// unchecks every radio, and selected keeps the value as given.
    /// </summary>
    public int SelectedIndex {
      get { return selected; }
      set {
        selected = value;
        foreach (var radio in Controls.OfType<LightRadioButton>())
          radio.Checked = radio.TabIndex == value;
      }
    }

    public void Build() {
      for (int i = 0; i < Items.Length; i++) {
        int index = i;
        var radio = new LightRadioButton { Text = Items[i], TabIndex = i, AutoSize = false, Checked = i == selected };
        // index is a per-iteration copy, so each handler records its own item when that radio
        // becomes checked.
        radio.CheckedChanged += (s, e) => { if (radio.Checked) selected = index; };
        Controls.Add(radio);
      }
      Arrange();
    }

    private void Arrange() {
      int columns = Math.Max(1, Columns);
      // rows is the ceiling of items / columns. For 5 items in 2 columns there are 3 rows, so item
      // 4 lands in column 4 / 3 = 1, row 4 % 3 = 1.
      int rows = (Items.Length + columns - 1) / columns;
      // With no items there is nothing to place, and this also avoids dividing by zero rows.
      if (rows == 0) return;
      int cw = Math.Max(1, (ClientSize.Width - 16) / columns);
      int ch = Math.Max(1, (ClientSize.Height - 20) / rows);
      foreach (var radio in Controls.OfType<LightRadioButton>())
        radio.SetBounds(8 + radio.TabIndex / rows * cw, 16 + radio.TabIndex % rows * ch, cw, ch);
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Arrange(); }

    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.Clear(BackColor);
      using (var pen = new Pen(LightStyle.Border)) {
        // The frame starts at y 7 so the caption sits across the top line. The background
        // rectangle filled behind the text hides that line.
        e.Graphics.DrawRectangle(pen, 0, 7, Math.Max(0, Width - 1), Math.Max(0, Height - 8));
      }
      if (Text != "") {
        Size ss = TextRenderer.MeasureText(Text, Font);
        using (var brush = new SolidBrush(BackColor))
          e.Graphics.FillRectangle(brush, 7, 0, ss.Width, ss.Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Point(7, 0), ForeColor);
      }
    }
  }
  public static class LightMessageBox {
    public static DialogResult Show(string text, string caption = "",
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) {
      return Show(Form.ActiveForm, text, caption, buttons, icon, defaultButton);
    }

    public static DialogResult Show(IWin32Window owner, string text,
        string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) {
      // A null owner, as when no form is active, uses the overload without an owner.
      return owner == null ?
        MessageBox.Show(text, caption, buttons, icon, defaultButton) :
        MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
    }
  }

  public static class LightResourceMenu {
    /// <summary>
    /// Null or non-dictionary values become an empty map, so a missing props entry reads as all
    /// defaults.
    /// </summary>
    private static IDictionary<string, object> Map(object value) {
      return value as IDictionary<string, object> ?? new Dictionary<string, object>();
    }

    private static object Get(IDictionary<string, object> p, string key,
        object fallback = null) {
      object value;
      return p.TryGetValue(key, out value) ? value : fallback;
    }

    private static string Text(IDictionary<string, object> p, string key,
        string fallback = "") {
      return Convert.ToString(Get(p, key, fallback));
    }

    /// <summary>
    /// Any enumerable is accepted as children. Elements that are not dictionaries become empty
    /// nodes.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> Children(
        IDictionary<string, object> node) {
      var children = Get(node, "children", null) as System.Collections.IEnumerable;
      return children != null ?
        children.Cast<object>().Select(Map) : Enumerable.Empty<IDictionary<string, object>>();
    }

    public static LightContextMenuStrip Create(IDictionary<string, object> form,
        string name, Action<string> execute, Func<string, bool> supported = null) {
      // Nodes without a name are skipped, and for a duplicated name the last one in depth-first
      // order wins.
      var nodes = Nodes(form)
        .Where(n => Text(n, "name", "") != "")
        .GroupBy(n => Text(n, "name", ""))
        .ToDictionary(g => g.Key, g => g.Last());
      // The indexer throws KeyNotFoundException when no node carries this name.
      var node = nodes[name];
      var props = Map(Get(node, "props", null));
      var images = Text(props, "Images", "");
      var menu = new LightContextMenuStrip { Name = name, ShowImageMargin = images != "" };
      foreach (var child in Children(node))
        menu.Items.Add(Item(form, child, nodes, execute, supported, images));
      // The check margin is shown if any item, at any depth, is checked, checkable or a radio
      // item.
      if (menu.Items.OfType<LightResourceMenuItem>().Any(HasCheck))
        menu.ShowCheckMargin = true;
      return menu;
    }

    private static bool HasCheck(LightResourceMenuItem item) {
      return item.Checked || item.CheckOnClick || item.RadioItem ||
        item.DropDownItems.OfType<LightResourceMenuItem>().Any(HasCheck);
    }

    private static ToolStripItem Item(IDictionary<string, object> form,
        IDictionary<string, object> node, Dictionary<string, IDictionary<string, object>> nodes,
        Action<string> execute, Func<string, bool> supported, string images) {
      var local = Map(Get(node, "props", null));
      var name = Text(node, "name", "");
      var target = Text(local, "Action", "");
      // The props of the node named by Action are copied first, then the item's own props
      // overwrite them.
      var p = new Dictionary<string, object>();
      if (target != "" && nodes.ContainsKey(target)) {
        foreach (KeyValuePair<string, object> pair in Map(Get(nodes[target], "props", null)))
          p[pair.Key] = pair.Value;
      }
      foreach (KeyValuePair<string, object> pair in local) p[pair.Key] = pair.Value;
      // A Caption of "-" yields a separator, which keeps only Name and Visible.
      if (Text(p, "Caption", "") == "-") return new ToolStripSeparator {
        Name = name, Available = Convert.ToBoolean(Get(p, "Visible", true)) };
      // The key passed to execute and supported is the Action target when one is set, otherwise
      // the item's own name.
      var key = target == "" ? name : target;
      var item = new LightResourceMenuItem {
        Name = name, Text = Text(p, "Caption", ""),
        Available = Convert.ToBoolean(Get(p, "Visible", true)),
        Checked = Convert.ToBoolean(Get(p, "Checked", false)),
        CheckOnClick = Convert.ToBoolean(Get(p, "AutoCheck", false)),
        RadioItem = Convert.ToBoolean(Get(p, "RadioItem", false)),
        GroupIndex = Convert.ToInt32(Get(p, "GroupIndex", 0)) };
      bool enabled = Convert.ToBoolean(Get(p, "Enabled", true));
      item.Enabled = enabled && (supported == null || supported(key));
      if (Convert.ToBoolean(Get(p, "Default", false))) item.SetDefaultFont();
      int sc = Convert.ToInt32(Get(p, "ShortCut", 0));
      // The low byte is the key, and bits 0x2000, 0x4000 and 0x8000 map to Keys.Shift,
      // Keys.Control and Keys.Alt. For example, 0x4053 becomes Control + S.
      if (sc != 0) item.ShortcutKeys = (Keys)(sc & 0xFF |
        ((sc & 0x2000) != 0 ? 0x10000 : 0) | ((sc & 0x4000) != 0 ? 0x20000 : 0) |
        ((sc & 0x8000) != 0 ? 0x40000 : 0));
      if (Get(p, "ImageIndex", null) != null && images != "")
        item.Image = LightStyle.Asset(Text(form, "name", "") + "." + images + "." +
          Convert.ToInt32(p["ImageIndex"]));
      foreach (var child in Children(node)) item.DropDownItems.Add(Item(form, child,
        nodes, execute, supported, images));
      // A parent is enabled only if its own Enabled holds and at least one child is enabled and
      // available. Only leaves get a Click handler that runs execute.
      if (item.DropDownItems.Count > 0) {
        item.Enabled = enabled && item.DropDownItems.Cast<ToolStripItem>()
          .Any(x => x.Enabled && x.Available);
        var drop = item.DropDown as ToolStripDropDownMenu;
        if (drop != null) {
          drop.ShowImageMargin = images != "";
          drop.ShowCheckMargin = item.DropDownItems.OfType<LightResourceMenuItem>()
            .Any(HasCheck);
        }
      }
      else item.Click += (s, e) => execute(key);
      return item;
    }

    /// <summary>
    /// Yields nodes depth-first, each node before its children, starting with the root.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> Nodes(
        IDictionary<string, object> node) {
      yield return node;
      foreach (var child in Children(node)) {
        foreach (var nested in Nodes(child)) yield return nested;
      }
    }
  }
}
