/*
 * Gives Windows Forms controls a flat light theme: it styles menus, list boxes, text boxes and
 * radio buttons, and repaints the scroll bars of scrollable controls from embedded PNG images.
 * LightStyle is the shared core, holding the palette, a cache of images loaded from the assembly's
 * resources, and helpers that nine-slice-stretch, frame and style controls and menus.
 * LightScrollbars subclasses a control's window and, after the default handling of each relevant
 * message, draws over the system scroll bars using the layout and state reported by
 * GetScrollBarInfo. The Light control classes use the same palette and images in their own
 * painting, and LightStyle.Tree walks a control tree to attach the scroll bar painter and style
 * context menus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bravato.Ui
{
    public sealed class LightResourceMenuItem : ToolStripMenuItem
    {
        /// <summary>
        /// When true, clicking this item checks it and unchecks every other radio item with the
        /// same GroupIndex under the same owner strip.
        /// </summary>
        public bool RadioItem;
        public int GroupIndex;
        /// <summary>
        /// Bold font created by SetDefaultFont; it is kept in a field so Dispose can release it.
        /// </summary>
        Font defaultFont;

        /// <summary>
        /// Builds a bold copy of the default font and then disposes the source font, so only the
        /// copy stays alive.
        /// </summary>
        public void SetDefaultFont() { using (Font source = LightStyle.DefaultFont()) defaultFont = new Font(source, FontStyle.Bold); Font = defaultFont; }

        protected override void OnClick(EventArgs e)
        {
            // The CheckOnClick value the item had before the click; the finally block puts it
            // back.
            bool selectionOnly = this.CheckOnClick;

            try
            {
                if (RadioItem)
                {
                    // With CheckOnClick off, base.OnClick does not toggle Checked, so a second
                    // click on an already checked radio item leaves it checked instead of clearing
                    // it.
                    CheckOnClick = false;

                    // Only items of this type that sit directly in the same owner are grouped;
                    // items in other drop-downs are not touched even if their GroupIndex matches.
                    if (Owner != null)
                        foreach (LightResourceMenuItem item in Owner.Items.OfType<LightResourceMenuItem>())
                            if (item.RadioItem && item.GroupIndex == GroupIndex) item.Checked = item == this;
                } // if

                // Runs after the group is updated, so Click handlers already see the new Checked
                // states.
                base.OnClick(e);
            } // try

            finally
            {
                // Restored in finally so an exception thrown by a Click handler cannot leave
                // CheckOnClick switched off.
                CheckOnClick = selectionOnly;
            } // finally
        } // OnClick()

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The font is disposed only on an explicit dispose; the field is cleared so a second
            // Dispose call does nothing more.
            if (disposing && defaultFont != null)
            {
                defaultFont.Dispose();
                defaultFont = null;
            } // if
        } // Dispose()
    } // class LightResourceMenuItem


    /// <summary>
    /// Subclasses one scrollable window and repaints its scroll bars after the default handling of
    /// each message that can change them.
    /// </summary>
    public sealed class LightScrollbars : NativeWindow
    {
        /// <summary>
        /// Maps each control to its painter; GetValue creates at most one painter per control, and
        /// the weak keys do not keep disposed controls alive.
        /// </summary>
        static readonly ConditionalWeakTable<Control, LightScrollbars> attached = new ConditionalWeakTable<Control, LightScrollbars>();

        /// <summary>
        /// Screen-coordinate rectangle laid out to match the Win32 RECT passed to the user32 calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Rect
        {
            public int L, T, R, B;
            public Rectangle Bounds { get { return Rectangle.FromLTRB(L, T, R, B); } }
        } // struct Rect

        /// <summary>
        /// Matches the Win32 SCROLLBARINFO layout; Size must be set to this struct's marshalled
        /// size before GetScrollBarInfo is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BarInfo
        {
            public int Size;
            public Rect Rect;
            public int Line, ThumbTop, ThumbBottom, Reserved;

            /// <summary>
            /// Six state words: index 0 covers the whole bar, 1 and 5 the two arrow buttons, and 3
            /// the thumb, as PaintBar and State read them.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public int[] State;
        } // struct BarInfo

        [StructLayout(LayoutKind.Sequential)]
        struct Track
        {
            public int Size, Flags;
            public IntPtr Window;
            public int Hover;
        } // struct Track

        [DllImport("user32.dll")] static extern bool GetScrollBarInfo(IntPtr window, int id, ref BarInfo info);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref Point point);
        [DllImport("user32.dll")] static extern IntPtr GetWindowDC(IntPtr window);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("user32.dll")] static extern bool TrackMouseEvent(ref Track track);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out Point point);

        /// <summary>
        /// Skips null, disposed and Form controls and every type not listed below; a control that
        /// already has a painter keeps it.
        /// </summary>
        public static void Attach(Control control)
        {
            // Forms never scroll themselves; hooking a form's window under Mono shrinks its client area.
            if (control == null || control.IsDisposed || control is Form) return;
            if (!(control is ScrollableControl) && !(control is ScrollBar) && !(control is TextBoxBase) &&
                !(control is ListBox) && !(control is ListView) && !(control is TreeView)) return;

            attached.GetValue(control, c => new LightScrollbars(c));
        } // Attach()

        /// <summary>
        /// Control whose window is painted; its Enabled, Visible and type decide how the bars are
        /// drawn.
        /// </summary>
        readonly Control owner;
        /// <summary>
        /// Repaints about every 33 ms (1000 / 30) while a press is being handled, so the bar
        /// follows a drag even though no other message reaches this class during it.
        /// </summary>
        readonly Timer tracking = new Timer() { Interval = 1000 / 30 };
        /// <summary>
        /// painting blocks nested Draw calls; down is true only while the default handling of a
        /// press runs.
        /// </summary>
        bool painting, down;
        /// <summary>
        /// Last cursor position in screen coordinates; the int.MinValue point lies outside every
        /// part, so no part draws as hot.
        /// </summary>
        Point mouse = new Point(int.MinValue, int.MinValue);

        public LightScrollbars(Control control)
        {
            owner = control;
            // A recreated window handle gets a new handle number, so the subclass is reattached
            // each time one is created.
            owner.HandleCreated += (s, e) => Connect();
            owner.HandleDestroyed += (s, e) => { tracking.Stop(); ReleaseHandle(); };
            owner.Disposed += (s, e) => { tracking.Dispose(); ReleaseHandle(); };
            // Controls added later are themed and get scroll bars painted just like the tree
            // passed to LightStyle.Tree.
            owner.ControlAdded += (s, e) => LightStyle.Tree(e.Control);
            owner.SizeChanged += (s, e) => Draw(IntPtr.Zero);
            tracking.Tick += (s, e) => Draw(IntPtr.Zero);
            // Connects at once when the handle already exists; otherwise HandleCreated does it
            // later.
            Connect();
        } // LightScrollbars()

        /// <summary>
        /// Subclasses an explicit window handle with no event hookup; the caller ends it with
        /// Detach, which also disposes the timer.
        /// </summary>
        internal LightScrollbars(Control control, IntPtr list)
        {
            owner = control;
            AssignHandle(list);
            tracking.Tick += (s, e) => Draw(IntPtr.Zero);
        } // LightScrollbars()

        internal void Detach() { tracking.Stop(); tracking.Dispose(); ReleaseHandle(); }

        void Connect()
        {
            // Reassigning only when the handle differs avoids subclassing the same window twice.
            if (owner.IsHandleCreated && Handle != owner.Handle)
            {
                ReleaseHandle();
                AssignHandle(owner.Handle);
            } // if
        } // Connect()

        protected override void WndProc(ref Message m)
        {
            const int windowsNonclientLeftButtonDown = 0x00A1;
            const int windowsScrollHitTestTop = 6;
            const int windowsScrollHitTestBottom = 7;

            const int windowsWindowSizeChanged = 0x0005;
            const int windowsPaint = 0x000F;
            const int windowsNonclientPaint = 0x0085;
            const int windowsNonClientMouseMove = 0x00A0;
            const int windowsNonclientLeftButtonUp = 0x00A2;
            const int windowsScrollBarSetInfo = 0x00E9;
            const int windowsScrollBarGetInfo = 0x00EA;
            const int windowsHscroll = 0x0114;
            const int windowsVscroll = 0x0115;
            const int windowsMouseMove = 0x0200;
            const int windowsLeftButtonDown = 0x0201;
            const int windowsLeftButtonUp = 0x0202;
            const int windowsMouseWheel = 0x020A;
            const int windowsMouseHorizontalWheel = 0x020E;
            const int windowsNonclientMouseLeave = 0x02A2;
            const int windowsMouseLeave = 0x02A3;
            const int windowsPrint = 0x0317;
            const int windowsPrintClient = 0x0318;

            // A non-client left press on either of the two hit-test codes named here, or any left
            // press on a ScrollBar control, starts a press that the timer animates.
            bool thumb = m.Msg == windowsNonclientLeftButtonDown && (m.WParam.ToInt32() == windowsScrollHitTestTop || m.WParam.ToInt32() == windowsScrollHitTestBottom) ||
                         owner is ScrollBar && m.Msg == windowsLeftButtonDown;

            if (m.Msg == windowsMouseMove || m.Msg == windowsNonClientMouseMove)
            {
                // Stores the screen position because State compares parts in screen coordinates.
                GetCursorPos(out mouse);

                // Tracking is requested again on each move so a leave message arrives; non-client
                // moves set an extra flag so the matching non-client leave is reported.
                Track track = new Track()
                {
                    Size = Marshal.SizeOf(typeof(Track)),
                    Flags = 2 | (m.Msg == windowsNonClientMouseMove ? 0x10 : 0),
                    Window = this.Handle
                };

                TrackMouseEvent(ref track);
            } // if

            // On leave the position is parked outside every part, so arrows and thumb lose their
            // hot look on the next Draw.
            if (m.Msg == windowsNonclientMouseLeave || m.Msg == windowsMouseLeave)
                mouse = new Point(int.MinValue, int.MinValue);

            // The default handling of the press may not return until the button is released; the
            // timer keeps redrawing during that time, and down makes the part under the cursor
            // draw as pressed.
            if (thumb) { down = true; tracking.Start(); }
            // The painter draws only after the default handling, so its images lie on top of
            // whatever the system just painted.
            base.WndProc(ref m);
            if (thumb) { down = false; tracking.Stop(); }

            // Messages that paint, resize, scroll, move the mouse or change scroll info all end in
            // a redraw of the bars.
            switch (m.Msg)
            {
                case windowsPaint:
                case windowsNonclientPaint:
                case windowsWindowSizeChanged:
                case windowsNonClientMouseMove:
                case windowsMouseMove:
                case windowsNonclientMouseLeave:
                case windowsMouseLeave:
                case windowsLeftButtonUp:
                case windowsNonclientLeftButtonUp:
                case windowsVscroll:
                case windowsHscroll:
                case windowsMouseWheel:
                case windowsMouseHorizontalWheel:
                case windowsScrollBarSetInfo:
                case windowsScrollBarGetInfo:
                    Draw(IntPtr.Zero);
                    break;
                default:
                    // WM_PRINT always, and WM_PRINTCLIENT only for ScrollBar controls, draws into
                    // the device context that arrives in WParam.
                    if (thumb)
                        Draw(IntPtr.Zero);
                    else if (m.Msg == windowsPrint || (m.Msg == windowsPrintClient && owner is ScrollBar))
                        Draw(m.WParam);

                    break;
            } // switch
        } // WndProc()

        /// <summary>
        /// Paints all visible bars of the window; a zero handle means it fetches and releases the
        /// window's own device context.
        /// </summary>
        void Draw(IntPtr supplied)
        {
            // A message handled while drawing can call Draw again; the painting flag makes that
            // nested call return at once.
            if (painting || Handle == IntPtr.Zero || owner.IsDisposed || !owner.Visible) return;
            painting = true;
            IntPtr dc = supplied;
            // Only a context fetched here is released afterwards; a supplied one belongs to the
            // sender.
            bool ownedDC = dc == IntPtr.Zero;

            try
            {
                Rect window;
                // Window bounds are needed because the window device context has its origin at the
                // window's top-left corner, not at the screen origin.
                if (!GetWindowRect(Handle, out window)) return;
                if (ownedDC) dc = GetWindowDC(Handle);
                if (dc == IntPtr.Zero) return;

                using (Graphics g = Graphics.FromHdc(dc))
                {
                    GraphicsState state = g.Save();

                    // For ordinary controls the client area is excluded, so only the non-client
                    // strips where the bars live can be painted.
                    if (!(owner is ScrollBar))
                    {
                        Rect client;
                        Point point = Point.Empty;

                        // For example, a window at screen (100, 50) whose client origin is at
                        // screen (102, 52) gives a client rectangle offset by (2, 2) within the
                        // window.
                        if (GetClientRect(Handle, out client) && ClientToScreen(Handle, ref point))
                        {
                            Rectangle r = client.Bounds;
                            r.Offset(point.X - window.L, point.Y - window.T);
                            g.ExcludeClip(r);
                        } // if
                    } // if

                    // A ScrollBar control is itself the bar, read through the client object, and
                    // VScrollBar decides its direction; other controls get both bars, and PaintBar
                    // skips any bar that is hidden.
                    if (owner is ScrollBar) PaintBar(g, -4 /* client */, owner is VScrollBar, window);
                    else { PaintBar(g, -6 /* horizontal */, false, window); PaintBar(g, -5 /* vertical */, true, window); }
                    g.Restore(state);
                } // using
            } // try

            finally
            {
                // Released even when drawing fails, and the painting flag is cleared so later
                // calls are not blocked for good.
                if (ownedDC && dc != IntPtr.Zero) ReleaseDC(Handle, dc);
                painting = false;
            } // finally
        } // Draw()

        /// <summary>
        /// Draws one bar: the track, two arrow buttons at its ends, and the thumb between them,
        /// each chosen by its state.
        /// </summary>
        void PaintBar(Graphics g, int objectId, bool vertical, Rect window)
        {
            const int stateHidden = 0x00018000;
            const int thumbPart = 3;

            // The state array must be allocated with six entries so it marshals to the fixed-size
            // array the call fills.
            BarInfo info = new BarInfo() { Size = Marshal.SizeOf(typeof(BarInfo)), State = new int[6] };

            // A failed call or a whole bar flagged hidden means nothing is drawn.
            if (!GetScrollBarInfo(Handle, objectId, ref info) || (info.State[0] & stateHidden) != 0)
                return;

            // The bar rectangle comes in screen coordinates and is moved into window coordinates
            // to match the device context.
            Rectangle bar = info.Rect.Bounds;
            bar.Offset(-window.L, -window.T);
            if (bar.Width < 1 || bar.Height < 1) return;
            GraphicsState state = g.Save();
            // Clipping to the bar keeps the skin and the images from spilling onto the rest of the
            // window.
            g.SetClip(bar, CombineMode.Intersect);
            using (SolidBrush paper = new SolidBrush(LightStyle.Surface)) g.FillRectangle(paper, bar);
            LightStyle.Skin(g, "scroll-track-" + (vertical ? "v" : "h") + "-normal", bar);
            int length = vertical ? bar.Height : bar.Width, size = Math.Min(info.Line, length / 2);

            Rectangle one = vertical ? new Rectangle(bar.X, bar.Y, bar.Width, size) :
                                       new Rectangle(bar.X, bar.Y, size, bar.Height);

            Rectangle two = vertical ? new Rectangle(bar.X, bar.Bottom - size, bar.Width, size) :
                                       new Rectangle(bar.Right - size, bar.Y, size, bar.Height);

            PaintPart(g, one, "scroll-" + (vertical ? "up" : "left"),
                      State(info, 1, one, window), false);

            PaintPart(g, two, "scroll-" + (vertical ? "down" : "right"),
                      State(info, 5, two, window), false);

            // Thumb offsets are relative to the bar start and are clamped between the arrows; with
            // length 200, size 17 and thumb 10 to 60, the thumb spans 17 to 60, which is 43
            // pixels.
            int a = Math.Max(size, info.ThumbTop), b = Math.Min(length - size, info.ThumbBottom);

            // An empty range or a thumb flagged hidden leaves only the track and the arrows.
            if (b > a && (info.State[thumbPart] & stateHidden) == 0)
            {
                Rectangle rect = vertical ? new Rectangle(bar.X, bar.Y + a, bar.Width, b - a) :
                                            new Rectangle(bar.X + a, bar.Y, b - a, bar.Height);

                PaintPart(g, rect, "scroll-thumb-" + (vertical ? "v" : "h"),
                          State(info, thumbPart, rect, window), true);
            } // if

            g.Restore(state);
        } // PaintBar()

        /// <summary>
        /// Picks the image state suffix for one part: "disabled", "pressed", "hot" or "normal".
        /// </summary>
        string State(BarInfo info, int part, Rectangle rect, Rect window)
        {
            const int pressed = 8;
            const int unavailableFlags = 1;
            // A disabled owner, or the unavailable bit on either the whole bar or this part, makes
            // the part disabled before any mouse test.
            if (!owner.Enabled || ((info.State[0] | info.State[part]) & unavailableFlags) != 0) return "disabled";
            // Moves the part back into screen coordinates so it can be compared with the cursor
            // stored from GetCursorPos.
            rect.Offset(window.L, window.T);
            bool hot = rect.Contains(mouse);

            // A part is pressed when the system reports it pressed, or when a press is under way
            // and the cursor is over it; otherwise it is hot or normal.
            if ((info.State[part] & pressed) == 0 && (!down || !hot)) return hot ? "hot" : "normal";
            return "pressed";
        } // State()

        /// <summary>
        /// Draws one arrow or the thumb from the images named by the part and its state, e.g.
        /// "scroll-up-hot".
        /// </summary>
        static void PaintPart(Graphics g, Rectangle rect, string name, string state, bool thumb)
        {
            // Parts smaller than 3 pixels are skipped, which matches the smallest target Skin will
            // stretch.
            if (rect.Width < 3 || rect.Height < 3) return;

            if (!thumb)
            {
                // If no arrow image exists for this state, nothing covers the area, and the track
                // skin drawn earlier stays visible there.
                Image arrow = LightStyle.Asset(name + "-" + state);
                
                if (arrow != null)
                {
                    using (SolidBrush paper = new SolidBrush(LightStyle.Surface))
                        g.FillRectangle(paper, rect);

                    g.DrawImageUnscaled(arrow, rect.X + (rect.Width - arrow.Width) / 2,
                                               rect.Y + (rect.Height - arrow.Height) / 2);
                } // if

                return;
            } // if

            // The thumb body is nine-slice stretched, and the grip image is centered on it only
            // when it fits with more than 4 pixels to spare on each axis.
            LightStyle.Skin(g, name + "-" + state, rect);
            Image grip = LightStyle.Asset(name + "-grip-" + state);

            if (grip != null && rect.Width > grip.Width + 4 && rect.Height > grip.Height + 4)
                g.DrawImageUnscaled(grip, rect.X + (rect.Width - grip.Width) / 2,
                                          rect.Y + (rect.Height - grip.Height) / 2);
        } // PaintPart()
    } // class LightScrollbars


    /// <summary>
    /// Shared palette, image cache and styling helpers used by all the light controls and the
    /// scroll bar painter.
    /// </summary>
    public static class LightStyle
    {
        public static readonly Color Surface = Color.White, Ink = Color.Black,
            Border = Color.FromArgb(198, 198, 198), Muted = Color.FromArgb(147, 147, 147),
            GrayText = Color.Silver, Hot = Color.FromArgb(212, 230, 243),
            Pressed = Color.FromArgb(162, 199, 228), Selection = Color.FromArgb(213, 225, 243),
            FocusBorder = Color.FromArgb(153, 196, 240);

        /// <summary>
        /// Cache of loaded images keyed by resource name, and by "name#count" for Glyph frames;
        /// entries live as long as the program, so callers must not dispose the images they get.
        /// </summary>
        static readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
        internal static readonly ToolStripRenderer Renderer = new LightMenuRenderer();
        /// <summary>
        /// Returns a new font on each call; callers such as SetDefaultFont dispose it when they are
        /// done.
        /// </summary>
        public static Font DefaultFont() => OriginalTypography.Form("frmBravatoClientMain");

        /// <summary>
        /// Loads the embedded resource "light.&lt;name&gt;.png" once and then serves it from the
        /// cache; a missing resource returns null and is looked up again on every call.
        /// </summary>
        public static Image Asset(string name)
        {
            Image image;
            if (images.TryGetValue(name, out image)) return image;

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("light." + name + ".png"))
            {
                if (stream == null) return null;
                // Copies the bitmap so it no longer depends on the resource stream, which is
                // closed when the using block ends.
                using (Bitmap source = new Bitmap(stream)) image = new Bitmap(source);
            } // using

            images[name] = image;
            return image;
        } // Asset()

        /// <summary>
        /// Returns the first frame of a strip of count equal-width frames laid side by side, or the
        /// whole image when count is below 2.
        /// </summary>
        public static Image Glyph(string name, int count)
        {
            string key = name + "#" + count;
            Image image;

            if (images.TryGetValue(key, out image)) return image;

            Bitmap sheet = Asset(name) as Bitmap;
            if (sheet == null) return null;
            if (count < 2) return sheet;

            // For a 64 x 16 sheet and count 4, the frame is the 16 x 16 block at the left edge,
            // cloned in 32-bit ARGB.
            image = sheet.Clone(new Rectangle(0, 0, sheet.Width / count, sheet.Height),
                                PixelFormat.Format32bppArgb);

            images[key] = image;
            return image;
        } // Glyph()

        /// <summary>
        /// Draws a one-pixel border inside bounds; FocusBorder is used only when the control is
        /// both focused and enabled.
        /// </summary>
        public static void Frame(Graphics g, Rectangle bounds, bool focused, bool enabled)
        {
            if (bounds.Width < 1 || bounds.Height < 1) return;
            // Width and height are reduced by one because DrawRectangle draws the right and bottom
            // edges on those pixels.
            using (Pen pen = new Pen(!enabled ? Border : focused ? FocusBorder : Border))
                g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        } // Frame()

        /// <summary>
        /// Nine-slice stretches the named image over target: 2-pixel corners are copied as they
        /// are, edges stretch along one axis, and the center stretches along both.
        /// </summary>
        public static void Skin(Graphics g, string name, Rectangle target)
        {
            Image image = Asset(name);
            if (image == null || target.Width < 3 || target.Height < 3) return;
            int width = image.Width, height = image.Height;
            // For a 10 x 10 image on a 50 x 20 target, source columns 0-2, 2-8 and 8-10 map to
            // target columns 0-2, 2-48 and 48-50.
            int[] x = { 0, 2, width - 2, width }, y = { 0, 2, height - 2, height };
            int[] left = { target.Left, target.Left + 2, target.Right - 2, target.Right };
            int[] top = { target.Top, target.Top + 2, target.Bottom - 2, target.Bottom };
            GraphicsState state = g.Save();
            // Nearest-neighbor sampling with half-pixel offset keeps stretched pixels sharp and
            // aligned instead of blurred.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;

            using (ImageAttributes attributes = new ImageAttributes())
            {
                // Flip tiling at the image edges stops interpolation from blending in transparent
                // pixels from outside the source slice.
                attributes.SetWrapMode(WrapMode.TileFlipXY);

                for (int row = 0; row < 3; row++)
                    for (int column = 0; column < 3; column++)
                    {
                        Rectangle area = Rectangle.FromLTRB(left[column], top[row], left[column + 1], top[row + 1]);
                        // Slices with no area are skipped; with a target 3 wide, the middle column
                        // runs from 2 to 1 and is dropped.
                        if (area.Width <= 0 || area.Height <= 0) continue;

                        g.DrawImage(image, area, x[column], y[row], x[column + 1] - x[column], y[row + 1] - y[row],
                                    GraphicsUnit.Pixel, attributes);
                    } // for
            } // using

            g.Restore(state);
        } // Skin()

        /// <summary>
        /// Fills a small downward triangle, 6 pixels wide and 3 high, centered on bounds.
        /// </summary>
        public static void Arrow(Graphics g, Rectangle bounds, Color color)
        {
            int x = bounds.Left + bounds.Width / 2, y = bounds.Top + bounds.Height / 2;

            using (SolidBrush brush = new SolidBrush(color))
                g.FillPolygon(brush, new[] { new Point(x - 3, y - 1), new Point(x + 3, y - 1), new Point(x, y + 2) });
        } // Arrow()

        public static void Grid(DataGridView grid)
        {
            // Header visual styles must be off, or the header colors set below are ignored.
            grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = Surface;
            grid.GridColor = Border;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Surface;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Ink;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Surface;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Ink;
            grid.DefaultCellStyle.SelectionBackColor = Selection;
            grid.DefaultCellStyle.SelectionForeColor = Ink;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
        } // Grid()

        /// <summary>
        /// Attaches the scroll bar painter and styles the context menu of root and of every control
        /// under it, recursively.
        /// </summary>
        public static void Tree(Control root)
        {
            LightScrollbars.Attach(root);
            if (root.ContextMenuStrip != null) Menu(root.ContextMenuStrip);
            foreach (Control child in root.Controls) Tree(child);
        } // Tree()

        /// <summary>
        /// Applies the renderer, colors and font to the menu and, recursively, to every drop-down
        /// that has items.
        /// </summary>
        public static void Menu(ToolStrip menu)
        {
            menu.Renderer = Renderer;
            menu.BackColor = Surface;
            menu.ForeColor = Ink;
            menu.Font = OriginalTypography.Theme("MenuItemTextNormal");

            foreach (ToolStripItem entry in menu.Items)
            {
                ToolStripDropDownItem submenu = entry as ToolStripDropDownItem;
                if (submenu != null && submenu.HasDropDownItems) Menu(submenu.DropDown);
            } // foreach
        } // Menu()

        /// <summary>
        /// Mono hands the keyboard to a drop-down when it shows and takes it back only when a click
        /// or a key dismisses it, not when code closes it, and leaves the focus in the hidden
        /// drop-down: keys then go to it and, once it is disposed, end the program. Closing gives
        /// the keyboard and the focus back, as Windows does; elsewhere there is no such field and
        /// nothing changes.
        /// </summary>
        public static void ReleaseKeyboardOnClose(ToolStripDropDown drop)
        {
            // The code relies on a private static field of Application; a null lookup means the
            // running framework has no such field and nothing is hooked.
            FieldInfo capture = typeof(Application).GetField("keyboard_capture", BindingFlags.NonPublic | BindingFlags.Static);
            if (capture == null) return;
            Control before = null;
            // Remembers the control that had the focus when the drop-down opened, so the focus can
            // be given back to it after closing.
            drop.Opening += delegate { before = Form.ActiveForm == null ? null : Form.ActiveForm.ActiveControl; };
            drop.Closed += delegate
            {
                // The capture is cleared only if it still points at this drop-down, so a capture
                // moved elsewhere meanwhile is left alone.
                if (capture.GetValue(null) == drop) capture.SetValue(null, null);
                // Focus returns only if it is still inside the drop-down and the saved control
                // still exists.
                if (drop.ContainsFocus && before != null && !before.IsDisposed) before.Focus();
            };
        } // ReleaseKeyboardOnClose()
    } // class LightStyle


    /// <summary>
    /// Radio button drawn wholly by this class from images, with a hot look while the mouse is over
    /// it.
    /// </summary>
    public class LightRadioButton : RadioButton
    {
        bool hot;
        /// <summary>
        /// User painting with double buffering lets OnPaint draw the whole control without flicker
        /// or system drawing beneath it.
        /// </summary>
        public LightRadioButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            const int boxSize = 13;
            e.Graphics.Clear(BackColor);
            // Image names join the check state and the look with no separator, e.g.
            // "radio-uncheckedhot"; a missing image leaves only the text.
            Image image = LightStyle.Asset("radio-" + (Checked ? "checked" : "unchecked") + (!Enabled ? "disabled" : hot ? "hot" : "normal"));

            if (image != null)
                e.Graphics.DrawImageUnscaled(image, 0, Math.Max(0, (Height - boxSize) / 2));

            // Text starts 16 pixels in, past the 13-pixel box plus a 3-pixel gap, and keeps a
            // width of at least 1.
            Rectangle text = new Rectangle(16, 0, Math.Max(1, Width - boxSize - 3), Height);

            // The ampersand prefix is underlined only when keyboard cues are showing; otherwise it
            // is hidden.
            TextRenderer.DrawText(e.Graphics, Text, Font, text, Enabled ? ForeColor : LightStyle.Muted,
                                  TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding |
                                  (ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix));

            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, text);
        } // OnPaint()
    }


    /// <summary>
    /// Text box whose single-line border is redrawn in theme colors after the system paints,
    /// turning FocusBorder while it has the focus.
    /// </summary>
    public class LightTextBox : TextBox
    {
        [DllImport("user32.dll")] static extern IntPtr GetWindowDC(IntPtr window);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("user32.dll")] static extern bool RedrawWindow(IntPtr window, IntPtr rectangle, IntPtr region, uint flags);

        public LightTextBox()
        {
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = LightStyle.Surface;
            AutoSize = false;
        } // LightTextBox()

        /// <summary>
        /// Forces the non-client frame to repaint now so the border color follows focus and enabled
        /// changes.
        /// </summary>
        void RefreshFrame()
        {
            const uint redrawInvalidate = 1, redrawUpdateNow = 256, redrawFrame = 1024;
            if (IsHandleCreated && BorderStyle != BorderStyle.None)
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, redrawInvalidate | redrawUpdateNow | redrawFrame);
        } // RefreshFrame()

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); RefreshFrame(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); RefreshFrame(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); RefreshFrame(); }

        /// <summary>
        /// Draws the frame after the default handling so it lies over the border the system drew.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            const int windowsNonclientPaint = 0x0085;
            const int windowsPaint = 0x000F;
            const int windowsPrint = 0x0317;
            base.WndProc(ref message);
            // A text box without a border, or without a window handle, has no frame to redraw.
            if (BorderStyle == BorderStyle.None || !IsHandleCreated) return;

            if (message.Msg == windowsNonclientPaint || message.Msg == windowsPaint)
            {
                // The window device context covers the non-client border, which a client context
                // cannot reach.
                IntPtr window = GetWindowDC(Handle);

                if (window != IntPtr.Zero)
                {
                    // The device context is released in finally even if drawing throws.
                    try { using (Graphics g = Graphics.FromHdc(window)) LightStyle.Frame(g, new Rectangle(0, 0, Width, Height), Focused, Enabled); }
                    finally { ReleaseDC(Handle, window); }
                } // if
            } // if

            else if (message.Msg == windowsPrint && message.WParam != IntPtr.Zero)
                using (Graphics g = Graphics.FromHdc(message.WParam)) LightStyle.Frame(g, new Rectangle(0, 0, Width, Height), Focused, Enabled);
        } // WndProc()
    } // class LightTextBox


    /// <summary>
    /// Context menu that styles itself, and every item present, each time it opens.
    /// </summary>
    public class LightContextMenuStrip : ContextMenuStrip
    {
        public LightContextMenuStrip()
        {
            Renderer = LightStyle.Renderer;
            BackColor = LightStyle.Surface;
            Font = OriginalTypography.Theme("MenuItemTextNormal");
        } // LightContextMenuStrip()

        protected override void OnOpening(System.ComponentModel.CancelEventArgs e)
        {
            // Styling at open time also covers items added after construction.
            LightStyle.Menu(this);
            base.OnOpening(e);
        } // OnOpening()
    } // class LightContextMenuStrip


    /// <summary>
    /// Owner-drawn list box whose rows are at least 17 pixels high, with the theme selection color.
    /// </summary>
    public class LightListBox : ListBox
    {
        public LightListBox()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 17;
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = LightStyle.Surface;
        } // LightListBox()

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // Row height follows the font, but never drops below 17 pixels.
            ItemHeight = Math.Max(17, Font.Height);
        } // OnFontChanged()

        /// <summary>
        /// Paints the background for every draw call, including Index -1, which draws an empty row
        /// with no text.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool active = (e.State & DrawItemState.Selected) != 0;

            using (SolidBrush paint = new SolidBrush(active ? LightStyle.Selection : BackColor))
                e.Graphics.FillRectangle(paint, e.Bounds);

            // NoPrefix shows ampersands in item text literally; long text ends with an ellipsis.
            if (e.Index >= 0 && e.Index < Items.Count)
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, e.Bounds,
                                      Enabled ? ForeColor : LightStyle.Muted,
                                      TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

            if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
        } // OnDrawItem()
    } // class LightListBox


    /// <summary>
    /// Checked list box that draws its own check images and item text on the theme colors.
    /// </summary>
    public class LightCheckedListBox : CheckedListBox
    {
        public LightCheckedListBox()
        {
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = LightStyle.Surface;
        } // LightCheckedListBox()

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Out-of-range indexes draw nothing at all, not even the background.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            bool active = (e.State & DrawItemState.Selected) != 0;

            using (SolidBrush paint = new SolidBrush(active ? LightStyle.Selection : BackColor))
                e.Graphics.FillRectangle(paint, e.Bounds);

            CheckState state = GetItemCheckState(e.Index);

            // Indeterminate items use the "mixed" image; the name joins state and look with no
            // separator, e.g. "check-checkednormal".
            Image box = LightStyle.Asset("check-" +
                        (state == CheckState.Indeterminate ? "mixed" : GetItemChecked(e.Index) ? "checked" : "unchecked") +
                        (Enabled ? "normal" : "disabled"));

            if (box != null)
                e.Graphics.DrawImageUnscaled(box, e.Bounds.X + 1, e.Bounds.Y + Math.Max(0, (e.Bounds.Height - 13) / 2));

            Rectangle text = e.Bounds;
            // Text is moved 17 pixels right, past the 13-pixel box drawn 1 pixel in.
            text.X += 17; text.Width -= 17;

            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, text,
                                  Enabled ? ForeColor : LightStyle.Muted,
                                  TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

            if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
        } // OnDrawItem()
    } // class LightCheckedListBox
} // namespace Bravato.Ui
