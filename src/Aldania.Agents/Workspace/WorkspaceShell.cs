using System.ComponentModel;
using Aldania.Agents.Conversations;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Workspace;

/// <summary>
/// Runs bash command lines for an agent in its working directory.
/// </summary>
/// <remarks>
/// <para>Each command gets a tag in its environment, so the processes it starts
/// can be traced back to it, and its start and exit are reported to an
/// optional observer.</para>
/// </remarks>
internal sealed class WorkspaceShell
{
    /// <summary>How long a command may run before it is stopped.</summary>
    internal const int DefaultTimeoutSeconds = 120, MaxTimeoutSeconds = 600;

    /// <summary>How much of the command's output is sent back, counting both streams.</summary>
    internal const int MaxOutputCharacters = 30000;

    /// <summary>How long a command is given to end after it is asked to stop.</summary>
    private static readonly TimeSpan GroupStopGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long to wait for the command to exit and its output to drain once
    /// it was stopped.
    /// </summary>
    private static readonly TimeSpan OutputDrainTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Runs a command line through bash.
    /// </summary>
    /// <remarks>
    /// The command arrives as one string. bash, rather than the host's own
    /// shell, so the same lines work wherever bash is on the path.
    ///
    /// The command has no input of any kind, so anything that would put a
    /// prompt up simply stops on its own.
    ///
    /// Output is collected as it is written, from both streams.
    ///
    /// Every command starts a new bash, so a <c>cd</c> or an exported variable
    /// in one call does not reach the next.
    /// </remarks>
    /// <param name="command">The bash command line to run.</param>
    /// <param name="timeoutSeconds">
    /// How long to wait before the command is stopped, from 1 to
    /// <see cref="MaxTimeoutSeconds"/>, <see cref="DefaultTimeoutSeconds"/> by default.
    /// </param>
    /// <param name="cancellationToken">Stops the command if the agent turn is cancelled.</param>
    [Description(
        "Runs one bash command line in the working directory and returns its output. "
        + "Every call starts a new shell, so a cd or an exported variable does not "
        + "carry over. The command cannot ask for input, and anything still running at "
        + "the timeout is stopped, so never start a server or a watcher.")]
    public async Task<string> RunCommandAsync(
        [Description("The bash command line to run.")] string command,
        [Description("Seconds to wait before the command is stopped. 120 by default, 600 at most.")] int? timeoutSeconds = null,
        CancellationToken cancellationToken = default)
    {
        // A blank command is answered as text rather than started, so bash never runs with an
        // empty -c argument.
        if (string.IsNullOrWhiteSpace(command))
            return "A command is required.";

        // A turn already cancelled throws here, before any process is started or reported.
        cancellationToken.ThrowIfCancellationRequested();

        // A timeout of 0 or less becomes 1 second and anything over 600 becomes 600; for example
        // 900 runs for 600 s.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(
            timeoutSeconds ?? DefaultTimeoutSeconds, 1, MaxTimeoutSeconds));
        var output = new CappedOutput(MaxOutputCharacters);

        // bash runs in the working directory in its own process group, so
        // stopping it also stops what it started.
        var shellCommand = new ShellCommand
        {
            Command = _bash,
            ArgumentList = ["-c", command],
            WorkingDirectory = _workingDirectory,
            EnvironmentVariables = _environment,
            OwnProcessGroup = true,
        };

        try
        {
            var result = await RunAsync(shellCommand, output, timeout, cancellationToken);
            // A clean exit adds no line; a missing exit code is reported as unknown rather than as
            // a success.
            var line = result.TimedOut
                ? $"Timed out after {timeout.TotalSeconds:0} s and was stopped."
                : result.ExitCode switch
                {
                    0 => null,
                    { } code => $"Exit code {code}",
                    _ => "Exit code unknown",
                };
            return output.ToText(line);
        }
        // A command that could not start or failed on the way returns its
        // reason as text rather than ending the turn.
        catch (Exception ex) when (ex is
            Win32Exception or IOException or
            InvalidOperationException or NotSupportedException)
        {
            // Output produced before the failure comes first, the reason last.
            return output.IsEmpty
                ? "The command could not be started: " + ex.Message
                : output.ToText("The command stopped with an error: " + ex.Message);
        }
    }

    private readonly IShellExecutor _shell;
    private readonly string _bash;
    private readonly string _workingDirectory;
    private readonly IReadOnlyDictionary<string, string>? _environment;
    private readonly string _tag;
    private readonly IAgentProcessObserver? _processes;
    private readonly TimeProvider _time;

    /// <param name="shell">Starts the command processes.</param>
    /// <param name="bash">The bash the commands run through.</param>
    /// <param name="workingDirectory">The directory commands run in.</param>
    /// <param name="environment">
    /// Variables added to the command's environment. A tag already given in
    /// them is kept; otherwise a new one is made.
    /// </param>
    /// <param name="processes">
    /// Told when each command process starts and exits, when given.
    /// </param>
    /// <param name="time">Time source for the command timeout.</param>
    private WorkspaceShell(
        IShellExecutor shell,
        string bash,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? environment,
        IAgentProcessObserver? processes,
        TimeProvider time)
    {
        _shell = shell;
        _bash = bash;
        _workingDirectory = workingDirectory;
        // A tag passed in by the caller is kept, so processes started here can share a tag with
        // the caller's own.
        var tag = environment?.GetValueOrDefault(AgentProcessTag.VariableName);
        _tag = !string.IsNullOrEmpty(tag) ? tag : AgentProcessTag.New();
        _environment = AgentProcessTag.Merge(environment, _tag);
        _processes = processes;
        _time = time;
    }

    /// <summary>
    /// A command surface when bash is available, and none otherwise.
    /// </summary>
    /// <remarks>
    /// Without bash, an agent would be offered commands that could never work.
    /// </remarks>
    public static WorkspaceShell? TryCreate(
        IShellExecutor shell,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? environment = null,
        IAgentProcessObserver? processes = null) =>
        FindBash() is { } bash
            ? new(shell, bash, workingDirectory, environment, processes, TimeProvider.System)
            : null;

    /// <summary>
    /// A command surface on the given bash, with an optional time source.
    /// </summary>
    internal static WorkspaceShell Create(
        IShellExecutor shell,
        string bash,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? environment = null,
        IAgentProcessObserver? processes = null,
        TimeProvider? time = null) =>
        new(shell, bash, workingDirectory, environment, processes, time ?? TimeProvider.System);

    /// <summary>
    /// The bash this build of the app runs commands through.
    /// </summary>
    internal static string? FindBash()
    {
        // Off Windows, /bin/sh is used when /bin/bash is absent, so the commands then run through
        // sh.
        if (!OperatingSystem.IsWindows())
            return File.Exists("/bin/bash") ? "/bin/bash" : File.Exists("/bin/sh") ? "/bin/sh" : null;

        return GitBash.BashPath;
    }

    private async Task<(int? ExitCode, bool TimedOut)> RunAsync(
        ShellCommand shellCommand, CappedOutput output, TimeSpan timeout, CancellationToken ct)
    {
        // Continuations run asynchronously so that the process's exit callback never runs the
        // awaiting code on its own thread.
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnExited(int code) => exited.TrySetResult(code);

        // Started before the try, so when starting throws there is no process to stop or dispose.
        IShellProcess process = await _shell.StartProcessAsync(shellCommand, ct);
        try
        {
            // Handlers are attached after the start, so output written before this point is not
            // collected.
            process.OutputReceived += output.Append;
            process.ErrorReceived += output.Append;
            process.Exited += OnExited;

            // The same record is used for the start and exit reports, so an observer can pair
            // them.
            var reported = new AgentProcess(process.ProcessId, process.StartedAt, AgentProcessRole.Command, _tag);
            var startReported = false;
            var timedOut = false;
            int? drainedExitCode = null;

            // Whatever happens, the command is stopped before returning:
            // outliving the agent turn is never wanted.
            try
            {
                // Nothing is ever sent in: with no input, a command that
                // asks something simply stops.
                process.StandardInput.Close();

                // The start flag is set only after the observer returns, so an exit is reported
                // only for a start that was reported.
                if (_processes is not null)
                {
                    await _processes.ProcessStartedAsync(reported, ct);
                    startReported = true;
                }

                // A process that exited before the handler was attached never raises Exited, so
                // the wait is skipped.
                if (!process.HasExited)
                {
                    try
                    {
                        // A cancelled turn throws here, and the finally below still stops the
                        // process.
                        await exited.Task.WaitAsync(timeout, _time, ct);
                    }
                    catch (TimeoutException)
                    {
                        timedOut = true;
                    }
                }
            }
            finally
            {
                try
                {
                    // The stop runs even after a normal exit, to end anything the command left
                    // running in its group; it ignores the turn's token so a cancelled turn still
                    // stops it.
                    await process.StopAsync(GroupStopGrace, CancellationToken.None);
                    // After the stop, the exit code from this wait is used only when Exited never
                    // fired.
                    drainedExitCode = await DrainAsync(process);
                }
                finally
                {
                    process.OutputReceived -= output.Append;
                    process.ErrorReceived -= output.Append;
                    process.Exited -= OnExited;
                    // The exit report ignores the turn's token so that a cancelled turn still
                    // closes the pair it started.
                    if (startReported && _processes is not null)
                        await _processes.ProcessExitedAsync(
                            reported, ExitCode(exited, drainedExitCode), CancellationToken.None);
                }
            }

            return (ExitCode(exited, drainedExitCode), timedOut);
        }
        finally
        {
            if (process is not null)
                await process.DisposeAsync();
        }
    }

    /// <summary>
    /// The code from the Exited event wins; the drained code is the fallback, and null means
    /// neither arrived.
    /// </summary>
    private static int? ExitCode(TaskCompletionSource<int> exited, int? drained) =>
        exited.Task.IsCompletedSuccessfully ? exited.Task.Result : drained;

    private static async Task<int?> DrainAsync(IShellProcess process)
    {
        using var drain = new CancellationTokenSource(OutputDrainTimeout);
        try
        {
            // Waits at most one second; a process still running after that gives a null exit code
            // instead of blocking the return.
            return await process.WaitForExitAsync(drain.Token);
        }
        catch (OperationCanceledException) when (drain.IsCancellationRequested)
        {
            return null;
        }
    }
}
