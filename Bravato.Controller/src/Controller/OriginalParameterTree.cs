/*
 * Provides a drop-down-list combo box that opens a TreeView in a ToolStripDropDown instead of its
 * normal list. Configure fills both the combo items and the tree from the same ParameterChoice
 * objects, so a tree node's Tag can be assigned straight to SelectedItem. Mouse-down and the
 * drop-down keys call ShowTree, which opens the popup or closes it if already open. Picking a leaf
 * sets the selection and closes the popup; group nodes only expand or collapse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
public sealed class OriginalParameterTree : LightComboBox {
    private readonly ToolStripControlHost host;
    private readonly ToolStripDropDown popup = new ToolStripDropDown { Padding = Padding.Empty, AutoClose = true };
    private readonly TreeView tree = new TreeView { BorderStyle = BorderStyle.FixedSingle, HideSelection = false, ShowLines = true, ShowPlusMinus = true, ShowRootLines = true };
    /// <summary>
    /// Tracks whether the popup is showing; the popup's Closed handler resets it.
    /// </summary>
    private bool open;
    public OriginalParameterTree() {
        DropDownStyle = ComboBoxStyle.DropDownList;
        host = new ToolStripControlHost(tree) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty, ControlAlign = ContentAlignment.TopLeft };
        popup.Items.Add(host);
        tree.NodeMouseClick += delegate(object s, TreeNodeMouseClickEventArgs e) {
            if (e.Node.Nodes.Count > 0) {
                // A click on the plus/minus glyph is already toggled by the TreeView, so toggling
                // here too would undo it.
                if (tree.HitTest(e.Location).Location != TreeViewHitTestLocations.PlusMinus) e.Node.Toggle();
            }
            else Choose(e.Node);
        };
        tree.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) { Choose(tree.SelectedNode); e.Handled = true; }
            if (e.KeyCode == Keys.Escape) { popup.Close(); Focus(); e.Handled = true; }
        };
        popup.Closed += delegate { open = false; Invalidate(); };
        LightStyle.ReleaseKeyboardOnClose(popup);
    }
    /// <summary>
    /// Group nodes have children and only toggle; leaves become the selection.
    /// </summary>
    private void Choose(TreeNode node) {
        if (node == null) return;
        if (node.Nodes.Count > 0) { node.Toggle(); return; }
        SelectedItem = node.Tag;
        popup.Close();
        Focus();
    }
    public void Configure(IEnumerable<Tuple<string, ParameterChoice[]>> groups) {
        Items.Clear(); tree.Nodes.Clear();
        foreach (Tuple<string, ParameterChoice[]> group in groups) {
            // Each group also gets a heading item with an empty key, so the combo items and the
            // tree nodes stay parallel.
            ParameterChoice heading = new ParameterChoice(group.Item1, "", "", false);
            Items.Add(heading);
            TreeNode parent = tree.Nodes.Add(group.Item1); parent.Tag = heading;
            foreach (ParameterChoice choice in group.Item2) {
                Items.Add(choice);
                parent.Nodes.Add(new TreeNode(choice.Name) { Tag = choice, ToolTipText = choice.Hint });
            }
        }
        tree.ShowNodeToolTips = true; tree.CollapseAll(); SelectedIndex = -1; Text = "";
    }
    private void ShowTree() {
        // A second request while the popup is open closes it, which lets the combo toggle the
        // popup.
        if (open) { popup.Close(); return; }
        tree.Font = Font;
        tree.Indent = UiDpi.Px(19);
        tree.ItemHeight = Math.Max(Font.Height + UiDpi.Px(3), UiDpi.Px(20));
        tree.Size = new Size(Width, UiDpi.Px(160));
        host.Size = tree.Size;
        popup.Size = tree.Size;
        // Expands the group holding the current selection and highlights that node, comparing by
        // reference against SelectedItem.
        foreach (TreeNode parent in tree.Nodes)
            foreach (TreeNode node in parent.Nodes)
                if (node.Tag == SelectedItem) { parent.Expand(); tree.SelectedNode = node; }
        open = true;
        popup.Show(this, new Point(1, Height + 2));
        LightStyle.Tree(tree);
        tree.Focus();
        // When nothing is selected, any node the tree picked on receiving focus is cleared so no
        // choice appears highlighted.
        if (SelectedItem == null) tree.SelectedNode = null;
    }
    protected override void WndProc(ref Message m) {
        // A left-button press (513) opens the tree instead of the native list. A double-click
        // (515) is swallowed so that the base control does not handle it.
        if (m.Msg == 513) { Focus(); ShowTree(); }
        else if (m.Msg == 515) return;
        else base.WndProc(ref m);
    }
    protected override bool ProcessCmdKey(ref Message m, Keys key) {
        if (key == Keys.F4 || key == (Keys.Alt | Keys.Down) || key == Keys.Space) { ShowTree(); return true; }
        return base.ProcessCmdKey(ref m, key);
    }
    /// <summary>
    /// The popup is not in the Controls collection, so it must be disposed explicitly.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) popup.Dispose();
        base.Dispose(disposing);
    }
    protected override int DropButtonWidth { get { return UiDpi.Px(17); } }
    protected override bool ClassicDropButton { get { return true; } }
}
}
