using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Hermes.Platforms.Windows;

internal sealed partial class WindowsClipboardMonitor
{
    private const int ErrorClassAlreadyExists = 1410;

    /// <summary>Registers the monitor window class once per process; an existing class counts as registered.</summary>
    private static void EnsureWindowClassRegistered()
    {
        lock (s_lock)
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
                        throw new Win32Exception(error, "Failed to register the clipboard monitor window class");
                }
            }
            s_classRegistered = true;
        }
    }
}
