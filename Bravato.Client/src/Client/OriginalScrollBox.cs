/*
 * A panel that scrolls only vertically: after each scrollbar adjustment it hides the horizontal
 * bar and resets any horizontal offset while keeping the vertical one.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Bravato.Client {
    public sealed class OriginalScrollBox : Panel {
        public OriginalScrollBox() { AutoScroll = true; }
        protected override void AdjustFormScrollbars(bool displayScrollbars) {
            base.AdjustFormScrollbars(displayScrollbars);
            if (HorizontalScroll.Visible) {
                HorizontalScroll.Enabled = false; HorizontalScroll.Visible = false;
            }
            Point position = AutoScrollPosition;
            if (position.X != 0) AutoScrollPosition = new Point(0, -AutoScrollPosition.Y);
        }
    }
}
