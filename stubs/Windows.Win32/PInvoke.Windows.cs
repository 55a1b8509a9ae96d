// Stand-in for the CsWin32-generated Win32 interop: windows, window classes and per-thread message queues,
// simulated in-process (no native calls).
using global::System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    public const uint WM_USER = 0x0400;
    public const uint WM_HOTKEY = 0x0312;
    private const uint WmQuit = 0x0012;
    private const int ErrorInvalidWindowHandle = 1400, ErrorCannotFindWndClass = 1407, ErrorClassAlreadyExists = 1410;

    /// <summary>Guards every table of the simulated system.</summary>
    private static readonly object s_lock = new();
    private static readonly Dictionary<string, WNDPROC> s_classes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<HWND, (WNDPROC Proc, MessageQueue Queue)> s_windows = new();
    private static nint s_lastWindow = 0x10000;
    private static ushort s_lastAtom = 0xC000;
    [ThreadStatic] private static MessageQueue? t_queue;

    private static MessageQueue CurrentQueue => t_queue ??= new MessageQueue();

    /// <summary>One thread's posted messages; GetMessage blocks on it until one arrives.</summary>
    private sealed class MessageQueue
    {
        private readonly Queue<MSG> _messages = new();

        public void Post(HWND hwnd, uint message, WPARAM wParam, LPARAM lParam)
        {
            lock (_messages)
            {
                _messages.Enqueue(new MSG { hwnd = hwnd, message = message, wParam = wParam, lParam = lParam });
                Monitor.Pulse(_messages);
            }
        }

        public MSG Take()
        {
            lock (_messages)
            {
                while (_messages.Count == 0) Monitor.Wait(_messages);
                return _messages.Dequeue();
            }
        }
    }

    private static T Fail<T>(int error, T result)
    {
        Marshal.SetLastPInvokeError(error);
        return result;
    }

    /// <summary>
    /// The module name is ignored and one fixed handle always comes back, while Windows returns
    /// null for a module that is not loaded.
    /// </summary>
    public static HINSTANCE GetModuleHandle(PCWSTR lpModuleName) => new((void*)0x400000);

    public static ushort RegisterClassEx(in WNDCLASSEXW lpwcx)
    {
        var name = lpwcx.lpszClassName.ToString() ?? "";
        lock (s_lock)
        {
            if (!s_classes.TryAdd(name, lpwcx.lpfnWndProc)) return Fail(ErrorClassAlreadyExists, (ushort)0);
            return ++s_lastAtom;
        }
    }

    public static HWND CreateWindowEx(WINDOW_EX_STYLE dwExStyle, PCWSTR lpClassName, PCWSTR lpWindowName,
        WINDOW_STYLE dwStyle, int x, int y, int nWidth, int nHeight, HWND hWndParent, HMENU hMenu,
        HINSTANCE hInstance, void* lpParam)
    {
        lock (s_lock)
        {
            if (!s_classes.TryGetValue(lpClassName.ToString() ?? "", out var proc))
                return Fail(ErrorCannotFindWndClass, HWND.Null);
            // Only the class name is used, and no WM_NCCREATE or WM_CREATE reaches the window
            // procedure, unlike Windows, which sends both during creation.
            var hwnd = new HWND(s_lastWindow += 4);
            s_windows[hwnd] = (proc, CurrentQueue);
            return hwnd;
        }
    }

    public static BOOL DestroyWindow(HWND hWnd)
    {
        lock (s_lock)
        {
            // No WM_DESTROY is sent to the window procedure here, unlike Windows.
            if (!s_windows.Remove(hWnd)) return Fail(ErrorInvalidWindowHandle, false);
            s_listeners.Remove(hWnd);
            foreach (var (key, entry) in s_hotkeys.ToArray())
                if (entry.Window == hWnd) s_hotkeys.Remove(key);
            return true;
        }
    }

    /// <summary>
    /// Every message gets 0 here, with none of the default handling Windows performs.
    /// </summary>
    public static LRESULT DefWindowProc(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam) => new(0);

    public static BOOL PostMessage(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam)
    {
        lock (s_lock)
        {
            if (!s_windows.TryGetValue(hWnd, out var window)) return Fail(ErrorInvalidWindowHandle, false);
            window.Queue.Post(hWnd, Msg, wParam, lParam);
            return true;
        }
    }

    /// <summary>Waits for the calling thread's next message; false for WM_QUIT. The filters are not simulated.</summary>
    public static BOOL GetMessage(out MSG lpMsg, HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
    {
        lpMsg = CurrentQueue.Take();
        return lpMsg.message != WmQuit;
    }

    public static BOOL TranslateMessage(in MSG lpMsg) => false;

    public static LRESULT DispatchMessage(in MSG lpMsg)
    {
        WNDPROC? proc;
        lock (s_lock) proc = s_windows.TryGetValue(lpMsg.hwnd, out var window) ? window.Proc : null;
        return proc is null ? new LRESULT(0) : proc(lpMsg.hwnd, lpMsg.message, lpMsg.wParam, lpMsg.lParam);
    }

    public static void PostQuitMessage(int nExitCode) => CurrentQueue.Post(HWND.Null, WmQuit, (nuint)nExitCode, 0);
}
