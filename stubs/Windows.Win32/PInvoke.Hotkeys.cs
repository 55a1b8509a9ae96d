// Stand-in for the CsWin32-generated Win32 interop: a process-wide RegisterHotKey table, simulated in-process,
// and the stand-in-only SimulatedInput.PressHotKey that plays a key press.
using global::System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Windows.Win32
{
    public static partial class PInvoke
    {
        private const int ErrorHotkeyAlreadyRegistered = 1409, ErrorHotkeyNotRegistered = 1419;

        /// <summary>Keyed by the modifiers without MOD_NOREPEAT and the virtual key.</summary>
        private static readonly Dictionary<(uint Modifiers, uint Key), (HWND Window, int Id)> s_hotkeys = new();

        private static (uint, uint) HotkeyOf(HOT_KEY_MODIFIERS modifiers, uint vk) =>
            ((uint)(modifiers & ~HOT_KEY_MODIFIERS.MOD_NOREPEAT), vk);

        public static BOOL RegisterHotKey(HWND hWnd, int id, HOT_KEY_MODIFIERS fsModifiers, uint vk)
        {
            lock (s_lock)
            {
                if (!s_windows.ContainsKey(hWnd)) return Fail(ErrorInvalidWindowHandle, false);
                if (s_hotkeys.ContainsValue((hWnd, id)) || !s_hotkeys.TryAdd(HotkeyOf(fsModifiers, vk), (hWnd, id)))
                    return Fail(ErrorHotkeyAlreadyRegistered, false);
                return true;
            }
        }

        public static BOOL UnregisterHotKey(HWND hWnd, int id)
        {
            lock (s_lock)
            {
                foreach (var (key, entry) in s_hotkeys)
                    if (entry == (hWnd, id)) return s_hotkeys.Remove(key);
                return Fail(ErrorHotkeyNotRegistered, false);
            }
        }

        internal static bool PressHotKey(HOT_KEY_MODIFIERS modifiers, uint vk)
        {
            lock (s_lock)
            {
                var key = HotkeyOf(modifiers, vk);
                return s_hotkeys.TryGetValue(key, out var entry) &&
                    PostMessage(entry.Window, WM_HOTKEY, (nuint)entry.Id, (nint)((vk << 16) | key.Item1));
            }
        }
    }
}

namespace Windows.Win32.Simulation
{
    /// <summary>Stand-in only: plays input that real Windows would take from the keyboard.</summary>
    public static class SimulatedInput
    {
        /// <summary>Posts WM_HOTKEY to the window that registered the combination; false when none did.</summary>
        public static bool PressHotKey(HOT_KEY_MODIFIERS modifiers, uint virtualKey) => PInvoke.PressHotKey(modifiers, virtualKey);
    }
}
