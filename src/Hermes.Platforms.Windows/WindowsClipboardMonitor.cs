/*
 * Turns system clipboard-update messages into calls of a supplied callback. The constructor starts
 * a background thread and blocks until that thread has created a message-only window, recorded it
 * in a shared handle-to-instance map and registered it as a clipboard format listener, rethrowing
 * any setup failure wrapped in InvalidOperationException. The thread then pumps messages, and the
 * static window procedure finds the instance by handle and runs the callback on that thread for
 * each WM_CLIPBOARDUPDATE. Dispose only posts a private stop message; the thread itself removes
 * the listener, drops the map entry, destroys the window and ends its loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Hermes.Platforms.Windows;

/// <summary>Observes clipboard changes with a real message-only window and WM_CLIPBOARDUPDATE.</summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsClipboardMonitor : IDisposable
{
    private const string WindowClassName = "HermesClipboardMonitor";
    private const uint WmClipboardUpdate = 0x031D;
    /// <summary>
    /// Lies in the WM_USER range, so it cannot clash with system messages.
    /// </summary>
    private const uint WmStop = PInvoke.WM_USER + 1;
    /// <summary>
    /// Used as the parent, which makes the window message-only: it receives messages but is never
    /// shown.
    /// </summary>
    private static readonly HWND s_messageOnlyParent = new(-3); // HWND_MESSAGE

    private static bool s_classRegistered;
    private static HINSTANCE s_hInstance;
    /// <summary>
    /// One delegate instance held in a static field, so it stays reachable for the life of the
    /// process.
    /// </summary>
    private static readonly WNDPROC s_wndProc = WindowProc;
    private static readonly object s_lock = new();
    /// <summary>
    /// The window procedure is static, so it finds its monitor here by handle; monitor threads
    /// touch the map, hence s_lock.
    /// </summary>
    private static readonly Dictionary<HWND, WindowsClipboardMonitor> s_instances = new();

    private readonly Action _changed;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    private Exception? _startError;
    private HWND _hwnd;
    private bool _disposed;

    public WindowsClipboardMonitor(Action changed)
    {
        _changed = changed;
        _thread = new Thread(Run) { IsBackground = true, Name = "Hermes Clipboard Monitor" };
        _thread.Start();
        // Run sets _ready on both its success and its failure path, so this wait always returns.
        _ready.Wait();
        if (_startError is not null)
            throw new InvalidOperationException("Clipboard monitoring could not start.", _startError);
    }

    private void Run()
    {
        try
        {
            EnsureWindowClassRegistered();
            unsafe
            {
                fixed (char* className = WindowClassName)
                {
                    _hwnd = PInvoke.CreateWindowEx(
                        WINDOW_EX_STYLE.WS_EX_LEFT, className, className, WINDOW_STYLE.WS_OVERLAPPED,
                        0, 0, 0, 0, s_messageOnlyParent, HMENU.Null, s_hInstance, null);
                }
            }
            if (_hwnd.IsNull)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to create the clipboard monitor window");
            // The entry is added only after CreateWindowEx returns, so messages sent during
            // creation find no monitor and get default handling.
            lock (s_lock) s_instances[_hwnd] = this;

            if (!PInvoke.AddClipboardFormatListener(_hwnd))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "AddClipboardFormatListener failed");
        }
        catch (Exception ex)
        {
            _startError = ex;
            _ready.Set();
            return;
        }

        _ready.Set();
        // GetMessage returns false on WM_QUIT, which the WmStop handling posts, ending the loop
        // and the thread.
        while (PInvoke.GetMessage(out var msg, HWND.Null, 0, 0))
        {
            PInvoke.TranslateMessage(in msg);
            PInvoke.DispatchMessage(in msg);
        }
    }

    private void RaiseChanged()
    {
        // Callback exceptions go to HermesApplication instead of unwinding through the native
        // window procedure.
        try { _changed(); }
        catch (Exception ex) { HermesApplication.RaiseDispatcherUnhandledException(ex); }
    }

    private static LRESULT WindowProc(HWND hwnd, uint msg, WPARAM wParam, LPARAM lParam)
    {
        WindowsClipboardMonitor? monitor;
        lock (s_lock) s_instances.TryGetValue(hwnd, out monitor);
        if (monitor is null) return PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);

        switch (msg)
        {
            case WmClipboardUpdate:
                monitor.RaiseChanged();
                return new LRESULT(0);
            case WmStop:
                // Stops listening, drops the map entry and destroys the window before posting the
                // quit that ends Run's loop.
                PInvoke.RemoveClipboardFormatListener(hwnd);
                lock (s_lock) s_instances.Remove(hwnd);
                PInvoke.DestroyWindow(hwnd);
                PInvoke.PostQuitMessage(0);
                return new LRESULT(0);
            default:
                return PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);
        }
    }

    public void Dispose()
    {
        // Only the first call posts the stop, and it does not wait for the thread; if window
        // creation failed, _hwnd is null and nothing is posted.
        if (_disposed) return;
        _disposed = true;
        if (!_hwnd.IsNull)
            PInvoke.PostMessage(_hwnd, WmStop, 0, 0);
        _ready.Dispose();
    }
}
