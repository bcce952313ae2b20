/*
 * Shows a fleet of workers in a read-only grid with a row-number column, a name column with its
 * own check box, and many telemetry columns whose text comes from the static Value lookup by
 * column index. Initialize must run first, because it builds the columns and most members index
 * Headers and Columns by fixed numbers such as 96 and 107. RefreshFleet stores the worker list,
 * prunes CheckedIds, filters through Matches (scope, exact-value Filters and multi-value
 * Selections), then adds, removes or updates rows keyed by worker id. Header clicks either sort or
 * open a filter popup whose OK button rewrites Selections and raises FilterChanged. The painting
 * handlers draw two-level grouped headers and the identity cells.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
  /// <summary>
  /// Each row's Tag holds its worker id, and CheckedIds, byId and sourceById are keyed by that id.
  /// CheckedIds ignores letter case while byId and sourceById compare ordinally, so ids that differ
  /// only in case share one check state.
  /// </summary>
  public sealed class FleetGrid : LightDataGridView {
    /// <summary>
    /// One title per column: the header strings from Initialize plus one appended title. A title
    /// written as group|title is drawn as a two-level header with the group on top.
    /// </summary>
    public string[] Headers;
    /// <summary>
    /// Kept across refreshes. RefreshFleet drops only the ids that are no longer in the fleet, so a
    /// worker hidden by a filter stays checked.
    /// </summary>
    public readonly HashSet<string> CheckedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as a no-op, so callers never need a null check. It is raised after the popup's OK
    /// button is pressed; the grid does not re-filter its rows until RefreshFleet is called again.
    /// </summary>
    public Action FilterChanged = () => { };
    /// <summary>
    /// Column index mapped to one required value: a worker passes only if Value for that column
    /// equals it exactly. The popup's OK button removes the entry for its column.
    /// </summary>
    public readonly Dictionary<int, string> Filters = new Dictionary<int, string>();
    /// <summary>
    /// Column index mapped to the set of allowed values. A missing entry means no restriction,
    /// while an empty set hides every worker.
    /// </summary>
    public readonly Dictionary<int, HashSet<string>> Selections = new Dictionary<int, HashSet<string>>();
    /// <summary>
    /// Counts each column once per dictionary, so a column present in both dictionaries counts
    /// twice.
    /// </summary>
    public int FilterCount { get { return Filters.Count + Selections.Count; } }
    /// <summary>
    /// Reused for every filter popup; ShowFilter disposes the old items before building new ones.
    /// </summary>
    private readonly ToolStripDropDown filterPopup = new ToolStripDropDown { Padding = Padding.Empty, AutoClose = true };
    /// <summary>
    /// The full list from the last RefreshFleet, before any filtering. The popup's value lists and
    /// the number of visible GPU columns are built from it.
    /// </summary>
    private List<Worker> source = new List<Worker>();
    /// <summary>
    /// Lets SortNumber find the worker behind a row from the id in its Tag.
    /// </summary>
    private readonly Dictionary<string, Worker> sourceById = new Dictionary<string, Worker>();
    public int FooterHeight;
    public int ScopeHeaderHeight;
    /// <summary>
    /// When null, no scope restriction applies. It is checked before the column filters and is
    /// never skipped by the except argument of Matches.
    /// </summary>
    public Func<Worker, bool> ScopeFilter;
    public string Search = "";
    /// <summary>
    /// The workers that passed Matches on the last refresh, in source order. It is set even when
    /// rows are not rendered, so Targets and the selection helpers still work.
    /// </summary>
    public List<Worker> Displayed = new List<Worker>();
    /// <summary>
    /// Rows currently in the grid, by worker id. This lets RefreshFleet update rows in place
    /// instead of rebuilding them.
    /// </summary>
    readonly Dictionary<string, DataGridViewRow> byId = new Dictionary<string, DataGridViewRow>();
    /// <summary>
    /// The column indices the user chose. A column is visible only if it is configured, allowed,
    /// and (for GPU slots) within the GPU count.
    /// </summary>
    readonly HashSet<int> configuredColumns = new HashSet<int>();
    Font activeFont;
    /// <summary>
    /// The bold copy of Font used for the current cell. It is rebuilt, and the old copy disposed,
    /// only when the size of Font changes.
    /// </summary>
    Font ActiveFont {
      get {
        if (activeFont == null || activeFont.Size != Font.Size) { if (activeFont != null) activeFont.Dispose(); activeFont = new Font(Font, FontStyle.Bold); }
        return activeFont;
      }
    }
    public FleetGrid() {
      DoubleBuffered = true; ClipCellText = true; BackgroundColor = Color.White; BorderStyle = BorderStyle.None; RowHeadersVisible = false;
      AllowUserToAddRows = AllowUserToDeleteRows = AllowUserToResizeRows = false; AllowUserToOrderColumns = true; ReadOnly = true;
      MultiSelect = true; SelectionMode = DataGridViewSelectionMode.CellSelect; EnableHeadersVisualStyles = false;
      // The header is split into halves: a click in the upper half sorts, and a click in the lower
      // half of columns after 1 opens the filter. Initialize replaces this height.
      ColumnHeadersHeight = 50; ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; RowTemplate.Height = 25;
      GridColor = LightStyle.Border; LightStyle.ReleaseKeyboardOnClose(filterPopup);
      ColumnHeadersDefaultCellStyle.BackColor = LightStyle.Surface;
      ColumnHeadersDefaultCellStyle.Font = new Font("微软雅黑", 12F, FontStyle.Regular, GraphicsUnit.Pixel);
      ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
      DefaultCellStyle.SelectionBackColor = LightStyle.Selection; DefaultCellStyle.SelectionForeColor = Color.Black;
      // The 17-pixel hit zone covers the check box that PaintIdentity draws at the left edge of
      // column 1.
      CellMouseClick += (sender, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 1 && e.X < UiDpi.Px(17)) ToggleRow(e.RowIndex); };
      ColumnHeaderMouseClick += (sender, e) => {
        if (e.ColumnIndex < 1) return;
        // A right click on any column from 1 on opens the filter. A left click sorts ascending,
        // unless this column is already sorted ascending, in which case it sorts descending;
        // repeated clicks therefore alternate.
        if (e.Button == MouseButtons.Right || (e.ColumnIndex > 1 && e.Y >= ColumnHeadersHeight / 2)) ShowFilter(e.ColumnIndex);
        else { var c = Columns[e.ColumnIndex]; Sort(c, SortedColumn == c && SortOrder == SortOrder.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending); }
      };
      CellFormatting += (sender, e) => {
        // Bolds only the current cell, so the cell moved to by FindNext or the keyboard stands
        // out.
        if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && CurrentCell != null && CurrentCell.RowIndex == e.RowIndex && CurrentCell.ColumnIndex == e.ColumnIndex) e.CellStyle.Font = ActiveFont;
      };
      // PaintHeader also paints the body cells of columns 0 and 1 through PaintIdentity.
      CellPainting += PaintHeader;
      // The listed columns and columns 45–95 are compared as numbers. Other columns keep the
      // default text comparison. Unparsable cells give NaN, and double.CompareTo orders NaN before
      // every number, so blank cells come first in ascending order.
      SortCompare += (sender, e) => {
        int[] numeric = { 6, 8, 9, 10, 11, 12, 13, 14, 15, 17, 18, 20, 21, 22, 23, 28, 30, 31, 32, 34 };
        if (numeric.Contains(e.Column.Index) || (e.Column.Index >= 45 && e.Column.Index <= 95)) {
          double left = SortNumber(e.RowIndex1, e.Column.Index, e.CellValue1), right = SortNumber(e.RowIndex2, e.Column.Index, e.CellValue2);
          e.SortResult = left.CompareTo(right); e.Handled = true;
        }
      };
    }
    /// <summary>
    /// Rejects 9, 10, 20, the range 36–44, and every index from 105 on except 107. For example, 104
    /// and 107 pass, while 105, 106 and 108 fail.
    /// </summary>
    public static bool AllowedColumn(int index) {
      return index >= 0 && index != 9 && index != 10 && index != 20 &&
        (index < 36 || index > 44) && (index < 105 || index == 107);
    }
    /// <summary>
    /// Strips indices 9 and 10 from visible_columns, from the column_layout entries, and from each
    /// view's columns and layout, editing only after. Settings are updated only when J.Write of
    /// before and after differ, and only the three touched keys are copied back.
    /// </summary>
    public static void RemoveRetiredViewColumns(Settings settings) {
      Func<object, object[]> clean = value => J.List(value).Where(v => Convert.ToInt32(v) != 9 && Convert.ToInt32(v) != 10).ToArray();
      Func<object, object[]> cleanLayout = value => J.List(value).Where(v => J.I(J.Map(v), "index", -1) != 9 && J.I(J.Map(v), "index", -1) != 10).ToArray();
      Dictionary<string, object> before = settings.Snapshot();
      Dictionary<string, object> after = J.Clone(before);
      if (after.ContainsKey("visible_columns")) after["visible_columns"] = clean(after["visible_columns"]);
      if (after.ContainsKey("column_layout")) after["column_layout"] = cleanLayout(after["column_layout"]);
      foreach (Dictionary<string, object> view in J.List(J.Get(after, "views")).Select(J.Map)) {
        if (view.ContainsKey("columns")) view["columns"] = clean(view["columns"]);
        if (view.ContainsKey("layout")) view["layout"] = cleanLayout(view["layout"]);
      }
      if (J.Write(before) != J.Write(after)) settings.Update(d => { foreach (string key in new[] { "visible_columns", "column_layout", "views" }) if (after.ContainsKey(key)) d[key] = after[key]; });
    }
    public int[] ConfiguredColumns() {
      // Includes columns 0 and 1, and follows the current DisplayIndex, which the user can change
      // by dragging because column reordering is allowed.
      return Columns.Cast<DataGridViewColumn>().Where(c => configuredColumns.Contains(c.Index)).OrderBy(c => c.DisplayIndex).Select(c => c.Index).ToArray();
    }
    public void ConfigureColumns(IEnumerable<int> values) {
      // Columns 0 and 1 always lead. The rest keep their given order, minus out-of-range,
      // disallowed or repeated indices. For example, {5, 3, 5, 9} becomes {0, 1, 5, 3}; 9 is
      // dropped because AllowedColumn rejects it.
      int[] selected = new[] { 0, 1 }.Concat(values.Where(i => i >= 2 && i < Columns.Count && AllowedColumn(i))).Distinct().ToArray();
      configuredColumns.Clear(); foreach (int index in selected) configuredColumns.Add(index);
      UpdateGpuColumns();
      // Display positions follow the selection order. Unselected columns keep their old
      // DisplayIndex but are hidden by UpdateGpuColumns.
      for (int i = 0; i < selected.Length; i++) Columns[selected[i]].DisplayIndex = i;
    }
    public static int GpuCount(Worker worker) {
      var data = worker.Data;
      // Takes the largest of the two reported counts and the sum of the two vendor counts. The
      // loop below can only raise it.
      int count = Math.Max(J.I(data, "gpu_count", 0), Math.Max(J.I(data, "detected_gpu_count", 0), J.I(data, "gpu_n_count", 0) + J.I(data, "gpu_a_count", 0)));
      foreach (string key in new[] { "gpu", "oc_gpus" }) {
        object[] values = J.List(J.Get(data, key));
        count = Math.Max(count, values.Length);
        foreach (object value in values) {
          var gpu = J.Map(value);
          int id = J.I(gpu, "i", J.I(gpu, "id", -1));
          // A listed GPU with id n implies at least n + 1 GPUs. Ids outside 0–63 are ignored. For
          // example, a count of 2 with listed ids 0 and 5 gives 6.
          if (id >= 0 && id < 64) count = Math.Max(count, id + 1);
        }
      }
      // Clamps the result to 0–64.
      return Math.Max(0, Math.Min(64, count));
    }
    void UpdateGpuColumns() {
      // Uses the largest GPU count over the whole unfiltered source, so every worker shares the
      // same set of GPU columns. An empty source gives 0.
      int count = source.Select(GpuCount).DefaultIfEmpty(0).Max();
      for (int i = 0; i < Columns.Count; i++) {
        bool visible = configuredColumns.Contains(i) && AllowedColumn(i) &&
          (i < 45 || i > 92 || (i - 45) % 12 < count);
        // Setting Visible only when it changes avoids needless relayout on every refresh.
        if (Columns[i].Visible != visible) Columns[i].Visible = visible;
      }
    }
    public void Initialize(Dictionary<string, object> props) {
      // Header height is FixedRows times FixedRowHeight, and each value falls back to 1 row and
      // the row template height.
      ColumnHeadersHeight = J.I(props, "FixedRows", 1) * J.I(props, "FixedRowHeight", RowTemplate.Height);
      // The appended title is grouped and is the last column, so Headers is one longer than the
      // supplied strings.
      Headers = J.List(J.Get(props, "ColumnHeaders.Strings")).Select(Convert.ToString).Concat(new[] { "参数设置|风扇设置" }).ToArray();
      object[] widths = J.List(J.Get(props, "ColWidths"));
      for (int i = 0; i < Headers.Length; i++) {
        // Column 0 is a check box column and is never sortable. The others sort only through the
        // header click handler.
        var column = (DataGridViewColumn)(i == 0 ? new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn());
        column.Name = "col" + i; column.HeaderText = Headers[i]; column.Width = widths.Length > i ? Convert.ToInt32(widths[i]) : 64;
        column.SortMode = i == 0 ? DataGridViewColumnSortMode.NotSortable : DataGridViewColumnSortMode.Programmatic; column.Visible = AllowedColumn(i); Columns.Add(column);
      }
      // Freezing columns 0 and 1 keeps the row number and name in view during horizontal
      // scrolling.
      Columns[0].Frozen = true; Columns[1].Frozen = true; Columns[0].Width = 14; Columns[0].MinimumWidth = 8;
      for (int i = 1; i < Columns.Count; i++) {
        string title = Headers[i].Split('|').Last();
        // Replaces the ColWidths values for every column from 1 on: each character of the lower
        // title counts 12 pixels if it is non-ASCII and 7 if not, plus 8, with at least 30. At
        // unit scaling, "ID" gives 22, which becomes 30.
        Columns[i].Width = Math.Max(30, title.Sum(ch => ch > 127 ? UiDpi.Px(12) : UiDpi.Px(7)) + UiDpi.Px(8));
      }
      // The fan speed column and the fan scheme column get fixed widths. Both indices require at
      // least 108 columns.
      Columns[96].Width = UiDpi.Px(360);
      Columns[107].Width = UiDpi.Px(120);
      // Replaces the selection colour set in the constructor.
      DefaultCellStyle.SelectionBackColor = Color.FromArgb(230, 230, 230);
      // Applies the default column set, which also sets each column's visibility through
      // UpdateGpuColumns.
      ConfigureColumns(FanColumns.DefaultOrder(Columns.Count));
    }
    protected override void Dispose(bool disposing) {
      // Only the popup and the bold font are created and owned here.
      if (disposing) { filterPopup.Dispose(); if (activeFont != null) activeFont.Dispose(); }
      base.Dispose(disposing);
    }
    public static Color StatusColor(Worker worker, DateTime now, int offline) {
      // Green marks a worker that came online less than 15 seconds ago. The MinValue and now >=
      // checks keep an unset or future OnlineSince at black.
      if (worker.Online(now, offline)) return worker.OnlineSince != DateTime.MinValue && now >= worker.OnlineSince && (now - worker.OnlineSince).TotalSeconds < 15 ? Color.Green : Color.Black;
      return Color.Gray;
    }
    static double Number(string text, int column) {
      // Uses only the first space-separated token, then strips a trailing %, ℃ or W before parsing
      // with the current culture.
      string raw = text.Trim().Split(' ')[0]; double value;
      string numberText = raw.TrimEnd('%', '℃', 'W');
      if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return double.NaN;
      // Only column 8 scales by a rate suffix found at the end of the full text. For example,
      // "12.5 GH/s" gives 12.5e9.
      if (column == 8) { if (text.EndsWith("TH/s")) value *= 1e12; else if (text.EndsWith("GH/s")) value *= 1e9; else if (text.EndsWith("MH/s")) value *= 1e6; else if (text.EndsWith("kH/s")) value *= 1e3; }
      return value;
    }
    double SortNumber(int row, int column, object cell) {
      Worker worker;
      if (row >= 0 && sourceById.TryGetValue(Convert.ToString(Rows[row].Tag), out worker)) {
        // Sorts run time by the raw run_time value rather than the displayed duration text.
        if (column == 15) return J.D(worker.Data, "run_time", double.NaN);
        if (column == 8 || column == 9 || column == 11 || (column >= 45 && column <= 56)) {
          // Hash-rate columns, including GPU speed slots 45–56, parse without suffix scaling and
          // multiply by HashHistory.Factor of the worker's unit, so rates in different units
          // compare on one scale.
          return Number(Convert.ToString(cell), -1) * HashHistory.Factor(J.S(worker.Data, "unit", ""));
        }
      }
      // Used when the row has no known worker, or for columns not handled above.
      return Number(Convert.ToString(cell), column);
    }
    /// <summary>
    /// Returns the text before the first '|', or "" when the title has none.
    /// </summary>
    string Group(int index) { string h = Headers[index]; int i = h.IndexOf('|'); return i < 0 ? "" : h.Substring(0, i); }
    void PaintHeader(object sender, DataGridViewCellPaintingEventArgs e) {
      // Body cells of the first two columns are handed to PaintIdentity. Other body cells keep
      // default painting.
      if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && e.ColumnIndex < 2) { PaintIdentity(e); return; }
      if (e.RowIndex != -1 || e.ColumnIndex < 0 || Headers == null) return;
      // Each grouped column redraws the whole group label over the span, clipped to its own cell,
      // so the pieces join into one label.
      Rectangle r = e.CellBounds; var previous = e.Graphics.Save(); e.Graphics.SetClip(r, System.Drawing.Drawing2D.CombineMode.Intersect);
      using (var b = new SolidBrush(Color.FromArgb(222, 222, 222))) e.Graphics.FillRectangle(b, r);
      string title = Headers[e.ColumnIndex], group = Group(e.ColumnIndex); int half = ColumnHeadersHeight / 2;
      using (var pen = new Pen(GridColor)) {
        e.Graphics.DrawLine(pen, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
        if (group != "") {
          // The span is searched among visible columns in display order, so dragging a column out
          // splits a group into separate labels.
          var visibleColumns = Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToArray();
          int start = Array.FindIndex(visibleColumns, c => c.Index == e.ColumnIndex), first = start, last = start;
          while (first > 0 && Group(visibleColumns[first - 1].Index) == group) first--;
          while (last + 1 < visibleColumns.Length && Group(visibleColumns[last + 1].Index) == group) last++;
          Rectangle a = GetCellDisplayRectangle(visibleColumns[first].Index, -1, false), b = GetCellDisplayRectangle(visibleColumns[last].Index, -1, false);
          Rectangle top = Rectangle.FromLTRB(Math.Max(0, a.Left), r.Top, b.Right, r.Top + half);
          TextRenderer.DrawText(e.Graphics, group, ColumnHeadersDefaultCellStyle.Font, top, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
          e.Graphics.DrawLine(pen, r.Left, r.Top + half - 1, r.Right, r.Top + half - 1);
          // The upper-half divider is drawn only at the span's last column, so the group label
          // reads as one merged cell.
          if (start == last) e.Graphics.DrawLine(pen, r.Right - 1, r.Top, r.Right - 1, r.Top + half);
          e.Graphics.DrawLine(pen, r.Right - 1, r.Top + half, r.Right - 1, r.Bottom);
          // The part after '|' is drawn in the lower half below the group.
          title = title.Substring(title.IndexOf('|') + 1); r.Y += half; r.Height -= half;
        } else {
          e.Graphics.DrawLine(pen, r.Right - 1, r.Top, r.Right - 1, r.Bottom);
          e.Graphics.DrawLine(pen, r.Left, r.Top + half - 1, r.Right, r.Top + half - 1);
          if (e.ColumnIndex > 1) {
            // A small funnel icon in the lower half marks where a left click opens the filter. It
            // turns blue when the column has an entry in Filters or Selections.
            Rectangle box = new Rectangle(r.Right - UiDpi.Px(11), r.Top + half + UiDpi.Px(2), UiDpi.Px(9), UiDpi.Px(9));
            using (var b = new SolidBrush(Color.White)) e.Graphics.FillRectangle(b, box);
            using (var p = new Pen((FilterCount > 0 && (Filters.ContainsKey(e.ColumnIndex) || Selections.ContainsKey(e.ColumnIndex))) ? Color.Blue : Color.Gray)) {
              e.Graphics.DrawRectangle(p, box);
              e.Graphics.DrawLines(p, new[] {
                new Point(box.Left + 2, box.Top + 2), new Point(box.Right - 2, box.Top + 2),
                new Point(box.Left + box.Width / 2, box.Top + box.Height / 2),
                new Point(box.Left + box.Width / 2, box.Bottom - 2)
              });
            }
          }
          // An ungrouped title is drawn in the upper half only, leaving the lower half for the
          // icon.
          r.Height = half;
        }
      }
      if (e.ColumnIndex != 0) {
        Rectangle text = r; text.Inflate(-2, 0);
        bool sort = SortedColumn != null && SortedColumn.Index == e.ColumnIndex, filter = Filters.ContainsKey(e.ColumnIndex);
        // Reserves 11 pixels for a triangle. It points up only for an ascending sort, so a
        // filtered but unsorted column shows a down arrow.
        if (sort || filter) { text.Width = Math.Max(0, text.Width - 11); int x = r.Right - 7, y = r.Top + r.Height / 2;
          using (var b = new SolidBrush(filter ? Color.Blue : ForeColor)) {
            if (sort && SortOrder == SortOrder.Ascending) e.Graphics.FillPolygon(b, new[] { new Point(x - 3, y + 2), new Point(x + 3, y + 2), new Point(x, y - 2) });
            else e.Graphics.FillPolygon(b, new[] { new Point(x - 3, y - 2), new Point(x + 3, y - 2), new Point(x, y + 2) });
          }
        }
        TextRenderer.DrawText(e.Graphics, title, ColumnHeadersDefaultCellStyle.Font, text, filter ? Color.Blue : ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
      }
      // Handled stops the default header painting from drawing over this one.
      e.Graphics.Restore(previous); e.Handled = true;
    }
    void ToggleRow(int row) {
      string id = (string)Rows[row].Tag;
      // Add returns false when the id is already present, so this toggles the check.
      if (!CheckedIds.Add(id)) CheckedIds.Remove(id);
      // Repainting the row also refreshes column 1, whose box is drawn from CheckedIds.
      Rows[row].Cells[0].Value = CheckedIds.Contains(id); InvalidateRow(row);
    }
    void PaintIdentity(DataGridViewCellPaintingEventArgs e) {
      e.PaintBackground(e.CellBounds, true); e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
      Rectangle r = e.CellBounds;
      // Column 0 shows the 1-based row number instead of its check box value.
      if (e.ColumnIndex == 0) { TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), Font, r, e.CellStyle.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); e.Handled = true; return; }
      int side = UiDpi.Px(14);
      Rectangle box = new Rectangle(r.Left + 2, r.Top + (r.Height - side) / 2, side, side);
      using (var b = new SolidBrush(Color.White)) e.Graphics.FillRectangle(b, box);
      using (var p = new Pen(Color.Black)) e.Graphics.DrawRectangle(p, box);
      if (CheckedIds.Contains((string)Rows[e.RowIndex].Tag)) ControlPaint.DrawMenuGlyph(e.Graphics, box, MenuGlyph.Checkmark, Color.Black, Color.White);
      r.X += side + 5; r.Width -= side + 5;
      TextRenderer.DrawText(e.Graphics, Convert.ToString(e.FormattedValue), e.CellStyle.Font, r, e.CellStyle.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
      e.Handled = true;
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      // Space on either identity column toggles the row and suppresses the default key handling.
      if (e.Modifiers == Keys.None && e.KeyCode == Keys.Space && CurrentCell != null && CurrentCell.ColumnIndex <= 1) { e.Handled = e.SuppressKeyPress = true; ToggleRow(CurrentCell.RowIndex); return; }
      base.OnKeyDown(e);
    }
    bool Matches(Worker worker, int except = -1) {
      if (ScopeFilter != null && !ScopeFilter(worker)) return false;
      // Skipping the except column lets the popup list every value that the other filters still
      // allow. The scope filter always applies.
      return Filters.All(f => f.Key == except || Value(worker, f.Key) == f.Value) && Selections.All(f => f.Key == except || f.Value.Contains(Value(worker, f.Key)));
    }
    void ShowFilter(int column) {
      if (IsDisposed || Disposing) return;
      var popup = filterPopup;
      if (popup.Visible) popup.Close();
      // Removing the items before disposing them keeps the reused popup from holding disposed
      // controls.
      foreach (var old in popup.Items.Cast<ToolStripItem>().ToArray()) { popup.Items.Remove(old); old.Dispose(); }
      var panel = new Panel { Size = new Size(UiDpi.Px(200), UiDpi.Px(255)), BackColor = Color.White };
      var all = new LightCheckBox { Text = "(全部)", Bounds = new Rectangle(4, 3, panel.Width - 8, UiDpi.Px(22)), Checked = !Selections.ContainsKey(column) && !Filters.ContainsKey(column) };
      var list = new LightCheckedListBox { CheckOnClick = true, Bounds = new Rectangle(3, all.Bottom + 2, panel.Width - 6, panel.Height - UiDpi.Px(55)), IntegralHeight = false };
      // Values are distinct and in default string order. Item i of the list matches values[i],
      // which the OK handler relies on.
      var values = source.Where(w => Matches(w, column)).Select(w => Value(w, column)).Distinct().OrderBy(v => v).ToArray();
      // Items are checked from the Selections set if the column has one; otherwise all are
      // checked, unless a Filters value exists, in which case only that value is. An empty value
      // is shown as "(空)".
      foreach (string value in values) list.Items.Add(value == "" ? "(空)" : value, Selections.ContainsKey(column) ? Selections[column].Contains(value) : !Filters.ContainsKey(column) || Filters[column] == value);
      all.CheckedChanged += (sender, e) => {
        for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, all.Checked);
      };
      var ok = new LightButton { Text = "确定", Bounds = new Rectangle(panel.Width - UiDpi.Px(76), panel.Height - UiDpi.Px(25), UiDpi.Px(72), UiDpi.Px(23)) };
      ok.Click += delegate {
        var selected = new HashSet<string>(values.Where((v, i) => list.GetItemChecked(i)));
        Filters.Remove(column);
        // With values {A, B, C}, checking A and C stores {A, C}. Checking all of them removes the
        // entry, so the column becomes unrestricted.
        if (selected.Count == values.Length) Selections.Remove(column); else Selections[column] = selected;
        popup.Close(); FilterChanged();
      };
      panel.Controls.Add(all); panel.Controls.Add(list); panel.Controls.Add(ok);
      popup.Items.Add(new ToolStripControlHost(panel) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = panel.Size });
      Rectangle cell = GetCellDisplayRectangle(column, -1, false);
      popup.Show(this, new Point(cell.Left, cell.Bottom));
      if (popup.Visible && !list.IsDisposed) list.Focus();
    }
    public bool FindNext(string query, int direction) {
      if (string.IsNullOrEmpty(query) || Rows.Count == 0) return false;
      int start = CurrentCell == null ? -1 : CurrentCell.RowIndex, step = direction < 0 ? -1 : 1;
      for (int n = 1; n <= Rows.Count; n++) {
        // Adding twice the row count keeps the operand non-negative. With 5 rows and the current
        // row 3, a forward search visits rows 4, 0, 1, 2, then 3 last. Without a current cell, a
        // forward search starts at row 0.
        int row = (start + step * n + Rows.Count * 2) % Rows.Count;
        for (int column = 1; column < Columns.Count; column++) {
          // Matches visible columns from 1 on, as a case-insensitive substring of the cell text.
          if (Columns[column].Visible && Convert.ToString(Rows[row].Cells[column].Value).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) {
            ClearSelection(); CurrentCell = Rows[row].Cells[column]; CurrentCell.Selected = true;
            FirstDisplayedScrollingRowIndex = row; return true;
          }
        }
      }
      return false;
    }
    public void ToggleSelectVisible() {
      if (Displayed.Count == 0) return;
      // Unchecks the displayed workers if every one is already checked; otherwise checks them all.
      SelectVisible(!Displayed.All(w => CheckedIds.Contains(w.Id)));
    }
    public void SelectVisible(bool value) {
      foreach (var worker in Displayed) { if (value) CheckedIds.Add(worker.Id); else CheckedIds.Remove(worker.Id); }
      foreach (DataGridViewRow row in Rows) row.Cells[0].Value = CheckedIds.Contains((string)row.Tag);
      // Column 1 is invalidated too, since its box is drawn from CheckedIds.
      InvalidateColumn(0); InvalidateColumn(1);
    }
    public void Invert() {
      foreach (var worker in Displayed) if (!CheckedIds.Add(worker.Id)) CheckedIds.Remove(worker.Id);
      foreach (DataGridViewRow row in Rows) row.Cells[0].Value = CheckedIds.Contains((string)row.Tag);
      InvalidateColumn(0); InvalidateColumn(1);
    }
    /// <summary>
    /// Only workers that are both checked and displayed are returned, so checked workers hidden by
    /// filters are excluded.
    /// </summary>
    public string[] Targets() { return Displayed.Where(w => CheckedIds.Contains(w.Id)).Select(w => w.Id).ToArray(); }
    public void RefreshFleet(List<Worker> all, int offline, int warn, bool renderRows = true) {
      // Prunes check marks for workers that have left the fleet before anything else reads
      // CheckedIds.
      var ids = new HashSet<string>(all.Select(w => w.Id)); CheckedIds.RemoveWhere(x => !ids.Contains(x));
      source = all; UpdateGpuColumns(); sourceById.Clear(); foreach (Worker worker in all) sourceById[worker.Id] = worker;
      var rows = all.Where(w => Matches(w)).ToList(); Displayed = rows;
      // Without rendering, the rows are cleared but Displayed stays current.
      if (!renderRows) { if (Rows.Count != 0) { Rows.Clear(); byId.Clear(); } return; }
      var visible = new HashSet<string>(Displayed.Select(w => w.Id));
      SuspendLayout();
      try {
        // Stale rows are removed first. New workers are then appended at the end, so existing rows
        // keep their position.
        foreach (string id in byId.Keys.Where(x => !visible.Contains(x)).ToArray()) { Rows.Remove(byId[id]); byId.Remove(id); }
        foreach (var worker in Displayed) {
          DataGridViewRow row;
          if (!byId.TryGetValue(worker.Id, out row)) { int index = Rows.Add(); row = Rows[index]; row.Tag = worker.Id; byId[worker.Id] = row; }
          row.Cells[0].Value = CheckedIds.Contains(worker.Id);
        // A cell is written only when its text changes, which limits repainting on frequent
        // refreshes.
        for (int i = 1; i < Columns.Count; i++) { string value = Value(worker, i); if (Convert.ToString(row.Cells[i].Value) != value) row.Cells[i].Value = value; }
        bool online = worker.Online(DateTime.UtcNow, offline); row.DefaultCellStyle.ForeColor = StatusColor(worker, DateTime.UtcNow, offline);
        row.DefaultCellStyle.BackColor = online ? Color.FromArgb(255, 255, 225) : Color.FromArgb(255, 255, 225);
        row.Cells[1].ToolTipText = (online && FleetHealth.Fault(worker.Data) != "" ? "故障：" + FleetHealth.Fault(worker.Data) + " · " : "") + (online ? "在线" : "离线") + " · " + OsCompatibility.RuntimeText(worker.Data) + " · " + UserText.Delivery(worker.Delivery) + " · " + worker.Id;
        row.Cells[8].ToolTipText = TelemetryDisplay.RateTooltip(worker.Data, "speed");
        row.Cells[15].ToolTipText = Value(worker, 15);
        row.Cells[19].ToolTipText = J.S(worker.Data, "pool1_name", "") + " · " + J.S(worker.Data, "pool1_server", "") + (J.S(worker.Data, "backup_pool_server", "") == "" ? "" : " · 备用 " + J.S(worker.Data, "backup_pool_server", ""));
        row.Cells[20].ToolTipText = Value(worker, 20) == "" ? "客户端尚未上报延时" : "客户端上报延时：" + Value(worker, 20) + " ms";
        row.Cells[17].ToolTipText = "系统重启计数；原版零次留空";
        row.Cells[18].ToolTipText = "内核重启计数；原版零次留空";
        row.Cells[24].ToolTipText = OsTelemetry.CoreTooltip(worker);
        row.Cells[26].ToolTipText = UpdateTooltip(worker);
        row.Cells[96].ToolTipText = FanDisplay.Tooltip(worker.Data);
        row.Cells[107].ToolTipText = "风扇控制方案：" + OsCompatibility.FanText(worker.Data);
        row.Cells[11].ToolTipText = row.Cells[12].ToolTipText = J.Get(worker.Data, "24hHash") != null ? J.S(worker.Data, "pool_daily_source", "矿池日均") + " · " + J.S(worker.Data, "pool_daily_status", "") : "群控本地采样日均";
        // Columns 57–68 hold the GPU temperatures. An online worker's value at or above warn turns
        // red; with warn 80, "82℃" is red.
        for (int c = 57; c <= 68; c++) row.Cells[c].Style.ForeColor = online && double.TryParse(Value(worker, c).Replace("℃", ""), out double temp) && temp >= warn ? Color.Red : row.DefaultCellStyle.ForeColor;
        }
        Displayed = rows;
      } finally { ResumeLayout(); }
    }
    private static string UpdateTooltip(Worker w) {
      // Shows the version, then the update state text, then any update message on its own line.
      return J.S(w.Data, "app_ver", "") + (UpdateText(w.Data) == "" ? "" : " · " + UpdateText(w.Data)) + (J.S(w.Data, "update_message", "") == "" ? "" : Environment.NewLine + J.S(w.Data, "update_message", ""));
    }
    public static string UpdateText(Dictionary<string, object> d) {
      switch (J.S(d, "update_state", "")) {
        case "checking": return "核对版本";
        case "queued": return "等待升级";
        // Progress is clamped to 0–100.
        case "downloading": return "下载 " + Math.Max(0, Math.Min(100, J.I(d, "update_progress", 0))) + "%";
        case "stopping": return "停止挖矿";
        case "resuming": return "恢复挖矿";
        case "backup": return "备份设置";
        case "installing": return "安装中";
        case "verifying": return "验证恢复";
        case "rollback": return "恢复原版本";
        // A completed or unknown state adds nothing to the version text.
        case "completed": return "";
        case "failed": return "更新失败，请查看日志";
        default: return "";
      }
    }
    static string Num(Dictionary<string, object> d, string key, string format = "0.##", string suffix = "") {
      return OsTelemetry.Format(d, key, format, suffix);
    }
    public static string Value(Worker w, int i) {
      Dictionary<string, object> d = w.Data;
      if (i >= 45 && i <= 92) {
        // Columns 45–92 are four blocks of 12: the block picks the key and format, and the offset
        // picks the GPU id. For example, 59 is block 1 with offset 2, which gives the t value of
        // GPU 2 with a ℃ suffix.
        int type = (i - 45) / 12, index = (i - 45) % 12;
        // Only the gpu list is searched, so a slot with no matching id shows "".
        var gpu = J.List(J.Get(d, "gpu")).Select(J.Map).FirstOrDefault(x => J.I(x, "i", J.I(x, "id", -1)) == index);
        return gpu == null ? "" : Num(gpu, new[] { "s", "t", "f", "p" }[type], type == 0 ? "0.##" : "0", new[] { "", "℃", "%", "W" }[type]);
      }
      switch (i) {
        case 1: return w.Name; case 2: return w.Group; case 3: return w.Note;
        case 4: return J.B(d, "nvidia", false) || J.I(d, "gpu_n_count", 0) > 0 ? "NVIDIA" : (J.B(d, "amd", false) ? "AMD" : "");
        case 5: return TelemetryDisplay.Gpus(d);
        // A negative manual count means the reported gpu_count is used.
        case 6: return w.ManualGpuCount < 0 ? J.S(d, "gpu_count", "") : w.ManualGpuCount.ToString();
        case 7: return J.S(d, "bill", "").ToUpperInvariant();
        // Blank only when stats_valid is present and false.
        case 8: return J.Get(d, "stats_valid") == null || J.B(d, "stats_valid", false) ? TelemetryDisplay.Rate(d, "speed") : "";
        case 9: return TelemetryDisplay.Rate(d, "target_speed");
        case 10: return TelemetryDisplay.Difference(d, false);
        case 11: return TelemetryDisplay.Daily(d);
        case 12: return TelemetryDisplay.Difference(d, true);
        case 13:
          double total = J.D(d, "shares", 0) + J.D(d, "rejected", 0);
          // The rejected share of all shares, to two decimals: 98 accepted and 2 rejected give
          // "2.00%". The result is blank when either count is missing or the total is not
          // positive.
          return J.Get(d, "shares") == null || J.Get(d, "rejected") == null || total <= 0 ? "" : (J.D(d, "rejected", 0) / total * 100).ToString("0.00") + "%";
        case 14: return Num(d, "power", "0", " W");
        case 15: return TelemetryDisplay.Duration(d);
        // Shown in local time; an unset Seen shows nothing.
        case 16: return w.Seen == DateTime.MinValue ? "" : w.Seen.ToLocalTime().ToString("HH:mm:ss");
        case 17: return TelemetryDisplay.Count(d, "reboot_count");
        case 18: return TelemetryDisplay.Count(d, "restart_count");
        case 19: return TelemetryDisplay.Pool(d);
        case 20: return TelemetryDisplay.Latency(d);
        case 21: return J.S(d, "shares", "");
        case 22: return J.S(d, "rejected", "");
        case 23: return J.S(d, "invalid", "");
        case 24: return J.S(d, "core_name", "") + (J.S(d, "startup_phase", "") == "" ? "" : " · " + J.S(d, "startup_message", "准备中"));
        case 25: return TelemetryDisplay.SystemName(d);
        case 26: return J.S(d, "app_ver", "") + (UpdateText(d) == "" ? "" : " · " + UpdateText(d));
        case 27: return TelemetryDisplay.Driver(d);
        case 28: return TelemetryDisplay.Cuda(d);
        case 29: return w.Address;
        case 30: return J.S(d, "disk_total", "");
        case 31: return J.S(d, "disk_free", "");
        case 32: return J.S(d, "memory", "");
        case 33: return J.S(d, "cpu", "");
        case 34: return Num(d, "cpu_usage", "0", "%");
        case 35: return J.S(d, "wallet", "");
        case 93: return J.S(d, "set_reboot", "");
        case 94: return J.S(d, "set_speed", "");
        case 95: return J.S(d, "set_vmem", "");
        case 96: return FanDisplay.Speed(d);
        case 107: return OsCompatibility.FanText(d);
        case 97: return J.S(d, "set_params", "");
        case 98: return TelemetryDisplay.Boolean(d, "set_auto_detect");
        case 99: return J.S(d, "set_server", "");
        case 100: return J.S(d, "set_qk_user", "");
        case 101: return J.Get(d, "set_computer") == null ? "" : (J.B(d, "set_computer", false) ? "是" : "否");
        case 102: return TelemetryDisplay.Boolean(d, "set_autorun");
        case 103: return TelemetryDisplay.Boolean(d, "set_autostart");
        case 104: return J.S(d, "set_wait", "");
      }
      // Columns without a case, such as 0, 36–44, 105 and 106, show empty text.
      return "";
    }
  }
}
