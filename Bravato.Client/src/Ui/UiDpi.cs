/*
 * Converts layout values designed for 96 DPI into pixels, using the screen DPI read once when the
 * type is first used. At 144 DPI the scale is 1.5, so Px(10) gives 15.
 */
using System;
using System.Drawing;

namespace Bravato.Ui {
public static class UiDpi {
    static float scale = ReadScale();
    static float ReadScale() { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f; }
    public static int Px(int value) { return (int)Math.Round(value * scale); }
    public static Size Size(int width, int height) { return new Size(Px(width), Px(height)); }
    public static Point Point(int x, int y) { return new Point(Px(x), Px(y)); }
    public static Rectangle Rect(int x, int y, int width, int height) { return new Rectangle(Px(x), Px(y), Px(width), Px(height)); }
    /// <summary>
    /// Scales relative to 125% and never shrinks: at 150% the factor is 1.2, so 10 becomes 12,
    /// while at 100% it stays 10.
    /// </summary>
    public static int NativePx(int value) { return (int)Math.Round(value * Math.Max(1f, scale / 1.25f)); }
    public static float Factor { get { return scale; } }
}
}
