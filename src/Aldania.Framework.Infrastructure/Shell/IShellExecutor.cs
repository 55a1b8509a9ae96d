namespace Aldania.Framework.Infrastructure.Shell;

/// <summary>Starts child processes: long-lived ones with pushed stdin, or runs to exit with captured output.</summary>
public interface IShellExecutor
{
    /// <summary>Starts the process with all three streams redirected and returns at once.</summary>
    Task<IShellProcess> StartProcessAsync(ShellCommand command, CancellationToken ct = default);

    /// <summary>
    /// Runs the process to exit and captures both outputs. When <see cref="ShellCommand.Timeout"/> passes, the
    /// process (group) is stopped and <see cref="TimeoutException"/> is thrown.
    /// </summary>
    Task<ShellResult> ExecuteAsync(ShellCommand command, CancellationToken ct = default);
}
