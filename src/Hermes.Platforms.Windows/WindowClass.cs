using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Hermes.Platforms.Windows;

/// <summary>Registers the window classes of the backends' message windows.</summary>
internal static class WindowClass
{
    private const int ErrorClassAlreadyExists = 1410;

    /// <summary>Registers a class and returns the module handle; a class already registered counts as registered.</summary>
    public static unsafe HINSTANCE Register(string className, WNDPROC wndProc, string description)
    {
        var hInstance = PInvoke.GetModuleHandle(default);
        fixed (char* name = className)
        {
            var windowClass = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = wndProc,
                hInstance = hInstance,
                lpszClassName = name,
            };
            if (PInvoke.RegisterClassEx(in windowClass) == 0 && Marshal.GetLastWin32Error() is var error &&
                error != ErrorClassAlreadyExists)
                throw new Win32Exception(error, $"Failed to register the {description} window class");
        }
        return hInstance;
    }
}
