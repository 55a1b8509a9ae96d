/*
 * The flag is set only after Register returns, so if registration throws, the next call under
 * s_lock tries again.
 */
namespace Hermes.Platforms.Windows;

internal sealed partial class WindowsClipboardMonitor
{
    /// <summary>Registers the monitor window class once per process.</summary>
    private static void EnsureWindowClassRegistered()
    {
        lock (s_lock)
        {
            if (s_classRegistered) return;
            s_hInstance = WindowClass.Register(WindowClassName, s_wndProc, "clipboard monitor");
            s_classRegistered = true;
        }
    }
}
