/*
 * Loads images embedded in the assembly as GDI+ images exposed through read-only static
 * properties. Three are 16×16 tiles cut from a packed pixel buffer followed by a mask. One is a
 * whole bitmap whose corner colour becomes transparent. All are built once during type
 * initialization, so a missing or malformed resource fails on the first access to any property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using Microsoft.Win32;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace Bravato.Client {
 /// <summary>
 /// 原始图片选择器和钱包图片资源。
 /// </summary>
 public static class NativeImages {
  private static readonly Image down = Tile("native.picker", 2);
  private static readonly Image hot = Tile("native.picker", 3);
  private static readonly Image wallet = Tile("native.wallet", 20);
  private static readonly Image home = BitmapResource("native.home");

  public static Image Down { get { return down; } }
  public static Image Hot { get { return hot; } }
  public static Image Wallet { get { return wallet; } }
  public static Image Home { get { return home; } }

  /// <summary>
  /// Returns the resource's full bytes. A null stream means nothing is embedded under that exact
  /// name.
  /// </summary>
  private static byte[] Read(string name) {
   using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
    if (stream == null) throw new InvalidDataException("缺少原版图片资源：" + name);
    using (MemoryStream bytes = new MemoryStream()) { stream.CopyTo(bytes); return bytes.ToArray(); }
   }
  }

  private static Image BitmapResource(string name) {
   using (MemoryStream stream = new MemoryStream(Read(name)))
   using (Bitmap raw = new Bitmap(stream)) {
    // Copying detaches the result from the stream, which GDI+ needs kept open for a bitmap loaded
    // from it. Every pixel matching the top-left colour then becomes transparent.
    Bitmap result = new Bitmap(raw); result.MakeTransparent(result.GetPixel(0, 0)); return result;
   }
  }

  private static Image Tile(string name, int index) {
   byte[] buffer = Read(name);
   // Width, height and the 54-byte header follow the BMP file layout, counted from a fixed start.
   // Pixels are 4 bytes each, with rows stored bottom-up.
   int offset = 28;
   int width = BitConverter.ToInt32(buffer, offset + 18);
   int height = BitConverter.ToInt32(buffer, offset + 22);
   int rowBytes = width * 4;
   int pixelOffset = offset + 54;
   int maskOffset = offset + 54 + rowBytes * height;
   int bitCount = BitConverter.ToUInt16(buffer, maskOffset + 28);
   int maskStride = ((width * bitCount) + 31) / 32 * 4;
   // A second header follows the pixels. Its bit depth sets the mask row stride, padded to 4 bytes
   // (width 64 at 1 bit gives 8). A palette is skipped for depths of 8 or less.
   int xorOffset = maskOffset + 54 + (bitCount <= 8 ? (1 << bitCount) * 4 : 0);
   // With width 64 there are 4 tiles per row, so index 2 starts at (32, 0) and index 20 at (0,
   // 80).
   int x = (index % (width / 16)) * 16;
   int y = (index / (width / 16)) * 16;
   bool hasAlpha = false;
   // If every alpha byte in the tile is zero, unmasked pixels are drawn opaque.
   for (int row = 0; row < 16; row++) for (int col = 0; col < 16; col++)
    if (buffer[pixelOffset + (height - 1 - (y + row)) * rowBytes + (x + col) * 4 + 3] != 0) hasAlpha = true;
   Bitmap result = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
   for (int row = 0; row < 16; row++) for (int col = 0; col < 16; col++) {
    int sourceX = x + col, sourceY = height - 1 - (y + row);
    int source = pixelOffset + sourceY * rowBytes + sourceX * 4;
    // Mask bits are read high bit first, and a set bit makes the pixel fully transparent.
    bool masked = (buffer[xorOffset + sourceY * maskStride + sourceX / 8] & (0x80 >> (sourceX % 8))) != 0;
    int alpha = masked ? 0 : (hasAlpha ? buffer[source + 3] : 255);
    result.SetPixel(col, row, Color.FromArgb(alpha, buffer[source + 2], buffer[source + 1], buffer[source]));
   }
   return result;
  }
 }
}
