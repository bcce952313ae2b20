/*
 * Builds a WinForms panel from a JSON form definition; the definitions are read once from the
 * embedded forms.json resource and cached by form name. The constructor clones the requested
 * definition, passes it to ResourceScale.Apply unless Scaled is false, and sets the panel's font,
 * size and color. BuildChildren then walks the children tree recursively, creating each control
 * through Make, recording it in Named and Properties, and routing its Click to Clicked. Every
 * container gets an arrange pass that reruns on resize and layout. Afterwards callers reach
 * controls by their definition name through Get, TextOf and Popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using Bravato.Ui;
using System.Security.Cryptography;

namespace Bravato.Controller
{
    public sealed class DfmView : Panel
    {
        /// <summary>
        /// Cache of every form definition keyed by its "name" entry. It stays null until the first
        /// Definition call and is then reused for the life of the process.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> definitions;
        /// <summary>
        /// Loads and parses the resource on first use only. A duplicate form name in the JSON makes
        /// ToDictionary throw, and an unknown name throws KeyNotFoundException from the indexer.
        /// </summary>
        public static Dictionary<string, object> Definition(string name)
        {
            if (definitions == null)
            {
                using (var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("forms.json")))
                {
                    definitions = J.List(J.Read(stream.ReadToEnd())).Select(J.Map).ToDictionary(x => J.S(x, "name"));
                }
            }
            return definitions[name];
        }
        /// <summary>
        /// Maps each control's definition name to the control. A later control with the same name
        /// replaces the earlier entry here and in Properties.
        /// </summary>
        public readonly Dictionary<string, Control> Named = new Dictionary<string, Control>();
        /// <summary>
        /// Raw definition properties per control name. Arrange, Popup and the constructor read
        /// these rather than the live control state.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, object>> Properties = new Dictionary<string, Dictionary<string, object>>();
        public readonly Dictionary<string, LightContextMenuStrip> Menus = new Dictionary<string, LightContextMenuStrip>();
        /// <summary>
        /// Receives the definition name of any clicked control. Each handler reads this field at
        /// click time, so assigning a new delegate after construction still takes effect.
        /// </summary>
        public Action<string> Clicked = _ => { };
        private readonly ToolTip hints = new ToolTip();
        public DfmView(string form)
        {
            // Works on a clone so that anything ResourceScale.Apply changes stays out of the
            // cached definition shared by later views.
            var node = J.Clone(Definition(form));
            if (J.B(J.Map(J.Get(node, "props")), "Scaled", true)) ResourceScale.Apply(node);
            var root = J.Map(J.Get(node, "props"));
            Name = form;
            BackColor = Color.White;
            // Definition font heights are stored negative, so Math.Abs turns the default -12 into
            // a 12 pixel font. GraphicsUnit.Pixel keeps the value in pixels rather than points.
            Font = new Font(J.S(root, "Font.Name", "微软雅黑"), Math.Abs(J.I(root, "Font.Height", -12)), FontStyle.Regular, GraphicsUnit.Pixel);
            Size = new Size(J.I(root, "ClientWidth"), J.I(root, "ClientHeight"));
            BackColor = ColorValue(J.Get(root, "Color"), Color.White);
            BuildChildren(this, node);
            // Runs after the whole tree exists, because the associated text box may be declared
            // after the up-down control. Get returns null when the Associate name is missing or is
            // not a TextBox.
            foreach (var group in Named.Values.OfType<LightUpDown>())
            {
                var properties = Properties[group.Name];
                group.Bind(Get<TextBox>(J.S(properties, "Associate")), J.I(properties, "Position"));
            }
            foreach (var combo in Named.Values.OfType<ComboBox>())
            {
                var properties = Properties[combo.Name];
                // Applies ItemIndex only when it is inside the item list; -1 or an index past the
                // end leaves the selection unchanged.
                if (J.I(properties, "ItemIndex", -1) >= 0 && J.I(properties, "ItemIndex") < combo.Items.Count) combo.SelectedIndex = J.I(properties, "ItemIndex");
            }
        }
        /// <summary>
        /// Creates the children of one definition node under parent, then recurses into each child.
        /// Children inherit the parent's Font and BackColor, so the parent must be fully styled
        /// before this runs.
        /// </summary>
        private void BuildChildren(Control parent, Dictionary<string, object> node)
        {
            var layout = new List<KeyValuePair<Control, Dictionary<string, object>>>();
            foreach (var child in J.List(J.Get(node, "children")))
            {
                var data = J.Map(child); var properties = J.Map(J.Get(data, "props"));
                if (J.S(data, "class") == "TSplitter")
                {
                    // Writes the three-pixel default into the properties themselves, so that
                    // Arrange, which reads Width and Height from the definition, also sees it.
                    if (!properties.ContainsKey("Width")) properties["Width"] = 3;
                    if (!properties.ContainsKey("Height")) properties["Height"] = 3;
                }
                var item = Make(data, properties);
                // Classes Make does not know are dropped together with their whole subtree,
                // because the recursion below is skipped.
                if (item == null) continue;
                item.Name = J.S(data, "name"); item.Font = parent.Font;
                Named[item.Name] = item; Properties[item.Name] = properties;
                // Missing sizes default to 75 by 25. Aligned controls are resized again later by
                // Arrange.
                item.SetBounds(J.I(properties, "Left"), J.I(properties, "Top"), J.I(properties, "Width", 75), J.I(properties, "Height", 25));
                item.TabIndex = J.I(properties, "TabOrder"); if (J.Get(properties, "TabStop") != null) item.TabStop = J.B(properties, "TabStop");
                // Only values 1 through 7 (DialogResult.OK up to DialogResult.No) are applied.
                // Zero and out-of-range numbers leave the button without a dialog result.
                if (item is Button && J.I(properties, "ModalResult") > (int)DialogResult.None && J.I(properties, "ModalResult") <= (int)DialogResult.No) ((Button)(object)item).DialogResult = (DialogResult)J.I(properties, "ModalResult");
                item.Visible = J.B(properties, "Visible", true); item.Enabled = J.B(properties, "Enabled", true);
                // Input-style controls get a white background while everything else takes the
                // parent's color. An explicit Color property overrides this further down.
                item.BackColor = item is TextBoxBase || item is ComboBox || item is DataGridView || item is ListBox ? Color.White : parent.BackColor;
                if (J.Get(properties, "Font.Height") != null || J.Get(properties, "Font.Name") != null || J.Get(properties, "Font.Style") != null)
                {
                    var styles = J.List(J.Get(properties, "Font.Style")).Select(Convert.ToString).ToArray();
                    // When Font.Style is listed, the style starts at Regular and only bold and
                    // underline are added. When it is absent, the parent's style is kept.
                    var style = (FontStyle)(J.Get(properties, "Font.Style") == null ? (int)parent.Font.Style : 0); if (styles.Contains("fsBold")) style |= FontStyle.Bold; if (styles.Contains("fsUnderline")) style |= FontStyle.Underline;
                    // Without a Font.Height the parent's pixel size is reused. A 12 pixel parent
                    // gives -12, which Math.Abs turns back into 12.
                    item.Font = new Font(J.S(properties, "Font.Name", parent.Font.Name), Math.Abs(J.I(properties, "Font.Height", -(int)parent.Font.Size)), style, GraphicsUnit.Pixel);
                }
                // System gray is used only when StyleElements is present but empty and Font.Color
                // is clGrayText. Every other color goes through ColorValue, whose clGrayText maps
                // to LightStyle.GrayText instead.
                item.ForeColor = properties.ContainsKey("StyleElements") && J.List(J.Get(properties, "StyleElements")).Length == 0 && J.S(properties, "Font.Color") == "clGrayText" ? SystemColors.GrayText : ColorValue(J.Get(properties, "Font.Color"), Color.Black);
                if (J.Get(properties, "Color") != null && J.S(data, "class") != "TButton") item.BackColor = ColorValue(J.Get(properties, "Color"), Color.White);
                // Single-line editors take their height from the font plus six pixels passed
                // through UiDpi.Px, overriding the definition height.
                if (item is PickerEdit || item is CheckListEdit || item is TextBox && !((TextBox)(object)item).Multiline) item.Height = item.Font.Height + UiDpi.Px(6);
                var button = item as Button;
                // Glyph images are looked up by the form name and control name joined with a dot.
                if (button != null && J.Get(properties, "Glyph.Data") != null) button.Image = LightStyle.Glyph(Name + "." + item.Name, J.I(properties, "NumGlyphs", 1));
                var picker = item as PickerEdit;
                // Asset keys are form.ImageList.Index. The hot image falls back to the normal
                // ImageIndex when HotImageIndex is absent.
                if (picker != null && J.S(properties, "Images") != "") picker.SetImages(LightStyle.Asset(Name + "." + J.S(properties, "Images") + "." + J.I(properties, "RightButton.ImageIndex")), LightStyle.Asset(Name + "." + J.S(properties, "Images") + "." + J.I(properties, "RightButton.HotImageIndex", J.I(properties, "RightButton.ImageIndex"))));
                if (J.S(properties, "Cursor") == "crHandPoint") item.Cursor = Cursors.Hand;
                if (J.S(properties, "Hint") != "") hints.SetToolTip(item, J.S(properties, "Hint"));
                var grid = item as LightDataGridView;
                if (grid != null)
                {
                    grid.ResourceColumnWidths = J.List(J.Get(properties, "ColWidths")).Select(Convert.ToInt32).ToArray(); grid.RowTemplate.Height = J.I(properties, "DefaultRowHeight", 22);
                    // Header height takes TitleParams.RowHeight, then FixedRowHeight, then the row
                    // height, which itself defaults to 22.
                    grid.ColumnHeadersHeight = J.I(properties, "TitleParams.RowHeight", J.I(properties, "FixedRowHeight", grid.RowTemplate.Height));
                    var titleStyle = J.List(J.Get(properties, "TitleParams.Font.Style") ?? J.Get(properties, "FixedFont.Style")).Select(Convert.ToString).ToArray(); grid.ColumnHeadersDefaultCellStyle.Font = new Font(J.S(properties, "TitleParams.Font.Name", J.S(properties, "FixedFont.Name", item.Font.Name)), Math.Abs(J.I(properties, "TitleParams.Font.Height", J.I(properties, "FixedFont.Height", -(int)item.Font.Size))), titleStyle.Contains("fsBold") ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                    // Row headers appear only with dgIndicator. Column reordering is allowed when
                    // either goColMoving or dghColumnMove is listed.
                    var dfmOptions = J.List(J.Get(properties, "Options")).Select(Convert.ToString).ToArray(); grid.RowHeadersVisible = dfmOptions.Contains("dgIndicator"); grid.AllowUserToOrderColumns = dfmOptions.Contains("goColMoving") || J.List(J.Get(properties, "OptionsEh")).Select(Convert.ToString).Contains("dghColumnMove"); grid.ScrollBars = J.S(properties, "ScrollBars") == "ssNone" ? ScrollBars.None : ScrollBars.Both;
                }
                var dialogButton = item as Button;
                if (dialogButton != null)
                {
                    // A zero ModalResult is derived from Kind: bkOK becomes 1 (OK) and bkCancel
                    // becomes 2 (Cancel). The range check below then applies it.
                    int result = J.I(properties, "ModalResult"); if (result == 0 && J.S(properties, "Kind") == "bkOK") result = 1; if (result == 0 && J.S(properties, "Kind") == "bkCancel") result = 2;
                    if (result > 0 && result <= (int)DialogResult.No) dialogButton.DialogResult = (DialogResult)result;
                }
                // The name is copied into a local so each handler reports its own control. The
                // control is added to parent before recursing, so its children see its final font
                // and color.
                var actionName = item.Name; item.Click += (s, e) => Clicked(actionName); parent.Controls.Add(item); layout.Add(new KeyValuePair<Control, Dictionary<string, object>>(item, properties));
                BuildChildren(item, data);
            }
            // Guards against re-entry, because SetBounds on the children raises Layout on parent,
            // which would call arrange again from inside Arrange.
            bool arranging = false;
            Action arrange = () =>
            {
                if (arranging) return;
                arranging = true; try { Arrange(parent, layout); } finally { arranging = false; }
            };
            parent.SizeChanged += (s, e) => arrange();
            parent.Layout += (s, e) => arrange();
            arrange();
            var scrollable = parent as Panel;
            // Scroll boxes get a minimum scroll height equal to the lowest bottom edge of their
            // unaligned children plus 20. For example, Top 100 and Height 30 give 150, and no such
            // children gives 0. The width stays 0, so no horizontal scrolling is forced.
            if (scrollable != null && scrollable.AutoScroll) scrollable.AutoScrollMinSize = new Size(0, layout.Where(x => J.S(x.Value, "Align") == "").Select(x => J.I(x.Value, "Top") + J.I(x.Value, "Height") + 20).DefaultIfEmpty(0).Max());
        }
        /// <summary>
        /// Docks aligned children inside the remaining client rectangle. Top and bottom are handled
        /// first, then left, right and client, each one shrinking the rectangle. Sizes come from
        /// the definition, and hidden items are skipped and take no space. For example, in a 400 by
        /// 300 parent, an alTop of height 40 and an alBottom of height 20 leave an alClient at (0,
        /// 40, 400, 240).
        /// </summary>
        private static void Arrange(Control parent, List<KeyValuePair<Control, Dictionary<string, object>>> items)
        {
            int left = 0; int top = 0; int right = parent.ClientSize.Width; int bottom = parent.ClientSize.Height;
            foreach (var align in new[] { "alTop", "alBottom", "alLeft", "alRight", "alClient" })
                foreach (var item in items.Where(x => J.S(x.Value, "Align") == align).OrderBy(x => align == "alLeft" ? J.I(x.Value, "Left") : align == "alRight" ? -J.I(x.Value, "Left") : align == "alBottom" ? -J.I(x.Value, "Top") : J.I(x.Value, "Top")))
                {
                    var control = item.Key; var properties = item.Value; int width = J.I(properties, "Width"); int height = J.I(properties, "Height");
                    if (!J.B(properties, "Visible", true)) continue;
                    switch (align)
                    {
                        case "alTop": control.SetBounds(left, top, Math.Max(0, right - left), height); top += height; break;
                        case "alBottom": bottom -= height; control.SetBounds(left, bottom, Math.Max(0, right - left), height); break;
                        case "alLeft": control.SetBounds(left, top, width, Math.Max(0, bottom - top)); left += width; break;
                        case "alRight": right -= width; control.SetBounds(right, top, width, Math.Max(0, bottom - top)); break;
                        // Every alClient item fills the same leftover rectangle. A FleetGrid is
                        // pushed down by ScopeHeaderHeight and shortened by FooterHeight as well.
                        // Math.Max keeps the sizes from going negative when space runs out.
                        default:
                            int header = control is FleetGrid ? ((FleetGrid)(object)control).ScopeHeaderHeight : 0;
                            control.SetBounds(left, top + header, Math.Max(0, right - left), Math.Max(0, bottom - top - header - (control is FleetGrid ? ((FleetGrid)(object)control).FooterHeight : 0))); break;
                    }
                }
            foreach (var item in items.Where(x => J.S(x.Value, "Align") == ""))
            {
                var anchors = J.List(J.Get(item.Value, "Anchors")).Select(Convert.ToString).ToArray();
                AnchorStyles style = AnchorStyles.Top | AnchorStyles.Left;
                // Unaligned controls change their anchor only when Anchors lists something;
                // otherwise their current anchor is left as it is. This is reapplied on every
                // arrange pass.
                if (anchors.Length > 0)
                {
                    style = AnchorStyles.None; if (anchors.Contains("akLeft")) style |= AnchorStyles.Left; if (anchors.Contains("akTop")) style |= AnchorStyles.Top; if (anchors.Contains("akRight")) style |= AnchorStyles.Right; if (anchors.Contains("akBottom")) style |= AnchorStyles.Bottom; item.Key.Anchor = style;
                }
            }
        }
        /// <summary>
        /// Maps a definition class name to a configured control, or returns null for classes it
        /// does not handle. The text comes from Caption, falling back to Text.
        /// </summary>
        private Control Make(Dictionary<string, object> node, Dictionary<string, object> properties)
        {
            string kind = J.S(node, "class"); string text = J.S(properties, "Caption", J.S(properties, "Text"));
            // Any caption beginning with "edt" or "lbl" is blanked.
            if (text.StartsWith("edt") || text.StartsWith("lbl")) text = "";
            switch (kind)
            {
                // UseMnemonic is false so an ampersand in the caption is shown literally. Wrapping
                // turns on when the text already contains a line break.
                case "TLabel": return new VclLabel { AutoSize = false, WordWrap = J.B(properties, "WordWrap") || text.Contains("\n"), Text = text, TextAlign = J.S(properties, "Alignment") == "taCenter" ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft, UseMnemonic = false };
                case "TPanel": case "TToolBar": return new Panel();
                case "TSplitter": var split = new DfmSplitter { Beveled = J.B(properties, "Beveled", false) }; split.Cursor = J.S(properties, "Align") == "alLeft" || J.S(properties, "Align") == "alRight" ? Cursors.VSplit : Cursors.HSplit; return split;
                case "TStatusBar": return new NativeStatusBar();
                case "TListBox": return new LightListBox { IntegralHeight = false };
                case "TCheckListBox": return new LightCheckedListBox { IntegralHeight = false, CheckOnClick = true, MultiColumn = J.I(properties, "Columns") > 1, ColumnWidth = 140 };
                case "TBevel": return new Label { BorderStyle = BorderStyle.Fixed3D };
                // Maximum is raised to at least Min, so a definition with Max below Min still
                // yields a valid range.
                case "TTrackBar": return new TrackBar { Minimum = J.I(properties, "Min"), Maximum = Math.Max(J.I(properties, "Max", 100), J.I(properties, "Min")), TickStyle = TickStyle.None };
                case "TScrollBox": return new Panel { AutoScroll = true };
                case "TUpDown": return new LightUpDown { Minimum = J.I(properties, "Min"), Maximum = J.I(properties, "Max", 100), Increment = J.I(properties, "Increment", 1), Wrap = J.B(properties, "Wrap") };
                // Build runs after all properties are set, so the group is created from its final
                // Items, Columns and SelectedIndex.
                case "TRadioGroup": var group = new LightRadioGroup { Text = text, Columns = J.I(properties, "Columns", 1), Items = J.List(J.Get(properties, "Items.Strings")).Select(Convert.ToString).ToArray(), SelectedIndex = J.I(properties, "ItemIndex", -1) }; group.Build(); return group;
                case "TShape": return new Panel { BackColor = Color.Gainsboro };
                case "TButton": case "TBitBtn": case "TToolButton": case "TSpeedButton":
                    Button button = J.S(properties, "Style") == "bsSplitButton" ? new VclSplitButton() : new LightButton(); button.Text = text; button.UseVisualStyleBackColor = false; button.FlatStyle = FlatStyle.Standard; return button;
                // Any non-empty PasswordChar switches to the system password character rather than
                // using the given one.
                case "TEdit": return new LightTextBox { Text = text, AutoSize = false, ReadOnly = J.B(properties, "ReadOnly"), MaxLength = J.I(properties, "MaxLength", 32767), UseSystemPasswordChar = J.S(properties, "PasswordChar") != "" };
                case "TButtonedEdit":
                    var picker = new PickerEdit { Text = text, ReadOnly = J.B(properties, "ReadOnly") }; picker.IsWallet = J.S(node, "name") == "edtWallet" || J.S(properties, "PasswordChar") != ""; picker.Mask = J.S(properties, "PasswordChar") != ""; return picker;
                case "TCheckListEdit":
                    return new CheckListEdit(J.List(J.Get(properties, "Items.Strings")).Select(Convert.ToString).ToArray()) { DropSize = new Size(J.I(properties, "DropWidth", 150), J.I(properties, "DropHeight", 160)), DropFont = new Font(J.S(properties, "DropFont.Name", "Tahoma"), Math.Abs(J.I(properties, "DropFont.Height", -11)), FontStyle.Regular, GraphicsUnit.Pixel) };
                case "TAdvCheckTreeView": return new TreeView { CheckBoxes = true, HideSelection = false };
                case "TRadioButton": return new LightRadioButton { Text = text, Checked = J.B(properties, "Checked"), AutoSize = false };
                case "TCheckBox": return new VclCheckBox { Text = text, Checked = J.B(properties, "Checked"), AutoSize = false, UseVisualStyleBackColor = true, Padding = Padding.Empty };
                case "TAdvTreeComboBox": return new OriginalParameterTree();
                case "TComboBox": var combo = new VclComboBox { DropDownStyle = J.S(properties, "Style") == "csDropDownList" ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown }; combo.Items.AddRange(J.List(J.Get(properties, "Items.Strings"))); if (J.I(properties, "ItemIndex", -1) >= 0 && J.I(properties, "ItemIndex") < combo.Items.Count) combo.SelectedIndex = J.I(properties, "ItemIndex"); return combo;
                case "TMemo": return new LightTextBox { Multiline = true, ReadOnly = J.B(properties, "ReadOnly"), ScrollBars = ScrollBars.Both, WordWrap = false, Text = string.Join(Environment.NewLine, J.List(J.Get(properties, "Lines.Strings")).Select(Convert.ToString)) };
                // This guarded case must come before the general TAdvStringGrid label, because
                // otherwise it would never be reached. Only the grid named GridWorker becomes a
                // FleetGrid.
                case "TAdvStringGrid" when J.S(node, "name") == "GridWorker": return new FleetGrid();
                case "TDBGridEh": case "TStringGrid": case "TAdvStringGrid": return new LightDataGridView { BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, SelectionMode = DataGridViewSelectionMode.CellSelect, ReadOnly = J.S(node, "name") == "StrGrid" };
                case "TListView":
                    // A plain ListView is used when StyleElements is present and empty. Column
                    // widths default to 100 and pass through UiDpi.Px.
                    var lv = properties.ContainsKey("StyleElements") && J.List(J.Get(properties, "StyleElements")).Length == 0 ? (ListView)new System.Windows.Forms.ListView() : new LightListView();
                    lv.View = View.Details; lv.FullRowSelect = true; lv.HideSelection = false; lv.MultiSelect = false; lv.BorderStyle = BorderStyle.Fixed3D;
                    foreach (var column in J.List(J.Get(properties, "Columns")))
                    {
                        var data = J.Map(column); var item = lv.Columns.Add(J.S(data, "Caption"), UiDpi.Px(J.I(data, "Width", 100))); item.TextAlign = J.S(data, "Alignment") == "taCenter" ? HorizontalAlignment.Center : J.S(data, "Alignment") == "taRightJustify" ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                    }
                    return lv;
                case "TButtonGroup": return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
                case "TChart": var history = new NativeHistoryChart(); history.Configure(properties); return history;
                case "TProgressBar": return new ProgressBar { Minimum = 0, Maximum = 100, Value = J.I(properties, "Position", 0), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 20 };
            }
            return null;
        }
        /// <summary>
        /// Converts a definition color to a Color, returning fallback for null, for unknown names
        /// and for negative numbers.
        /// </summary>
        public static Color ColorValue(object value, Color fallback)
        {
            if (value == null) return fallback;
            switch (Convert.ToString(value))
            {
                case "clBtnFace": return LightStyle.Surface; case "clWhite": case "clWindow": return Color.White; case "clBlack": case "clWindowText": return Color.Black;
                case "clRed": return Color.Red; case "clBlue": return Color.Blue; case "clGrayText": return LightStyle.GrayText; case "clPurple": return Color.Purple; case "clOlive": return Color.Olive; case "clHotLight": return SystemColors.HotTrack;
            }
            // Numbers are packed with red in the low byte, so 255 gives red and 16711680 gives
            // blue. Color.FromArgb with three components makes the result fully opaque.
            int number; if (int.TryParse(Convert.ToString(value), out number) && number >= 0) return Color.FromArgb(number & 0xff, (number >> 8) & 0xff, (number >> 16) & 0xff);
            return fallback;
        }
        /// <summary>
        /// Builds the named menu from this form's definition, looked up by Name, and attaches it to
        /// every control whose PopupMenu property matches. Calling it again with the same name
        /// replaces the stored menu. The menu is disposed together with the view.
        /// </summary>
        public LightContextMenuStrip Popup(string name, Action<string> execute)
        {
            var menu = LightResourceMenu.Create(Definition(Name), name, execute, null); Menus[name] = menu;
            foreach (var pair in Named) if (J.S(Properties[pair.Key], "PopupMenu") == name) pair.Value.ContextMenuStrip = menu;
            Disposed += (s, e) => menu.Dispose();
            return menu;
        }
        /// <summary>
        /// Returns null both for unknown names and for controls of another type.
        /// </summary>
        public T Get<T>(string name) where T : Control { Control item; return Named.TryGetValue(name, out item) ? item as T : null; }
        /// <summary>
        /// Unknown names are ignored silently, and the getter below returns an empty string for
        /// them.
        /// </summary>
        public void TextOf(string name, string value) { Control item; if (Named.TryGetValue(name, out item)) item.Text = value; }
        public string TextOf(string name) { Control item; return Named.TryGetValue(name, out item) ? item.Text : ""; }
        protected override void Dispose(bool disposing) { if (disposing) hints.Dispose(); base.Dispose(disposing); }
    }
}
