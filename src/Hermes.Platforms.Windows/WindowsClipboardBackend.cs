/*
 * Moves data between a HermesDataPackage and the Windows clipboard. Reading checks which
 * predefined and registered formats are present, copies the raw bytes of each requested one while
 * a ClipboardScope holds the clipboard open, and only after it closes turns them into text, HTML,
 * PNG, file lists, URLs and custom entries. Writing goes the other way: EncodeFormats builds every
 * payload first, including a DIB copy of a PNG, then the scope empties the clipboard and passes
 * each payload to SetData in order. Every open goes through one static lock, and change events
 * come from a WindowsClipboardMonitor created on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Buffers.Binary;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Memory;
using Hermes.Abstractions;
using Hermes.Contracts.DataTransfer;
using Hermes.DataTransfer;

namespace Hermes.Platforms.Windows;

/// <summary>The Windows clipboard engine: every registered data format, including images.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsClipboardBackend : IClipboardBackend, IDisposable
{
    /// <summary>
    /// Numeric IDs of predefined clipboard formats; the HTML, PNG, drop effect and URL formats have
    /// no fixed IDs and are registered by name below.
    /// </summary>
    private const uint CfUnicodeText = 13;
    private const uint CfDib = 8;
    private const uint CfHdrop = 15;
    private const uint CfDibV5 = 17;
    /// <summary>
    /// Stored in the Preferred DropEffect format next to a file list, marking the files as copied
    /// rather than moved.
    /// </summary>
    private const int DropEffectCopy = 1;

    /// <summary>
    /// Pairs OpenClipboard with CloseClipboard under a lock shared by every backend instance; use
    /// it only in a using block, because Dispose closes the clipboard and releases the lock
    /// unconditionally.
    /// </summary>
    private readonly struct ClipboardScope : IDisposable
    {
        public static ClipboardScope Open()
        {
            // The lock is taken before the retry loop and released in the catch if opening fails,
            // so a failed Open leaves nothing held.
            s_openLock.Enter();
            try
            {
                // Another process may hold the clipboard; with 10 attempts and 10 ms between them,
                // a busy clipboard causes 9 sleeps, about 90 ms, before the IOException.
                for (var attempt = 1;; attempt++)
                    if (PInvoke.OpenClipboard(HWND.Null)) return default;
                    else if (attempt == OpenAttempts)
                        throw new IOException("The clipboard is in use by another application.");
                    else Thread.Sleep(OpenRetryDelayMilliseconds);
            }
            catch { s_openLock.Exit(); throw; }
        }

        public void Dispose()
        {
            PInvoke.CloseClipboard();
            s_openLock.Exit();
        }

        private static readonly Lock s_openLock = new();
    }
    private const int OpenAttempts = 10;
    private const int OpenRetryDelayMilliseconds = 10;

    /// <summary>Images larger than this skip the legacy DIB mirror, which is uncompressed.</summary>
    private const long MaxLegacyDibBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Each ID is registered on first use; RegisterClipboardFormat returns the same ID for the same
    /// name, and 0 on failure, which IsAvailable treats as absent.
    /// </summary>
    private static readonly Lazy<uint> s_htmlFormat = new(() => Register("HTML Format"));
    private static readonly Lazy<uint> s_pngFormat = new(() => Register("PNG"));
    private static readonly Lazy<uint> s_dropEffectFormat = new(() => Register("Preferred DropEffect"));
    private static readonly Lazy<uint> s_urlFormat = new(() => Register("UniformResourceLocatorW"));

    private WindowsClipboardMonitor? _monitor;

    public bool IsSupported => true;
    public string? UnsupportedReason => null;
    public event Action? Changed;

    /// <summary>
    /// Image is reported when any of PNG, DIBV5 or DIB is present, because Read can produce PNG
    /// from each of them.
    /// </summary>
    public HermesDataFormats GetFormats()
    {
        var formats = HermesDataFormats.None;
        if (IsAvailable(CfUnicodeText)) formats |= HermesDataFormats.Text;
        if (IsAvailable(s_htmlFormat.Value)) formats |= HermesDataFormats.Html;
        if (IsAvailable(s_pngFormat.Value) || IsAvailable(CfDibV5) || IsAvailable(CfDib))
            formats |= HermesDataFormats.Image;
        if (IsAvailable(CfHdrop)) formats |= HermesDataFormats.Files;
        if (IsAvailable(s_urlFormat.Value)) formats |= HermesDataFormats.Url;
        return formats;
    }

    /// <summary>
    /// A MIME type that cannot be registered yields format 0 and so reports false.
    /// </summary>
    public bool HasCustom(string mimeType) => IsAvailable(Register(mimeType));

    public HermesDataPackage Read(HermesDataFormats formats, IReadOnlyList<string> customTypes)
    {
        // Registration happens before the clipboard is opened, so the scope below only copies
        // bytes.
        var custom = customTypes.Select(mimeType => (mimeType, format: Register(mimeType))).ToArray();
        // When none of the requested standard formats and no custom type is present, an empty
        // package is returned without opening the clipboard.
        if ((GetFormats() & formats) == HermesDataFormats.None &&
            !custom.Any(entry => IsAvailable(entry.format)))
            return new HermesDataPackage();

        // Copy every format's bytes while the clipboard is open; conversion happens after CloseClipboard.
        byte[]? unicode = null, html = null, png = null;
        byte[]? dibV5 = null, dib = null, drop = null, url = null;
        var extra = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.OrdinalIgnoreCase);
        using (ClipboardScope.Open())
        {
            if (formats.HasFlag(HermesDataFormats.Text)) unicode = GetData(CfUnicodeText);
            if (formats.HasFlag(HermesDataFormats.Html)) html = GetData(s_htmlFormat.Value);
            if (formats.HasFlag(HermesDataFormats.Image))
            {
                png = GetData(s_pngFormat.Value);
                // PNG is preferred; both DIB variants are copied only when no PNG exists, so the
                // conversion below can fall back from DIBV5 to DIB.
                if (png == null) { dibV5 = GetData(CfDibV5); dib = GetData(CfDib); }
            }
            if (formats.HasFlag(HermesDataFormats.Files)) drop = GetData(CfHdrop);
            if (formats.HasFlag(HermesDataFormats.Url)) url = GetData(s_urlFormat.Value);
            foreach (var (mimeType, format) in custom)
                if (GetData(format) is { } data) extra[mimeType] = data;
        }

        // Example: no PNG, a DIBV5 that DibFormat.ToPng returns null for, and a plain DIB give the
        // PNG made from the plain DIB.
        var image = png ?? DibToPng(dibV5) ?? DibToPng(dib);
        // A missing file-drop format and an empty parsed file list both give Files = null.
        return new HermesDataPackage
        {
            Text = unicode is null ? null : DecodeUtf16(unicode),
            Html = html is null ? null : CfHtmlFormat.Parse(html),
            Png = image is null ? null : new ReadOnlyMemory<byte>(image),
            Files = drop is null ? null : DropFilesFormat.Parse(drop) is { Count: > 0 } files ? files : null,
            Url = url is null ? null : ParseUrl(url),
            Custom = extra
        };
    }

    public void Write(HermesDataPackage package)
    {
        // Encoding and format registration run before the clipboard is touched, so an
        // unregistrable custom type throws while the current contents are still intact.
        var formats = EncodeFormats(package);
        using (ClipboardScope.Open())
        {
            // Existing formats from any application are removed first, so only the payloads below
            // remain on the clipboard.
            if (!PInvoke.EmptyClipboard()) throw new IOException("The clipboard could not be emptied.");
            foreach (var (format, data) in formats)
                SetData(format, data.Span);
        }
    }

    /// <summary>Converts Unicode clipboard bytes to an absolute URI, rejecting file URIs.</summary>
    internal static Uri? ParseUrl(byte[] bytes) =>
        Uri.TryCreate(DecodeUtf16(bytes).Trim(), UriKind.Absolute, out var uri) && !uri.IsFile ? uri : null;

    /// <summary>Encodes a package as ordered Windows formats without touching global clipboard state.</summary>
    internal static IReadOnlyList<(uint Format, ReadOnlyMemory<byte> Data)> EncodeFormats(HermesDataPackage package)
    {
        // The DIB is built before anything is added because decoding can be large or fail; a null
        // result only drops the DIB entry.
        var legacyDib = package.Png is { } png ? CreateLegacyDib(png.Span) : null;
        var custom = RegisterCustomFormats(package);
        var encoded = new List<(uint, ReadOnlyMemory<byte>)>();
        if (package.Text is { } text) encoded.Add((CfUnicodeText, EncodeUtf16(text)));
        // CfHtmlFormat.Build's bytes get one trailing zero byte, while text and URL payloads get a
        // two-byte UTF-16 terminator from EncodeUtf16.
        if (package.Html is { } html) encoded.Add((s_htmlFormat.Value, WithTerminator(CfHtmlFormat.Build(html))));
        if (package.Png is { } image)
        {
            encoded.Add((s_pngFormat.Value, image));
            // The 32-bit DIB remains for apps without PNG support.
            if (legacyDib != null) encoded.Add((CfDib, legacyDib));
        }

        if (package.Files is { } files)
        {
            encoded.Add((CfHdrop, DropFilesFormat.Build(files)));
            // Four bytes holding the little-endian value 1 (copy) accompany every file list.
            var effect = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(effect, DropEffectCopy);
            encoded.Add((s_dropEffectFormat.Value, effect));
        }
        if (package.Url is { } url) encoded.Add((s_urlFormat.Value, EncodeUtf16(url.AbsoluteUri)));
        // Custom formats always come last, after every standard format.
        encoded.AddRange(custom);
        return encoded;
    }

    /// <summary>A cross-platform PNG becomes Windows' 32-bit legacy DIB.</summary>
    private static byte[]? CreateLegacyDib(ReadOnlySpan<byte> png)
    {
        try
        {
            // The MaxLegacyDibBytes cap goes to the decoder (8192 by 8192 pixels at 4 bytes reach
            // it), and a result is kept only with positive sizes and exactly 4 bytes per pixel,
            // e.g. 100 by 50 must give 20,000 bytes.
            if (!WicPngDecoder.TryDecodeToBgra(png, MaxLegacyDibBytes, out var width, out var height, out var bgra) ||
                width <= 0 || height <= 0 || (long)width * height * 4 != bgra.Length)
                return null;
            return DibFormat.FromBgra(width, height, bgra);
        }
        catch (OutOfMemoryException)
        {
            // Running out of memory only drops the DIB, so the PNG is still written alone.
            return null;
        }
    }
    /// <summary>Registers every package-specific MIME type before the clipboard is opened.</summary>
    private static (uint Format, ReadOnlyMemory<byte> Data)[] RegisterCustomFormats(HermesDataPackage package)
    {
        var encoded = new List<(uint, ReadOnlyMemory<byte>)>(package.Custom.Count);
        foreach (var (mimeType, data) in package.Custom)
        {
            var format = Register(mimeType);
            // RegisterClipboardFormat returns 0 on failure; throwing here happens before Write
            // opens the clipboard.
            if (format == 0) throw new ArgumentException($"'{mimeType}' cannot be registered as a Windows clipboard format.", nameof(package));
            encoded.Add((format, data));
        }
        return [.. encoded];
    }
    /// <summary>Converts Windows DIB data to Hermes's portable PNG representation.</summary>
    private static byte[]? DibToPng(byte[]? dib) => dib is null ? null : DibFormat.ToPng(dib);

    public void Clear()
    {
        // The result of EmptyClipboard is not checked here, unlike in Write.
        using (ClipboardScope.Open()) PInvoke.EmptyClipboard();
    }

    /// <summary>
    /// Repeated calls keep the existing monitor; the lambda reads Changed at each notification, so
    /// handlers added later are raised too, on the monitor's thread.
    /// </summary>
    public void StartMonitoring() => _monitor ??= new WindowsClipboardMonitor(() => Changed?.Invoke());
    /// <summary>
    /// After stopping, the next StartMonitoring creates a fresh monitor.
    /// </summary>
    public void StopMonitoring() { _monitor?.Dispose(); _monitor = null; }
    public void Dispose() => StopMonitoring();

    // ---- low-level helpers ----

    private static bool IsAvailable(uint format) => format != 0 && PInvoke.IsClipboardFormatAvailable(format);

    /// <summary>
    /// Must run while the clipboard is open; the clipboard keeps ownership of the handle, so the
    /// block is only locked, copied and unlocked, never freed.
    /// </summary>
    private static unsafe byte[]? GetData(uint format)
    {
        if (!IsAvailable(format)) return null;
        var handle = PInvoke.GetClipboardData(format);
        if (handle.IsNull) return null;
        var memory = new HGLOBAL(handle.Value);
        // GlobalSize gives the size of the allocated block, which can exceed the payload, so
        // DecodeUtf16 stops at the first NUL.
        var size = (int)PInvoke.GlobalSize(memory);
        var locked = PInvoke.GlobalLock(memory);
        if (locked is null) return null;
        try
        {
            var bytes = new ReadOnlySpan<byte>(locked, size);
            return bytes.ToArray();
        }
        finally { PInvoke.GlobalUnlock(memory); }
    }

    private static unsafe void SetData(uint format, ReadOnlySpan<byte> data)
    {
        // Allocates at least one byte so an empty payload still gets a block; GMEM_MOVEABLE is the
        // allocation kind clipboard data uses.
        var handle = PInvoke.GlobalAlloc(GLOBAL_ALLOC_FLAGS.GMEM_MOVEABLE,
            (nuint)Math.Max(data.Length, 1));
        if (handle.IsNull) throw new OutOfMemoryException("GlobalAlloc failed for clipboard data.");
        var locked = PInvoke.GlobalLock(handle);
        if (locked is null) { PInvoke.GlobalFree(handle); throw new IOException("GlobalLock failed for clipboard data."); }
        data.CopyTo(new Span<byte>(locked, data.Length));
        PInvoke.GlobalUnlock(handle);
        // After a successful SetClipboardData the system owns the block, so it is freed here only
        // on failure.
        if (PInvoke.SetClipboardData(format, new HANDLE(handle.Value)).IsNull)
        {
            PInvoke.GlobalFree(handle);
            throw new IOException($"The clipboard rejected format {format}.");
        }
    }

    private static uint Register(string name) => PInvoke.RegisterClipboardFormat(name);

    private static byte[] EncodeUtf16(string text)
    {
        // Example: "ab" gives 6 bytes, the last two left zero as the terminator.
        var bytes = new byte[(text.Length + 1) * 2]; // includes the UTF-16 terminator
        System.Text.Encoding.Unicode.GetBytes(text.AsSpan(), bytes);
        return bytes;
    }

    private static string DecodeUtf16(byte[] bytes)
    {
        // An odd trailing byte is dropped before reinterpreting as chars: 7 bytes give 3 chars.
        var chars = MemoryMarshal.Cast<byte, char>(
            bytes.AsSpan(0, bytes.Length & ~1));
        // The text ends at the first NUL, which cuts off both the terminator and any block
        // padding.
        var terminator = chars.IndexOf('\0');
        return new string(terminator >= 0 ? chars[..terminator] : chars);
    }

    private static byte[] WithTerminator(byte[] bytes)
    {
        // The new array starts zero-filled, so its last byte is a single NUL.
        var padded = new byte[bytes.Length + 1];
        bytes.CopyTo(padded, 0);
        return padded;
    }
}
