/*
 * Registers process-wide hotkeys with Windows on one background thread that owns a message-only
 * window, and reports each press as an Activated event carrying the caller's id. RegisterAsync and
 * UnregisterAsync update an id-to-registration map under a shared lock, then queue work for that
 * thread, which calls RegisterHotKey or UnregisterHotKey and completes the task the caller awaits.
 * The thread starts on the first registration and counts its active hotkeys. When that count drops
 * to zero it marks itself stopping and exits once its queue is empty, and the next registration
 * starts a new thread. If the window cannot be created, queued registrations fail with the start
 * error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Hermes.Abstractions;
using Hermes.Contracts.Hotkeys;
using Hermes.Hotkeys;
using Hermes.Menu;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Hermes.Platforms.Windows;

/// <summary>
/// Windows global hotkeys over RegisterHotKey.
///
/// Hotkey registration is owned by the thread whose message queue receives
/// WM_HOTKEY. Registration requests are marshaled to that dedicated message
/// thread and wait for RegisterHotKey to report its real result before
/// the public RegisterAsync task completes.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsGlobalHotkeyBackend : IGlobalHotkeyBackend
{
    internal const string ThreadName = "Hermes Global Hotkeys";
    /// <summary>
    /// Win32 error RegisterHotKey reports when the combination is already taken; Register maps it
    /// to Conflict rather than Failed.
    /// </summary>
    private const int ErrorHotkeyAlreadyRegistered = 1409;
    // Windows reserves 0xC000-0xFFFF for shared DLLs.
    private const int MaxHotkeyNumber = 0xBFFF;
    private static readonly HWND s_messageOnlyParent = new(-3); // HWND_MESSAGE

    public bool IsSupported => true;
    public string? UnsupportedReason => null;
    public event Action<string>? Activated;

    /// <summary>
    /// Record equality lets Release tell whether an id still points at the exact thread and number
    /// it is releasing.
    /// </summary>
    private readonly record struct Registration(HotkeyThread Thread, int Number);

    private readonly Lock _lock = new();
    private readonly Dictionary<string, Registration> _registrations =
        new(StringComparer.Ordinal);
    private HotkeyThread? _thread;
    /// <summary>
    /// Last hotkey number handed out; NextNumber cycles it through 1..MaxHotkeyNumber.
    /// </summary>
    private int _lastNumber;

    /// <summary>
    /// Null when no thread is running, either because none has started yet or because the last one
    /// was released.
    /// </summary>
    internal Task? ThreadExit
    {
        get
        {
            lock (_lock)
            {
                return _thread?.Exit;
            }
        }
    }

    /// <summary>
    /// MOD_NOREPEAT stops a held key from producing repeated WM_HOTKEY messages.
    /// </summary>
    internal static HOT_KEY_MODIFIERS NativeModifiers(Accelerator accelerator) =>
        (HOT_KEY_MODIFIERS)(HotkeyKeyMap.WindowsModifiers(accelerator)
            | (uint)HOT_KEY_MODIFIERS.MOD_NOREPEAT);

    public Task<HermesHotkeyResult> RegisterAsync(
        string id, Accelerator accelerator, string description, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // An unmapped key is refused before any thread starts, and any existing registration for
        // this id is left in place.
        if (HotkeyKeyMap.WindowsVirtualKey(accelerator.Key) is not { } virtualKey)
        {
            return Task.FromResult(new HermesHotkeyResult(
                HermesHotkeyStatus.UnsupportedKey,
                detail: $"{accelerator.Key} has no Windows key code."));
        }

        var canonical = HotkeyAccelerator.ToCanonicalString(accelerator);
        var modifiers = NativeModifiers(accelerator);
        // Continuations run asynchronously so a caller's await does not resume on the hotkey
        // thread inside its work loop.
        var completion = new TaskCompletionSource<HermesHotkeyResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            // Work runs in queue order, so the old number is unregistered before the new one is
            // registered, and re-registering the same combination cannot conflict with itself.
            if (_registrations.Remove(id, out var previous))
                PostUnregister(previous);
            var thread = _thread ??= HotkeyThread.Start(this);
            var number = NextNumber();
            // Counted before posting; Release balances it when the registration fails or is later
            // unregistered.
            thread.Active++;
            _registrations[id] = new Registration(thread, number);

            // Post is called under _lock, which also guards the work queue that DrainWork dequeues
            // from.
            thread.Post(() => thread.Register(id, number, modifiers,
                virtualKey, canonical, completion));
        }
        return completion.Task;
    }

    public Task UnregisterAsync(string id)
    {
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            // Unknown ids, including ones dropped after a refused registration, complete
            // immediately.
            if (!_registrations.Remove(id, out var registration))
                return Task.CompletedTask;
            PostUnregister(registration, completion);
        }
        return completion.Task;
    }

    /// <summary>
    /// Posts WM_HOTKEY so the loop raises Activated as it would for a real press; returns false
    /// while the window does not yet exist.
    /// </summary>
    internal bool SimulatePressForTesting(string id)
    {
        lock (_lock)
        {
            return _registrations.TryGetValue(id, out var registration) &&
                registration.Thread.PostPress(registration.Number);
        }
    }

    /// <summary>
    /// Without a completion, as when RegisterAsync replaces an id, nobody waits for the unregister.
    /// </summary>
    private static void PostUnregister(Registration registration,
        TaskCompletionSource? completion = null)
    {
        var (thread, number) = registration;
        thread.Post(() => thread.Unregister(number, completion));
    }

    /// <summary>
    /// Skips numbers still held in the map, for example with _lastNumber at 4 and 5 in use it
    /// returns 6, and after MaxHotkeyNumber it wraps to 1.
    /// </summary>
    private int NextNumber()
    {
        do
        {
            _lastNumber = _lastNumber >= MaxHotkeyNumber ? 1 : _lastNumber + 1;
        } while (_registrations.Values.Any(r => r.Number == _lastNumber));

        return _lastNumber;
    }

    /// <summary>
    /// Handler exceptions go to the application's unhandled-exception path instead of escaping into
    /// the message loop.
    /// </summary>
    private void RaiseActivated(string id)
    {
        try { Activated?.Invoke(id); }
        catch (Exception ex) { HermesApplication.RaiseDispatcherUnhandledException(ex); }
    }

    /// <summary>
    /// Runs on the hotkey thread after a refused registration (refusedId set) or a completed
    /// unregister. The map entry is removed only if it still matches this thread and number, since
    /// the caller may have re-registered the id meanwhile. At zero active hotkeys it clears _thread
    /// so later registrations start a new thread, and sets Stopping so DrainWork ends the loop.
    /// </summary>
    private void Release(HotkeyThread thread, string? refusedId, int number)
    {
        lock (_lock)
        {
            if (refusedId is not null &&
                _registrations.TryGetValue(refusedId, out var registration) &&
                registration == new Registration(thread, number))
            {
                _registrations.Remove(refusedId);
            }

            if (--thread.Active > 0) return;
            if (ReferenceEquals(_thread, thread)) _thread = null;
            thread.Stopping = true;
        }
    }

    /// <summary>
    /// Called when the window could not be created: forgets the thread and every registration on
    /// it, so later calls start a fresh thread.
    /// </summary>
    private void Abandon(HotkeyThread thread)
    {
        lock (_lock)
        {
            if (ReferenceEquals(_thread, thread)) _thread = null;
            foreach (var (id, registration) in _registrations.ToArray())
            {
                if (ReferenceEquals(registration.Thread, thread))
                    _registrations.Remove(id);
            }
        }
    }

    /// <summary>Creation and use of an ownerless message window need a dedicated thread.</summary>
    private sealed partial class HotkeyThread
    {
        // The window procedure delegate lives in a static field: the native
        // class keeps only a function pointer, which the GC cannot see, so a
        // delegate held in a local could be collected while Windows still
        // calls it. The class is registered once per process and stays
        // registered, since registering it again fails with
        // ERROR_CLASS_ALREADY_EXISTS.
        private const string WindowClassName = "HermesGlobalHotkeys";
        /// <summary>
        /// Private message telling the loop to drain the work queue.
        /// </summary>
        private const uint WmWork = PInvoke.WM_USER + 1;

        /// <summary>
        /// RegisterHotKey posts WM_HOTKEY to the thread queue, where Run handles it, so the
        /// procedure only needs the default behavior.
        /// </summary>
        private static readonly WNDPROC s_wndProc = static (hwnd, msg, wParam, lParam) =>
            PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);

        private static readonly Lock s_classLock = new();
        private static bool s_classRegistered;
        private static HINSTANCE s_hInstance;

        private readonly WindowsGlobalHotkeyBackend _owner;
        /// <summary>
        /// Stays null until Run creates the window; it is written under the owner lock so Post
        /// either sees it and pings, or enqueues before Run's first drain.
        /// </summary>
        private HWND _hwnd;
        private Exception? _startError;
        private readonly Queue<Action> _work = new();
        /// <summary>
        /// Maps registered numbers to ids; only touched on the hotkey thread.
        /// </summary>
        private readonly Dictionary<int, string> _registered = new();
        private readonly TaskCompletionSource _exit = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        private HotkeyThread(WindowsGlobalHotkeyBackend owner) => _owner = owner;
        public int Active { get; set; }
        public bool Stopping { get; set; }
        public Task Exit => _exit.Task;

        public static HotkeyThread Start(WindowsGlobalHotkeyBackend owner)
        {
            var instance = new HotkeyThread(owner);
            // Background thread, so it does not keep the process alive.
            var thread = new Thread(instance.Run) { IsBackground = true, Name = ThreadName };
            thread.Start();
            return instance;
        }

        public void Post(Action work)
        {
            _work.Enqueue(work);
            if (!_hwnd.IsNull)
                PInvoke.PostMessage(_hwnd, WmWork, 0, 0);
        }

        public bool PostPress(int number) =>
            !_hwnd.IsNull && PInvoke.PostMessage(_hwnd, PInvoke.WM_HOTKEY, (nuint)number, 0);

        public void Register(string id, int number, HOT_KEY_MODIFIERS modifiers,
            ushort virtualKey, string canonical,
            TaskCompletionSource<HermesHotkeyResult> completion)
        {
            // After a startup failure, queued registrations complete as Failed with the creation
            // error.
            if (_startError is not null)
            {
                completion.TrySetResult(new HermesHotkeyResult(
                    HermesHotkeyStatus.Failed,
                    detail: $"The global hotkey window could not be created: {_startError.Message}"));
                return;
            }

            if (PInvoke.RegisterHotKey(_hwnd, number, modifiers, virtualKey))
            {
                _registered[number] = id;
                completion.TrySetResult(new HermesHotkeyResult(
                    HermesHotkeyStatus.Registered, canonical));
                return;
            }

            // Read immediately, before any other native call can overwrite the last error.
            var error = Marshal.GetLastWin32Error();
            // Released before completing, so the caller never sees a result while the refused id
            // is still in the map.
            _owner.Release(this, id, number);
            completion.TrySetResult(error == ErrorHotkeyAlreadyRegistered
                ? new HermesHotkeyResult(HermesHotkeyStatus.Conflict,
                    detail: $"Another app has already registered {canonical}.")
                : new HermesHotkeyResult(HermesHotkeyStatus.Failed,
                    detail: $"Windows could not register {canonical}: " +
                            $"{new Win32Exception(error).Message} (error {error})."));
        }

        public void Unregister(int number, TaskCompletionSource? completion)
        {
            // Only numbers this thread actually registered are released; a refused number was
            // already released in Register.
            if (_registered.Remove(number))
            {
                PInvoke.UnregisterHotKey(_hwnd, number);
                _owner.Release(this, null, number);
            }
            // The caller's task completes whether or not the number was still registered.
            completion?.TrySetResult();
        }

        private void Run()
        {
            HWND hwnd;
            try
            {
                EnsureWindowClassRegistered();

                unsafe
                {
                    fixed (char* c = WindowClassName)
                    {
                        hwnd = PInvoke.CreateWindowEx(
                            0,
                            c,
                            c,
                            0,
                            0,
                            0,
                            0,
                            0,
                            s_messageOnlyParent,
                            HMENU.Null,
                            s_hInstance,
                            null);
                    }
                }

                if (hwnd.IsNull)
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        "Failed to create the global hotkey window");
            }
            catch (Exception ex)
            {
                // Drains queued work after recording the error, so pending registrations complete
                // as Failed and unregisters complete without native calls.
                _startError = ex;
                _owner.Abandon(this);
                DrainWork();
                _exit.TrySetResult();
                return;
            }

            // Set under the lock so a concurrent Post cannot miss both the first drain and the
            // wake-up message.
            lock (_owner._lock) { _hwnd = hwnd; }

            // Work queued before the window existed runs first; if it already leaves the thread
            // stopping, the loop is skipped.
            if (!DrainWork())
            {
                while (PInvoke.GetMessage(out var message, HWND.Null, 0, 0))
                {
                    if (message.hwnd == hwnd && message.message == WmWork)
                    {
                        // Ends the loop once the queue is empty and Stopping is set.
                        if (DrainWork()) break;
                        continue;
                    }

                    if (message.hwnd == hwnd && message.message == PInvoke.WM_HOTKEY)
                    {
                        // Numbers no longer registered, such as a press arriving after an
                        // unregister, are ignored.
                        if (_registered.TryGetValue((int)message.wParam.Value, out var id))
                            _owner.RaiseActivated(id);
                    }
                    else
                    {
                        // Messages for other targets are translated and dispatched normally.
                        PInvoke.TranslateMessage(message);
                        PInvoke.DispatchMessage(message);
                    }
                }
            }
            PInvoke.DestroyWindow(hwnd);
            _exit.TrySetResult();
        }

        private bool DrainWork()
        {
            while (true)
            {
                Action work;
                lock (_owner._lock)
                {
                    // Stopping is read together with the empty queue under the lock, so the stop
                    // decision and newly queued work are seen consistently.
                    if (!_work.TryDequeue(out var next)) return Stopping;
                    work = next;
                }
                // Work runs outside the lock so callers of RegisterAsync are not blocked while
                // native calls run.
                work();
            }
        }
    }
}
