/*
 * Reads and writes the path list of a file drop. Parse finds the list through the pFiles offset
 * and decodes it as UTF-16 or Latin-1 depending on fWide. It then splits on NULs until it reaches
 * an empty entry. Build always writes the wide form and leaves the point and fNC fields zero.
 */
using System.Buffers.Binary;
using System.Text;

namespace Hermes.Platforms.Windows;

/// <summary>
/// CF_HDROP: a 20-byte DROPFILES header (pFiles, pt.x, pt.y, fNC, fWide) followed by the NUL-terminated paths
/// and one more NUL.
/// </summary>
internal static class DropFilesFormat
{
    private const int HeaderSize = 20;

    /// <summary>The paths; an empty list for malformed data.</summary>
    public static IReadOnlyList<string> Parse(byte[] data)
    {
        if (data.Length < HeaderSize) return [];
        var offset = BinaryPrimitives.ReadUInt32LittleEndian(data);
        var wide = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(16)) != 0;
        if (offset < HeaderSize || offset > data.Length) return [];
        // Masking with ~1 drops an odd trailing byte, so UTF-16 decoding only sees whole
        // characters.
        var text = wide
            ? Encoding.Unicode.GetString(data, (int)offset, (data.Length - (int)offset) & ~1)
            : Encoding.Latin1.GetString(data, (int)offset, data.Length - (int)offset);
        var files = new List<string>();
        for (var at = 0; ;)
        {
            var end = text.IndexOf('\0', at);
            // A path with no closing NUL makes the whole result empty, not a partial list.
            if (end < 0) return [];
            // An empty entry is the final extra NUL, which ends the list. Zero paths give an empty
            // list.
            if (end == at) return files;
            files.Add(text[at..end]);
            at = end + 1;
        }
    }

    public static byte[] Build(IReadOnlyList<string> files)
    {
        // With no files, the text is a single NUL, which Parse reads back as an empty list.
        var text = string.Concat(files.Select(file => file + '\0')) + '\0';
        var data = new byte[HeaderSize + Encoding.Unicode.GetByteCount(text)];
        BinaryPrimitives.WriteUInt32LittleEndian(data, HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(16), 1);
        Encoding.Unicode.GetBytes(text, data.AsSpan(HeaderSize));
        return data;
    }
}
