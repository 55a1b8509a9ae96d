// Stand-in for the CsWin32-generated Win32 interop (Windows.Win32.UI.WindowsAndMessaging, KeyboardAndMouse, Memory types).
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging
{
    public delegate LRESULT WNDPROC(HWND hwnd, uint msg, WPARAM wParam, LPARAM lParam);

    public struct MSG
    {
        public HWND hwnd;
        public uint message;
        public WPARAM wParam;
        public LPARAM lParam;
    }

    public readonly struct HMENU
    {
        public readonly nint Value;
        public static HMENU Null => default;
    }

    public enum WINDOW_EX_STYLE : uint { WS_EX_LEFT = 0 }

    public enum WINDOW_STYLE : uint { WS_OVERLAPPED = 0 }

    /// <summary>
    /// Only four of the real structure's fields exist, so sizeof gives less than the size Windows
    /// expects in cbSize.
    /// </summary>
    public struct WNDCLASSEXW
    {
        public uint cbSize;
        public WNDPROC lpfnWndProc;
        public HINSTANCE hInstance;
        public PCWSTR lpszClassName;
    }
}

namespace Windows.Win32.UI.Input.KeyboardAndMouse
{
    [global::System.Flags]
    public enum HOT_KEY_MODIFIERS : uint
    {
        MOD_ALT = 1,
        MOD_CONTROL = 2,
        MOD_SHIFT = 4,
        MOD_WIN = 8,
        MOD_NOREPEAT = 0x4000,
    }
}

namespace Windows.Win32.System.Memory
{
    [global::System.Flags]
    public enum GLOBAL_ALLOC_FLAGS : uint { GMEM_MOVEABLE = 2 }
}
