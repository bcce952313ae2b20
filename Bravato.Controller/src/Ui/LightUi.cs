/*
 * Draws a flat light look for menus and for the non-client frame of a window, using LightStyle
 * colors and DPI-scaled sizes from UiDpi. LightMenuRenderer repaints backgrounds, text, separators
 * and arrows. LightWindowFrame watches window messages. When the owner is a LightForm with
 * OriginalChrome and has a border, Handle takes over non-client painting, hover and hit-testing,
 * including a caption menu zone. For other messages, Before records activation and hover state,
 * and After repaints once default processing has run. Draw renders the caption into a cached
 * bitmap, then paints the borders and caption onto the window DC.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bravato.Ui
{
    internal sealed class LightMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Square corners keep the frame drawn by OnRenderToolStripBorder flush with the edges.
        /// </summary>
        public LightMenuRenderer() { RoundedEdges = false; }
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { e.Graphics.Clear(LightStyle.Surface); }
        /// <summary>
        /// The image margin is left unpainted, so item backgrounds show through.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            LightStyle.Frame(e.Graphics, new Rectangle(Point.Empty, e.ToolStrip.Size), false, true);
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Unselected or disabled items keep the cleared surface, so only an enabled item under
            // the pointer gets the highlight. The highlight is inset one pixel on each side.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            using (var brush = new SolidBrush(LightStyle.Hot))
                e.Graphics.FillRectangle(brush, new Rectangle(1, 0, e.Item.Width - 2, e.Item.Height));
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? LightStyle.Ink : LightStyle.Muted;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using (var pen = new Pen(LightStyle.Border))
                e.Graphics.DrawLine(pen, 4, e.Item.Height / 2, e.Item.Width - 5, e.Item.Height / 2);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item.Enabled ? LightStyle.Ink : LightStyle.Muted;
            base.OnRenderArrow(e);
        }
    }

    internal sealed class LightWindowFrame
    {
        /// <summary>
        /// Standard Win32 message IDs. TITLEBARINFOEX is the message that fills a TITLEBARINFOEX
        /// structure with title-bar button states and screen rectangles.
        /// </summary>
        private const int WM_SIZE = 0x0005, WM_SETTEXT = 0x000C, WM_NCHITTEST = 0x0084, WM_NCPAINT = 0x0085, WM_NCACTIVATE = 0x0086;
        private const int WM_NCMOUSEMOVE = 0x00A0, WM_NCLBUTTONDOWN = 0x00A1, WM_NCUAHDRAWCAPTION = 0x00AE, WM_NCUAHDRAWFRAME = 0x00AF;
        private const int WM_NCMOUSELEAVE = 0x02A2, WM_PRINT = 0x0317, TITLEBARINFOEX = 0x033F;
        /// <summary>
        /// HTLIGHT_MENU is a private hit-test code returned for the caption menu zone. It comes
        /// back in the WParam of later non-client mouse messages.
        /// </summary>
        private const int HTCAPTION = 2, HTMINBUTTON = 8, HTMAXBUTTON = 9, HTCLOSE = 20, HTLIGHT_MENU = 1001;
        /// <summary>
        /// Accessibility state bits from the title-bar info: the button is unavailable, or it is
        /// not shown.
        /// </summary>
        private const int STATE_DISABLED = 0x0001, STATE_INVISIBLE = 0x8000;
        /// <summary>
        /// DWMWA_NCRENDERING_POLICY with value 1 turns off DWM drawing of the non-client area, so
        /// the classic non-client paint messages handled here apply.
        /// </summary>
        private const int DWMWA_NCRENDERING_POLICY = 2;

        private readonly Form form;
        /// <summary>
        /// Tracks whether the caption looks active. It picks the title text color and is updated
        /// from WM_NCACTIVATE.
        /// </summary>
        private bool active = true;
        /// <summary>
        /// Set while Draw runs, so messages raised during drawing do not re-enter After.
        /// </summary>
        private bool painting;
        /// <summary>
        /// Set by Before when the hovered hit-test code changed on the current message. Handle and
        /// After redraw only then.
        /// </summary>
        private bool hotChanged;
        /// <summary>
        /// Off-screen caption buffer, reused while the window width and caption height stay the
        /// same, and freed with the form.
        /// </summary>
        private Bitmap caption;
        /// <summary>
        /// Last hit-test code under the pointer; 0 after the pointer leaves. Draw uses it to choose
        /// hot button icons.
        /// </summary>
        private int hot;

        public LightWindowFrame(Form owner)
        {
            form = owner;
            form.Disposed += delegate
            {
                if (caption == null) return;
                caption.Dispose();
                caption = null;
            };
        }

        private LightForm Light { get { return form as LightForm; } }
        private bool Original { get { return Light != null && Light.OriginalChrome; } }
        /// <summary>
        /// Window-relative rectangle of the caption menu label near the right edge, 80 scaled
        /// pixels from it. Both hit-testing and drawing use it, so they always agree.
        /// </summary>
        private Rectangle MenuBounds
        {
            get { return new Rectangle(form.Width - UiDpi.Px(80), UiDpi.Px(4), UiDpi.Px(28), UiDpi.Px(15)); }
        }

        /// <summary>
        /// Returns true when the message was fully handled and its Result set. That happens only in
        /// original-chrome mode on a bordered form. Otherwise false leaves the message to the
        /// default path.
        /// </summary>
        public bool Handle(ref Message message)
        {
            if (!Original || form.FormBorderStyle == FormBorderStyle.None) return false;
            // Hover messages are consumed after updating hover state, with a redraw only when the
            // hovered part changed. The system never gets to draw its own button hover.
            if (message.Msg == WM_NCMOUSEMOVE || message.Msg == WM_NCMOUSELEAVE)
            {
                Before(ref message);
                if (hotChanged)
                {
                    var dc = GetWindowDC(form.Handle);
                    if (dc != IntPtr.Zero)
                    {
                        try { Draw(dc); }
                        finally { ReleaseDC(form.Handle, dc); }
                    }
                }
                message.Result = IntPtr.Zero;
                return true;
            }
            // Paint, activation and system caption or frame draw requests are all answered by
            // drawing directly. Returning 1 lets WM_NCACTIVATE complete the activation change.
            if (message.Msg == WM_NCPAINT || message.Msg == WM_NCACTIVATE ||
                message.Msg == WM_NCUAHDRAWCAPTION || message.Msg == WM_NCUAHDRAWFRAME)
            {
                if (message.Msg == WM_NCACTIVATE) active = message.WParam != IntPtr.Zero;
                var dc = GetWindowDC(form.Handle);
                if (dc != IntPtr.Zero)
                {
                    try { Draw(dc); }
                    finally { ReleaseDC(form.Handle, dc); }
                }
                message.Result = new IntPtr(1);
                return true;
            }
            if (message.Msg == WM_NCHITTEST)
            {
                NativeRect rectangle;
                GetWindowRect(form.Handle, out rectangle);
                // LParam packs screen coordinates as signed 16-bit halves, so positions on
                // monitors left of or above the primary one come out negative.
                long position = message.LParam.ToInt64();
                var point_x = unchecked((short)(position & 0xffff));
                var point_y = unchecked((short)((position >> 16) & 0xffff));
                // Light is non-null here because Original requires a LightForm. The point is made
                // window-relative before testing it against MenuBounds.
                if (Light.CaptionMenu != null && MenuBounds.Contains(point_x - rectangle.Left, point_y - rectangle.Top))
                {
                    message.Result = new IntPtr(HTLIGHT_MENU);
                    return true;
                }
                var info = new TitleInfo();
                info.Size = Marshal.SizeOf(typeof(TitleInfo));
                info.States = new int[6];
                info.Rects = new NativeRect[6];
                SendMessage(form.Handle, TITLEBARINFOEX, IntPtr.Zero, ref info);
                // Title-bar info indices 5, 3 and 2 are the close, maximize and minimize buttons.
                // Their rectangles are screen coordinates, so the raw point is compared directly.
                foreach (var index in new[] { 5, 3, 2 })
                {
                    if ((info.States[index] & STATE_INVISIBLE) != 0 || !info.Rects[index].Bounds.Contains(point_x, point_y)) continue;
                    // A button that is unavailable, or whose form setting turns it off, reports
                    // HTCAPTION, so a click on it drags the window instead of acting. A point on
                    // no button falls through unhandled.
                    var enabled = (info.States[index] & STATE_DISABLED) == 0 && (index != 2 || form.MinimizeBox) && (index != 3 || form.MaximizeBox);
                    message.Result = new IntPtr(enabled ? (index == 5 ? HTCLOSE : index == 3 ? HTMAXBUTTON : HTMINBUTTON) : HTCAPTION);
                    return true;
                }
            }
            if (message.Msg == WM_NCLBUTTONDOWN && message.WParam.ToInt32() == HTLIGHT_MENU)
            {
                // Opens the menu just under the caption, aligned near the label position in client
                // coordinates.
                Light.CaptionMenu.Show(form.PointToScreen(new Point(form.ClientSize.Width - UiDpi.Px(74), 0)));
                message.Result = IntPtr.Zero;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Needs the window handle to exist. On systems without dwmapi.dll, or without that export,
        /// the call is skipped and the frame is drawn over whatever the system renders.
        /// </summary>
        public void Created()
        {
            try
            {
                int policy = 1;
                DwmSetWindowAttribute(form.Handle, DWMWA_NCRENDERING_POLICY, ref policy, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Updates activation and hover state from the incoming message. It runs before default
        /// processing, so After knows whether hover changed.
        /// </summary>
        public void Before(ref Message message)
        {
            if (message.Msg == WM_NCACTIVATE) active = message.WParam != IntPtr.Zero;
            hotChanged = false;
            if (message.Msg == WM_NCMOUSEMOVE)
            {
                var value = message.WParam.ToInt32();
                hotChanged = hot != value;
                hot = value;
                if (hotChanged)
                {
                    // Non-client leave tracking is requested only when the hovered part changes.
                    // The system cancels it after posting WM_NCMOUSELEAVE, so it is re-armed on
                    // the next change.
                    var track = new MouseTrack();
                    track.Size = Marshal.SizeOf(typeof(MouseTrack));
                    track.Flags = 0x00000012; // track non-client "leave"
                    track.Window = form.Handle;
                    TrackMouseEvent(ref track);
                }
            }
            if (message.Msg == WM_NCMOUSELEAVE)
            {
                hotChanged = hot != 0;
                hot = 0;
            }
        }

        /// <summary>
        /// Repaints after default processing, which may have drawn the system caption over this
        /// one. It skips borderless forms, forms without a handle, and calls made while Draw is
        /// running.
        /// </summary>
        public void After(ref Message message)
        {
            if (form.FormBorderStyle == FormBorderStyle.None || !form.IsHandleCreated || painting) return;
            // In original-chrome mode, any system button code left by default hit-testing becomes
            // HTCAPTION. Only the buttons Handle recognizes then act as buttons. The message is
            // never painted here.
            if (Original && message.Msg == WM_NCHITTEST)
            {
                var code = message.Result.ToInt32();
                if (code == HTMINBUTTON || code == HTMAXBUTTON || code == HTCLOSE)
                    message.Result = new IntPtr(HTCAPTION);
                return;
            }
            // WM_PRINT brings its target DC in WParam, so the frame is drawn there instead of on
            // the window DC.
            if (message.Msg == WM_PRINT && message.WParam != IntPtr.Zero) { Draw(message.WParam); return; }
            // Hover messages repaint only when the hovered part changed. Of the others, only
            // paint, activation, title-change and size messages trigger a repaint.
            if (message.Msg == WM_NCMOUSEMOVE || message.Msg == WM_NCMOUSELEAVE)
            {
                if (!hotChanged) return;
            }
            else if (message.Msg != WM_NCPAINT && message.Msg != WM_NCACTIVATE &&
                message.Msg != WM_NCMOUSEMOVE && message.Msg != WM_NCMOUSELEAVE &&
                message.Msg != WM_SETTEXT && message.Msg != WM_SIZE) return;
            var dc = GetWindowDC(form.Handle);
            if (dc == IntPtr.Zero) return;
            try { Draw(dc); }
            finally { ReleaseDC(form.Handle, dc); }
        }

        /// <summary>
        /// The top offset of the client area inside the window rectangle is taken as the caption
        /// height. The caption is composed in the cached bitmap, then borders and bitmap are
        /// painted onto the DC with the client area clipped out.
        /// </summary>
        private void Draw(IntPtr dc)
        {
            NativeRect rectangle;
            if (!GetWindowRect(form.Handle, out rectangle)) return;
            var width = rectangle.Right - rectangle.Left;
            var height = rectangle.Bottom - rectangle.Top;
            if (width < 1 || height < 1) return;
            // Converts the client origin to window-relative coordinates. For example, a window at
            // screen x 100 whose client starts at screen x 108 gives point.X 8.
            var point = form.PointToScreen(Point.Empty);
            point.Offset(-rectangle.Left, -rectangle.Top);
            var header = point.Y;
            // Drawing is skipped when the caption height is outside 1 to 100 scaled pixels.
            if (header < 1 || header > UiDpi.Px(100)) return;
            painting = true;
            try
            {
                // A new bitmap is made only when the size changed, and the old one is freed first.
                if (caption == null || caption.Width != width || caption.Height != header)
                {
                    if (caption != null) caption.Dispose();
                    caption = new Bitmap(width, header, PixelFormat.Format32bppRgb);
                }
                using (var graphics = Graphics.FromImage(caption))
                {
                    graphics.Clear(LightStyle.Surface);
                    using (var pen = new Pen(LightStyle.Border))
                    {
                        graphics.DrawLine(pen, 0, 0, width - 1, 0);
                        graphics.DrawLine(pen, 0, 0, 0, header);
                        graphics.DrawLine(pen, width - 1, 0, width - 1, header);
                    }
                    var info = new TitleInfo();
                    info.Size = Marshal.SizeOf(typeof(TitleInfo));
                    info.States = new int[6];
                    info.Rects = new NativeRect[6];
                    SendMessage(form.Handle, TITLEBARINFOEX, IntPtr.Zero, ref info);
                    // right is the limit for the title text. It starts 8 pixels from the edge and
                    // moves left of the menu label and of each visible button, with a 4-pixel gap.
                    var right = width - 8;
                    // Tool windows never get the form icon drawn.
                    var hasControls = form.FormBorderStyle == FormBorderStyle.FixedToolWindow ||
                        form.FormBorderStyle == FormBorderStyle.SizableToolWindow;
                    if (Original && Light.CaptionMenu != null)
                    {
                        var menu = MenuBounds;
                        TextRenderer.DrawText(graphics, "菜单", form.Font, menu, LightStyle.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        if (hot == HTLIGHT_MENU) LightStyle.Frame(graphics, menu, true, true);
                        right = menu.Left - 4;
                    }
                    foreach (var index in new[] { 2, 3, 5 })
                    {
                        var bounds = info.Rects[index].Bounds;
                        // Button rectangles come in screen coordinates and are shifted to window
                        // coordinates. Buttons that are hidden, empty, or lie below the caption
                        // are skipped.
                        bounds.Offset(-rectangle.Left, -rectangle.Top);
                        if ((info.States[index] & STATE_INVISIBLE) != 0 || bounds.Width < 1 || bounds.Height < 1 || bounds.Top >= header) continue;
                        right = Math.Min(right, bounds.Left - 4);
                        var code = index == 5 ? HTCLOSE : index == 3 ? HTMAXBUTTON : HTMINBUTTON;
                        var enabled = (info.States[index] & STATE_DISABLED) == 0 && (index != 2 || form.MinimizeBox) && (index != 3 || form.MaximizeBox);
                        var kind = index == 5 ? "close" : index == 3 ? (form.WindowState == FormWindowState.Maximized ? "restore" : "max") : "min";
                        var icon = LightStyle.Asset("caption-" + kind + "-" + (enabled && hot == code ? "hot" : "normal"));
                        if (icon != null)
                        {
                            // Centers the icon in its button. For example, a 46-pixel-wide button
                            // with a 16-pixel icon places it 15 pixels in.
                            var icon_x = UiDpi.NativePx(icon.Width);
                            var icon_y = UiDpi.NativePx(icon.Height);
                            graphics.DrawImage(icon, new Rectangle(bounds.Left + (bounds.Width - icon_x) / 2, bounds.Top + (bounds.Height - icon_y) / 2, icon_x, icon_y));
                        }
                    }
                    // In original-chrome mode the title starts at a fixed 7 pixels. Otherwise it
                    // starts 3 pixels past the left border, at least 6.
                    var title_x = Original ? 7 : Math.Max(6, point.X + 3);
                    if (form.ShowIcon && form.Icon != null && !hasControls && form.FormBorderStyle != FormBorderStyle.FixedDialog)
                    {
                        var size = Original ? UiDpi.NativePx(20) : UiDpi.Px(16);
                        graphics.DrawIcon(form.Icon, new Rectangle(title_x, Math.Max(1, (header - size) / 2), size, size));
                        title_x += size + UiDpi.Px(1);
                    }
                    // The form's font is cloned, so the finally block disposes only this copy and
                    // never the font the form still uses.
                    var title_font = Original ? new Font("宋体", UiDpi.NativePx(16), FontStyle.Bold, GraphicsUnit.Pixel) : (Font)form.Font.Clone();
                    try
                    {
                        TextRenderer.DrawText(graphics, form.Text, title_font,
                            new Rectangle(title_x, 1, Math.Max(0, right - title_x), Math.Max(0, header - 2)),
                            active ? LightStyle.Ink : LightStyle.GrayText, LightStyle.Surface,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    finally
                    {
                        if (title_font != null) title_font.Dispose();
                    }
                }
                using (var graphics = Graphics.FromHdc(dc))
                {
                    var saved = graphics.Save();
                    // Clipping out the client rectangle keeps these fills and lines off the client
                    // contents. The clip is restored afterwards.
                    graphics.ExcludeClip(new Rectangle(point, form.ClientSize));
                    using (var brush = new SolidBrush(LightStyle.Surface))
                    {
                        // Fills the left, right and bottom border strips below the caption. For
                        // example, width 800, point.X 8 and client width 784 give a right strip at
                        // x 792, 8 pixels wide.
                        graphics.FillRectangle(brush, 0, header, Math.Max(0, point.X), Math.Max(0, height - header));
                        graphics.FillRectangle(brush, point.X + form.ClientSize.Width, header, Math.Max(0, width - point.X - form.ClientSize.Width), Math.Max(0, height - header));
                        graphics.FillRectangle(brush, 0, header + form.ClientSize.Height, width, Math.Max(0, height - header - form.ClientSize.Height));
                    }
                    using (var pen = new Pen(LightStyle.Border))
                    {
                        graphics.DrawLine(pen, 0, header, 0, height - 1);
                        graphics.DrawLine(pen, width - 1, header, width - 1, height - 1);
                        graphics.DrawLine(pen, 0, height - 1, width - 1, height - 1);
                    }
                    graphics.DrawImageUnscaled(caption, 0, 0);
                    graphics.Restore(saved);
                }
            }
            finally { painting = false; }
        }

        /// <summary>
        /// Layout of the Win32 RECT structure. Bounds converts its edges into a Rectangle.
        /// </summary>
        private struct NativeRect { public int Left, Top, Right, Bottom; public Rectangle Bounds { get { return Rectangle.FromLTRB(Left, Top, Right, Bottom); } } }
        /// <summary>
        /// Layout of TITLEBARINFOEX: size, title rectangle, then six state values and six
        /// rectangles, one per title-bar element. Both arrays must be allocated at length 6 before
        /// sending, to match SizeConst.
        /// </summary>
        private struct TitleInfo { public int Size; public NativeRect Title; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public int[] States; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public NativeRect[] Rects; }
        /// <summary>
        /// Layout of TRACKMOUSEEVENT. Size must be set before calling TrackMouseEvent.
        /// </summary>
        private struct MouseTrack { public int Size; public uint Flags; public IntPtr Window; public uint HoverTime; }

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRect(IntPtr window, out NativeRect rectangle);
        [DllImport("user32.dll", EntryPoint = "GetWindowDC")] private static extern IntPtr GetWindowDC(IntPtr window);
        [DllImport("user32.dll", EntryPoint = "ReleaseDC")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref TitleInfo info);
        [DllImport("user32.dll", EntryPoint = "TrackMouseEvent")] private static extern bool TrackMouseEvent(ref MouseTrack track);
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    }
}
