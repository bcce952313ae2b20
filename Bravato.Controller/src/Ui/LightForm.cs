/*
 * Base form that applies the light colors and font, loads the icon if its file exists, and passes
 * window messages through a LightWindowFrame.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Bravato.Ui
{
    public class LightForm : Form
    {
        private LightWindowFrame frame;
        public ContextMenuStrip CaptionMenu;
        public bool OriginalChrome=true;
        public LightForm()
        {
            BackColor = LightStyle.Surface;
            ForeColor = LightStyle.Ink;
            Font = LightStyle.DefaultFont();
            string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dalnezo.ico");
            if (File.Exists(icon)) this.Icon = new Icon(icon, UiDpi.Px(32), UiDpi.Px(32));
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // WndProc can run before OnHandleCreated, so both create the frame on first use.
            if (frame == null) frame = new LightWindowFrame(this);
            frame.Created();
        }
        protected override void WndProc(ref Message message)
        {
            if (frame == null) frame = new LightWindowFrame(this);
            // When the frame handles a message itself, default processing is skipped. Otherwise
            // Before and After wrap it.
            if (frame.Handle(ref message)) return;
            frame.Before(ref message); base.WndProc(ref message); frame.After(ref message);
        }
        protected override bool ProcessCmdKey(ref Message message, Keys key)
        {
            // Alt+M opens CaptionMenu 100 pixels in from the right edge of the client area, never
            // left of zero.
            if (CaptionMenu != null && key == (Keys.M | Keys.Alt)) { CaptionMenu.Show(this, new Point(Math.Max(0, ClientSize.Width - 100), 0)); return true; }
            return base.ProcessCmdKey(ref message, key);
        }
        protected override void OnShown(EventArgs e)
        {
            // Styling runs before base.OnShown raises Shown, so Shown handlers see the styled
            // controls.
            LightStyle.Tree(this);
            base.OnShown(e);
        }
    }
}
