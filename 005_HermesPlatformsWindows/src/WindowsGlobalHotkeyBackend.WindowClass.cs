using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Hermes.Platforms.Windows;

internal sealed partial class WindowsGlobalHotkeyBackend
{
    private sealed partial class HotkeyThread
    {
        private const int ErrorClassAlreadyExists = 1410;

        private static void EnsureWindowClassRegistered()
        {
            lock (s_classLock)
            {
                if (s_classRegistered) return;
                s_hInstance = PInvoke.GetModuleHandle(default);
                unsafe
                {
                    fixed (char* className = WindowClassName)
                    {
                        var windowClass = new WNDCLASSEXW
                        {
                            cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                            lpfnWndProc = s_wndProc,
                            hInstance = s_hInstance,
                            lpszClassName = className,
                        };
                        if (PInvoke.RegisterClassEx(in windowClass) == 0 && Marshal.GetLastWin32Error() is var error &&
                            error != ErrorClassAlreadyExists)
                            throw new Win32Exception(error, "Failed to register the global hotkey window class");
                    }
                }
                s_classRegistered = true;
            }
        }
    }
}
