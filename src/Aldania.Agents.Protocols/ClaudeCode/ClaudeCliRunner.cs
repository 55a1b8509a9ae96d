using System.Text;
using Microsoft.Extensions.Logging;
using Aldania.Agents.Protocols.Processes;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// Drives the Claude Code CLI for one non-interactive run: a prompt per run, output retained
/// and surfaced on exit.
/// </summary>
internal sealed class ClaudeCliRunner : IClaudeCliRunner
{
    private const int UnknownExitCode = -1;

    private readonly IShellExecutor _shellExecutor;
    private readonly ClaudeCliLocator _locator;
    private readonly ILogger<ClaudeCliRunner> _logger;

    public ClaudeCliRunner(IShellExecutor shellExecutor, ClaudeCliLocator locator, ILogger<ClaudeCliRunner> logger)
    {
        _shellExecutor = shellExecutor;
        _locator = locator;
        _logger = logger;
    }

    public async Task<ClaudeCliRunResult> RunAsync(ClaudeCliRunOptions options, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(options.WorkingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Prompt);

        var command = Command(options.CliPath, BuildArguments(options), options.WorkingDirectory, options.Environment);
        var (exitCode, output, error) = await RunToExitAsync(command, options.Timeout, options.Started, ct);

        // Only a non-zero exit is logged; the result is returned either way, and -1 means no exit
        // code was observed.
        if (exitCode != 0)
        {
            _logger.LogWarning("One-shot claude run failed (exit {ExitCode}): {Stderr}", exitCode, error);
        }

        return new ClaudeCliRunResult(exitCode, output, error);
    }

    public async Task<ClaudeCliPrintResult> RunJsonAsync(ClaudeCliPrintOptions options, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(options.WorkingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Prompt);

        var command = Command(options.CliPath, BuildPrintArguments(options), options.WorkingDirectory, options.Environment);
        var (exitCode, output, error) = await RunToExitAsync(command, options.Timeout, options.Started, ct);

        // Output that does not parse yields null, which is reported the same way as a CLI-reported
        // error.
        var printed = ClaudeCliPrintOutput.TryParse(output);

        // Failure is a value the caller branches on, not an exception,
        // so Warning names what went wrong while still returning.
        if (printed is null || printed.IsError)
        {
            _logger.LogWarning("One-shot claude JSON run failed (exit {ExitCode}): {Message}", exitCode, printed?.Result ?? error);
        }

        return new ClaudeCliPrintResult(exitCode, error, printed);
    }

    private ShellCommand Command(
        string? cliPath,
        string arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? environment)
    {
        var command = new ShellCommand { Command = _locator.Resolve(cliPath).Require() }
            .WithArguments(arguments)
            .WithWorkingDirectory(workingDirectory)
            .WithOwnProcessGroup();

        return environment is null ? command : command.WithEnvironment(environment);
    }

