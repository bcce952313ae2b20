/*
 * A dialog for browsing and renaming the saved column views stored in Settings, plus a static
 * picker for choosing grid columns. The constructor reads the views from a settings snapshot and
 * trims each view's column list to indices the grid has and allows. It then fills the name list
 * and selects the active view, and each new selection rebuilds the column list. Renaming edits the
 * in-memory list, then writes the whole views array back. If the renamed view was the active one,
 * it also updates active_view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    public sealed class ViewsDialog : ResourceDialog
    {
        private readonly Settings settings;
        private readonly FleetGrid grid;
        private readonly ListBox names;
        private readonly ListBox columns;
        private List<Dictionary<string, object>> views;

        public string SelectedView
        {
            get
            {
                return names.SelectedIndex < 0 ? "" : J.S(views[names.SelectedIndex], "name", "");
            }
        }

        public ViewsDialog(Settings s, FleetGrid g) : base("frmMyView")
        {
            settings = s;
            grid = g;
            names = View.Get<ListBox>("ListBoxName");
            columns = View.Get<ListBox>("ListBoxCols");
            // Edits to this list reach settings only when Save writes the whole list back.
            views = J.List(J.Get(s.Snapshot(), "views")).Select(v => J.Map(v)).ToList();
            foreach (Dictionary<string, object> v in views)
            {
                // Keeps only indices below the header count that AllowedColumn accepts.
                // RefreshColumns repeats the range check with a lower bound of 0.
                v["columns"] = J.List(J.Get(v, "columns")).Select(c => Convert.ToInt32(c)).Where(i =>
                    i < grid.Headers.Length && FleetGrid.AllowedColumn(i)).Cast<object>().ToArray();
                names.Items.Add(J.S(v, "name", ""));
            }
            names.SelectedIndexChanged += delegate { RefreshColumns(); };
            View.Clicked = name =>
            {
                if (name == "N1") Close();
                if (name == "N2") Rename();
            };
            LightContextMenuStrip menu = View.Popup("PopupMenu1", name =>
            {
                Rename();
            });
            menu.Opening += delegate { menu.Items["N1"].Enabled = names.SelectedIndex >= 0; };
            // A right-click selects the item under the pointer before the menu opens, so Rename
            // acts on that item. A click on empty space returns -1, which clears the selection and
            // disables the menu entry.
            names.MouseDown += (a, e) =>
            {
                if (e.Button == MouseButtons.Right) names.SelectedIndex = names.IndexFromPoint(e.Location);
            };
            if (names.Items.Count > 0)
            {
                // Falls back to the first view when active_view matches no name.
                int index = views.FindIndex(v => J.S(v, "name", "") == J.S(settings.Snapshot(), "active_view", ""));
                names.SelectedIndex = index < 0 ? 0 : index;
            }
        }

        private void Rename()
        {
            if (names.SelectedIndex < 0) return;
            int index = names.SelectedIndex;
            string name = Input(this, "重命名视图", "视图名称：", J.S(views[index], "name", ""));
            if (name == null || name.Trim() == "") return;
            name = name.Trim();
            // Names must be unique ignoring case, and the view being renamed is left out of the
            // check, so changing only the case of its own name is allowed.
            if (views.Where((v, i) => i != index).Any(v => J.S(v, "name", "").Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                LightMessageBox.Show(this, "名称已存在", "");
                return;
            }
            string old = J.S(views[index], "name", "");
            views[index]["name"] = name;
            names.Items[index] = name;
            Save();
            // Compared against the old name so that the active view keeps pointing at the renamed
            // entry.
            if (J.S(settings.Snapshot(), "active_view", "") == old)
                settings.Update(d => d["active_view"] = name);
        }

        private void Save()
        {
            settings.Update(d => d["views"] = views.ToArray());
        }

        private void RefreshColumns()
        {
            columns.Items.Clear();
            if (names.SelectedIndex < 0) return;
            foreach (int index in J.List(J.Get(views[names.SelectedIndex], "columns")).Select(c => Convert.ToInt32(c)))
            {
                if (index >= 0 && index < grid.Headers.Length)
                    columns.Items.Add(grid.Headers[index] == "" ? "选择" : grid.Headers[index]);
            }
        }

        /// <summary>
        /// Returns null unless the dialog ends with OK. Otherwise it returns the allowed indices in
        /// grid order whose box is checked, and any allowed index below 2 is kept even when
        /// unchecked. For example, allowed {0,1,3,5} with only 5 checked yields {0,1,5}.
        /// </summary>
        public static int[] SelectColumns(IWin32Window owner, FleetGrid grid, IEnumerable<int> initial)
        {
            using (ResourceDialog d = new ResourceDialog("frmSelectCols"))
            {
                CheckedListBox list = d.View.Get<CheckedListBox>("CheckListBox1");
                int[] allowed = Enumerable.Range(0, grid.Headers.Length).Where(FleetGrid.AllowedColumn).ToArray();
                HashSet<int> selected = new HashSet<int>(initial);
                foreach (int i in allowed)
                    list.Items.Add(i == 0 ? "选择" : grid.Headers[i], selected.Contains(i));
                d.View.Popup("PopupMenu1", name =>
                {
                    // "N1" checks every item, "N2" flips each item's check state, and any other
                    // menu name unchecks all items.
                    for (int i = 0; i < list.Items.Count; i++)
                        list.SetItemChecked(i, name == "N1" || (name == "N2" && !list.GetItemChecked(i)));
                });
                return d.ShowDialog(owner) == DialogResult.OK
                    ? allowed.Where((id, index) => id < 2 || list.GetItemChecked(index)).ToArray() : null;
            }
        }
    }
}
