using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
namespace Bravato.Ui {
  /// <summary>
  /// DataGridView skinned with the light palette.
  /// </summary>
  public class LightDataGridView : DataGridView {
    public bool ClipCellText = false;

    public int[] ResourceColumnWidths = new int[0];

    /// <summary>Columns rendered as a blue text link.</summary>
    public readonly HashSet<int> ActionColumns = new HashSet<int>();
    public readonly HashSet<int> ButtonColumns = new HashSet<int>();

    public LightDataGridView() {
      DoubleBuffered = true;
      LightStyle.Grid(this);
      ColumnHeadersHeight = 25;
      ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
      RowTemplate.Height = 25;
      // Narrow row-header gutter, just wide enough for the current-row arrow.
      RowHeadersWidth = 14;
      RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
      ShowCellToolTips = true;
      // Tight cell padding (2px) so the text starts close to the column edge.
      DefaultCellStyle.Padding = new Padding(2, 0, 2, 0);
    }

    protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e) {
      base.OnCellPainting(e);
      // A CellPainting handler that already painted the cell wins over the skin.
      if (e.Handled) return;

      // 1. Header cell: vertical gradient + label with an ellipsis (no sort arrow).
      if (e.RowIndex == -1 && e.ColumnIndex >= 0) {
        using (LinearGradientBrush lgb = new LinearGradientBrush(e.CellBounds, Color.White, Color.FromArgb(226, 226, 226), LinearGradientMode.Vertical)) {
          e.Graphics.FillRectangle(lgb, e.CellBounds);
        }
        TextRenderer.DrawText(e.Graphics, Convert.ToString(e.FormattedValue), ColumnHeadersDefaultCellStyle.Font, e.CellBounds, this.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping);
        e.Handled = true;
        return;
      }
      // 2. Action cells: blue text link, or a skinned button for button columns.
      if (e.RowIndex >= 0 && (ActionColumns.Contains(e.ColumnIndex) || ButtonColumns.Contains(e.ColumnIndex))) {
        // A column in both sets is drawn as a button, because button styling takes precedence over
        // the link style.
        bool isButton = ButtonColumns.Contains(e.ColumnIndex);
        e.PaintBackground(e.CellBounds, true);
        e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
        string txt = Convert.ToString(e.FormattedValue);
        Rectangle tr = e.CellBounds;
        if (isButton && txt != "") {
          // Action button, only as wide as its label (at least 60x22).
          int w = Math.Min(Math.Max(60, TextRenderer.MeasureText(txt, e.CellStyle.Font).Width + 8), tr.Width - 4);
          int h = Math.Min(Math.Max(22, e.CellStyle.Font.Height + 6), tr.Height - 2);
          tr = new Rectangle(tr.X + (tr.Width - w) / 2, tr.Y + (tr.Height - h) / 2, w, h);
          // The hot and pressed look is worked out from the live mouse position at paint time,
          // which is why mouse enter and leave invalidate the cell.
          bool hot = tr.Contains(this.PointToClient(Control.MousePosition));
          // Disabled wins over hover, and pressed needs the left button held while over the button
          // itself.
          LightStyle.Skin(e.Graphics, "button-" + (!Enabled ? "disabled" : hot ? (Control.MouseButtons == MouseButtons.Left ? "pressed" : "hot") : "normal"), tr);
        }
        // Muted text when the grid is disabled.
        TextRenderer.DrawText(e.Graphics, txt, e.CellStyle.Font, tr, Enabled ? (isButton ? LightStyle.Ink : Color.Blue) : LightStyle.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        e.Handled = true;
        return;
      }
      // 3. Non-editing checkbox cell: draw our skinned check image.
      if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn) {
        e.PaintBackground(e.CellBounds, true);
        e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
        bool Checked = (e.Value is bool && (bool)e.Value) || (e.Value is CheckState && (CheckState)e.Value == CheckState.Checked);
        string state = e.Value is CheckState && (CheckState)e.Value == CheckState.Indeterminate ? "mixed" : (Checked ? "checked" : "unchecked");
        // Key is state and enablement joined with no separator, e.g. "check-checkednormal"; a
        // missing asset leaves only background and border.
        Image img = LightStyle.Asset("check-" + state + (Enabled ? "normal" : "disabled"));
        // Centres a 13x13 glyph in the cell.
        if (img != null) e.Graphics.DrawImageUnscaled(img, e.CellBounds.X + (e.CellBounds.Width - 13) / 2, e.CellBounds.Y + (e.CellBounds.Height - 13) / 2);
        e.Handled = true;
        return;
      }
      // 4. Clipped text cell.
      if (ClipCellText && e.RowIndex >= 0 && e.ColumnIndex >= 0) {
        e.PaintBackground(e.CellBounds, true);
        e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
        // Save and restore keep the cell clip from leaking into later painting.
        GraphicsState gs = e.Graphics.Save();
        e.Graphics.SetClip(e.CellBounds, CombineMode.Intersect);
        Rectangle textRect = e.CellBounds;
        textRect.X += 2;
        // 2px inset on the left; width is clamped so a very narrow column never gives a negative
        // rectangle.
        textRect.Width = Math.Max(0, textRect.Width - 2);
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding;
        if (e.CellStyle.Alignment == DataGridViewContentAlignment.MiddleCenter) flags |= TextFormatFlags.HorizontalCenter;
        else if (e.CellStyle.Alignment == DataGridViewContentAlignment.MiddleRight) flags |= TextFormatFlags.Right;
        // Mono's single-line drawing still breaks at a newline, so a newline is drawn as a space.
        TextRenderer.DrawText(e.Graphics, Convert.ToString(e.FormattedValue).Replace('\n', ' '), e.CellStyle.Font, textRect, (e.State & DataGridViewElementStates.Selected) != 0 ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor, flags);
        e.Graphics.Restore(gs);
        e.Handled = true;
        return;
      }
      // 5. Row-header cell: surface fill + hairline + arrow on the current row.
      if (e.ColumnIndex == -1) {
        using (SolidBrush bg = new SolidBrush(LightStyle.Surface)) e.Graphics.FillRectangle(bg, e.CellBounds);
        using (Pen pen = new Pen(this.GridColor)) {
          e.Graphics.DrawLine(pen, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);
          e.Graphics.DrawLine(pen, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
        }
        if (e.RowIndex >= 0 && this.CurrentRow != null && this.CurrentRow.Index == e.RowIndex) {
          int cx = e.CellBounds.Left + 4, cy = e.CellBounds.Top + e.CellBounds.Height / 2;
          using (SolidBrush b = new SolidBrush(this.ForeColor)) e.Graphics.FillPolygon(b, new Point[] { new Point(cx, cy - 4), new Point(cx + 4, cy), new Point(cx, cy + 4) });
        }
        e.Handled = true;
        return;
      }
    }

    /// <summary>True when the cell holds an action label (not blank).</summary>
    bool HasAction(int row, int col) {
      if (row < 0 || col < 0) return false;
      // Null converts to an empty string, so blank cells get neither the hand cursor nor keyboard
      // activation.
      return (ActionColumns.Contains(col) || ButtonColumns.Contains(col)) && Convert.ToString(Rows[row].Cells[col].Value) != "";
    }

    /// <summary>Hand cursor + repaint over action cells, so they read as links before you click.</summary>
    protected override void OnCellMouseEnter(DataGridViewCellEventArgs e) {
      base.OnCellMouseEnter(e);
      this.Cursor = HasAction(e.RowIndex, e.ColumnIndex) ? Cursors.Hand : Cursors.Default;
      if (e.RowIndex >= 0 && e.ColumnIndex >= 0) InvalidateCell(e.ColumnIndex, e.RowIndex);
    }
    protected override void OnCellMouseLeave(DataGridViewCellEventArgs e) {
      base.OnCellMouseLeave(e);
      this.Cursor = Cursors.Default;
      if (e.RowIndex >= 0 && e.ColumnIndex >= 0) InvalidateCell(e.ColumnIndex, e.RowIndex);
    }

    /// <summary>Space/Enter on the focused action cell fires the same action as a mouse click.</summary>
    protected override void OnKeyDown(KeyEventArgs e) {
      if (e.Modifiers == Keys.None && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) {
        if (CurrentCell != null && HasAction(CurrentCell.RowIndex, CurrentCell.ColumnIndex)) {
          // Base handling is skipped so the grid's own Space/Enter behaviour does not also run.
          e.Handled = true; e.SuppressKeyPress = true;
          // Raises the same CellClick event a mouse click would, so click handlers serve both.
          OnCellClick(new DataGridViewCellEventArgs(CurrentCell.ColumnIndex, CurrentCell.RowIndex));
          return;
        }
      }
      base.OnKeyDown(e);
    }
  }
}
