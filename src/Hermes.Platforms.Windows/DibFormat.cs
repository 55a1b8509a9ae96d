/*
 * Converts between raw device-independent bitmaps and portable pixel data, without shared state.
 * FromBgra packs top-down BGRA pixels behind a 40-byte info header in bottom-up row order. ToPng
 * reads the header fields, takes the channel masks from defaults or from the bitmap, and walks the
 * rows in their stored order. Channel scales each masked pixel value to a byte, and
 * StbImageWriteSharp encodes the resulting RGBA buffer as PNG.
 */
using System.Buffers.Binary;
using System.Numerics;
using StbImageWriteSharp;

namespace Hermes.Platforms.Windows;

/// <summary>Device-independent bitmaps (CF_DIB, CF_DIBV5): 32-bit BGRA in, PNG out.</summary>
internal static class DibFormat
{
    /// <summary>
    /// 40 is the BITMAPINFOHEADER size; 0 and 3 are the compression codes ToPng accepts.
    /// </summary>
    private const int InfoHeaderSize = 40;
    private const uint BiRgb = 0, BiBitfields = 3;

    /// <summary>A 32 bpp BI_RGB DIB, rows bottom-up, from top-down BGRA; null when the length is not w*h*4.</summary>
    public static byte[]? FromBgra(int width, int height, byte[] bgra)
    {
        var stride = width * 4;
        // The product is computed in long so a huge width and height cannot overflow int and pass
        // the length check. For example, 2 by 2 pixels needs exactly 16 bytes.
        if (width <= 0 || height <= 0 || (long)stride * height != bgra.Length) return null;
        var dib = new byte[InfoHeaderSize + bgra.Length];
        var header = dib.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(header, InfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], width);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], height);
        BinaryPrimitives.WriteInt16LittleEndian(header[12..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(header[14..], 32);
        // Compression at offset 16 and the remaining fields stay zero, which means BI_RGB with no
        // color table.
        BinaryPrimitives.WriteInt32LittleEndian(header[20..], bgra.Length);
        // A positive height means bottom-up storage, so input row 0 goes to the last DIB row: with
        // height 3 it lands at DIB row 2.
        for (var row = 0; row < height; row++)
            bgra.AsSpan(row * stride, stride).CopyTo(dib.AsSpan(InfoHeaderSize + (height - 1 - row) * stride));
        return dib;
    }

    /// <summary>
    /// PNG from a DIB with a 40, 108 or 124 byte header, 24 or 32 bpp, BI_RGB or BI_BITFIELDS, in either row
    /// order; all-zero alpha means opaque. Null for anything else.
    /// </summary>
    public static byte[]? ToPng(byte[] dib)
    {
        if (dib.Length < InfoHeaderSize) return null;
        var span = dib.AsSpan();
        var headerSize = BinaryPrimitives.ReadInt32LittleEndian(span);
        var width = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
        int bitCount = BinaryPrimitives.ReadUInt16LittleEndian(span[14..]);
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(span[16..]);
        // The color-used count sets how many 4-byte table entries come before the pixels.
        var colors = BinaryPrimitives.ReadUInt32LittleEndian(span[32..]);
        // A negative height means top-down rows. int.MinValue is refused because Math.Abs would
        // overflow on it.
        if (headerSize is not (40 or 108 or 124) || dib.Length < headerSize || width <= 0 || height is 0 or int.MinValue ||
            bitCount is not (24 or 32) || compression is not (BiRgb or BiBitfields) ||
            (compression == BiBitfields && bitCount != 32) || colors > 256)
            return null;

        // These are the BI_RGB defaults: 24 bpp has no alpha mask, and 32 bpp takes alpha from the
        // top byte.
        uint red = 0xFF0000, green = 0xFF00, blue = 0xFF, alpha = bitCount == 32 ? 0xFF000000 : 0;
        // The offset is a long so that the bounds check below cannot wrap.
        long offset = headerSize + colors * 4;
        if (compression == BiBitfields)
        {
            // A 40-byte header is followed by three masks; V4 and V5 headers hold them (and alpha) in place.
            if (headerSize == InfoHeaderSize) offset += 12;
            // The three masks occupy bytes 40 to 51. V4 and V5 headers are at least 108 bytes, so
            // reading alpha at 52 stays in range for them.
            if (dib.Length < 52) return null;
            red = BinaryPrimitives.ReadUInt32LittleEndian(span[40..]);
            green = BinaryPrimitives.ReadUInt32LittleEndian(span[44..]);
            blue = BinaryPrimitives.ReadUInt32LittleEndian(span[48..]);
            // In a 40-byte header, alpha is whatever the top byte's color masks leave free. With
            // the masks 0xFF0000, 0xFF00 and 0xFF, alpha becomes 0xFF000000.
            alpha = headerSize == InfoHeaderSize ? 0xFF000000 & ~(red | green | blue) : BinaryPrimitives.ReadUInt32LittleEndian(span[52..]);
        }

        var rows = Math.Abs(height);
        // Each row is padded to 4 bytes. For example, width 3 at 24 bpp gives (72 + 31) / 32 * 4 =
        // 12 bytes: 9 of pixels and 3 of padding.
        var stride = ((long)width * bitCount + 31) / 32 * 4;
        // This bounds check makes every later read in range and keeps the int cast of the source
        // offset valid.
        if (offset + stride * rows > dib.Length || (long)width * rows * 4 > Array.MaxLength) return null;
        var rgba = new byte[width * rows * 4];
        var anyAlpha = false;
        for (var y = 0; y < rows; y++)
        {
            // A positive height stores the bottom row first.
            var source = offset + stride * (height > 0 ? rows - 1 - y : y);
            for (var x = 0; x < width; x++)
            {
                var at = (int)source + x * (bitCount / 8);
                var pixel = bitCount == 32 ? BinaryPrimitives.ReadUInt32LittleEndian(span[at..])
                    : (uint)(dib[at] | dib[at + 1] << 8 | dib[at + 2] << 16);
                var target = (y * width + x) * 4;
                rgba[target] = Channel(pixel, red);
                rgba[target + 1] = Channel(pixel, green);
                rgba[target + 2] = Channel(pixel, blue);
                rgba[target + 3] = Channel(pixel, alpha);
                anyAlpha |= rgba[target + 3] != 0;
            }
        }
        // When no pixel has any alpha, the alpha bits are taken as unused and every pixel is made
        // opaque.
        if (!anyAlpha)
            for (var i = 3; i < rgba.Length; i += 4) rgba[i] = 255;

        using var png = new MemoryStream();
        new ImageWriter().WritePng(rgba, width, rows, ColorComponents.RedGreenBlueAlpha, png);
        return png.ToArray();
    }

    /// <summary>The masked bits of a pixel scaled to 0-255.</summary>
    private static byte Channel(uint pixel, uint mask)
    {
        if (mask == 0) return 0;
        // Example: a 5-bit mask holding 31 gives 31 * 255 / 31 = 255. An 8-bit mask passes its
        // value straight through, and wider masks keep their top 8 bits.
        var bits = BitOperations.PopCount(mask);
        var value = (pixel & mask) >> BitOperations.TrailingZeroCount(mask);
        return bits >= 8 ? (byte)(value >> (bits - 8)) : (byte)(value * 255 / ((1u << bits) - 1));
    }
}
