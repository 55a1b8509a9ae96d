// Stand-in for the CsWin32-generated Win32 interop: one in-memory, process-wide clipboard with format listeners,
// and GlobalAlloc memory blocks, simulated in-process.
using global::System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Memory;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    private const uint WmClipboardUpdate = 0x031D;
    private const int ErrorAccessDenied = 5, ErrorInvalidHandle = 6, ErrorInvalidParameter = 87, ErrorClipboardNotOpen = 1418;

    private static readonly HashSet<HWND> s_listeners = new();
    private static readonly Dictionary<uint, HANDLE> s_clipboard = new();
    private static readonly Dictionary<string, uint> s_clipboardFormats = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<nint, nuint> s_blocks = new();
    private static int s_clipboardOwner;
    private static bool s_clipboardChanged;

    private static bool OpenedByCaller => s_clipboardOwner == Environment.CurrentManagedThreadId;

    public static BOOL AddClipboardFormatListener(HWND hwnd)
    {
        lock (s_lock)
        {
            if (!s_windows.ContainsKey(hwnd)) return Fail(ErrorInvalidWindowHandle, false);
            s_listeners.Add(hwnd);
            return true;
        }
    }

    public static BOOL RemoveClipboardFormatListener(HWND hwnd)
    {
        lock (s_lock)
            return s_windows.ContainsKey(hwnd) ? s_listeners.Remove(hwnd) : Fail(ErrorInvalidWindowHandle, false);
    }

    /// <summary>The clipboard is open for one thread at a time; another thread is refused.</summary>
    public static BOOL OpenClipboard(HWND hWndNewOwner)
    {
        lock (s_lock)
        {
            if (s_clipboardOwner != 0 && !OpenedByCaller) return Fail(ErrorAccessDenied, false);
            // hWndNewOwner is ignored here and the open clipboard belongs to the calling managed
            // thread, whereas Windows ties it to the given window.
            s_clipboardOwner = Environment.CurrentManagedThreadId;
            return true;
        }
    }

    /// <summary>Closing after a change sends WM_CLIPBOARDUPDATE to every listener.</summary>
    public static BOOL CloseClipboard()
    {
        lock (s_lock)
        {
            if (!OpenedByCaller) return Fail(ErrorClipboardNotOpen, false);
            s_clipboardOwner = 0;
            if (s_clipboardChanged)
                foreach (var listener in s_listeners)
                    s_windows[listener].Queue.Post(listener, WmClipboardUpdate, 0, 0);
            s_clipboardChanged = false;
            return true;
        }
    }

    public static BOOL EmptyClipboard()
    {
        lock (s_lock)
        {
            if (!OpenedByCaller) return Fail(ErrorClipboardNotOpen, false);
            foreach (var handle in s_clipboard.Values) GlobalFree(new HGLOBAL(handle.Value));
            s_clipboard.Clear();
            s_clipboardChanged = true;
            return true;
        }
    }

    public static BOOL IsClipboardFormatAvailable(uint format)
    {
        lock (s_lock) return s_clipboard.ContainsKey(format);
    }

    public static HANDLE GetClipboardData(uint uFormat)
    {
        lock (s_lock)
        {
            if (!OpenedByCaller) return Fail(ErrorClipboardNotOpen, HANDLE.Null);
            return s_clipboard.TryGetValue(uFormat, out var handle) ? handle : HANDLE.Null;
        }
    }

    /// <summary>Takes ownership of the memory block, replacing (and freeing) any block held for the format.</summary>
    public static HANDLE SetClipboardData(uint uFormat, HANDLE hMem)
    {
        lock (s_lock)
        {
            if (!OpenedByCaller) return Fail(ErrorClipboardNotOpen, HANDLE.Null);
            if (s_clipboard.TryGetValue(uFormat, out var old) && old.Value != hMem.Value) GlobalFree(new HGLOBAL(old.Value));
            s_clipboard[uFormat] = hMem;
            s_clipboardChanged = true;
            return hMem;
        }
    }

    /// <summary>Ids from 0xC000, the same for names differing only in case; an empty name gets 0.</summary>
    public static uint RegisterClipboardFormat(string lpszFormat)
    {
        if (string.IsNullOrEmpty(lpszFormat)) return Fail(ErrorInvalidParameter, 0u);
        lock (s_lock)
        {
            if (!s_clipboardFormats.TryGetValue(lpszFormat, out var id))
                s_clipboardFormats[lpszFormat] = id = 0xC000 + (uint)s_clipboardFormats.Count;
            return id;
        }
    }

    public static HGLOBAL GlobalAlloc(GLOBAL_ALLOC_FLAGS uFlags, nuint dwBytes)
    {
        // The flags are ignored: the block is always zeroed and its pointer is the handle, while
        // Windows zeroes only for GMEM_ZEROINIT and returns null rather than throwing when
        // allocation fails.
        var block = NativeMemory.AllocZeroed(dwBytes);
        lock (s_lock) s_blocks[(nint)block] = dwBytes;
        return new HGLOBAL(block);
    }

    public static void* GlobalLock(HGLOBAL hMem)
    {
        lock (s_lock) return s_blocks.ContainsKey((nint)hMem.Value) ? hMem.Value : Fail(ErrorInvalidHandle, (nint)0).ToPointer();
    }

    public static BOOL GlobalUnlock(HGLOBAL hMem)
    {
        // No lock count is kept, so any known block gives true, whereas Windows returns zero once
        // a block's lock count reaches zero.
        lock (s_lock) return s_blocks.ContainsKey((nint)hMem.Value) || Fail(ErrorInvalidHandle, false);
    }

    public static nuint GlobalSize(HGLOBAL hMem)
    {
        lock (s_lock) return s_blocks.TryGetValue((nint)hMem.Value, out var size) ? size : Fail(ErrorInvalidHandle, (nuint)0);
    }

    /// <summary>Returns Null once freed; an unknown block is handed back, as Windows does.</summary>
    public static HGLOBAL GlobalFree(HGLOBAL hMem)
    {
        lock (s_lock)
        {
            if (!s_blocks.Remove((nint)hMem.Value)) return Fail(ErrorInvalidHandle, hMem);
            NativeMemory.Free(hMem.Value);
            return HGLOBAL.Null;
        }
    }
}
