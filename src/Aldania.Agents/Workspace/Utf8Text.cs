using System.Text;

namespace Aldania.Agents.Workspace;

/// <summary>
/// UTF-8 sizes and bounded reads that never split a character.
/// </summary>
internal static class Utf8Text
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public static int ByteCount(string text) => Utf8NoBom.GetByteCount(text);

    /// <summary>The longest prefix of at most <paramref name="maxBytes"/> bytes; the same string when it fits.</summary>
    public static string CutToBytes(string text, int maxBytes)
    {
        if (ByteCount(text) <= maxBytes)
        {
            return text;
        }

        var bytes = 0;
        var length = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            bytes += rune.Utf8SequenceLength;
            if (bytes > maxBytes)
            {
                break;
            }
            length += rune.Utf16SequenceLength;
        }
        return text[..length];
    }

    /// <summary>
    /// At most <paramref name="maxBytes"/> bytes of the file, decoded without a BOM or a split last character, and
    /// whether the file holds more; null when it is missing or cannot be read.
    /// </summary>
    public static async Task<(string Text, bool Truncated)?> ReadHeadAsync(string path, int maxBytes, CancellationToken ct)
    {
        try
        {
            return await ReadHeadOrThrowAsync(path, maxBytes, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static async Task<(string Text, bool Truncated)?> ReadHeadOrThrowAsync(string path, int maxBytes, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // One byte past the limit tells whether the file holds more.
        var buffer = new byte[maxBytes + 1];
        var count = 0;
        int read;
        while (count < buffer.Length && (read = await stream.ReadAsync(buffer.AsMemory(count), ct)) > 0)
        {
            count += read;
        }

        var truncated = count > maxBytes;
        count = Math.Min(count, maxBytes);
        var start = count >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF ? 3 : 0;
        var chars = new char[count];
        // Without a flush, a character cut at the limit stays in the decoder instead of becoming U+FFFD.
        var length = Utf8NoBom.GetDecoder().GetChars(buffer, start, count - start, chars, 0, flush: !truncated);
        return (new string(chars, 0, length), truncated);
    }
}
