namespace Aldania.Framework.Infrastructure.Shell;

/// <summary>
/// <see cref="IShellExecutor"/> on <see cref="System.Diagnostics.Process"/>. Hosts register it as the
/// <see cref="IShellExecutor"/> singleton.
/// </summary>
public sealed class ProcessShellExecutor : IShellExecutor
{
    private static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(2);

    public Task<IShellProcess> StartProcessAsync(ShellCommand command, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IShellProcess>(ShellProcess.Start(command));
    }

    public async Task<ShellResult> ExecuteAsync(ShellCommand command, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await using var process = ShellProcess.Start(command);
        var output = new List<string>();
        var error = new List<string>();
        process.OutputReceived += line => { lock (output) output.Add(line); };
        process.ErrorReceived += line => { lock (error) error.Add(line); };
        try
        {
            // Nothing is sent in, so a program reading stdin sees its end at once.
            process.StandardInput.Close();
            var exit = process.WaitForExitAsync(ct);
            var code = command.Timeout is { } timeout ? await exit.WaitAsync(timeout, ct) : await exit;
            // Lines are joined with '\n'; the final line's newline is not kept.
            lock (output) lock (error) return new ShellResult(code, string.Join('\n', output), string.Join('\n', error));
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            await process.StopAsync(StopGrace, CancellationToken.None);
            throw;
        }
    }
}
