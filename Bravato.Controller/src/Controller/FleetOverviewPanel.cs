/*
 * Draws the fleet overview as a scrolling grid of group cards, each showing five counts and the
 * rate line, and turns clicks or keys on a count into an Open(group, kind) callback. The owner
 * passes the list from FleetGroupSummary.Build to UpdateGroups, which reuses cards by position and
 * lays them out again; resizing also lays them out again. Each card forwards to the panel's Open
 * field at call time, so replacing the panel's Open later still reaches cards created earlier.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
  public sealed class FleetOverviewPanel : Panel {
    private readonly List<FleetGroupCard> cards = new List<FleetGroupCard>();
    private readonly Label hint = new Label { AutoSize = false, ForeColor = Color.DimGray,
      Text = "按分组查看矿场运行情况；点击数字查看对应矿机。故障为在线异常设备，离线单独统计。" };
    /// <summary>
    /// Receives the group (null for all, "" for ungrouped) and one of all, online, mining, offline,
    /// fault.
    /// </summary>
    public Action<string, string> Open = delegate { };
    private bool arranging;
    /// <summary>
    /// Read only by UpdateGroups, so it must be set before that call to get the filter hint.
    /// </summary>
    public bool Filtered;

    public FleetOverviewPanel() {
      Name = "FleetOverview";
      DoubleBuffered = true;
      AutoScroll = true;
      BackColor = Color.FromArgb(246, 248, 250);
      Controls.Add(hint);
      SizeChanged += delegate { Arrange(); };
    }
    public void UpdateGroups(List<FleetGroupSummary> groups) {
      hint.Text = (Filtered ? "仅统计筛选结果，Esc 清除筛选。" : "") + "点击数字查看对应矿机。故障为在线异常设备，离线单独统计，主动停矿不计为故障。";
      SuspendLayout();
      try {
        // Cards are matched to summaries by index; surplus cards are removed from the end and
        // disposed, and missing ones are appended.
        while (cards.Count > groups.Count) {
          FleetGroupCard old = cards.Last(); cards.Remove(old); Controls.Remove(old); old.Dispose();
        }
        while (cards.Count < groups.Count) {
          FleetGroupCard card = new FleetGroupCard {
            Open = delegate(string g, string k) { Open(g, k); }
          };
          cards.Add(card); Controls.Add(card);
        }
        for (int i = 0; i < groups.Count; i++) { cards[i].Summary = groups[i]; }
        Arrange();
      } finally { ResumeLayout(); }
    }
    private void Arrange() {
      if (arranging || ClientSize.Width < 1) { return; }
      // 这里会设置 AutoScrollMinSize；过宽的小窗口会让滚动范围变化并反复触发 SizeChanged。
      arranging = true;
      try {
        int margin = UiDpi.Px(12), gap = UiDpi.Px(10);
        // The vertical scroll bar width is always reserved, and the usable width never drops below
        // Px(240).
        int usable = Math.Max(UiDpi.Px(240), ClientSize.Width - margin * 2 - SystemInformation.VerticalScrollBarWidth);
        int height = UiDpi.Px(149);
        // Columns come from how many Px(360) slots fit; if Px returns its input unchanged and 800
        // pixels are usable, columns is 2 and each card is (800 - 10) / 2 = 395 wide.
        int columns = Math.Max(1, usable / UiDpi.Px(360));
        int width = (usable - gap * (columns - 1)) / columns;
        // AutoScrollPosition is negative once scrolled, so adding it keeps the controls aligned
        // with the scrolled content.
        Point offset = AutoScrollPosition;
        hint.SetBounds(margin + offset.X, margin + offset.Y, usable, UiDpi.Px(30));
        // “全部”保留为顶部独立汇总，其他分组按租户分组名排序。
        for (int i = 0; i < cards.Count; i++) {
          // Card 0 takes row 0 at full width; card i above 0 goes to row 1 + (i - 1) / columns, so
          // with 2 columns card 3 lands in row 2, column 0.
          int row = i == 0 ? 0 : 1 + (i - 1) / columns;
          int col = i == 0 ? 0 : (i - 1) % columns;
          cards[i].SetBounds(margin + offset.X + col * (width + gap),
            margin + UiDpi.Px(34) + offset.Y + row * (height + gap), i == 0 ? usable : width, height);
        }
        // Rows are 1 plus the ceiling of the remaining cards over columns: 5 cards in 2 columns
        // gives 1 + (4 + 1) / 2 = 3.
        int rows = cards.Count <= 1 ? cards.Count : 1 + (cards.Count - 1 + columns - 1) / columns;
        AutoScrollMinSize = new Size(0, margin * 2 + UiDpi.Px(34) + rows * (height + gap));
      } finally { arranging = false; }
    }
  }

  /// <summary>
  /// One clickable card whose five metric areas are hit-tested for clicks and stepped through with
  /// Left and Right.
  /// </summary>
  public sealed class FleetGroupCard : Control {
    private FleetGroupSummary summary;
    private readonly Font titleFont, numberFont;
    private int focused;
    /// <summary>
    /// kinds, labels and colors are parallel arrays indexed by metric position, and focused indexes
    /// them too.
    /// </summary>
    private static readonly string[] kinds = { "all", "online", "mining", "offline", "fault" };
    private static readonly string[] labels = { "总台数", "在线", "挖矿中", "离线", "故障" };
    private static readonly Color[] colors = {
      Color.FromArgb(35, 48, 61), Color.FromArgb(30, 122, 92), Color.FromArgb(40, 112, 170),
      Color.Gray, Color.FromArgb(190, 67, 50)
    };
    public FleetGroupSummary Summary {
      get { return summary; }
      set {
        FleetGroupSummary before = summary; summary = value;
        AccessibleName = value.Name + "，总台数 " + value.Total + "，在线 " + value.Online
          + "，挖矿中 " + value.Mining + "，离线 " + value.Offline + "，故障 " + value.Fault;
        // Repaints only when a shown value changed, so re-sending identical summaries on each
        // refresh does not redraw; AccessibleName is refreshed every time.
        if (before == null || before.Name != value.Name || before.Total != value.Total
          || before.Online != value.Online || before.Mining != value.Mining
          || before.Offline != value.Offline || before.Fault != value.Fault
          || before.Rate != value.Rate) { Invalidate(); }
      }
    }
    public Action<string, string> Open = delegate { };
    public FleetGroupCard() {
      DoubleBuffered = true; TabStop = true; Cursor = Cursors.Hand;
      BackColor = Color.White; AccessibleRole = AccessibleRole.PushButton;
      Font = LightStyle.DefaultFont(); titleFont = new Font(Font, FontStyle.Bold);
      numberFont = new Font(Font.FontFamily, UiDpi.Px(23), FontStyle.Regular, GraphicsUnit.Pixel);
    }
    protected override void Dispose(bool disposing) {
      if (disposing) { titleFont.Dispose(); numberFont.Dispose(); Font.Dispose(); } base.Dispose(disposing);
    }
    /// <summary>
    /// Splits the width inside a Px(10) margin into five equal columns; the integer division can
    /// leave a few pixels unused on the right.
    /// </summary>
    private Rectangle Metric(int i) {
      int outer = UiDpi.Px(10), width = (Width - outer * 2) / 5;
      return new Rectangle(outer + i * width, UiDpi.Px(43), width, UiDpi.Px(61)); }
    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e); if (summary == null) { return; }
      Graphics g = e.Graphics;
      // The all-fleet card, whose Group is null, gets a different border color from the group
      // cards.
      using (Pen border = new Pen(summary.Group == null ? Color.FromArgb(134, 179, 210) : Color.FromArgb(200, 209, 217))) {
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
      }
      TextRenderer.DrawText(g, summary.Name, titleFont, new Rectangle(UiDpi.Px(13), UiDpi.Px(9), Width - UiDpi.Px(26), UiDpi.Px(25)), ForeColor,
        TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
      int[] values = { summary.Total, summary.Online, summary.Mining, summary.Offline, summary.Fault };
      for (int i = 0; i < 5; i++) {
        Rectangle m = Metric(i);
        // Zero counts are drawn gray; non-zero ones use the metric's own color.
        TextRenderer.DrawText(g, values[i].ToString(), numberFont, new Rectangle(m.X, m.Y, m.Width, UiDpi.Px(32)),
          values[i] > 0 ? colors[i] : Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, labels[i], Font, new Rectangle(m.X, m.Y + UiDpi.Px(34), m.Width, UiDpi.Px(22)), Color.DimGray,
          TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        if (Focused && focused == i) { ControlPaint.DrawFocusRectangle(g, m); }
      }
      using (Pen divider = new Pen(Color.FromArgb(228, 233, 237))) {
        g.DrawLine(divider, UiDpi.Px(12), UiDpi.Px(112), Width - UiDpi.Px(12), UiDpi.Px(112));
      }
      TextRenderer.DrawText(g, summary.Rate, Font, new Rectangle(UiDpi.Px(13), UiDpi.Px(119), Width - UiDpi.Px(26), UiDpi.Px(23)),
        Color.FromArgb(57, 82, 101), TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }
    protected override void OnMouseClick(MouseEventArgs e) {
      base.OnMouseClick(e);
      if (e.Button != MouseButtons.Left || summary == null) { return; }
      Focus();
      // A click on a metric focuses it and opens that kind; a click elsewhere on the card, such as
      // the title or rate line, opens all.
      for (int i = 0; i < 5; i++) { if (Metric(i).Contains(e.Location)) { focused = i; Open(summary.Group, kinds[i]); return; } }
      Open(summary.Group, "all");
    }
    protected override bool IsInputKey(Keys key) {
      // Marking Left and Right as input keys keeps them from moving focus to another control, so
      // OnKeyDown receives them.
      return key == Keys.Left || key == Keys.Right || base.IsInputKey(key);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) {
        // Adding 4 modulo 5 steps back one with wrap-around: Left from 0 goes to 4 (fault), and
        // Right from 4 goes back to 0.
        focused = (focused + (e.KeyCode == Keys.Left ? 4 : 1)) % 5; Invalidate(); e.Handled = true;
      } else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) {
        if (summary != null) { Open(summary.Group, kinds[focused]); }
        // SuppressKeyPress stops the matching KeyPress, so Enter or Space does not also act as a
        // typed character.
        e.Handled = e.SuppressKeyPress = true;
      }
      base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
  }
}
