using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Aldania.Framework.Infrastructure.Shell;

/// <summary>
/// One child process. On POSIX a process of its own group is started through <c>setsid</c>, so its PID is its
/// group id and signals go to the whole group; on Windows it gets a new process group and a kill-on-close Job object.
/// </summary>
internal sealed class ShellProcess : IShellProcess
{
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>How long output may still drain once the leader has exited, when a descendant holds the pipes.</summary>
    private static readonly TimeSpan DrainGrace = TimeSpan.FromSeconds(1);

    private const int SIGINT = 2, SIGKILL = 9, SIGTERM = 15;

    private readonly Process _process;
    private readonly bool _ownGroup;
    private readonly WindowsJob? _job;
    private readonly ReplayEvent<string> _output = new();
    private readonly ReplayEvent<string> _error = new();
    private readonly ReplayEvent<int> _exited = new();
    private readonly TaskCompletionSource<int> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _stopping = new(1, 1);
    private volatile bool _leaderExited;
    private int _disposed;

    private ShellProcess(Process process, bool ownGroup, WindowsJob? job)
    {
        _process = process;
        _ownGroup = ownGroup;
        _job = job;
        ProcessId = process.Id;
        StartedAt = DateTimeOffset.Now;
        var stdout = PumpAsync(process.StandardOutput, _output);
        var stderr = PumpAsync(process.StandardError, _error);
        _ = MonitorAsync(Task.WhenAll(stdout, stderr));
    }

    public int ProcessId { get; }

    public DateTimeOffset StartedAt { get; }

    public bool HasExited => _done.Task.IsCompleted;

    public TextWriter StandardInput => _process.StandardInput;

    public event Action<string> OutputReceived { add => _output.Add(value); remove => _output.Remove(value); }

    public event Action<string> ErrorReceived { add => _error.Add(value); remove => _error.Remove(value); }

    public event Action<int> Exited { add => _exited.Add(value); remove => _exited.Remove(value); }

    public static ShellProcess Start(ShellCommand command)
    {
        var info = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
            WorkingDirectory = command.WorkingDirectory ?? string.Empty,
        };
        foreach (var (name, value) in command.EnvironmentVariables ?? new Dictionary<string, string>())
        {
            info.Environment[name] = value;
        }

        var ownGroup = command.OwnProcessGroup;
        var arguments = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            info.FileName = command.Command;
            info.CreateNewProcessGroup = ownGroup;
        }
        else
        {
            // Resolved here, so a missing program fails the start rather than setsid's exec.
            var program = Resolve(command.Command, info.Environment.TryGetValue("PATH", out var path) ? path : null);
            if (ownGroup)
            {
                info.FileName = Resolve("setsid", null);
                arguments.Add(program);
            }
            else
            {
                info.FileName = program;
            }
        }

        if (command.ArgumentList is { } list)
        {
            arguments.AddRange(list);
            arguments.ForEach(info.ArgumentList.Add);
        }
        else
        {
            info.Arguments = string.Join(' ', arguments.Select(ShellQuoting.QuotePlatform).Append(command.Arguments ?? string.Empty)).TrimEnd();
        }

        var process = new Process { StartInfo = info };
        process.Start();
        var job = OperatingSystem.IsWindows() && ownGroup ? WindowsJob.Assign(process) : null;
        return new ShellProcess(process, ownGroup, job);
    }

    public async Task WriteInputAsync(string text, CancellationToken ct)
    {
        await _process.StandardInput.WriteAsync(text.AsMemory(), ct);
        await _process.StandardInput.FlushAsync(ct);
    }

    public void Interrupt()
    {
        if (OperatingSystem.IsWindows())
        {
            if (_ownGroup)
            {
                WindowsJob.Break(ProcessId);
            }
        }
        else
        {
            Signal(SIGINT);
        }
    }

    public async Task StopAsync(TimeSpan grace, CancellationToken ct)
    {
        await _stopping.WaitAsync(ct);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                await StopWindowsAsync(grace, ct);
                return;
            }

            // The group is signalled even after the leader exited, to reap what it left running.
            if (!Signal(SIGTERM))
            {
                return;
            }

            var deadline = DateTime.UtcNow + grace;
            while (DateTime.UtcNow < deadline && Alive())
            {
                await Task.Delay(20, ct);
            }

            if (Alive())
            {
                Signal(SIGKILL);
            }
        }
        finally
        {
            _stopping.Release();
        }
    }

    public Task<int> WaitForExitAsync(CancellationToken ct) => _done.Task.WaitAsync(ct);

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // Nothing outlives its owner: a leader still running is killed with its group.
        if (!_leaderExited)
        {
            try
            {
                await StopAsync(TimeSpan.Zero, CancellationToken.None);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
            }
        }

        // The exit is observed before the Process object goes away.
        await Task.WhenAny(_done.Task, Task.Delay(2 * DrainGrace));
        _job?.Dispose();
        _process.Dispose();
    }

    private async Task StopWindowsAsync(TimeSpan grace, CancellationToken ct)
    {
        if (_leaderExited && _job is null)
        {
            return;
        }

        if (!_leaderExited)
        {
            Interrupt();
            try
            {
                await _process.WaitForExitAsync(ct).WaitAsync(grace, ct);
            }
            catch (TimeoutException)
            {
            }
        }

        if (_job is not null)
        {
            _job.Terminate();
        }
        else if (!_leaderExited)
        {
            _process.Kill(entireProcessTree: true);
        }
    }

    /// <summary>Signals the group (or the process alone); false when there is nothing left to signal.</summary>
    private bool Signal(int signal)
    {
        if (!_ownGroup && _leaderExited)
        {
            return false;
        }

        return kill(_ownGroup ? -ProcessId : ProcessId, signal) == 0;
    }

    private bool Alive() => _ownGroup ? kill(-ProcessId, 0) == 0 : !_leaderExited;

    private async Task MonitorAsync(Task drained)
    {
        int code;
        try
        {
            await _process.WaitForExitAsync();
            code = _process.ExitCode;
        }
        catch (InvalidOperationException)
        {
            code = -1;
        }

        _leaderExited = true;
        // Exited comes after the last line, unless a descendant keeps the pipes open past the grace.
        await Task.WhenAny(drained, Task.Delay(DrainGrace));
        _done.TrySetResult(code);
        _exited.Raise(code);
    }

    private static async Task PumpAsync(StreamReader reader, ReplayEvent<string> target)
    {
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                target.Raise(line);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>The program as a path: names with a separator as given, bare names searched on the PATH.</summary>
    private static string Resolve(string command, string? path)
    {
        if (command.Contains('/'))
        {
            var full = Path.GetFullPath(command);
            return File.Exists(full) ? full : throw NotFound(command);
        }

        foreach (var folder in (path ?? Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(folder, command);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw NotFound(command);
    }

    private static Win32Exception NotFound(string command) => new(2, $"{command} was not found.");

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    /// <summary>An event that keeps what is raised before its first handler and replays it to that handler.</summary>
    private sealed class ReplayEvent<T>
    {
        private readonly object _gate = new();
        private Action<T>? _handlers;
        private List<T>? _pending = [];

        public void Add(Action<T> handler)
        {
            lock (_gate)
            {
                _handlers += handler;
                var pending = _pending;
                _pending = null;
                pending?.ForEach(handler);
            }
        }

        public void Remove(Action<T> handler)
        {
            lock (_gate)
            {
                _handlers -= handler;
            }
        }

        public void Raise(T value)
        {
            lock (_gate)
            {
                if (_pending is not null)
                {
                    _pending.Add(value);
                    return;
                }

                _handlers?.Invoke(value);
            }
        }
    }
}
