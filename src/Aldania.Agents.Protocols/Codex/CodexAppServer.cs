using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Aldania.Agents.Protocols.Processes;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Protocols.Codex;

/// <summary>
/// A live Codex app-server session layered over an existing shell process. This class owns the
/// stdout reader, request IDs, and the pending-request table as one unit, so a response can never
/// be delivered without its matching request.
/// </summary>
internal sealed class CodexAppServer : ICodexAppServer
{
    // JSON-RPC: the method does not exist, which is the correct answer to a server request this host
    // has no handler for.
    private const int MethodNotFoundCode = -32601;

    // Thirty seconds is comfortably above a healthy response time, and a longer wait just strands the
    // caller behind a hung process.
    private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);

    // The child app server has no job to finish on the way out, so it gets a short window before
    // its process group is cut off.
    private static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(3);

    // The child only gets a short window to exit cleanly once its group is interrupted, because
    // disposal must not stall behind a process that ignores the signal.
    private static readonly TimeSpan DefaultGroupGrace = TimeSpan.FromSeconds(2);

    // The longest part of a dropped stdout line that goes into the log — enough to say what was
    // written without reproducing an entire payload.
    private const int PreviewLength = 200;

    private readonly IShellProcess _process;
    private readonly ILogger<CodexAppServer> _logger;
    private readonly TimeSpan _requestTimeout;
    private readonly TimeSpan _stopTimeout;
    private readonly TimeSpan _groupGrace;
    private readonly Channel<CodexMessage> _messages = Channel.CreateUnbounded<CodexMessage>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private readonly TaskCompletionSource<int> _exited =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentDictionary<long, PendingRequest> _pending = new();
    // Interlocked.Increment wraps to the most negative long after 2^63 calls. Reaching that on a
    // single session is not a realistic concern, and Codex does not document any constraint on the
    // ID space either.
    private long _lastId;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    // Serialises group termination because DisposeAsync and StopAsync can run concurrently across
    // different callers (e.g. a daemon shutdown overlapping a user-initiated stop), and both are
    // reaching through _process, which does not itself guarantee one kill per instance.
    private readonly SemaphoreSlim _groupStop = new(1, 1);
    // Plain int so Interlocked.Exchange and Volatile.Read can work on it. 0 = alive, 1 = disposed.
    private int _disposed;

    public CodexAppServer(
        IShellProcess process,
        ILogger<CodexAppServer> logger,
        TimeSpan? requestTimeout = null,
        TimeSpan? stopTimeout = null,
        TimeSpan? groupGrace = null)
    {
        _process = process;
        _logger = logger;
        _requestTimeout = requestTimeout ?? DefaultRequestTimeout;
        _stopTimeout = stopTimeout ?? DefaultStopTimeout;
        _groupGrace = groupGrace ?? DefaultGroupGrace;
        // Captured once at construction so the process details stay readable after the process
        // object is disposed.
        Process = new CliProcessInfo(process.ProcessId, process.StartedAt);
        _process.OutputReceived += HandleStdoutLine;
        _process.ErrorReceived += HandleStderrLine;
        _process.Exited += HandleExited;
    }

    public ChannelReader<CodexMessage> Messages => _messages.Reader;

    public Task<int> Exited => _exited.Task;

    public CliProcessInfo Process { get; }

    public async Task<JsonElement> RequestAsync(string method, object? parameters, CancellationToken ct = default)
    {
        long id = Interlocked.Increment(ref _lastId);
        var pending = new PendingRequest(method, new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously));
        // Registered before the write so a reply that arrives the instant the line is written
        // already finds its entry; registering after the write could miss it.
        _pending[id] = pending;
        try
        {
            // Once the process is gone nothing will ever answer, so a request written now would
            // only fail later with a less specific error. Checking first gives the one specific
            // answer instead.
            if (_exited.Task.IsCompleted)
            {
                throw ExitedBefore(method);
            }

            await WriteLineAsync(
                writer =>
                {
                    writer.WriteStartObject();
                    // IDs start at 1 because Interlocked.Increment returns the new value, so the
                    // first request is 1, the second 2.
                    writer.WriteNumber("id", id);
                    writer.WriteString("method", method);
                    // A null parameters value leaves out "params" entirely rather than writing a
                    // JSON null.
                    if (parameters is not null)
                    {
                        writer.WritePropertyName("params");
                        // Serialised by runtime type so a parameter passed as object keeps its own
                        // properties instead of being written as an empty object.
                        JsonSerializer.Serialize(writer, parameters, parameters.GetType(), CodexJson.Options);
                    }

                    writer.WriteEndObject();
                },
                ct);

            // The timeout and ct only stop this wait; the finally below still removes the entry,
            // so a reply that arrives after the timeout is logged as unknown and dropped rather
            // than completing anything.
            return await pending.Completion.Task.WaitAsync(_requestTimeout, ct);
        }
        finally
        {
            // Removal is unconditional so a failed write, a timeout or a cancellation never leaves
            // a stale entry that a later reply or FailPendingRequests would touch.
            _pending.TryRemove(id, out _);
        }
    }

    public Task NotifyAsync(string method, CancellationToken ct = default) =>
        WriteLineAsync(
            writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("method", method);
                writer.WriteEndObject();
            },
            ct);

    public Task RespondAsync(CodexRequestId id, object result, CancellationToken ct = default) =>
        WriteLineAsync(
            writer =>
            {
                writer.WriteStartObject();
                writer.WritePropertyName("id");
                id.WriteTo(writer);
                writer.WritePropertyName("result");
                JsonSerializer.Serialize(writer, result, result.GetType(), CodexJson.Options);
                writer.WriteEndObject();
            },
            ct);

    public Task RespondWithErrorAsync(CodexRequestId id, string message, CancellationToken ct = default) =>
        WriteLineAsync(
            writer =>
            {
                writer.WriteStartObject();
                writer.WritePropertyName("id");
                id.WriteTo(writer);
                // Every error reply carries the method-not-found code, whatever the message says.
                writer.WriteStartObject("error");
                writer.WriteNumber("code", MethodNotFoundCode);
                writer.WriteString("message", message);
                writer.WriteEndObject();
                writer.WriteEndObject();
            },
            ct);

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Closing stdin is the friendly way to ask the app server to finish up. If the process is
        // already gone there is nothing to wait for, and the group kill below still runs because it
        // is how surviving Codex-spawned children are actually reaped — stdin closing alone would
        // leave those orphaned whenever the root exited first on its own.
        try
        {
            // Both are checked because the exit event can lag HasExited, or be set to -1 by
            // disposal without the process having gone.
            if (!_process.HasExited && !_exited.Task.IsCompleted)
            {
                await StopGracefullyAsync(ct);
            }
        }
        finally
        {
            await StopGroupAsync();
        }
    }

    private async Task StopGroupAsync()
    {
        // CancellationToken.None rather than the caller's: group termination must not be skipped
        // because a caller cancelled, or any Codex-spawned children of the group would be left
        // running, the exact orphan this prevents.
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

    private async Task StopGracefullyAsync(CancellationToken ct)
    {
        try
        {
            _process.StandardInput.Close();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _logger.LogDebug(ex, "Stdin was already closed for PID {Pid}", _process.ProcessId);
        }

        try
        {
            // The caller's token can cancel only this wait; the caller's finally still runs the
            // group stop.
            await _exited.Task.WaitAsync(_stopTimeout, ct);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning(
                "Codex app server PID {Pid} did not exit within {Timeout}, stopping its process group",
                _process.ProcessId,
                _stopTimeout);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange rather than a plain check so two concurrent disposals cannot both proceed past
        // it, which would double-drain the channel and double-cancel the pending requests.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        try
        {
            await StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stopping the Codex app server during disposal failed");
        }

        // Set here too so Exited completes with -1 even when the process raised no Exited event
        // before its handler was detached below.
        _exited.TrySetResult(-1);
        // Handlers come off before the channel is completed and requests are failed, so no late
        // stdout line can write into a completed channel or resolve a request after it was failed.
        _process.OutputReceived -= HandleStdoutLine;
        _process.ErrorReceived -= HandleStderrLine;
        _process.Exited -= HandleExited;
        _messages.Writer.TryComplete();
        FailPendingRequests();
        await _process.DisposeAsync();
        // Bounded rather than a plain WaitAsync: a write that never completes would otherwise hold
        // the lock forever, and disposal on a per-process app-server session must not be able to
        // hang a caller indefinitely over one.
        if (await _writeLock.WaitAsync(TimeSpan.FromSeconds(1)))
        {
            _writeLock.Release();
        }

        _writeLock.Dispose();
    }

    private async Task WriteLineAsync(Action<Utf8JsonWriter> write, CancellationToken ct)
    {
        // Checked before serialising so a disposed session fails fast without building a frame.
        if (Volatile.Read(ref _disposed) == 1)
        {
            throw new ObjectDisposedException(nameof(CodexAppServer));
        }

        // Framed rather than written directly because the frame has to reach the child as one
        // stdin message. Two writes for one line would be free to split it apart.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            write(writer);
        }

        // GetBuffer avoids a copy; only the first Length bytes are valid, the rest is spare
        // capacity. The trailing newline is the frame boundary the child reads by.
        string line = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length) + '\n';
        // The lock may already have been disposed by DisposeAsync; that surfaces here as
        // ObjectDisposedException naming this class rather than the semaphore.
        try
        {
            await _writeLock.WaitAsync(ct);
        }
        catch (ObjectDisposedException)
        {
            // Its own WaitAsync completed without ever actually taking the lock, so this path does
            // not own a release — rethrowing without one is what keeps this paired correctly.
            throw new ObjectDisposedException(nameof(CodexAppServer));
        }
        try
        {
            // Checked again under the lock because disposal may have started while this call
            // waited for it.
            if (Volatile.Read(ref _disposed) == 1)
            {
                throw new ObjectDisposedException(nameof(CodexAppServer));
            }

            await _process.WriteInputAsync(line, ct);
        }
        finally
        {
            // Released only on the path that acquired it; the disposed check above throws inside
            // the try, so that case is still released here.
            _writeLock.Release();
        }
    }

    private void HandleStdoutLine(string line)
    {
        // Blank lines are skipped silently; only non-blank lines that fail to parse reach the
        // debug log.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        if (!CodexJson.TryParseMessage(line, out var message))
        {
            _logger.LogDebug("Dropping a stdout line that is not a message: {Preview}", Preview(line));
            return;
        }

        // A response is always about a request this class wrote, so it goes to its pending
        // completion here. Everything else (a notification, or a server request this host has no
        // handler for) is the caller's business and flows out through Messages instead.
        switch (message)
        {
            case CodexResponse response:
                // Cloned because the parsed document behind the message is not owned by this
                // class, and the caller reads the result after this handler has returned.
                Complete(response.Id, pending => pending.Completion.TrySetResult(response.Result.Clone()));
                break;
            case CodexErrorResponse error:
                Complete(error.Id, pending => pending.Completion.TrySetException(new CodexRpcException(pending.Method, error.Code, error.Message)));
                break;
            default:
                // TryWrite on an unbounded channel fails only once it is completed, so a message
                // arriving after exit or disposal is dropped.
                _messages.Writer.TryWrite(message);
                break;
        }
    }

    private void Complete(CodexRequestId id, Action<PendingRequest> complete)
    {
        // Codex allows string request IDs, but every ID this class writes is a long, so one is
        // read back as the long it already is.
        if (long.TryParse(id.ToString(), out long numericId) && _pending.TryGetValue(numericId, out var pending))
        {
            complete(pending);
            return;
        }

        _logger.LogDebug("Dropping a response for unknown or already-resolved request {Id}", id);
    }

    private void HandleStderrLine(string line)
    {
        if (!string.IsNullOrWhiteSpace(line))
        {
            _logger.LogDebug("codex stderr: {Line}", line);
        }
    }

    private void HandleExited(int exitCode)
    {
        // Tying these off here, rather than only in DisposeAsync, means a caller iterating
        // ReadAllAsync and a caller awaiting RequestAsync both find out when the child goes away,
        // instead of waiting on someone else to call DisposeAsync.
        _exited.TrySetResult(exitCode);
        _messages.Writer.TryComplete();
        FailPendingRequests();
    }

    private void FailPendingRequests()
    {
        // Enumerating a ConcurrentDictionary while removing from it is allowed; each request is
        // failed before it is removed so RequestAsync's awaiter sees the exit error, not a hang.
        foreach (var (id, pending) in _pending)
        {
            pending.Completion.TrySetException(ExitedBefore(pending.Method));
            _pending.TryRemove(id, out _);
        }
    }

    private static CodexRpcException ExitedBefore(string method) =>
        new(method, 0, $"The Codex app server exited before it answered {method}.");

    private static string Preview(string line) =>
        line.Length <= PreviewLength ? line : line[..PreviewLength];

    private sealed record PendingRequest(string Method, TaskCompletionSource<JsonElement> Completion);
}