    private async Task<(int ExitCode, string Output, string Error)> RunToExitAsync(
        ShellCommand command,
        TimeSpan? timeout,
        Func<CliProcessInfo, CancellationToken, ValueTask>? started,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } t)
        {
            cts.CancelAfter(t);
        }

        var output = new Lines();
        var error = new Lines();
        // Continuations run asynchronously so the process's exit callback never runs the rest of
        // this method on its own thread.
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

        // TrySetResult because Exited may fire more than once or after the drain; only the first
        // code counts.
        void OnExited(int code) => exited.TrySetResult(code);

        // Started with the linked token, so a timeout or caller cancellation can also interrupt
        // startup itself.
        await using var process = await _shellExecutor.StartProcessAsync(command, cts.Token);

        // Handlers attach only after start, so any lines emitted before this point are not
        // captured.
        process.OutputReceived += output.Add;
        process.ErrorReceived += error.Add;
        process.Exited += OnExited;

        int? drainedExitCode = null;
        try
        {
            // A prompt with no stdin closing leaves the CLI waiting for more input forever. There
            // is nothing to this run but its prompt, so the pipe is closed before anything else.
            process.StandardInput.Close();

            if (started is not null)
            {
                await started(new CliProcessInfo(process.ProcessId, process.StartedAt), cts.Token);
            }

            // Cancelling this wait does not stop the process; the finally below stops its group
            // and then waits for it.
            if (!process.HasExited)
            {
                await exited.Task.WaitAsync(cts.Token);
            }
        }
        finally
        {
            // The inner finally detaches the handlers even when stopping or draining throws, so
            // late lines cannot reach buffers already turned into the result.
            try
            {
                // External CLIs can daemonize or keep the stdio pipes open after the foreground process
                // exits. Own the root process's group and reap it on every terminal path.
                await StopGroupAsync(process);

                // The pipes close with the process, so the remaining output is drained before the result
                // is assembled; the stop above is what gives the output a deterministic end.
                drainedExitCode = await DrainAsync(process);
            }
            finally
            {
                process.OutputReceived -= output.Add;
                process.ErrorReceived -= error.Add;
                process.Exited -= OnExited;
            }
        }

        // A normal exit wins over the drain's code; with neither available (e.g. timeout and the
        // drain also timed out) the result is UnknownExitCode rather than a guessed code.
        var exitCode = exited.Task.IsCompletedSuccessfully
            ? await exited.Task
            : drainedExitCode ?? UnknownExitCode;

        return (exitCode, output.ToString(), error.ToString());
    }

    private async Task StopGroupAsync(IShellProcess process)
    {
        try
        {
            // CancellationToken.None: the stop must still run when the run's own token is what
            // ended the wait.
            await process.StopAsync(GroupStopGrace, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            _logger.LogWarning(ex, "Could not stop the process group of one-shot claude PID {Pid}", process.ProcessId);
        }
    }

    private static readonly TimeSpan GroupStopGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Waits briefly for the pipes to close once the process is gone; a descendant process holding
    /// stdio can keep them open, so the wait is bounded rather than unconditional.
    /// </summary>
    private static async Task<int?> DrainAsync(IShellProcess process)
    {
        // Bounded by its own token, not the caller's, since the caller's token may already be
        // cancelled here.
        using var drain = new CancellationTokenSource(OutputDrainTimeout);

        try
        {
            return await process.WaitForExitAsync(drain.Token);
        }
        catch (OperationCanceledException) when (drain.IsCancellationRequested)
        {
            return null;
        }
    }

    private static readonly TimeSpan OutputDrainTimeout = TimeSpan.FromSeconds(1);

    internal static string BuildPrintArguments(ClaudeCliPrintOptions options)
    {
        // Print mode always asks for JSON output, skips session persistence and uses a strict MCP
        // config, so RunJsonAsync can parse the output whatever the options say.
        var args = new StringBuilder("-p ")
            .Append(ClaudeCliArguments.Quote(options.Prompt))
            .Append(" --output-format json --no-session-persistence --strict-mcp-config");

        // Blank strings count as absent for every optional text flag, so whitespace never reaches
        // the CLI as an argument value.
        if (!string.IsNullOrWhiteSpace(options.ModelId))
        {
            args.Append(" --model ").Append(ClaudeCliArguments.Quote(options.ModelId));
        }

        if (!string.IsNullOrWhiteSpace(options.SystemPrompt))
        {
            args.Append(" --system-prompt ").Append(ClaudeCliArguments.Quote(options.SystemPrompt));
        }

        // A non-null empty list still emits --tools with an empty value; only null omits the flag.
        if (options.Tools is { } tools)
        {
            args.Append(" --tools ").Append(ClaudeCliArguments.Quote(string.Join(',', tools)));
        }

        if (options.Restricted)
        {
            args.Append(" --restricted");
        }

        if (!string.IsNullOrWhiteSpace(options.JsonSchema))
        {
            args.Append(" --json-schema ").Append(ClaudeCliArguments.Quote(options.JsonSchema));
        }

        if (!string.IsNullOrWhiteSpace(options.Effort))
        {
            args.Append(" --effort ").Append(ClaudeCliArguments.Quote(options.Effort));
        }

        if (options.MaxBudgetUsd is { } budget)
        {
            args.Append(" --max-budget-usd ").Append(ClaudeCliArguments.FormatBudget(budget));
        }

        return args.ToString();
    }

    internal static string BuildArguments(ClaudeCliRunOptions options)
    {
        var args = new StringBuilder("--print ").Append(ClaudeCliArguments.Quote(options.Prompt));

        if (!string.IsNullOrWhiteSpace(options.ResumeSessionId))
        {
            args.Append(" --resume ").Append(ClaudeCliArguments.Quote(options.ResumeSessionId));
        }

        return args.ToString();
    }

    /// <summary>
    /// Output retained for the caller: lines arrive from two pipes at once, so appending is
    /// synchronized.
    /// </summary>
    private sealed class Lines
    {
        private readonly StringBuilder _text = new();

        public void Add(string line)
        {
            // Locking on the private builder itself is enough since it never leaves this class.
            lock (_text)
            {
                _text.AppendLine(line);
            }
        }

        public override string ToString()
        {
            lock (_text)
            {
                // TrimEnd drops the newline AppendLine adds after the last line, so a single line
                // comes back without a trailing newline.
                return _text.ToString().TrimEnd();
            }
        }
    }
}
