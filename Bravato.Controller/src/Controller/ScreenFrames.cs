using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace Bravato.Controller;

public sealed class ScreenFrames : IDisposable
{
    public const int MaxFrame = 32 * 1024 * 1024;
    Bitmap screen;

    /// <summary>
    /// Commands must be 11 to 20; x and y are stored as two low-order bytes each, so bits above 16
    /// are dropped.
    /// </summary>
    public static byte[] Input(byte command, int x, int y)
    {
        if (command < 11 || command > 20) throw new ArgumentOutOfRangeException("command");
        return new[] { command, (byte)x, (byte)(x >> 8), (byte)y, (byte)(y >> 8) };
    }

    /// <summary>
    /// Throws if the stream ends early, so callers never get a partial buffer.
    /// </summary>
    public static byte[] ReadExact(Stream stream, int count)
    {
        byte[] data = new byte[count]; int done = 0;
        while (done < count)
        {
            int n = stream.Read(data, done, count - done);
            if (n == 0) throw new EndOfStreamException("远控连接已关闭");
            done += n;
        }
        return data;
    }

    public Bitmap Read(Stream stream)
    {
        byte[] head = ReadExact(stream, 5);
        uint n = BitConverter.ToUInt32(head, 1);
        // Kind 3 carries an error text of 1 to 4096 bytes, which is thrown as an IOException.
        if (head[0] == 3)
        {
            if (n < 1 || n > 4096) throw new InvalidDataException("远控错误报文无效");
            string message = Encoding.UTF8.GetString(ReadExact(stream, (int)n));
            throw new IOException(message);
        }
        if (n < 6 || n > MaxFrame) throw new InvalidDataException("画面报文大小无效");
        return Apply(head[0], ReadExact(stream, (int)n));
    }

    public Bitmap Apply(byte kind, byte[] compressed)
    {
        if (kind != 1 && kind != 2) throw new InvalidDataException("未知画面类型");
        byte[] payload = Wire.Inflate(compressed, MaxFrame);
        // The first 8 bytes are XOR-ed with i*i: 0, 1, 4, 9 and so on up to 49.
        if (payload.Length >= 8)
            for (int i = 0; i < 8; i++) payload[i] ^= (byte)(i * i);
        using var stream = new MemoryStream(payload);
        if (kind == 1)
        {
            Bitmap next = ReadBitmap(stream);
            // A full frame must be exactly one bitmap.
            if (stream.Position != stream.Length)
            {
                next.Dispose();
                throw new InvalidDataException("完整画面含多余数据");
            }
            if (screen != null) screen.Dispose();
            screen = next;
        }
        else
        {
            if (screen == null) throw new InvalidDataException("尚未收到完整画面");
            // Patches are drawn onto a copy, so a bad region leaves the current screen unchanged.
            using (Bitmap updated = new Bitmap(screen))
            {
                using (Graphics g = Graphics.FromImage(updated))
                {
                    while (stream.Position < stream.Length)
                    {
                        if (stream.Length - stream.Position < 16) throw new InvalidDataException("更新区域头不完整");
                        byte[] rgn = ReadExact(stream, 16);
                        int left = BitConverter.ToInt32(rgn, 0), top = BitConverter.ToInt32(rgn, 4);
                        int right = BitConverter.ToInt32(rgn, 8), bottom = BitConverter.ToInt32(rgn, 12);
                        // Right and bottom are exclusive, so left 10 and right 30 need a patch 20
                        // pixels wide.
                        if (left < 0 || top < 0 || right <= left || bottom <= top ||
                            right > screen.Width || bottom > screen.Height)
                            throw new InvalidDataException("更新区域越界");
                        using (Bitmap patch = ReadBitmap(stream))
                        {
                            if (patch.Width != right - left || patch.Height != bottom - top)
                                throw new InvalidDataException("更新位图大小不符");
                            g.DrawImageUnscaled(patch, left, top);
                        }
                    }
                }
                screen.Dispose();
                screen = new Bitmap(updated);
            }
        }
        // A copy is returned so the caller can dispose it without affecting the kept screen.
        return new Bitmap(screen);
    }

    static Bitmap ReadBitmap(Stream stream)
    {
        byte[] file = ReadExact(stream, 26);
        int size = BitConverter.ToInt32(file, 2), bitsOffset = BitConverter.ToInt32(file, 14);
        // The size covers the whole bitmap file, including the 26 header bytes, and must fit in
        // what is left of the stream before anything is allocated.
        if (file[0] != 'B' || file[1] != 'M' || size < 26 || size > MaxFrame ||
            size - 26 > stream.Length - stream.Position) throw new InvalidDataException("BMP 数据无效");
        // When the value at offset 14 is 12, width and height are 16-bit values at offsets 18 and
        // 20; otherwise they are 32-bit values at 18 and 22.
        int width = bitsOffset == 12 ? BitConverter.ToUInt16(file, 18) : BitConverter.ToInt32(file, 18);
        int height = bitsOffset == 12 ? BitConverter.ToUInt16(file, 20) : BitConverter.ToInt32(file, 22);
        // A negative height is allowed. int.MinValue is rejected because Math.Abs would overflow.
        // At most 16M pixels are allowed, for example 4096 by 4096.
        if (width < 1 || width > 8192 || height == int.MinValue || Math.Abs(height) < 1 || Math.Abs(height) > 8192 ||
            (long)width * Math.Abs(height) > 16L * 1024 * 1024)
            throw new InvalidDataException("画面尺寸超限");
        byte[] payload = new byte[size];
        Buffer.BlockCopy(file, 0, payload, 0, 26);
        Buffer.BlockCopy(ReadExact(stream, size - 26), 0, payload, 26, size - 26);
        using var source = new MemoryStream(payload);
        using var image = Image.FromStream(source, true, true);
        // An image loaded from a stream needs that stream to stay open, so it is copied into a
        // separate Bitmap.
        return new Bitmap(image);
    }

    public void Dispose()
    {
        if (screen != null) { screen.Dispose(); screen = null; }
    }
}
