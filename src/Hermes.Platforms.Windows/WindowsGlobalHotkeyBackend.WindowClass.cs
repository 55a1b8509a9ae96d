/*
 * Registration happens under s_classLock and sets the flag only on success. A class that already
 * exists counts as a success, so repeated calls are harmless.
 */
namespace Hermes.Platforms.Windows;

internal sealed partial class WindowsGlobalHotkeyBackend
{
    private sealed partial class HotkeyThread
    {
        private static void EnsureWindowClassRegistered()
        {
            lock (s_classLock)
            {
                if (s_classRegistered) return;
                s_hInstance = WindowClass.Register(WindowClassName, s_wndProc, "global hotkey");
                s_classRegistered = true;
            }
        }
    }
}
