/*
 * Builds a WinForms panel from a named form description in the embedded "forms.json" resource and
 * exposes the resulting controls by name. The constructor applies the form's own color, font and
 * size, then BuildChildren walks the child tree recursively: Make turns each class string into a
 * control, shared properties are applied, and the control is recorded in Named and Properties.
 * Each container gets an Arrange pass on resize and layout that docks aligned children and anchors
 * the rest. After the tree exists, up-downs are bound to their text boxes and combo selections are
 * reapplied. Popup attaches context menus by each control's PopupMenu property, and Get and TextOf
 * look controls up by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bravato.Client
{
    public sealed class DfmView : Panel
    {
        /// <summary>
        /// One cache shared by every DfmView, filled on the first Definition call and keyed by each
        /// entry's "name" value.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> definitions;
        public static Dictionary<string, object> Definition(string name)
        {
            // The resource is read only once. ToDictionary throws if two entries share a name, and
            // the indexer below throws KeyNotFoundException for an unknown form name.
            if (definitions == null)
                using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("forms.json")))
                    definitions = J.List(J.Read(reader.ReadToEnd())).Select(J.Map).ToDictionary(x => J.S(x, "name", ""));
            return definitions[name];
        }

        /// <summary>
        /// Named and Properties use the same keys, the control names. A later control with a
        /// repeated name replaces the earlier entry in both.
        /// </summary>
        public readonly Dictionary<string, Control> Named = new Dictionary<string, Control>();
        public readonly Dictionary<string, Dictionary<string, object>> Properties = new Dictionary<string, Dictionary<string, object>>();
        public readonly Dictionary<string, Ui.LightContextMenuStrip> Menus = new Dictionary<string, Ui.LightContextMenuStrip>();
        private readonly ToolTip hints = new ToolTip();
        /// <summary>
        /// Defaults to a no-op, so the click handlers wired in BuildChildren can call it without a
        /// null check. It receives the clicked control's name.
        /// </summary>
        public Action<string> Clicked = _ => { };
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SetCue(IntPtr handle, int message, IntPtr flag, string text);

        public DfmView(string form)
        {
            var root = J.Clone(Definition(form));
            var props = J.Map(J.Get(root, "props"));
            Name = form;
            BackColor = ColorValue(J.Get(props, "Color"), Color.White);
            Font = Ui.OriginalTypography.Form(form);
            Size = new Size(J.I(props, "ClientWidth"), J.I(props, "ClientHeight"));
            BuildChildren(this, root);
            // Binding waits until the whole tree is built, because the Associate text box may come
            // later in the definition. Get yields null if that name is missing or is not a
            // TextBox.
            foreach (var up in Named.Values.OfType<Ui.LightUpDown>())
            {
                var p = Properties[up.Name];
                up.Bind(Get<TextBox>(J.S(p, "Associate")), J.I(p, "Position"));
            }
            // The index is set again now that the combo sits in the tree. Negative or out-of-range
            // values are skipped: ItemIndex 3 with three items leaves the selection unchanged.
            foreach (var combo in Named.Values.OfType<ComboBox>())
            {
                var p = Properties[combo.Name];
                if (J.I(p, "ItemIndex", -1) >= 0 && J.I(p, "ItemIndex") < combo.Items.Count)
                    combo.SelectedIndex = J.I(p, "ItemIndex");
            }
        }

        /// <summary>
        /// Builds every child of a node under the given parent, recursing into each new control.
        /// The parent is fully styled before its children, so children can inherit its BackColor.
        /// </summary>
        private void BuildChildren(Control parent, Dictionary<string, object> node)
        {
            // Pairs each control with its props so that Arrange can position the controls later.
            var layout = new List<KeyValuePair<Control, Dictionary<string, object>>>();
            foreach (var child in J.List(J.Get(node, "children")))
            {
                var n = J.Map(child);
                var p = J.Map(J.Get(n, "props"));
                var control = Make(n, p);
                // Make returns null for unrecognised classes, so those nodes and their whole
                // subtrees are dropped.
                if (control == null) continue;
                control.Name = J.S(n, "name");
                Named[control.Name] = control;
                Properties[control.Name] = p;
                // These bounds hold for unaligned controls. Arrange overwrites them for any
                // control with an Align value.
                control.SetBounds(J.I(p, "Left"), J.I(p, "Top"), J.I(p, "Width", 75), J.I(p, "Height", 25));
                // Any control whose name starts with lblPage is forced to 22 by 32, whatever its
                // props say.
                if (control.Name.StartsWith("lblPage")) control.Size = new Size(22, 32);
                control.TabIndex = J.I(p, "TabOrder");
                // TabStop is only assigned when the key exists, so the control keeps its own
                // default otherwise.
                if (J.Get(p, "TabStop") != null) control.TabStop = J.B(p, "TabStop");
                control.Visible = J.B(p, "Visible", true);
                control.Enabled = J.B(p, "Enabled", true);
                // Text-entry, grid and list controls get the surface color. All others take the
                // parent's color unless an explicit Color below overrides it.
                control.BackColor = control is TextBoxBase || control is ComboBox || control is DataGridView || control is ListBox ?
                    Ui.LightStyle.Surface :
                    parent.BackColor;
                bool styledFont = J.Get(p, "Font.Height") != null || J.Get(p, "Font.Name") != null || J.Get(p, "Font.Style") != null;
                // The form-wide font from the constructor stays unless the props name a font
                // height, name or style.
                if (styledFont) control.Font = Ui.OriginalTypography.Form(Name, control.Name);
                // Gray text uses the system gray only when StyleElements is present as an empty
                // list. Otherwise Font.Color goes through ColorValue with black as the fallback.
                control.ForeColor = p.ContainsKey("StyleElements") && J.List(J.Get(p, "StyleElements")).Length == 0 &&
                                    J.S(p, "Font.Color") == "clGrayText" ? SystemColors.GrayText : ColorValue(J.Get(p, "Font.Color"), Color.Black);
                // An explicit Color is ignored for TButton, so those buttons keep the back color
                // chosen above.
                if (J.Get(p, "Color") != null && J.S(n, "class") != "TButton")
                    control.BackColor = ColorValue(J.Get(p, "Color"), Color.White);
                if (control is Button glyphButton && J.Get(p, "Glyph.Data") != null)
                    glyphButton.Image = Ui.LightStyle.Glyph(Name + "." + control.Name, J.I(p, "NumGlyphs", 1));
                // The hot image falls back to the normal ImageIndex when no HotImageIndex is
                // given.
                if (control is PickerEdit picker && J.S(p, "Images") != "")
                    picker.SetImages(
                        Ui.LightStyle.Asset(Name + "." + J.S(p, "Images") + "." + J.I(p, "RightButton.ImageIndex")),
                        Ui.LightStyle.Asset(Name + "." + J.S(p, "Images") + "." + J.I(p, "RightButton.HotImageIndex", J.I(p, "RightButton.ImageIndex"))));
                if (J.S(p, "Cursor") == "crHandPoint") control.Cursor = Cursors.Hand;
                if (J.S(p, "Hint") != "") hints.SetToolTip(control, J.S(p, "Hint"));
                if (control is Ui.LightDataGridView grid)
                {
                    grid.ResourceColumnWidths = J.List(J.Get(p, "ColWidths")).Select(Convert.ToInt32).ToArray();
                    grid.RowTemplate.Height = J.I(p, "DefaultRowHeight", 22);
                    // Header height falls back from TitleParams.RowHeight to FixedRowHeight and
                    // then to the row height just set.
                    grid.ColumnHeadersHeight = J.I(p, "TitleParams.RowHeight", J.I(p, "FixedRowHeight", grid.RowTemplate.Height));
                    var gridStyle = J.List(J.Get(p, "TitleParams.Font.Style") ?? J.Get(p, "FixedFont.Style")).Select(Convert.ToString).ToArray();
                    grid.ColumnHeadersDefaultCellStyle.Font = new Font(
                        J.S(p, "TitleParams.Font.Name", J.S(p, "FixedFont.Name", control.Font.Name)),
                        Math.Abs(J.I(p, "TitleParams.Font.Height", J.I(p, "FixedFont.Height", -(int)control.Font.Size))),
                        gridStyle.Contains("fsBold") ? FontStyle.Bold : FontStyle.Regular,
                        GraphicsUnit.Pixel);
                    var gridOptions = J.List(J.Get(p, "Options")).Select(Convert.ToString).ToArray();
                    grid.RowHeadersVisible = gridOptions.Contains("dgIndicator");
                    // Column reordering is enabled if either the Options or the OptionsEh list
                    // names a column-move flag.
                    grid.AllowUserToOrderColumns = gridOptions.Contains("goColMoving") ||
                        J.List(J.Get(p, "OptionsEh")).Select(Convert.ToString).Contains("dghColumnMove");
                    grid.ScrollBars = J.S(p, "ScrollBars") == "ssNone" ? ScrollBars.None : ScrollBars.Both;
                }
                // A ModalResult of 1 to 7 maps directly onto DialogResult (1 OK, 2 Cancel, up to 7
                // No). When ModalResult is 0, the bkOK and bkCancel kinds supply 1 or 2. Any other
                // value leaves DialogResult untouched.
                if (control is Button dialogButton)
                {
                    int result = J.I(p, "ModalResult");
                    if (result == 0 && J.S(p, "Kind") == "bkOK") result = 1;
                    if (result == 0 && J.S(p, "Kind") == "bkCancel") result = 2;
                    if (result >= 1 && result <= 7) dialogButton.DialogResult = (DialogResult)result;
                }
                // The name is copied into a local so each lambda captures its own control's name.
                string clicked = control.Name;
                control.Click += (s, e) => Clicked(clicked);
                parent.Controls.Add(control);
                layout.Add(new KeyValuePair<Control, Dictionary<string, object>>(control, p));
                // RateChart children are never built, so nodes under a chart are ignored.
                if (!(control is RateChart)) BuildChildren(control, n);
            }
            // The flag stops re-entrance: SetBounds inside Arrange can raise Layout or SizeChanged
            // on the same parent while arranging is already under way.
            bool arranging = false;
            Action arrange = () =>
            {
                if (arranging) return;
                arranging = true;
                try { Arrange(parent, layout); }
                finally { arranging = false; }
            };
            parent.SizeChanged += (s, e) => arrange();
            parent.Layout += (s, e) => arrange();
            arrange();
            // For auto-scrolling panels, the scroll height is the lowest unaligned child's bottom
            // plus a 20-pixel margin. A child at Top 300 with Height 40 gives 360, and no
            // unaligned children gives 0.
            if (parent is Panel panel && panel.AutoScroll)
            {
                int minimum = layout.Where(x => J.S(x.Value, "Align") == "")
                    .Select(x => J.I(x.Value, "Top") + J.I(x.Value, "Height") + 20).DefaultIfEmpty(0).Max();
                panel.AutoScrollMinSize = new Size(0, minimum);
            }
        }

        /// <summary>
        /// Lays out aligned children by shrinking a free rectangle that starts as the parent's
        /// client area. It then sets anchors on the unaligned children.
        /// </summary>
        private static void Arrange(Control parent, List<KeyValuePair<Control, Dictionary<string, object>>> items)
        {
            int left = 0, top = 0, right = parent.ClientSize.Width, bottom = parent.ClientSize.Height;
            // The order matters. Top and bottom children take the full width first, left and right
            // children fill the remaining height, and client children take whatever is left.
            string[] aligns = { "alTop", "alBottom", "alLeft", "alRight", "alClient" };
            foreach (var align in aligns)
            {
                // Sorting places the outermost control first at each edge. Left children go by
                // ascending Left, right children by descending Left, and bottom children by
                // descending Top.
                foreach (var item in items.Where(x => J.S(x.Value, "Align") == align)
                    .OrderBy(x => align == "alLeft" ? J.I(x.Value, "Left") : align == "alRight" ? -J.I(x.Value, "Left") : align == "alBottom" ? -J.I(x.Value, "Top") : J.I(x.Value, "Top")))
                {
                    var c = item.Key;
                    var p = item.Value;
                    // Example with a 400 by 300 parent, an alTop of height 30, an alLeft of width
                    // 100 and an alClient: the top gets (0,0,400,30), the left gets (0,30,100,270)
                    // and the client gets (100,30,300,270).
                    int width = J.I(p, "Width"), height = J.I(p, "Height");
                    // The Visible prop, not the control's current visibility, decides whether a
                    // child uses up space. Hidden ones take none.
                    if (!J.B(p, "Visible", true)) continue;
                    switch (align)
                    {
                        case "alTop": c.SetBounds(left, top, Math.Max(0, right - left), height); top += height; break;
                        case "alBottom": bottom -= height; c.SetBounds(left, bottom, Math.Max(0, right - left), height); break;
                        case "alLeft": c.SetBounds(left, top, width, Math.Max(0, bottom - top)); left += width; break;
                        case "alRight": right -= width; c.SetBounds(right, top, width, Math.Max(0, bottom - top)); break;
                        default: c.SetBounds(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top)); break;
                    }
                }
            }
            // Unaligned controls get anchors only when an Anchors list is present and non-empty.
            // Without one, the control keeps its existing Anchor.
            foreach (var item in items.Where(x => J.S(x.Value, "Align") == ""))
            {
                string[] anchors = J.List(J.Get(item.Value, "Anchors")).Select(Convert.ToString).ToArray();
                AnchorStyles anchor = AnchorStyles.Top | AnchorStyles.Left;
                if (anchors.Length > 0)
                {
                    anchor = AnchorStyles.None;
                    if (anchors.Contains("akLeft")) anchor |= AnchorStyles.Left;
                    if (anchors.Contains("akTop")) anchor |= AnchorStyles.Top;
                    if (anchors.Contains("akRight")) anchor |= AnchorStyles.Right;
                    if (anchors.Contains("akBottom")) anchor |= AnchorStyles.Bottom;
                    item.Key.Anchor = anchor;
                }
            }
        }

        /// <summary>
        /// Maps a class string to a new, partly configured control. It returns null for any class
        /// not listed.
        /// </summary>
        private Control Make(Dictionary<string, object> node, Dictionary<string, object> p)
        {
            string cls = J.S(node, "class");
            string caption = J.S(p, "Caption", J.S(p, "Text"));
            // Captions that start with edt or lbl are treated as placeholders and cleared.
            if (caption.StartsWith("edt") || caption.StartsWith("lbl")) caption = "";
            switch (cls)
            {
                case "TLabel":
                    var label = new VclLabel();
                    // A label wraps when WordWrap is set or when its caption already contains a
                    // newline.
                    label.WordWrap = J.B(p, "WordWrap", false) || caption.Contains("\n");
                    label.AutoSize = false;
                    label.Text = caption;
                    label.TextAlign = J.S(p, "Alignment") == "taCenter" ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
                    label.UseMnemonic = false;
                    return label;
                case "TPanel":
                    return new VclPanel { Text = caption };
                case "TScrollBox":
                    // A scroll box whose horizontal bar is visible, or unspecified, becomes an
                    // auto-scroll Panel that BuildChildren later gives a minimum scroll size.
                    // Otherwise it becomes an OriginalScrollBox.
                    return J.B(p, "HorzScrollBar.Visible", true) ? new Panel { AutoScroll = true } : new OriginalScrollBox();
                case "TUpDown":
                    return new Ui.LightUpDown { Minimum = J.I(p, "Min"), Maximum = J.I(p, "Max", 100), Increment = J.I(p, "Increment", 1), Wrap = J.B(p, "Wrap") };
                case "TRadioGroup":
                    var radios = new Ui.LightRadioGroup { Text = caption, Columns = J.I(p, "Columns", 1), Items = J.List(J.Get(p, "Items.Strings")).Select(Convert.ToString).ToArray(), SelectedIndex = J.I(p, "ItemIndex", -1) };
                    radios.Build();
                    return radios;
                case "TShape":
                    return new Panel { BackColor = Color.Gainsboro };
                case "TButton":
                case "TBitBtn":
                case "TSpeedButton":
                    // Only the bsSplitButton style produces a split button. Every other button
                    // class and style becomes a LightButton.
                    Button button = J.S(p, "Style") == "bsSplitButton" ? new VclSplitButton() : new Ui.LightButton();
                    button.Text = caption;
                    button.UseVisualStyleBackColor = false;
                    button.FlatStyle = FlatStyle.Standard;
                    return button;
                case "TEdit":
                    {
                        var textBox = new Ui.LightTextBox();
                        textBox.Text = caption;
                        textBox.AutoSize = false;
                        textBox.ReadOnly = J.B(p, "ReadOnly");
                        textBox.MaxLength = J.I(p, "MaxLength", 32767);
                        textBox.TextAlign = J.S(p, "Alignment") == "taRightJustify" ? HorizontalAlignment.Right :
                            J.S(p, "Alignment") == "taCenter" ? HorizontalAlignment.Center : HorizontalAlignment.Left;
                        if (J.B(p, "NumbersOnly"))
                            textBox.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
                        if (J.S(p, "TextHint") != "")
                        {
                            string hint = J.S(p, "TextHint");
                            // The cue text can only be sent once a native handle exists, so it is
                            // sent on HandleCreated with the hint captured in a local.
                            textBox.HandleCreated += (s, e) => SetCue(textBox.Handle, 0x1501, IntPtr.Zero, hint);
                        }
                        return textBox;
                    }
                case "TButtonedEdit":
                    var picker = new PickerEdit();
                    picker.Text = caption;
                    picker.ReadOnly = J.B(p, "ReadOnly");
                    // The picker is flagged as a wallet field either by the edtWallet name or by
                    // any PasswordChar.
                    picker.IsWallet = J.S(node, "name") == "edtWallet" || J.S(p, "PasswordChar") != "";
                    return picker;
                case "TCheckListEdit":
                    return new OriginalCheckListEdit
                    {
                        Items = J.List(J.Get(p, "Items.Strings")).Select(Convert.ToString).ToArray(),
                        DropSize = new Size(J.I(p, "DropWidth", 150), J.I(p, "DropHeight", 160)),
                        DropFont = new Font(J.S(p, "DropFont.Name", "Tahoma"), Math.Abs(J.I(p, "DropFont.Height", -11)), FontStyle.Regular, GraphicsUnit.Pixel)
                    };
                case "TRadioButton":
                    return new Ui.LightRadioButton { Text = caption, Checked = J.B(p, "Checked"), AutoSize = false };
                case "TCheckBox":
                    return new VclCheckBox { Text = caption, Checked = J.B(p, "Checked"), AutoSize = false, UseVisualStyleBackColor = true, Padding = Padding.Empty };
                case "TComboBox":
                    var combo = new VclComboBox { DropDownStyle = J.S(p, "Style") == "csDropDownList" ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown };
                    combo.Items.AddRange(J.List(J.Get(p, "Items.Strings")));
                    // The same range check as in the constructor. Here it runs before the combo
                    // has a parent.
                    if (J.I(p, "ItemIndex", -1) >= 0 && J.I(p, "ItemIndex") < combo.Items.Count) combo.SelectedIndex = J.I(p, "ItemIndex");
                    return combo;
                case "TMemo":
                    return new Ui.LightTextBox
                    {
                        Multiline = true,
                        ReadOnly = true,
                        ScrollBars = ScrollBars.Both,
                        WordWrap = false,
                        Text = string.Join(Environment.NewLine, J.List(J.Get(p, "Lines.Strings")).Select(Convert.ToString)),
                        Dock = DockStyle.Fill
                    };
                case "TStringGrid":
                    return new Ui.LightDataGridView
                    {
                        BackgroundColor = Color.White,
                        BorderStyle = BorderStyle.None,
                        RowHeadersVisible = false,
                        AllowUserToAddRows = false,
                        AllowUserToDeleteRows = false,
                        AllowUserToResizeRows = false,
                        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                        SelectionMode = DataGridViewSelectionMode.CellSelect,
                        ReadOnly = J.S(node, "name") == "StrGrid"
                    };
                case "TListView":
                    // An empty StyleElements list gives a plain ListView instead of the styled
                    // one, matching the gray-text rule in BuildChildren.
                    ListView list = p.ContainsKey("StyleElements") && J.List(J.Get(p, "StyleElements")).Length == 0
                        ? new ListView() : new Ui.LightListView();
                    list.View = View.Details;
                    list.FullRowSelect = true;
                    list.HideSelection = false;
                    list.MultiSelect = false;
                    list.BorderStyle = BorderStyle.Fixed3D;
                    foreach (object column in J.List(J.Get(p, "Columns")))
                    {
                        var c = J.Map(column);
                        list.Columns.Add(J.S(c, "Caption"), J.I(c, "Width", 100),
                            J.S(c, "Alignment") == "taCenter" ? HorizontalAlignment.Center : J.S(c, "Alignment") == "taRightJustify" ? HorizontalAlignment.Right : HorizontalAlignment.Left);
                    }
                    return list;
                case "TButtonGroup":
                    return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
                case "TChart":
                    return new RateChart();
                default: return null;
            }
        }

        /// <summary>
        /// Translates a color name or a packed integer into a Color, returning the fallback for
        /// null, unknown names or negative numbers.
        /// </summary>
        public static Color ColorValue(object value, Color fallback)
        {
            if (value == null) return fallback;
            switch (Convert.ToString(value))
            {
                // Window and button-face colors collapse to plain white, and window text to black.
                case "clWhite": case "clWindow": case "clBtnFace": return Color.White;
                case "clBlack": case "clWindowText": return Color.Black;
                case "clRed": return Color.Red;
                case "clBlue": return Color.Blue;
                case "clGrayText": return Ui.LightStyle.GrayText;
                case "clPurple": return Color.Purple;
                case "clOlive": return Color.Olive;
                case "clHotLight": return SystemColors.HotTrack;
                default:
                    int parsed;
                    // The low byte is red, the next is green and the third is blue. So 255 gives
                    // pure red and 16711680 gives pure blue.
                    if (int.TryParse(Convert.ToString(value), out parsed) && parsed >= 0)
                        return Color.FromArgb(parsed & 0xff, (parsed >> 8) & 0xff, (parsed >> 16) & 0xff);
                    return fallback;
            }
        }

        /// <summary>
        /// Builds the named menu from this form's definition and attaches it to every control whose
        /// PopupMenu prop equals that name. Calling it again with the same name replaces the Menus
        /// entry and reattaches.
        /// </summary>
        public Ui.LightContextMenuStrip Popup(string name, Action<string> execute)
        {
            var menu = Ui.LightResourceMenu.Create(Definition(Name), name, execute);
            Menus[name] = menu;
            foreach (var pair in Named)
                if (J.S(Properties[pair.Key], "PopupMenu") == name)
                    pair.Value.ContextMenuStrip = menu;
            // Each menu is disposed together with the view.
            Disposed += (s, e) => menu.Dispose();
            return menu;
        }

        /// <summary>
        /// Returns null when the name is unknown or the control is not of type T.
        /// </summary>
        public T Get<T>(string name) where T : Control { Control value; return Named.TryGetValue(name, out value) ? value as T : null; }
        /// <summary>
        /// The setter silently ignores unknown names. The getter returns an empty string for them.
        /// </summary>
        public void TextOf(string name, string value) { Control c; if (Named.TryGetValue(name, out c)) c.Text = value; }
        public string TextOf(string name) { Control c; return Named.TryGetValue(name, out c) ? c.Text : ""; }
        /// <summary>
        /// The tooltip component is not a child control, so it is disposed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) hints.Dispose(); base.Dispose(disposing); }
    }
}
