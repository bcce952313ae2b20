/*
 * Provides the controller's custom WinForms controls and its pool, wallet and group dialogs.
 * RateChart keeps a rolling window of hash-rate samples and scales the line to the largest one.
 * GpuGrid paints a fixed five-column table from per-GPU dictionaries read through the J helpers.
 * Each dialog edits in-memory lists and writes them back with Settings.Update. Pool and group
 * changes are stored only by the action registered with Ok, while wallet additions, edits and
 * deletions are saved as soon as they happen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    /// <summary>算力历史图，最多保留 180 个样本。</summary>
    public sealed class RateChart : Control
    {
        /// <summary>
        /// Samples are kept oldest first; Add caps the list at 180 entries.
        /// </summary>
        private readonly List<double> values = new List<double>();
        public RateChart() { DoubleBuffered = true; BackColor = Color.White; }
        public void Add(double value)
        {
            values.Add(value);
            // Dropping the oldest sample keeps at most 180 points, which matches the 179 segment
            // widths OnPaint uses, so a full window spans the plot width exactly.
            if (values.Count > 180) values.RemoveAt(0);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // A 45 px left margin holds the axis and the scale label, with 10 px above. For
            // example, Width 400 and Height 200 give a 344 × 164 plot area.
            int w = Width - 56, h = Height - 36;
            if (w <= 0 || h <= 0) return;
            using (Pen axis = new Pen(Color.Silver)) { g.DrawLine(axis, 45, 10, 45, h + 10); g.DrawLine(axis, 45, h + 10, w + 45, h + 10); }
            // A line needs at least two samples, so with zero or one a placeholder message is
            // drawn instead.
            if (values.Count < 2)
            {
                TextRenderer.DrawText(g, "等待有效算力数据", Font, new Rectangle(0, 0, Width, Height), Color.Gray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // Adds 10% headroom above the peak, so a peak of 50 gives a scale of 55. The floor of
            // 1 avoids dividing by zero when every sample is 0.
            double max = Math.Max(1, values.Max() * 1.1);
            // The x step is always w/179, so a partial history starts at the left edge and grows
            // rightward. The y value is inverted because screen y grows downward: 27.5 against a
            // max of 55 with h = 100 lands at 10 + 100 - 50 = 60.
            using (Pen pen = new Pen(Color.FromArgb(0, 110, 180), 1.5f))
                for (int i = 1; i < values.Count; i++)
                    g.DrawLine(pen, 45 + (i - 1) * w / 179f, 10 + h - (float)(values[i - 1] / max * h),
                        45 + i * w / 179f, 10 + h - (float)(values[i] / max * h));
            // Labels the top of the scale with the headroom-adjusted maximum, not the raw peak.
            TextRenderer.DrawText(g, max.ToString("0.##"), Font, new Point(0, 5), Color.Gray);
        }
    }

    /// <summary>GPU 表格：双缓冲绘制。</summary>
    public sealed class GpuGrid : Control
    {
        /// <summary>
        /// One dictionary per GPU, read through the keys i (index), s (speed), t and mt
        /// (temperatures), f (fan) and p (power). OnPaint reads this list directly.
        /// </summary>
        public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
        /// <summary>
        /// Appended after the two-decimal speed value in the second column.
        /// </summary>
        public string Unit = "H/s";
        public GpuGrid() { DoubleBuffered = true; BackColor = Color.White; Font = new Font("微软雅黑", 12, FontStyle.Regular, GraphicsUnit.Pixel); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string[] head = { "GPU", "算力", "温度", "转速", "功耗" };
            // Left x offsets of the five columns. Each cell runs to the next offset and the last
            // one to the control's width, and Math.Max(1, …) keeps the width positive when the
            // control is narrow.
            int[] left = { 5, 91, 202, 303, 404 };
            for (int i = 0; i < 5; i++) TextRenderer.DrawText(e.Graphics, head[i], Font, new Rectangle(left[i], 3, Math.Max(1, (i == 4 ? Width : left[i + 1]) - left[i]), 22), Color.Black, TextFormatFlags.VerticalCenter);
            for (int r = 0; r < Rows.Count; r++)
            {
                Dictionary<string, object> row = Rows[r];
                // A missing fan value shows a dash. Readings above 200 are shown as RPM and
                // smaller ones as a percentage, so 1500 becomes "1500 RPM" and 65 becomes "65%".
                string fan = J.Get(row, "f") == null ? "—" : J.I(row, "f", 0) > 200 ? J.I(row, "f", 0) + " RPM" : J.I(row, "f", 0) + "%";
                string temp = J.Get(row, "t") == null ? "—" : J.I(row, "t", 0) + "℃";
                // A second temperature is appended, such as "72℃ / 90℃". If t is missing but mt is
                // present, the text becomes "— / 90℃".
                if (J.Get(row, "mt") != null) temp += " / " + J.I(row, "mt", 0) + "℃";
                string[] values = { "GPU" + J.I(row, "i", 0), J.Get(row, "s") == null ? "—" : J.D(row, "s", 0).ToString("0.00") + " " + Unit, temp, fan,
                    J.Get(row, "p") == null ? "—" : J.I(row, "p", 0) + " W" };
                // Rows are 22 px tall below a 25 px header. The temperature cell turns red at 80
                // or above, and a missing t reads as 0, so it stays black.
                for (int c = 0; c < 5; c++) TextRenderer.DrawText(e.Graphics, values[c], Font, new Rectangle(left[c], 25 + r * 22, Math.Max(1, (c == 4 ? Width : left[c + 1]) - left[c]), 22),
                    c == 2 && J.I(row, "t", 0) >= 80 ? Color.Red : Color.Black, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>平台矿池：币种、算法和矿池同表管理。</summary>
    public sealed class PoolDialog : ResourceDialog
    {
        private readonly Settings settings;
        private readonly Catalog catalog;
        private readonly DataGridView coins, grid;
        /// <summary>
        /// Index-aligned with the grid rows; the trailing "add" row sits at index pools.Count and
        /// has no entry here.
        /// </summary>
        private List<Dictionary<string, object>> pools;
        /// <summary>
        /// Working copy of the stored custom_pools list. It is written back to settings only when
        /// the btnSave action runs.
        /// </summary>
        private readonly List<Dictionary<string, object>> custom;
        public PoolDialog(Settings s, Catalog c) : base("frmPoolMgr")
        {
            settings = s; catalog = c;
            custom = J.List(J.Get(s.Snapshot(), "custom_pools")).Select(J.Map).Select(J.Clone).ToList();
            coins = View.Get<DataGridView>("gridBill"); grid = View.Get<DataGridView>("MyGrid");
            Configure(coins, new[] { "币种/算法" }); Configure(grid, new[] { "矿池名称", "地址", "", "" });
            ((LightDataGridView)grid).ButtonColumns.UnionWith(new[] { 2, 3 }); grid.Columns[2].Width = grid.Columns[3].Width = UiDpi.Px(80);
            // The coin list is the catalog's bills plus every pool's bill field, with empty names
            // removed, case-insensitive duplicates dropped and the result sorted.
            foreach (string bill in c.Bills().Concat(c.Pools("").Select(p => J.S(p, "bill"))).Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                coins.Rows.Add(bill);
            coins.SelectionChanged += (a, b) => RefreshPools();
            LightContextMenuStrip menu = new LightContextMenuStrip { ShowImageMargin = false };
            menu.Items.Add("复制", null, (a, b) => { if (Current() != null) Clipboard.SetText(J.S(Current(), "server")); });
            grid.ContextMenuStrip = menu;
            grid.CellClick += (a, b) =>
            {
                if (b.RowIndex < 0) return;
                // In column 3 the trailing row adds a pool; any other row calls Delete, which
                // refuses built-in pools.
                if (b.ColumnIndex == 3)
                {
                    if (b.RowIndex == pools.Count) Edit(null);
                    else Delete();
                    return;
                }
                // Editing is offered only for rows flagged custom.
                if (b.ColumnIndex == 2 && Current() != null && J.B(Current(), "custom")) Edit(Current());
            };
            Ok("btnSave", () => settings.Update(d => d["custom_pools"] = custom.ToArray()));
            View.Get<Button>("btnCancel").Click += (a, b) => Close();
            RefreshPools();
        }
        /// <summary>
        /// Also used by WalletDialog. Column widths come from ResourceColumnWidths when the grid is
        /// a LightDataGridView with enough entries, and default to 100 otherwise.
        /// </summary>
        internal static void Configure(DataGridView g, string[] columns)
        {
            g.Columns.Clear(); g.ReadOnly = true; g.SelectionMode = DataGridViewSelectionMode.FullRowSelect; g.MultiSelect = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None; LightStyle.Grid(g);
            LightDataGridView source = g as LightDataGridView;
            for (int i = 0; i < columns.Length; i++)
            {
                DataGridViewColumn column = g.Columns[g.Columns.Add("col" + i, columns[i])];
                column.Width = source != null && i < source.ResourceColumnWidths.Length ? source.ResourceColumnWidths[i] : 100;
            }
        }
        private string Bill { get { return coins.CurrentRow == null ? "" : Convert.ToString(coins.CurrentRow.Cells[0].Value); } }
        /// <summary>
        /// Returns null when nothing is selected or the trailing "add" row is current.
        /// </summary>
        private Dictionary<string, object> Current() { return grid.CurrentRow == null || grid.CurrentRow.Index >= pools.Count ? null : pools[grid.CurrentRow.Index]; }
        private void RefreshPools()
        {
            // Built-in pools for the selected coin are listed first. Each matching custom entry
            // then replaces any pool with the same name, compared with == and so case-sensitively,
            // and is appended to the end.
            pools = catalog.Pools(Bill).Where(x => !J.B(x, "custom")).ToList();
            foreach (Dictionary<string, object> row in custom.Where(x => J.S(x, "bill").Equals(Bill, StringComparison.OrdinalIgnoreCase)))
            {
                pools.RemoveAll(x => J.S(x, "name") == J.S(row, "name"));
                // The display copy is flagged custom so its edit and delete buttons appear and
                // Delete and Edit accept it.
                Dictionary<string, object> copy = J.Clone(row); copy["custom"] = true; pools.Add(copy);
            }
            grid.Rows.Clear();
            foreach (Dictionary<string, object> p in pools)
                grid.Rows.Add(J.S(p, "name"), J.S(p, "server"), J.B(p, "custom") ? "修改" : "", J.B(p, "custom") ? "删除" : "");
            // A trailing row carries only the "add" button.
            grid.Rows.Add("", "", "", "添加矿池");
        }
        private void Delete()
        {
            Dictionary<string, object> p = Current();
            if (p == null) return;
            if (!J.B(p, "custom")) { LightMessageBox.Show(this, "只能删除自定义矿池"); return; }
            // Removes by bill and name compared case-insensitively, so the match need not use the
            // same letter case as the display.
            custom.RemoveAll(x => J.S(x, "bill").Equals(J.S(p, "bill"), StringComparison.OrdinalIgnoreCase) && J.S(x, "name").Equals(J.S(p, "name"), StringComparison.OrdinalIgnoreCase));
            RefreshPools();
        }
        private void Edit(Dictionary<string, object> original)
        {
            // A pool can only be added or edited once a coin is selected.
            if (Bill == "") return;
            using (ResourceDialog f = new ResourceDialog("frmAddPool"))
            {
                if (original != null) { f.View.TextOf("edtName", J.S(original, "name")); f.View.TextOf("edtServer", J.S(original, "server")); f.View.TextOf("edtUrl", J.S(original, "viewurl")); }
                f.Ok("Button1", () =>
                {
                    // Starts from a copy of the original when editing, so keys other than the four
                    // set below carry over.
                    Dictionary<string, object> p = original == null ? new Dictionary<string, object>() : J.Clone(original);
                    p["bill"] = Bill; p["name"] = f.View.TextOf("edtName"); p["server"] = f.View.TextOf("edtServer"); p["viewurl"] = f.View.TextOf("edtUrl");
                    // Any blank field or field containing a control character stops the save with
                    // an ArgumentException before the custom list is touched.
                    foreach (string k in new[] { "bill", "name", "server" })
                        if (string.IsNullOrWhiteSpace(J.S(p, k)) || J.S(p, k).Any(char.IsControl)) throw new ArgumentException("请填写有效的币种、名称和矿池地址");
                    // On a rename the old entry is removed first. The next line then drops any
                    // entry already using the new bill and name, so renaming A to an existing B
                    // leaves a single B.
                    if (original != null && J.B(original, "custom")) custom.RemoveAll(x => J.S(x, "bill").Equals(J.S(original, "bill"), StringComparison.OrdinalIgnoreCase) && J.S(x, "name").Equals(J.S(original, "name"), StringComparison.OrdinalIgnoreCase));
                    custom.RemoveAll(x => J.S(x, "bill").Equals(J.S(p, "bill"), StringComparison.OrdinalIgnoreCase) && J.S(x, "name").Equals(J.S(p, "name"), StringComparison.OrdinalIgnoreCase));
                    custom.Add(p);
                });
                // The grid is rebuilt only when the dialog closes with OK.
                if (f.ShowDialog(this) == DialogResult.OK) RefreshPools();
            }
        }
    }
    /// <summary>钱包管理：按币种维护钱包名称和地址。</summary>
    public sealed class WalletDialog : ResourceDialog
    {
        /// <summary>
        /// The bill is trimmed once here and used for filtering, saving and the title.
        /// </summary>
        private readonly Settings settings; private readonly string bill; private readonly DataGridView grid;
        private List<Dictionary<string, object>> wallets;
        public WalletDialog(Settings s, string b) : base("frmWalletMgr")
        {
            settings = s; bill = b.Trim(); Text = "钱包管理 - " + bill.ToUpperInvariant();
            grid = View.Get<DataGridView>("StrGrid");
            PoolDialog.Configure(grid, new[] { "", "钱包名称", "钱包地址", "", "" });
            ((LightDataGridView)grid).ButtonColumns.UnionWith(new[] { 3, 4 });
            View.Padding = new Padding(UiDpi.Px(8));
            grid.Dock = DockStyle.Fill;
            // Column 0 is an empty hidden placeholder, which leaves the name and address in
            // columns 1 and 2.
            grid.Columns[0].Visible = false;
            grid.Columns[1].Width = UiDpi.Px(120); grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns[2].MinimumWidth = UiDpi.Px(180); grid.Columns[3].Width = grid.Columns[4].Width = UiDpi.Px(60);
            // Header and row heights grow with the font so the text is not clipped at high DPI.
            grid.ColumnHeadersHeight = Math.Max(grid.ColumnHeadersHeight, grid.Font.Height + 10);
            grid.RowTemplate.Height = Math.Max(UiDpi.Px(26), grid.Font.Height + 8);
            // On the trailing row Current() is null, so column 3 calls Edit(null) to add a wallet,
            // and column 4 does nothing because Delete returns early.
            grid.CellClick += (a, e) => { if (e.RowIndex < 0) return; if (e.ColumnIndex == 3) Edit(Current()); else if (e.ColumnIndex == 4) Delete(); };
            // Only this coin's wallets are loaded; Save keeps the other coins' entries.
            wallets = J.List(J.Get(settings.Snapshot(), "wallets")).Select(J.Map).Where(d => J.S(d, "bill").Equals(bill, StringComparison.OrdinalIgnoreCase)).ToList();
            RefreshRows();
        }
        private Dictionary<string, object> Current() { return grid.CurrentRow == null || grid.CurrentRow.Index >= wallets.Count ? null : wallets[grid.CurrentRow.Index]; }
        private void RefreshRows()
        {
            grid.Rows.Clear();
            // The trailing row offers "add" and leaves its delete cell empty.
            foreach (Dictionary<string, object> w in wallets) grid.Rows.Add("", J.S(w, "name"), J.S(w, "address"), "修改", "删除");
            grid.Rows.Add("", "", "", "添加", "");
        }
        private void Delete()
        {
            Dictionary<string, object> w = Current(); if (w == null) return;
            if (LightMessageBox.Show(this, "确定删除 " + J.S(w, "name") + " 的钱包？", "删除钱包", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Deleting saves to settings at once, without waiting for the dialog to close.
            wallets.Remove(w); Save(); RefreshRows();
        }
        private void Save()
        {
            // Reads the stored list inside Update, drops every entry for this coin and appends the
            // current list, leaving other coins' wallets unchanged.
            settings.Update(d => d["wallets"] = J.List(J.Get(d, "wallets")).Select(J.Map)
                .Where(x => !J.S(x, "bill").Equals(bill, StringComparison.OrdinalIgnoreCase)).Concat(wallets).ToArray());
        }
        private void Edit(Dictionary<string, object> original)
        {
            using (ResourceDialog f = new ResourceDialog("frmAddWallet"))
            {
                f.Text = original == null ? "添加钱包" : "修改钱包";
                if (original != null)
                {
                    f.View.TextOf("edtName", J.S(original, "name"));
                    f.View.TextOf("edtWallet", J.S(original, "address"));
                }
                f.Ok("Button1", () =>
                {
                    string name = f.View.TextOf("edtName").Trim(), address = f.View.TextOf("edtWallet").Trim();
                    // Whitespace inside an address is rejected as well as control characters.
                    if (name == "" || address == "" || address.Any(char.IsWhiteSpace) || address.Any(char.IsControl)) throw new ArgumentException("请填写钱包名称和有效地址");
                    // Names must be unique within this coin, ignoring case. The wallet being
                    // edited is skipped by reference so it can keep its own name.
                    if (wallets.Any(w => !ReferenceEquals(w, original) && J.S(w, "name").Equals(name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("此币种已存在同名钱包");
                    Dictionary<string, object> wallet = new Dictionary<string, object> { { "bill", bill }, { "name", name }, { "address", address } };
                    // An edited wallet is replaced by a new dictionary, which moves it to the end
                    // of the list.
                    if (original != null) wallets.Remove(original);
                    wallets.Add(wallet); Save();
                });
                if (f.ShowDialog(this) == DialogResult.OK) RefreshRows();
            }
        }
    }
    /// <summary>分组管理：对话框内名称去重，OK 后统一写入设置与矿工。</summary>
    public sealed class GroupsDialog : ResourceDialog
    {
        private readonly Settings settings;
        private readonly Fleet fleet;
        private readonly ListBox list;
        /// <summary>
        /// Maps worker id to group name, starting from the fleet snapshot. Rename and Delete edit
        /// it, and Save sends it to the fleet.
        /// </summary>
        private readonly Dictionary<string, string> pendingGroups = new Dictionary<string, string>();
        public GroupsDialog(Settings s, Fleet f) : base("frmGroupsMgr")
        {
            settings = s;
            fleet = f;
            foreach (Worker worker in f.Snapshot()) pendingGroups[worker.Id] = worker.Group;
            list = View.Get<ListBox>("ListBox1");
            list.Items.AddRange(J.List(J.Get(settings.Snapshot(), "groups")));
            LightContextMenuStrip menu = View.Popup("PopupMenu1", name =>
            {
                if (name == "N2") Add();
                else if (name == "N1") Delete();
                else if (name == "N3") Rename();
            });
            // Delete (N1) and Rename (N3) are disabled unless an item is selected.
            menu.Opening += (a, e) => menu.Items["N1"].Enabled = menu.Items["N3"].Enabled = list.SelectedIndex >= 0;
            // A right-click selects the item under the pointer, or clears the selection over empty
            // space, so the menu acts on what was clicked.
            list.MouseDown += (a, e) => { if (e.Button == MouseButtons.Right) list.SelectedIndex = list.IndexFromPoint(e.Location); };
            Ok("btnOK", Save);
        }
        private void Add()
        {
            string name = Input(this, "新建分组", "分组名称：");
            if (name == null || name.Trim() == "") return;
            name = name.Trim();
            // Items.Contains compares the strings with Equals, so names differing only in case
            // count as distinct.
            if (list.Items.Contains(name)) { LightMessageBox.Show(this, "分组名称已存在"); return; }
            list.SelectedIndex = list.Items.Add(name);
        }
        private void Rename()
        {
            if (list.SelectedIndex < 0) return;
            string old = Convert.ToString(list.SelectedItem);
            string name = Input(this, "重命名分组", "分组名称：", old);
            if (name == null || name.Trim() == "") return;
            name = name.Trim();
            if (name == old) return;
            if (list.Items.Contains(name)) { LightMessageBox.Show(this, "分组名称已存在"); return; }
            // The ids are collected before reassigning, because changing the dictionary during
            // enumeration would throw.
            string[] workers = pendingGroups.Where(x => x.Value == old).Select(x => x.Key).ToArray();
            foreach (string id in workers) pendingGroups[id] = name;
            list.Items[list.SelectedIndex] = name;
        }
        private void Delete()
        {
            if (list.SelectedIndex < 0) return;
            int index = list.SelectedIndex; string old = Convert.ToString(list.SelectedItem);
            // Keys are copied for the same reason; workers in the deleted group are left with an
            // empty group name.
            foreach (string id in pendingGroups.Keys.ToArray()) if (pendingGroups[id] == old) pendingGroups[id] = "";
            list.Items.RemoveAt(index);
            // Selects the item that moved into the removed slot, or the new last item.
            if (list.Items.Count > 0) list.SelectedIndex = Math.Min(index, list.Items.Count - 1);
        }
        private void Save()
        {
            settings.Update(d => d["groups"] = list.Items.Cast<object>().ToArray());
            // Makes one Metadata call per distinct group value, including "" for ungrouped
            // workers. Every worker from the snapshot is sent, whether or not its group changed.
            foreach (var g in pendingGroups.GroupBy(x => x.Value)) fleet.Metadata(g.Select(x => x.Key), "group", g.Key);
        }
    }
}
