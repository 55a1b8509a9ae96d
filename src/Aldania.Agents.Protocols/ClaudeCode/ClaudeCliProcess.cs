/*
 * Wraps a started shell process running the Claude CLI in stream-json mode. Each stdout line is
 * parsed: control responses complete the pending request with the same id, and other known
 * messages go to an unbounded channel read through Messages. Outgoing messages are serialized as
 * single JSON lines and written to stdin under a lock. A control request registers its completion
 * under a fresh id before writing and then waits with a timeout. Process exit and disposal both
 * complete Exited, close the channel and fail every pending request; disposal also stops the
 * process group and deletes the MCP config file.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Aldania.Agents.Protocols.Processes;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <inheritdoc />
/// <remarks>
/// Stdout lines are parsed into <see cref="Messages"/>; control responses are
/// matched to their pending requests instead. <see cref="InterruptAsync"/>
/// waits a bounded time for the acknowledgement and falls back to SIGINT.
/// </remarks>
internal sealed class ClaudeCliProcess : IClaudeCliProcess
{
    /// <summary>
    /// Defaults used when the constructor gets null for the matching value: control requests wait 5
    /// seconds, interrupts 2, graceful exit 3, and the process group stop gets a 2-second grace.
    /// </summary>
    private static readonly TimeSpan DefaultControlAckTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DefaultInterruptAckTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DefaultGroupGrace = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Malformed stdout lines are logged cut to this length, so a 500-character line logs only its
    /// first 200 characters.
    /// </summary>
    private const int MalformedLinePreviewLength = 200;

    private readonly IShellProcess _process;
    private readonly ILogger<ClaudeCliProcess> _logger;
    private readonly TimeSpan _controlAckTimeout;
    private readonly TimeSpan _interruptAckTimeout;
    private readonly TimeSpan _stopTimeout;
    private readonly TimeSpan _groupGrace;
    private readonly string? _mcpConfigFile;

    /// <summary>
    /// Unbounded, so HandleStdoutLine never waits on a slow reader, and SingleReader assumes one
    /// consumer of Messages at a time.
    /// </summary>
    private readonly Channel<ClaudeStreamMessage> _messages = Channel.CreateUnbounded<ClaudeStreamMessage>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    /// <summary>
    /// Completed with the real exit code by HandleExited, or with -1 by DisposeAsync if no exit was
    /// reported; asynchronous continuations keep awaiters off the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource<int> _exited =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Maps request id to the completion awaited by SendControlRequestAsync; an entry leaves
    /// through its matching response, the sender's finally, or FailPendingRequests.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ClaudeControlResponseMessage>> _pendingRequests = new();
    /// <summary>
    /// Serializes stdin writes so concurrent senders never interleave parts of their JSON lines.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly SemaphoreSlim _groupStop = new(1, 1);

    /// <summary>
    /// 0 until DisposeAsync swaps it to 1; Interlocked and Volatile access let writers on other
    /// threads see the change.
    /// </summary>
    private int _disposed;

    public ClaudeCliProcess(
        IShellProcess process,
        ILogger<ClaudeCliProcess> logger,
        TimeSpan? controlAckTimeout = null,
        TimeSpan? interruptAckTimeout = null,
        TimeSpan? stopTimeout = null,
        string? mcpConfigFile = null,
        TimeSpan? groupGrace = null)
    {
        _process = process;
        _logger = logger;
        _controlAckTimeout = controlAckTimeout ?? DefaultControlAckTimeout;
        _interruptAckTimeout = interruptAckTimeout ?? DefaultInterruptAckTimeout;
        _stopTimeout = stopTimeout ?? DefaultStopTimeout;
        _groupGrace = groupGrace ?? DefaultGroupGrace;
        _mcpConfigFile = mcpConfigFile;
        // Id and start time are copied into a new value here rather than read from the shell
        // process on each access.
        Process = new CliProcessInfo(process.ProcessId, process.StartedAt);

        // Attached here and detached in DisposeAsync; lines that arrive before anyone reads
        // Messages wait in the unbounded channel.
        _process.OutputReceived += HandleStdoutLine;
        _process.ErrorReceived += HandleStderrLine;
        _process.Exited += HandleExited;
    }

    /// <inheritdoc />
    public ChannelReader<ClaudeStreamMessage> Messages => _messages.Reader;

    /// <inheritdoc />
    public Task<int> Exited => _exited.Task;

    /// <inheritdoc />
    public CliProcessInfo Process { get; }

    /// <inheritdoc />
    public Task SendUserMessageAsync(string text, CancellationToken ct = default) =>
        WriteLineAsync(ClaudeInputMessage.UserText(text), ct);

    /// <inheritdoc />
    public Task RespondToControlRequestAsync(
        string requestId,
        ClaudeControlResponseBody body,
        CancellationToken ct = default) =>
        WriteLineAsync(ClaudeControlResponseEnvelope.For(requestId, body), ct);

    /// <inheritdoc />
    public Task RespondToControlRequestWithErrorAsync(
        string requestId,
        string error,
        CancellationToken ct = default) =>
        WriteLineAsync(ClaudeControlErrorEnvelope.For(requestId, error), ct);

    /// <inheritdoc />
    public async Task SetPermissionModeAsync(ClaudePermissionMode mode, CancellationToken ct = default) =>
        await SendControlRequestAsync(ClaudeOutgoingControlRequest.SetPermissionMode(mode), _controlAckTimeout, ct);

    /// <inheritdoc />
    public async Task SetModelAsync(string? modelId, CancellationToken ct = default) =>
        await SendControlRequestAsync(ClaudeOutgoingControlRequest.SetModel(modelId), _controlAckTimeout, ct);

    /// <inheritdoc />
    /// <remarks>
    /// The acknowledgement is bounded. When it doesn't arrive, SIGINT is sent
    /// instead, and a response that arrives later finds its request resolved
    /// and is dropped.
    /// </remarks>
    public async Task InterruptAsync(CancellationToken ct = default)
    {
        // Either signal is enough to skip, since an exited process cannot acknowledge and a write
        // to it would fail.
        if (_process.HasExited || _exited.Task.IsCompleted)
        {
            return;
        }

        try
        {
            await SendControlRequestAsync(ClaudeOutgoingControlRequest.Interrupt(), _interruptAckTimeout, ct);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // A timeout, failed write, disposal, rejected request or exit mid-wait all fall back
            // to SIGINT; cancellation through ct is not caught and propagates.
            _logger.LogDebug(ex, "Interrupt was not acknowledged, sending SIGINT to PID {Pid}", _process.ProcessId);
            _process.Interrupt();
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// A running process is interrupted and its stdin closed, then given a bounded
    /// time to exit. The group stop always runs last, so descendants still holding
    /// the pipes are stopped as well.
    /// </remarks>
    public async Task StopAsync(CancellationToken ct = default)
    {
        try
        {
            if (!_process.HasExited && !_exited.Task.IsCompleted)
            {
                await StopGracefullyAsync(ct);
            }
        }
        finally
        {
            // Runs even when the graceful path throws or is cancelled.
            await StopGroupAsync();
        }
    }

    /// <remarks>
    /// One stop at a time: a concurrent caller waits for the running stop to finish.
    /// </remarks>
    private async Task StopGroupAsync()
    {
        // CancellationToken.None so a cancelled caller cannot leave the group running.
        await _groupStop.WaitAsync(CancellationToken.None);
        try
        {
            await _process.StopAsync(_groupGrace, CancellationToken.None);
        }
        finally
        {
            _groupStop.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once, even while the first is still
        // running.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        try
        {
            // Failures are logged and swallowed so the remaining cleanup still runs.
            await StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stopping the Claude CLI during disposal failed");
        }

        // TrySetResult leaves a real exit code in place; otherwise awaiters of Exited see -1.
        _exited.TrySetResult(-1);
        // Late events from the shell process no longer reach this instance once the handlers are
        // removed.
        _process.OutputReceived -= HandleStdoutLine;
        _process.ErrorReceived -= HandleStderrLine;
        _process.Exited -= HandleExited;
        _messages.Writer.TryComplete();
        // Awaiters of pending control requests get InvalidOperationException instead of waiting
        // out their timeout.
        FailPendingRequests();

        try
        {
            await _process.DisposeAsync();
        }
        finally
        {
            // In finally so the config file is deleted even when disposing the shell process
            // throws.
            ClaudeMcpConfig.DeleteFile(_mcpConfigFile);
        }

        // Waits up to one second for a write holding the lock to finish; the lock is disposed
        // either way.
        if (await _writeLock.WaitAsync(TimeSpan.FromSeconds(1)))
        {
            _writeLock.Release();
        }

        _writeLock.Dispose();
    }

    /// <remarks>
    /// The timeout keeps shutdown bounded when the process does not exit on its own.
    /// </remarks>
    private async Task StopGracefullyAsync(CancellationToken ct)
    {
        // Interrupt goes first because it is itself written to stdin as a control request.
        await InterruptAsync(ct);

        try
        {
            // Closing stdin signals end of input to the CLI.
            _process.StandardInput.Close();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _logger.LogDebug(ex, "Stdin was already closed for PID {Pid}", _process.ProcessId);
        }

        try
        {
            // A timeout only logs and returns; cancellation through ct propagates, and StopAsync's
            // finally still stops the group.
            await _exited.Task.WaitAsync(_stopTimeout, ct);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning(
                "Claude CLI PID {Pid} did not exit within {Timeout}, stopping its process group",
                _process.ProcessId,
                _stopTimeout);
        }
    }

    private async Task SendControlRequestAsync(
        ClaudeOutgoingControlRequest request,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Responses are matched to this id in HandleStdoutLine.
        var requestId = Guid.NewGuid().ToString("N");
        var completion = new TaskCompletionSource<ClaudeControlResponseMessage>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a response that arrives immediately still finds its entry.
        _pendingRequests[requestId] = completion;

        try
        {
            await WriteLineAsync(new ClaudeControlRequestEnvelope { RequestId = requestId, Request = request }, ct);
            // Throws TimeoutException after the given timeout; an exit or disposal meanwhile fails
            // it through FailPendingRequests.
            var response = await completion.Task.WaitAsync(timeout, ct);

            // Any subtype other than "success" counts as a rejection, and the CLI's error text
            // goes into the message.
            if (response.Response.Subtype != "success")
            {
                throw new InvalidOperationException(
                    $"Claude rejected the {request.Subtype} request: {response.Response.Error ?? "no reason given"}");
            }
        }
        finally
        {
            // Removed on every path, so a later response for a timed-out request finds no entry
            // and is dropped.
            _pendingRequests.TryRemove(requestId, out _);
        }
    }

    private async Task WriteLineAsync<T>(T payload, CancellationToken ct)
    {
        // Checked before serializing and again after taking the lock, since disposal can begin
        // while the lock is awaited.
        if (Volatile.Read(ref _disposed) == 1)
        {
            throw new ObjectDisposedException(nameof(ClaudeCliProcess));
        }

        // One newline-terminated JSON line per message, the framing stream-json input expects.
        var line = ClaudeJson.Serialize(payload) + "\n";
        try
        {
            await _writeLock.WaitAsync(ct);
        }
        catch (ObjectDisposedException)
        {
            // A disposed semaphore surfaces as this class's own ObjectDisposedException.
            throw new ObjectDisposedException(nameof(ClaudeCliProcess));
        }

        try
        {
            if (Volatile.Read(ref _disposed) == 1)
            {
                throw new ObjectDisposedException(nameof(ClaudeCliProcess));
            }

            await _process.WriteInputAsync(line, ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private void HandleStdoutLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        ClaudeStreamMessage message;
        try
        {
            // Only JsonException is caught; such lines are logged and skipped.
            message = ClaudeJson.ParseStreamMessage(line);
        }
        catch (JsonException ex)
        {
            var preview = line.Length > MalformedLinePreviewLength ? line[..MalformedLinePreviewLength] : line;
            _logger.LogWarning(ex, "Skipping malformed stream-json line: {Preview}", preview);
            return;
        }

        // Unknown types are dropped, control responses resolve pending requests and never reach
        // Messages, and all other messages go to the channel.
        switch (message)
        {
            case ClaudeUnknownStreamMessage unknown:
                _logger.LogDebug("Dropping stream message of unknown type {Type}", unknown.Type);
                break;
            case ClaudeControlResponseMessage response:
                // TryRemove claims the entry, so a duplicate response for the same id finds
                // nothing and is dropped.
                if (_pendingRequests.TryRemove(response.Response.RequestId, out var completion))
                {
                    completion.TrySetResult(response);
                }
                else
                {
                    _logger.LogDebug(
                        "Dropping control_response for unknown or already-resolved request {RequestId}",
                        response.Response.RequestId);
                }
                break;
            default:
                // TryWrite only fails once the channel is completed, which means
                // the process has exited or been disposed and nobody is left to read.
                _messages.Writer.TryWrite(message);
                break;
        }
    }

    private void HandleStderrLine(string line)
    {
        if (!string.IsNullOrWhiteSpace(line))
        {
            _logger.LogDebug("claude stderr: {Line}", line);
        }
    }

    private void HandleExited(int exitCode)
    {
        // TrySetResult and TryComplete let this run safely before or after DisposeAsync.
        _exited.TrySetResult(exitCode);
        _messages.Writer.TryComplete();
        FailPendingRequests();
    }

    private void FailPendingRequests()
    {
        // ConcurrentDictionary allows removal while enumerating; entries added during the loop may
        // or may not be seen.
        foreach (var (requestId, completion) in _pendingRequests)
        {
            completion.TrySetException(
                new InvalidOperationException("The Claude CLI exited before acknowledging the request."));
            _pendingRequests.TryRemove(requestId, out _);
        }
    }
}
