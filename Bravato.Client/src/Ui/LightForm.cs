/*
 * Base form that applies the shared light style and routes window messages through a
 * LightWindowFrame. WndProc lets the frame consume a message outright or wrap the default handling
 * with Before and After.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Bravato.Ui
{
    public class LightForm : Form
    {
        private LightWindowFrame frame;
        public bool OriginalChrome;
        public ContextMenuStrip CaptionMenu;

        public LightForm()
        {
            BackColor = LightStyle.Surface;
            ForeColor = LightStyle.Ink;
            Font = LightStyle.DefaultFont();
            string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dalnezo.ico");
            if (File.Exists(icon)) Icon = new Icon(icon);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Built lazily in both places because messages reach WndProc before OnHandleCreated
            // runs; whichever comes first creates it.
            if (frame == null) frame = new LightWindowFrame(this);
            frame.Created();
        }

        protected override void WndProc(ref Message message)
        {
            if (frame == null) frame = new LightWindowFrame(this);
            if (frame.Handle(ref message)) return;
            frame.Before(ref message);
            base.WndProc(ref message);
            frame.After(ref message);
        }

        protected override bool ProcessCmdKey(ref Message message, Keys key)
        {
            // Alt+M opens the caption menu only when one is set, and the key is consumed even
            // while no frame exists.
            if (CaptionMenu != null && key == (Keys.M | Keys.Alt))
            {
                if (frame != null) frame.ShowCaptionMenu();
                return true;
            }
            return base.ProcessCmdKey(ref message, key);
        }
        /// <summary>
        /// Styling waits until the form is shown, so controls added by subclass constructors are
        /// included in the tree.
        /// </summary>
        protected override void OnShown(EventArgs e) { LightStyle.Tree(this); base.OnShown(e); }
    }
}
