using StbImageSharp;

namespace Hermes.Platforms.Windows;

/// <summary>Decodes PNG to top-down 32-bit BGRA (with the managed StbImageSharp decoder).</summary>
internal static class WicPngDecoder
{
    /// <summary>False when the data is not a decodable image or its BGRA size would exceed maxBytes.</summary>
    public static bool TryDecodeToBgra(ReadOnlySpan<byte> png, long maxBytes, out int width, out int height, out byte[] bgra)
    {
        width = height = 0;
        bgra = [];
        try
        {
            var bytes = png.ToArray();
            if (ImageInfo.FromStream(new MemoryStream(bytes)) is not { } info || (long)info.Width * info.Height * 4 > maxBytes)
                return false;
            var image = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
            for (var i = 0; i < image.Data.Length; i += 4)
                (image.Data[i], image.Data[i + 2]) = (image.Data[i + 2], image.Data[i]);
            (width, height, bgra) = (image.Width, image.Height, image.Data);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
