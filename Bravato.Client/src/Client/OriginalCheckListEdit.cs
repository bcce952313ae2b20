/*
 * A text box with an arrow button that keeps a comma-separated list of checked values in its text
 * and edits it through a drop-down checked list. The drop-down, its list and its context menu are
 * built on the first open and reused after that. Each open rebuilds the list from Items, checks
 * the entries already named in the text, and places the popup with OriginalSelector.DropBounds.
 * Checking items rewrites the text at once. Closing the popup or using a menu command raises
 * SelectionCommitted. Moving or resizing the owner form closes the popup.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Client {
    public sealed class OriginalCheckListEdit : UserControl {
        readonly TextBox edit;
        readonly Button arrow;
        ToolStripDropDown drop;
        CheckedListBox list;
        ContextMenuStrip menu;
        Form popupOwner;
        /// <summary>
        /// filling makes the ItemCheck handler ignore programmatic check changes; disposing stops
        /// opens and commits once teardown has begun.
        /// </summary>
        bool filling, disposing;
        public string[] Items = new string[0];
        public Size DropSize = new Size(150, 160);
        public Font DropFont;
        /// <summary>
        /// Maps a value to the label shown in the list; when null, the value itself is shown.
        /// </summary>
        public Func<string, string> ItemText;
        public string EmptyMessage = "未识别到可用显卡";
        public event EventHandler SelectionCommitted;
        public event EventHandler DropDownOpening;
        public bool ReadOnly { get { return edit.ReadOnly; } set { edit.ReadOnly = value; } }
        public bool DropDownVisible { get { return drop != null && drop.Visible; } }
        public override string Text {
            get { return edit.Text; }
            set { edit.Text = value; }
        }

        public OriginalCheckListEdit() {
            edit = new LightTextBox { BorderStyle = BorderStyle.None };
            arrow = new LightButton { Text = "▾", FlatStyle = FlatStyle.Flat, TabStop = false };
            BackColor = Color.White;
            DoubleBuffered = true;
            arrow.FlatAppearance.BorderSize = 0;
            arrow.BackColor = Color.White;
            Controls.Add(edit);
            Controls.Add(arrow);
            arrow.Click += (s, e) => OpenDropDown();
            edit.Click += (s, e) => OpenDropDown();
            edit.TextChanged += (s, e) => OnTextChanged(e);
            edit.Leave += (s, e) => OnLeave(e);
            FontChanged += (s, e) => edit.Font = Font;
            Resize += (s, e) => {
                // The edit is centred vertically and leaves room on the right for the 17px arrow;
                // e.g. Width 100, Height 24, PreferredHeight 20 gives an edit at (4,2,76,20) and
                // an arrow at (82,1,17,22).
                edit.SetBounds(4, (Height - edit.PreferredHeight) / 2, Math.Max(1, Width - 24), edit.PreferredHeight);
                arrow.SetBounds(Width - 18, 1, 17, Height - 2);
            };
            edit.KeyDown += (s, e) => {
                // Alt+Down is the WinForms combo's DropDown binding.
                if (e.KeyData == Keys.F4 || e.KeyData == (Keys.Alt | Keys.Down)) {
                    OpenDropDown(); e.Handled = e.SuppressKeyPress = true;
                }
            };
        }
        public void RefreshChoices() {
            // Does nothing until the first open has created the list.
            if (list == null || list.IsDisposed) return;
            filling = true;
            list.BeginUpdate();
            try {
                list.Items.Clear();
                // Entries are trimmed and then matched exactly, so the text "a, b" checks the
                // items "a" and "b".
                string[] current = Text.Split(',');
                var currentSet = new System.Collections.Generic.HashSet<string>(current.Select(x => x.Trim()));
                foreach (string item in Items) {
                    list.Items.Add(new Choice { Value = item, Label = ItemText == null ? item : ItemText(item) }, currentSet.Contains(item));
                }
                // With no Items, a single placeholder with an empty Value is shown; disabling the
                // list keeps the ItemCheck handler and the menu's check loops from touching it.
                list.Enabled = Items.Length > 0;
                if (Items.Length == 0) list.Items.Add(new Choice { Value = "", Label = EmptyMessage });
            }
            finally { list.EndUpdate(); filling = false; }
        }
        void Commit() { if (!disposing && !IsDisposed && SelectionCommitted != null) SelectionCommitted(this, EventArgs.Empty); }
        public void OpenDropDown() {
            // Calling this while the popup is visible closes it instead, so the arrow and the text
            // box both toggle.
            if (disposing || IsDisposed) return;
            if (DropDownVisible) { drop.Close(); return; }
            if (DropDownOpening != null) DropDownOpening(this, EventArgs.Empty);
            // Checked again because a DropDownOpening handler may have disposed the control;
            // handlers can also replace Items before the list is refilled below.
            if (disposing || IsDisposed) return;
            if (drop == null) {
                list = new LightCheckedListBox { BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = DropFont ?? Font, Size = DropSize };
                menu = new LightContextMenuStrip { ShowImageMargin = false };
                // Checks every item, but only on an enabled list; a commit is raised either way.
                menu.Items.Add("全选", null, (s, e) => {
                    if (list.Enabled) for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
                    Commit();
                });
                menu.Items.Add("反选", null, (s, e) => {
                    if (list.Enabled) for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, !list.GetItemChecked(i));
                    Commit();
                });
                // Clears all checks under filling, so the handler does not rebuild the text for
                // each item, and then empties the text directly.
                menu.Items.Add("使用全部显卡", null, (s, e) => {
                    filling = true;
                    try { for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, false); Text = ""; }
                    finally { filling = false; }
                    Commit();
                });
                list.ContextMenuStrip = menu; edit.ContextMenuStrip = menu; arrow.ContextMenuStrip = menu;
                // ItemCheck fires before the state changes, so the clicked item's new state comes
                // from e.NewValue and the others from GetItemChecked; with A checked, checking C
                // gives "A,C". Values follow list order, not click order.
                list.ItemCheck += (s, e) => {
                    if (filling || disposing || !list.Enabled) return;
                    Text = string.Join(",", Enumerable.Range(0, list.Items.Count).Where(i =>
                        i == e.Index ? e.NewValue == CheckState.Checked : list.GetItemChecked(i)).Select(i => ((Choice)list.Items[i]).Value));
                };
                drop = new ToolStripDropDown {
                    Padding = new Padding(1), Margin = Padding.Empty, AutoClose = true,
                    BackColor = Color.White, Renderer = LightStyle.Renderer
                };
                drop.Items.Add(new ToolStripControlHost(list) {
                    Padding = Padding.Empty, Margin = Padding.Empty, AutoSize = false, Size = DropSize
                });
                // Every close commits, including a toggle close and a close caused by the owner
                // moving.
                drop.Closed += (s, e) => Commit();
                LightStyle.ReleaseKeyboardOnClose(drop);
            }
            RefreshChoices();
            // Width is the widest label plus 40, capped at 520 and never narrower than the
            // control; a 200px label on a 150px control gives 240.
            int wanted = Math.Max(Width, Math.Min(520, list.Items.Cast<object>().Select(x => TextRenderer.MeasureText(x.ToString(), list.Font).Width + 40).DefaultIfEmpty(DropSize.Width).Max()));
            Rectangle anchor = RectangleToScreen(ClientRectangle), work = Screen.FromControl(this).WorkingArea;
            // One row per item plus 6, at least one row and at most 360; 5 items of 16px give 86.
            int size = Math.Min(360, Math.Max(list.ItemHeight + 6, list.Items.Count * list.ItemHeight + 6));
            Rectangle bounds = OriginalSelector.DropBounds(anchor, new Size(wanted, size), work, anchor.Left);
            // The list is kept 4px smaller than the bounds in each dimension, and never below 1.
            list.Size = new Size(Math.Max(1, bounds.Width - 4), Math.Max(1, bounds.Height - 4));
            drop.Items[0].Size = list.Size;
            // The owner form is hooked only once; the popup does not follow the form, so a move or
            // resize closes it.
            if (popupOwner == null) {
                popupOwner = FindForm();
                if (popupOwner != null) { popupOwner.Move += OwnerMoved; popupOwner.Resize += OwnerMoved; }
            }
            drop.Show(bounds.Location);
            if (drop.Visible && !list.IsDisposed) list.Focus();
        }
        void OwnerMoved(object sender, EventArgs e) { if (DropDownVisible) drop.Close(); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Pen pen = new Pen(Color.Silver)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        protected override void Dispose(bool value) {
            if (value) {
                // Set first so that disposing the drop-down, whose Closed event calls Commit,
                // raises no SelectionCommitted.
                disposing = true;
                if (popupOwner != null) { popupOwner.Move -= OwnerMoved; popupOwner.Resize -= OwnerMoved; }
                if (drop != null) drop.Dispose();
                if (menu != null) menu.Dispose();
                // DropFont is disposed together with the control, so the control owns any font
                // assigned to it.
                if (DropFont != null) DropFont.Dispose();
            }
            base.Dispose(value);
        }
        /// <summary>
        /// ToString returns Label so the list shows the label, while Value is what goes into Text.
        /// </summary>
        sealed class Choice { public string Value, Label; public override string ToString() { return Label; } }
    }
}
