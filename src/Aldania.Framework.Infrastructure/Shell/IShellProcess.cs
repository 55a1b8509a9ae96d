namespace Aldania.Framework.Infrastructure.Shell;

/// <summary>A started child process. Events raised before their first handler is attached are replayed to it.</summary>
public interface IShellProcess : IAsyncDisposable
{
    int ProcessId { get; }

    DateTimeOffset StartedAt { get; }

    /// <summary>True once the process has exited and its output has been delivered.</summary>
    bool HasExited { get; }

    TextWriter StandardInput { get; }

    /// <summary>Writes the text as given (UTF-8, no BOM) and flushes.</summary>
    Task WriteInputAsync(string text, CancellationToken ct);

    /// <summary>One call per stdout line, without the newline.</summary>
    event Action<string> OutputReceived;

    /// <summary>One call per stderr line, without the newline.</summary>
    event Action<string> ErrorReceived;

    /// <summary>The exit code, raised only after stdout and stderr have drained.</summary>
    event Action<int> Exited;

    /// <summary>SIGINT to the process group (CTRL_BREAK on Windows).</summary>
    void Interrupt();

    /// <summary>Stops the whole group: SIGTERM, then SIGKILL after <paramref name="grace"/>. Idempotent.</summary>
    Task StopAsync(TimeSpan grace, CancellationToken ct);

    /// <summary>Waits for the exit and for the output to drain; returns the exit code.</summary>
    Task<int> WaitForExitAsync(CancellationToken ct);
}
