using System.Text;

namespace Hermes.Platforms.Windows;

/// <summary>
/// Windows "HTML Format" (CF_HTML): a UTF-8 header of byte offsets followed by an HTML document that wraps the
/// fragment in StartFragment/EndFragment comments.
/// </summary>
internal static class CfHtmlFormat
{
    private const string Header =
        "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
    private const string Prefix = "<html><body>\r\n<!--StartFragment-->";
    private const string Suffix = "<!--EndFragment-->\r\n</body></html>";

    /// <summary>Returns the fragment; null when the fragment offsets are missing or out of range.</summary>
    public static string? Parse(byte[] data)
    {
        var length = data.Length;
        while (length > 0 && data[length - 1] == 0) length--;
        var text = Encoding.ASCII.GetString(data, 0, length);
        var start = Offset(text, "StartFragment:");
        var end = Offset(text, "EndFragment:");
        if (start < 0 || end < start || end > length) return null;
        return Encoding.UTF8.GetString(data, start, end - start);
    }

    /// <summary>The CF_HTML bytes for a fragment, without a NUL terminator.</summary>
    public static byte[] Build(string html)
    {
        var headerLength = string.Format(Header, 0, 0, 0, 0).Length;
        var startFragment = headerLength + Encoding.UTF8.GetByteCount(Prefix);
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(html);
        var endHtml = endFragment + Encoding.UTF8.GetByteCount(Suffix);
        return Encoding.UTF8.GetBytes(string.Format(Header, headerLength, endHtml, startFragment, endFragment) + Prefix + html + Suffix);
    }

    private static int Offset(string text, string key)
    {
        var at = text.IndexOf(key, StringComparison.Ordinal);
        if (at < 0) return -1;
        at += key.Length;
        var digits = 0;
        while (at + digits < text.Length && char.IsAsciiDigit(text[at + digits])) digits++;
        return int.TryParse(text.AsSpan(at, digits), out var value) ? value : -1;
    }
}
