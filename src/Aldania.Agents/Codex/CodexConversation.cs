using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Aldania.Agents.Approvals;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Aldania.Agents.Protocols.Codex;
using Aldania.Agents.Workspace;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;

namespace Aldania.Agents.Codex;

/// <summary>
/// A conversation backed by a local <c>codex app-server</c>, speaking the shared agent API
/// <see cref="IAgentConversation"/> describes.
///
/// <see cref="SessionId"/> is the Codex thread, and the process leaves with the conversation. A command
/// an interrupted turn left running is stopped by restarting Codex and resuming the thread. Codex only
/// interrupts a turn, so <see cref="InterruptAsync"/> names the turn it is interrupting.
/// </summary>
internal sealed class CodexConversation : IAgentConversation
{
    const string CompletedTurn = "completed";
    const string FailedTurn = "failed";
    const string InterruptedTurn = "interrupted";
    const string FailedServer = "failed";
    const string AcceptDecision = "accept";
    const string DeclineDecision = "decline";

    /// <summary>Recorded after a command Codex left running is restarted away.</summary>
    const string RestartNote = "Stopped the running command by restarting Codex.";
    const int ServerExited = 0;
    const int NoExitCode = -1;

    readonly Func<CancellationToken, Task<ICodexAppServer>> _startServer;
    readonly CodexConversationOptions _options;
    readonly IAgentToolApprovalEvaluator _evaluator;
    readonly WorkspaceRoot _workspace;
    readonly ILogger<CodexConversation> _logger;
    readonly Channel<AgentConversationEvent> _events = Channel.CreateUnbounded<AgentConversationEvent>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false
    });

    readonly object _lock = new();
    readonly SemaphoreSlim _turnRequests = new(1, 1);
    readonly CancellationTokenSource _stopping = new();

    readonly Dictionary<string, Guid> _openItems = new(StringComparer.Ordinal);
    readonly HashSet<string> _openCommands = new(StringComparer.Ordinal);
    readonly HashSet<string> _failedServers = new(StringComparer.Ordinal);
    readonly List<ApprovalRequest> _approvalRequests = [];
    ImmutableList<AgentEntry> _entries;
    ImmutableList<AgentProcess> _processes = ImmutableList<AgentProcess>.Empty;
    ICodexAppServer _server;
    string _turnId;

    /// <summary>
    /// True while a turn is being started, between asking for it and Codex's opening of it.
    /// </summary>
    bool _turnStarting;

    // The status a turn ended with while a turn was still being started, held for the send that is
    // starting it to settle.
    (AgentConversationStatus Status, string Error)? _endedWhileStarting;

    /// <summary>
    /// True once a turn is interrupted while a command it started may still be running. The next turn
    /// completion that is neither superseded nor starting then restarts Codex to stop it.
    /// </summary>
    bool _commandLeftRunning;

    Restart _restart;
    AskedApproval _asked;
    bool _deciding;

    int _disposed;
    int _stopRequested;

    public Guid Id { get; }
    public AgentConversationStatus Status { get; private set; }
    public string SessionId { get; }
    public PendingApproval PendingApproval => _asked?.Approval;
    public IReadOnlyList<AgentEntry> Entries => _entries;
    public bool HasBackgroundWork => false;
    public IReadOnlyList<AgentBackgroundTask> BackgroundTasks => Array.Empty<AgentBackgroundTask>();
    public IReadOnlyList<AgentProcess> Processes => _processes;
    public ChannelReader<AgentConversationEvent> Events => _events.Reader;
    public AgentUsage Usage { get; private set; } = AgentUsage.Zero;
    public AgentPermissionMode PermissionMode { get; private set; }
    public AgentModel Model { get; private set; }

    public CodexConversation(
        Guid id,
        ICodexAppServer server,
        Func<CancellationToken, Task<ICodexAppServer>> startServer,
        string threadId,
        CodexConversationOptions options,
        IAgentToolApprovalEvaluator evaluator,
        ILogger<CodexConversation> logger)
    {
        Id = id;
        _server = server;
        _startServer = startServer;
        _options = options;
        _evaluator = evaluator;
        _workspace = new WorkspaceRoot(options.WorkingDirectory, options.AdditionalDirectories);
        _logger = logger;
        SessionId = threadId;
        PermissionMode = options.PermissionMode;
        Model = options.Model;
        // The prior entries are copied into the conversation's own list.
        _entries = options.PriorEntries is null
            ? ImmutableList<AgentEntry>.Empty
            : ImmutableList.CreateRange(options.PriorEntries);
    }

    internal void Start()
    {
        lock (_lock)
        {
            ReportStarted(_server);
            // Published before the loop starts, so ProcessStarted and SessionIdChanged come before
            // any event a message causes.
            Publish(new SessionIdChanged(Id, SessionId));
        }

        _loop = RunLoopAsync();
    }

    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        lock (_lock)
        {
            ThrowIfEnded();
            AddEntry(CodexEntryMapper.User(text, DateTimeOffset.UtcNow));
        }

        await DeliverAsync(text, ct);
    }

    public async Task RespondToApprovalAsync(string requestId, ApprovalDecision decision, CancellationToken ct = default)
    {
        AskedApproval asked;
        lock (_lock)
        {
            ThrowIfEnded();
            // Answering rejects a second reply racing the first, while the reply is still in
            // flight.
            if (_asked is null || _asked.Approval.RequestId != requestId || _asked.Answering)
            {
                throw new InvalidOperationException($"No approval is pending for request {requestId}.");
            }

            // Codex runs a call as it asked about it, so there is no request envelope to seal an
            // updated input into.
            if (decision?.Allow == true && decision.UpdatedInput is not null)
            {
                throw new NotSupportedException("Codex runs a call as it asked about it, so an approval cannot change its input.");
            }

            asked = _asked;
            // Set under the lock, so only one caller sends a reply to this request.
            asked.Answering = true;
        }

        var status = decision.Allow ? AgentApprovalStatus.Approved : AgentApprovalStatus.Denied;
        try
        {
            await ReplyAsync(asked.Request, status, ct);
        }
        catch
        {
            lock (_lock)
            {
                // Cleared so the caller can retry the reply after it fails.
                asked.Answering = false;
            }

            throw;
        }

        lock (_lock)
        {
            // The approval may have been denied while the reply was on its way.
            if (_asked != asked)
            {
                return;
            }

            _asked = null;
            MarkEntry(asked.EntryId, status);
            Publish(new ApprovalResolved(Id, requestId, status));
            SetStatus(AgentConversationStatus.Working);
        }

        // The queue stalls while an approval is asked, so clearing it here lets the next request
        // be decided.
        await DecideRequestsAsync();

        // A decline's reason is sent on as the next input.
        if (!decision.Allow && !string.IsNullOrWhiteSpace(decision.Message))
        {
            await DeliverAsync(decision.Message, ct);
        }
    }

    public Task SetPermissionModeAsync(AgentPermissionMode mode, CancellationToken ct = default)
    {
        // The policies Codex is asked with travel on a turn, not on the conversation, so the new mode
        // takes effect from the next one.
        lock (_lock)
        {
            ThrowIfEnded();
            PermissionMode = mode;
        }

        return Task.CompletedTask;
    }

    public Task SetModelAsync(AgentModel model, CancellationToken ct = default)
    {
        // The model travels on a turn too, so it takes effect from the next one.
        lock (_lock)
        {
            ThrowIfEnded();
            if (model.Provider != AgentModelProvider.Codex)
            {
                throw new ArgumentException($"{model.DisplayName} is a {model.Provider} model, not a Codex one.", nameof(model));
            }

            Model = model;
        }

        return Task.CompletedTask;
    }

    public async Task InterruptAsync(CancellationToken ct = default)
    {
        // Serialized with sends, so the turn named is the current one.
        await _turnRequests.WaitAsync(ct);
        try
        {
            string turnId;
            ICodexAppServer server;
            lock (_lock)
            {
                turnId = _turnId;
                server = _server;
            }

            if (turnId is null)
            {
                return;
            }

            try
            {
                await server.RequestAsync("turn/interrupt", new { threadId = SessionId, turnId }, ct);
            }
            catch (CodexRpcException exception)
            {
                // The turn ended before the interrupt reached it. There is nothing left to stop.
                _logger.LogDebug(exception, "Conversation {ConversationId} had no turn left to interrupt", Id);
            }
        }
        finally
        {
            _turnRequests.Release();
        }
    }

    public AgentEntry AddNote(string text)
    {
        var entry = CodexEntryMapper.Note(text, DateTimeOffset.UtcNow);
        lock (_lock)
        {
            ThrowIfEnded();
            AddEntry(entry);
        }

        return entry;
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Set first, so the exit the stop causes ends the conversation as stopped rather than failed.
        Volatile.Write(ref _stopRequested, 1);
        try
        {
            await CurrentServer().StopAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // The caller gave up waiting; a pending restart is still ended.
            await EndRestartAsync();
            throw;
        }
        catch
        {
            // Only when stopping never reached the process, so the running server still ends the
            // conversation when it gets there itself.
            Volatile.Write(ref _stopRequested, 0);
            throw;
        }

        await EndRestartAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // The process leaves with the conversation, and its exit is recorded as stopped.
        Volatile.Write(ref _stopRequested, 1);
        // Cancels a restart's start or resume that is in progress, before the current server is
        // stopped.
        await _stopping.CancelAsync();
        // Read after the cancel. A restart that swapped servers before that point is handled by
        // its own StopRequested check.
        var server = CurrentServer();
        try
        {
            await server.StopAsync();
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Stopping the Codex app server during disposal failed");
        }

        await server.DisposeAsync();
        // The loop writes the exit and ending events, so it is awaited before the channel is
        // completed.
        await _loop;

        _events.Writer.TryComplete();
    }

    /// <summary>
    /// Ends the pending restart, if one is pending. Cancelling it resolves the wait that would
    /// otherwise hold a winding-down conversation open. A no-op once it has already completed.
    /// </summary>
    async Task EndRestartAsync()
    {
        // Cancelling makes a restart still starting or resuming fail and end the conversation,
        // which completes Done and lets the await below return.
        await _stopping.CancelAsync();
        Task restart;
        lock (_lock)
        {
            restart = _restart?.Done.Task;
        }

        if (restart is not null)
        {
            await restart;
        }
    }

    async Task DeliverAsync(string text, CancellationToken ct)
    {
        await _turnRequests.WaitAsync(ct);
        try
        {
            string turnId;
            ICodexAppServer server;
            lock (_lock)
            {
                turnId = _turnId;
                server = _server;
            }

            // Text goes to the running turn if there is one. With no current turn, or a steer that
            // did not land, it starts a new turn.
            if (turnId is null || !await TrySteerAsync(server, turnId, text, ct))
            {
                await StartTurnAsync(text, ct);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetStatus(AgentConversationStatus.Errored, $"Could not send the message: {exception.Message}");
            throw;
        }
        finally
        {
            _turnRequests.Release();
        }
    }

    /// <summary>
    /// Adds the text to the turn Codex is already running, where it is read at the turn's next step,
    /// and returns whether that delivered it.
    /// </summary>
    async Task<bool> TrySteerAsync(ICodexAppServer server, string turnId, string text, CancellationToken ct)
    {
        try
        {
            // The result carries only the turn's id, which this side already has.
            await server.RequestAsync("turn/steer", new
            {
                threadId = SessionId,
                expectedTurnId = turnId,
                input = Input(text)
            }, ct);
            return true;
        }
        catch (CodexRpcException exception) when (exception.Code != ServerExited)
        {
            // Codex refused the text for the turn, so it starts a new one instead.
            _logger.LogDebug(exception, "Conversation {ConversationId} had its steer of turn {TurnId} refused, so the text starts a new turn", Id, turnId);
            return false;
        }
        catch (Exception exception) when (exception is not OperationCanceledException && Replaced(server))
        {
            // The server was replaced while the steer was in flight, so the text starts a new turn on
            // its replacement.
            _logger.LogDebug(exception, "Conversation {ConversationId} lost its steer of turn {TurnId} to a restart, so the text starts a new turn", Id, turnId);
            return false;
        }
    }

    async Task StartTurnAsync(string text, CancellationToken ct)
    {
        var server = await ClaimTurnStartAsync(ct);
        try
        {
            await server.RequestAsync("turn/start", TurnParameters(text), ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            && CodexProcessFailure.TryClaimStart(exception, server, StartedUnanswered, out var failed))
        {
            // The process failed while the start was unanswered: nothing will confirm the turn, so
            // the conversation would otherwise wait forever.
            SetStatus(AgentConversationStatus.Errored, $"Could not send the message: {failed.Message}");
            throw failed;
        }
        catch (CodexRpcException exception) when (exception.Code == ServerExited)
        {
            // The pipe closed while the start was unanswered.
            SetStatus(AgentConversationStatus.Errored, $"Could not send the message: {exception.Message}");
            throw;
        }
        finally
        {
            (AgentConversationStatus Status, string Error)? ended;
            // Reset in finally, so a start that throws cannot leave the conversation marked as
            // starting, which would hold back every later restart.
            lock (_lock)
            {
                _turnStarting = false;
                ended = _endedWhileStarting;
                _endedWhileStarting = null;
            }

            // A turn that ended while this one was being started left its status here for this send
            // to settle.
            if (ended is not null && ended.Value.Status != AgentConversationStatus.Ended)
            {
                if (ended.Value.Status == AgentConversationStatus.Errored)
                {
                    AddEntry(CodexEntryMapper.Error(ended.Value.Error, DateTimeOffset.UtcNow));
                }

                SetStatus(ended.Value.Status, ended.Value.Error);
            }
        }
    }

    /// <summary>
    /// Whether the turn being started is no longer marked as starting while the conversation is still
    /// going.
    /// </summary>
    bool StartedUnanswered()
    {
        lock (_lock)
        {
            return !_turnStarting && Status != AgentConversationStatus.Ended;
        }
    }

    /// <summary>
    /// Claims the right to start a turn, waiting out a pending restart first. The claim and the
    /// server it is made on are taken under one lock acquisition.
    /// </summary>
    async Task<ICodexAppServer> ClaimTurnStartAsync(CancellationToken ct)
    {
        while (true)
        {
            Task restart;
            lock (_lock)
            {
                ThrowIfEnded();
                if (_restart is null)
                {
                    _turnStarting = true;
                    _endedWhileStarting = null;
                    return _server;
                }

                restart = _restart.Done.Task;
            }

            // The loop re-checks under the lock, because the conversation may have ended or
            // another restart may be pending by the time this one finishes.
            await restart.WaitAsync(ct);
        }
    }

    object TurnParameters(string text) => new
    {
        threadId = SessionId,
        input = Input(text),
        model = CodexConversationFactory.ModelId(Model),
        effort = _options.Effort is { } effort ? CodexEfforts.ToCodexValue(effort) : null,
        approvalPolicy = CodexPermissionModes.ToApprovalPolicy(PermissionMode),
        sandboxPolicy = CodexPermissionModes.ToSandboxPolicy(PermissionMode, _options.AdditionalDirectories)
    };

    object ResumeParameters() => CodexConversationFactory.ThreadParameters(_options with
    {
        ResumeSessionId = SessionId,
        PermissionMode = PermissionMode,
        Model = Model
    });

    static object[] Input(string text) => new object[] { new { type = "text", text } };

    Task _loop = Task.CompletedTask;

    /// <summary>The server the conversation is currently serving.</summary>
    ICodexAppServer CurrentServer()
    {
        lock (_lock)
        {
            return _server;
        }
    }

    /// <summary>
    /// Whether a restart is pending or has already taken the process from <paramref name="server"/>.
    /// </summary>
    bool Replaced(ICodexAppServer server)
    {
        lock (_lock)
        {
            return _restart is not null || _server != server;
        }
    }

    async Task RunLoopAsync()
    {
        var server = CurrentServer();
        while (true)
        {
            var restart = await ReadAsync(server);
            if (restart is null)
            {
                // Observed rather than read off a completed task, or the exit would be missed whenever
                // the read lost the race to it.
                int? exitCode;
                try
                {
                    exitCode = await server.Exited;
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Conversation {ConversationId} exit could not be observed", Id);
                    exitCode = null;
                }

                // The stream may close while the process group is still running, so it is stopped.
                try
                {
                    await server.StopAsync(CancellationToken.None);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "Conversation {ConversationId} could not stop the Codex app server's process group", Id);
                }

                HandleExit(server, exitCode);
                return;
            }

            var next = await RestartAsync(server, restart);
            if (next is null)
            {
                return;
            }

            server = next;
        }
    }

    async Task<Restart> ReadAsync(ICodexAppServer server)
    {
        try
        {
            await foreach (var message in server.Messages.ReadAllAsync())
            {
                try
                {
                    await HandleMessageAsync(server, message);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Conversation {ConversationId} failed to handle a {MessageType}", Id, message.GetType().Name);
                }

                // Checked after every message, so the old server's remaining messages are not read
                // once a completion has scheduled its restart.
                lock (_lock)
                {
                    if (_restart is { } restart)
                    {
                        return restart;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Conversation {ConversationId} message loop ended unexpectedly", Id);
        }

        return null;
    }

    /// <summary>
    /// Replaces a server an interrupted turn left a command running under and resumes the thread on
    /// the replacement, returning it, or null once the conversation has ended instead.
    /// </summary>
    async Task<ICodexAppServer> RestartAsync(ICodexAppServer old, Restart restart)
    {
        _logger.LogInformation("Conversation {ConversationId} is restarting Codex to stop a command an interrupted turn left running", Id);

        ICodexAppServer next = null;
        try
        {
            // The old process is stopped before the replacement starts, so the command it left
            // running is gone before the thread is resumed.
            await RetireAsync(old);

            next = await _startServer(_stopping.Token);
            lock (_lock)
            {
                _server = next;
                ReportStarted(next);
            }

            // A stop may have reached the old server before the replacement was swapped in,
            // leaving the new one running. Failing here retires it and ends the conversation as
            // stopped.
            if (StopRequested)
            {
                throw new OperationCanceledException("The conversation was stopped.");
            }

            await next.RequestAsync("thread/resume", ResumeParameters(), _stopping.Token);
        }
        catch (Exception exception)
        {
            if (!StopRequested)
            {
                _logger.LogError(exception, "Conversation {ConversationId} could not restart Codex after an interrupted command", Id);
            }

            if (next is not null)
            {
                await RetireAsync(next);
            }

            // Also reached when a stop cancelled the start or resume. End leaves out the error
            // entry while a stop is requested.
            End(NoExitCode, $"Could not restart Codex: {exception.Message}");
            // Completed even on failure, so waiters in ClaimTurnStartAsync and EndRestartAsync
            // wake. Claimers then throw from ThrowIfEnded.
            restart.Done.TrySetResult();
            return null;
        }

        lock (_lock)
        {
            // Cleared under the lock before Done completes, so a woken claimer finds no restart
            // and starts its turn on the new server.
            _restart = null;
            AddEntry(CodexEntryMapper.Note(RestartNote, DateTimeOffset.UtcNow));
            // The status the interrupted turn ended with, held back until now. It becomes
            // WaitingForApproval if an approval is outstanding.
            SetStatus(restart.Status, restart.Error);
        }

        restart.Done.TrySetResult();
        return next;
    }

    async Task RetireAsync(ICodexAppServer server)
    {
        try
        {
            await server.StopAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Conversation {ConversationId} could not stop a Codex app server, so it is disposed as it is", Id);
        }

        try
        {
            await server.DisposeAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Conversation {ConversationId} could not dispose a Codex app server", Id);
        }

        // Only an exit that has already happened is reported with its code.
        var exitCode = await ExitCodeOfAsync(server);
        lock (_lock)
        {
            ReportExited(server, exitCode);
        }
    }

    async Task<int?> ExitCodeOfAsync(ICodexAppServer server)
    {
        if (!server.Exited.IsCompleted)
        {
            return null;
        }

        try
        {
            return await server.Exited;
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Conversation {ConversationId} could not read a retired Codex app server's exit code", Id);
            return null;
        }
    }

    void ReportStarted(ICodexAppServer server)
    {
        var process = AgentProcess.From(server.Process, AgentProcessRole.AppServer, AgentProcessTag.Of(Id));
        _processes = _processes.Add(process);
        Publish(new ProcessStarted(Id, process));
    }

    void ReportExited(ICodexAppServer server, int? exitCode)
    {
        var process = AgentProcess.From(server.Process, AgentProcessRole.AppServer, AgentProcessTag.Of(Id));
        _processes = _processes.Remove(process);
        Publish(new ProcessExited(Id, process, exitCode));
    }

    async Task HandleMessageAsync(ICodexAppServer server, CodexMessage message)
    {
        switch (message)
        {
            case CodexTurnStarted started:
                HandleTurnStarted(started.Turn);
                break;
            case CodexTurnCompleted completed:
                HandleTurnCompleted(completed.Turn);
                await DecideRequestsAsync();
                break;
            case CodexItemStarted started:
                HandleItem(started.Item, completed: false);
                break;
            case CodexItemCompleted completed:
                HandleItem(completed.Item, completed: true);
                break;
            case CodexAgentMessageDelta delta:
                HandleDelta(delta);
                break;
            case CodexTokenUsageUpdated usage:
                HandleTokenUsage(usage.Total);
                break;
            case CodexMcpServerStartupStatus status:
                HandleServerStatus(status);
                break;
            case CodexCommandApprovalRequest command:
                await HandleApprovalRequestAsync(new ApprovalRequest(
                    server, command, command.TurnId, command.ItemId, RequestIdOf(command)));
                break;
            case CodexFileChangeApprovalRequest edit:
                await HandleApprovalRequestAsync(new ApprovalRequest(
                    server, edit, edit.TurnId, edit.ItemId, edit.ItemId));
                break;
            case CodexServerRequest request:
                await RejectAsync(server, request);
                break;
        }
    }

    void HandleTurnStarted(CodexTurn turn)
    {
        lock (_lock)
        {
            _turnStarting = false;
            _turnId = turn.Id;
            SetStatus(AgentConversationStatus.Working);
        }
    }

    void HandleTurnCompleted(CodexTurn turn)
    {
        lock (_lock)
        {
            // A completion for a turn other than the current one is stale. A completion of the current
            // turn while a start is still unanswered leaves its status for that start to settle.
            var superseded = _turnId is not null && _turnId != turn.Id;
            var starting = false;
            if (_turnId == turn.Id)
            {
                _turnId = null;
                starting = _turnStarting;
            }
            else if (_turnId is null)
            {
                // With no current turn this completion cannot belong to a start still awaiting its
                // opening here, so the starting mark is dropped.
                _turnStarting = false;
            }

            // Only an interrupt can leave a command running afterwards.
            var leftRunning = turn.Status == InterruptedTurn && _openCommands.Any(CouldHaveStarted);

            // A stale turn loses only its own approvals. The current turn's end drops every queued
            // and asked approval.
            var deniedAsked = DenyApprovals(superseded ? turn.Id : null);

            // The status this turn ends with.
            var status = AgentConversationStatus.Idle;
            string error = null;
            switch (turn.Status)
            {
                case CompletedTurn:
                    UpdateUsage(Usage with { Turns = Usage.Turns + 1 });
                    AddEntry(CodexEntryMapper.Usage(Usage, DateTimeOffset.UtcNow));
                    break;
                case FailedTurn:
                    error = turn.Error?.Message ?? "The turn failed.";
                    AddEntry(CodexEntryMapper.Error(error, DateTimeOffset.UtcNow));
                    status = AgentConversationStatus.Errored;
                    break;
                default:
                    // An or rather than an assignment, so a flag an earlier interrupt set but
                    // could not act on (a start was unanswered) survives a later completion that
                    // left nothing running.
                    _commandLeftRunning |= leftRunning;
                    CloseOpenItems();
                    break;
            }

            // The status is held back until the restart that stops the command has run.
            if (!superseded && _commandLeftRunning && !_turnStarting)
            {
                _commandLeftRunning = false;
                // Setting this makes ReadAsync hand the restart to the loop after the current
                // message. Until Done completes, ClaimTurnStartAsync waits on it instead of
                // starting a turn on the server about to be retired.
                _restart = new Restart(status, error);
                SetStatus(AgentConversationStatus.Working);
                return;
            }

            if (starting)
            {
                // The send that is starting a turn settles this status in its finally block. Until
                // then the conversation shows as Working.
                _endedWhileStarting = (status, error);
                SetStatus(AgentConversationStatus.Working);
                return;
            }

            if (!superseded)
            {
                SetStatus(status, error);
            }
            else
            {
                // The turn that replaced this one owns the status, unless the approval asked of the
                // host has just been denied.
                if (deniedAsked)
                {
                    SetStatus(AgentConversationStatus.Working);
                }
            }
        }
    }

    void HandleTokenUsage(CodexTokenUsage total)
    {
        // The totals are read as they stand.
        lock (_lock)
        {
            UpdateUsage(Usage with
            {
                InputTokens = total.InputTokens,
                OutputTokens = total.OutputTokens
            });
        }
    }

    void HandleItem(CodexThreadItem item, bool completed)
    {
        var now = DateTimeOffset.UtcNow;
        var mapped = CodexEntryMapper.FromItem(item, completed, now);
        if (mapped is null)
        {
            if (item is CodexUnknownItem unknown)
            {
                _logger.LogDebug("Conversation {ConversationId} ignored an item of unknown type {ItemType}", Id, unknown.Type);
            }

            return;
        }

        lock (_lock)
        {
            var existing = FindOpenEntry(item.Id);
            if (existing is null)
            {
                AddEntry(mapped);
            }
            else
            {
                // An update without an approval status keeps the one the entry already has.
                ReplaceEntry(existing with
                {
                    Contents = mapped.Contents,
                    IsComplete = mapped.IsComplete,
                    ApprovalStatus = mapped.ApprovalStatus is AgentApprovalStatus.None
                        ? existing.ApprovalStatus
                        : mapped.ApprovalStatus
                });
            }

            if (!completed)
            {
                // The existing entry's id is kept, so later updates and deltas replace the same
                // entry.
                _openItems[item.Id] = (existing ?? mapped).Id;
                if (item is CodexCommandExecutionItem)
                {
                    _openCommands.Add(item.Id);
                }

                return;
            }

            _openItems.Remove(item.Id);
            _openCommands.Remove(item.Id);

            var result = CodexEntryMapper.ResultOf(item, now);
            if (result is not null)
            {
                AddEntry(result);
            }
        }
    }

    void HandleDelta(CodexAgentMessageDelta delta)
    {
        lock (_lock)
        {
            var existing = FindOpenEntry(delta.ItemId);
            if (existing is not null)
            {
                ReplaceEntry(CodexEntryMapper.WithDelta(existing, delta.Delta));
            }
        }
    }

    void HandleServerStatus(CodexMcpServerStartupStatus status)
    {
        if (!string.Equals(status.Status, FailedServer, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Each failed server is recorded once.
        lock (_lock)
        {
            if (_failedServers.Add(status.Name))
            {
                AddEntry(CodexEntryMapper.ServerFailed(status.Name, status.Error, DateTimeOffset.UtcNow));
            }
        }
    }

    async Task RejectAsync(ICodexAppServer server, CodexServerRequest request)
    {
        // None of these has a seat in the shared API, and an unanswered request would hold the turn
        // that made it.
        _logger.LogDebug("Conversation {ConversationId} rejected unsupported server request {Method}", Id, request.Method);
        await server.RespondWithErrorAsync(request.Id,
            $"This client does not support {request.Method}.");
    }

    /// <summary>
    /// The approval id is used when Codex sends one, otherwise the item id.
    /// </summary>
    static string RequestIdOf(CodexCommandApprovalRequest request) =>
        string.IsNullOrEmpty(request.ApprovalId) ? request.ItemId : request.ApprovalId;

    /// <summary>
    /// Queues a call's approval until it is its turn to be looked at, so that no two are asked about at
    /// once.
    /// </summary>
    async Task HandleApprovalRequestAsync(ApprovalRequest request)
    {
        lock (_lock)
        {
            _approvalRequests.Add(request);
        }

        await DecideRequestsAsync();
    }

    async Task DecideRequestsAsync()
    {
        lock (_lock)
        {
            // Only one decider runs at a time. Calls that arrive meanwhile return, and the running
            // loop picks up what they queued.
            if (_deciding)
            {
                return;
            }

            _deciding = true;
        }

        while (true)
        {
            var request = NextRequest();
            if (request is null)
            {
                return;
            }

            try
            {
                await DecideAsync(request);
            }
            catch (Exception exception)
            {
                // Taken off the queue so a request that keeps failing is not retried forever.
                TryTake(request);
                _logger.LogError(exception, "Conversation {ConversationId} failed to decide approval request {RequestId}", Id, request.RequestId);
                SetStatus(AgentConversationStatus.Errored, $"Could not answer Codex's request: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// The request next to be decided, once nothing is asked of the host. Clears the deciding flag
    /// when there is none.
    /// </summary>
    ApprovalRequest NextRequest()
    {
        lock (_lock)
        {
            if (_asked is null && _approvalRequests.Count > 0)
            {
                // Requests are decided in arrival order, one at a time, and only while nothing is
                // asked of the host.
                return _approvalRequests[0];
            }

            _deciding = false;
            return null;
        }
    }

    /// <summary>
    /// Takes the request off the front of the queue, returning whether it was still there.
    /// </summary>
    bool TryTake(ApprovalRequest request)
    {
        lock (_lock)
        {
            if (_approvalRequests.Count == 0 || !ReferenceEquals(_approvalRequests[0], request))
            {
                return false;
            }

            _approvalRequests.RemoveAt(0);
            return true;
        }
    }

    async Task DecideAsync(ApprovalRequest request)
    {
        // The approval is described from the call the item started with.
        AgentEntry entry;
        lock (_lock)
        {
            entry = FindOpenEntry(request.ItemId);
        }

        var call = entry?.Contents.OfType<FunctionCallContent>().FirstOrDefault();

        // A request for an item with no open entry, or whose call carries no raw JSON start, has
        // nothing to describe.
        if (call?.RawRepresentation is not JsonElement started)
        {
            // The item is not running, so there is nothing to approve.
            if (!TryTake(request))
            {
                return;
            }

            _logger.LogDebug("Conversation {ConversationId} was asked to approve item {ItemId}, which is not running", Id, request.ItemId);
            // The error goes to the server that asked, which may no longer be the one the
            // conversation is serving.
            await request.Server.RespondWithErrorAsync(request.Wire.Id,
                $"No item {request.ItemId} is running, so there is nothing to approve.");
            return;
        }

        var pending = Describe(request, call, started);
        var status = Decide(request, pending.Tool);

        lock (_lock)
        {
            // The request may have been denied while it was being decided.
            if (!TryTake(request))
            {
                return;
            }

            if (status is not AgentApprovalStatus.None)
            {
                MarkEntry(entry.Id, status);
            }

            if (status is AgentApprovalStatus.Pending)
            {
                _asked = new AskedApproval(request, pending, entry.Id);
                SetStatus(AgentConversationStatus.WaitingForApproval);
                Publish(new ApprovalRequested(Id, pending));
                return;
            }
        }

        // Replies outside the lock. None, Denied and AutoApproved are answered at once, to the
        // server that asked.
        await ReplyAsync(request, status, CancellationToken.None);
    }

    /// <summary>
    /// Codex's request as the pending approval the host sees, under Codex's request id.
    /// </summary>
    static PendingApproval Describe(ApprovalRequest request, FunctionCallContent call, JsonElement started)
    {
        if (request.Wire is CodexCommandApprovalRequest command)
        {
            var input = CodexEntryMapper.AskedShellInput(started, command.Command, command.Cwd, command.Reason);
            var asked = CodexEntryMapper.ToolCall(request.ItemId, CodexEntryMapper.ShellTool, input);
            return new PendingApproval(request.RequestId, asked, input, IsQuestion: false)
            {
                Tool = new AgentToolRequest(CodexEntryMapper.ShellTool, input, AgentToolKind.Shell,
                    CodexEntryMapper.CommandOf(input))
            };
        }

        var edit = (CodexFileChangeApprovalRequest)request.Wire;
        var patchInput = CodexEntryMapper.AskedPatchInput(started, edit.GrantRoot, edit.Reason);
        return new PendingApproval(request.RequestId, call, patchInput, IsQuestion: false)
        {
            Tool = new AgentToolRequest(CodexEntryMapper.PatchTool, patchInput, AgentToolKind.Write)
        };
    }

    /// <summary>
    /// Decides without asking when it can: Plan denies, a mode that already lets the call run lets it,
    /// and the evaluator may approve it. Anything else waits for whoever asked.
    /// </summary>
    AgentApprovalStatus Decide(ApprovalRequest request, AgentToolRequest tool)
    {
        var mode = PermissionMode;
        if (mode == AgentPermissionMode.Plan)
        {
            return AgentApprovalStatus.Denied;
        }

        if (LetsRun(mode, request, tool))
        {
            // None leaves the entry unmarked, since it is not a decision about this call but the
            // mode letting it run.
            return AgentApprovalStatus.None;
        }

        var context = new AgentToolApprovalContext(_options.WorkingDirectory, mode, AgentModelProvider.Codex);
        if (Approves(tool, context))
        {
            return AgentApprovalStatus.AutoApproved;
        }

        return AgentApprovalStatus.Pending;
    }

    /// <summary>
    /// Whether the mode already lets the call run. Auto lets every command run; an edit runs under
    /// Auto or a mode Codex accepts edits under, as long as it stays inside the workspace.
    /// </summary>
    bool LetsRun(AgentPermissionMode mode, ApprovalRequest request, AgentToolRequest tool) =>
        request.Wire is CodexFileChangeApprovalRequest edit
            ? (mode == AgentPermissionMode.Auto || CodexPermissionModes.AcceptsEditsItself(mode))
              && StaysInside(edit, tool.Input)
            : mode == AgentPermissionMode.Auto;

    /// <summary>
    /// Whether every path the edit changes is absolute, already normalized and one the workspace lets
    /// be changed. An edit that asks for a grant root never does.
    /// </summary>
    bool StaysInside(CodexFileChangeApprovalRequest edit, JsonElement input)
    {
        if (edit.GrantRoot is null)
        {
            var paths = CodexEntryMapper.ChangedPaths(input);
            // An empty or unreadable set of paths does not count as staying inside.
            if (paths is { Count: > 0 } && paths.All(path => IsCollapsed(path) && _workspace.CanChange(path)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the path is fully qualified and already in its normalized form.
    /// </summary>
    static bool IsCollapsed(string path)
    {
        try
        {
            // For example, "/a/b/../c" normalizes to "/a/c" and is refused, and a relative path
            // fails the first test.
            return Path.IsPathFullyQualified(path) && Path.GetFullPath(path) == path;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or IOException)
        {
            // A path the platform refuses is not one the check can vouch for.
            return false;
        }
    }

    bool Approves(AgentToolRequest tool, AgentToolApprovalContext context)
    {
        try
        {
            // Only an explicit AutoApprove counts. Any other answer, or a throwing evaluator,
            // leaves the call for the host to decide.
            return _evaluator.Evaluate(tool, context) is AgentToolApprovalDecision.AutoApprove;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Conversation {ConversationId} could not ask the approval evaluator about a {Tool} call", Id, tool.Name);
            return false;
        }
    }

    Task ReplyAsync(ApprovalRequest request, AgentApprovalStatus status, CancellationToken ct) =>
        request.Server.RespondAsync(request.Wire.Id, new { decision = Allows(status) ? AcceptDecision : DeclineDecision }, ct);

    /// <summary>
    /// None is the mode letting the call run, so it is answered as accepted.
    /// </summary>
    static bool Allows(AgentApprovalStatus status) =>
        status is AgentApprovalStatus.None or AgentApprovalStatus.Approved or AgentApprovalStatus.AutoApproved;

    /// <summary>
    /// Drops the queued approvals of the given turn, or of every turn, and denies the one asked of the
    /// host if it belongs to them. Returns whether it did.
    /// </summary>
    bool DenyApprovals(string turnId)
    {
        // A null turn id drops every queued request.
        _approvalRequests.RemoveAll(request => turnId is null || request.TurnId == turnId);

        var asked = _asked;
        if (asked is null || (turnId is not null && asked.Request.TurnId != turnId))
        {
            return false;
        }

        _asked = null;
        MarkEntry(asked.EntryId, AgentApprovalStatus.Denied);
        Publish(new ApprovalResolved(Id, asked.Approval.RequestId, AgentApprovalStatus.Denied));

        return true;
    }

    void MarkEntry(Guid entryId, AgentApprovalStatus status)
    {
        var existing = _entries.FindLast(entry => entry.Id == entryId);
        if (existing is not null && existing.ApprovalStatus != status)
        {
            ReplaceEntry(existing with { ApprovalStatus = status });
        }
    }

    /// <summary>
    /// Closes every item Codex never completed, which is what an interrupted turn leaves them as.
    /// </summary>
    void CloseOpenItems()
    {
        var now = DateTimeOffset.UtcNow;
        var open = _openItems.Values.ToHashSet();
        _openItems.Clear();
        _openCommands.Clear();

        // _entries is immutable, so entries added inside the loop do not change the sequence being
        // walked.
        foreach (var entry in _entries.Where(entry => open.Contains(entry.Id)))
        {
            // A tool call gets an interrupted result; anything else is only marked complete.
            if (entry.ToolCallId is { } toolCallId)
            {
                // The call entry stays as it is, and an interrupted result is appended after it.
                AddEntry(CodexEntryMapper.Interrupted(toolCallId, now));
            }
            else if (!entry.IsComplete)
            {
                ReplaceEntry(entry with { IsComplete = true });
            }
        }
    }

    void HandleExit(ICodexAppServer server, int? leaderExitCode)
    {
        // An exit code that is unknown or could not be observed is reported as -1, which counts as
        // a failure.
        var code = leaderExitCode ?? NoExitCode;
        lock (_lock)
        {
            ReportExited(server, leaderExitCode);
            // Exit code zero ends the conversation without an error.
            End(code, code == 0 ? null : $"Codex exited with code {code}");
        }
    }

    void End(int exitCode, string failure)
    {
        lock (_lock)
        {
            _turnStarting = false;
            _turnId = null;
            DenyApprovals(null);

            var stopped = StopRequested;
            if (failure is not null && !stopped)
            {
                AddEntry(CodexEntryMapper.Error(failure!, DateTimeOffset.UtcNow));
                SetStatus(AgentConversationStatus.Errored, failure);
            }

            SetStatus(AgentConversationStatus.Ended);
            Publish(new ConversationEnded(Id, exitCode, stopped));

            // After this TryWrite fails, so events published later are dropped.
            _events.Writer.TryComplete();
        }
    }

    bool StopRequested => Volatile.Read(ref _stopRequested) == 1;

    /// <summary>
    /// Whether a command could have started: it is not waiting on an approval, and it was not denied.
    /// </summary>
    bool CouldHaveStarted(string itemId) =>
        _asked?.Request.ItemId != itemId
            && !_approvalRequests.Any(request => request.ItemId == itemId)
            && FindOpenEntry(itemId)?.ApprovalStatus is not AgentApprovalStatus.Denied;

    AgentEntry FindOpenEntry(string itemId)
    {
        if (!_openItems.TryGetValue(itemId, out var entryId))
        {
            return null;
        }

        return _entries.FindLast(entry => entry.Id == entryId);
    }

    void AddEntry(AgentEntry entry)
    {
        lock (_lock)
        {
            _entries = _entries.Add(entry);
            Publish(new EntryAdded(Id, entry));
        }
    }

    void ReplaceEntry(AgentEntry entry)
    {
        lock (_lock)
        {
            // The latest entry with the id is replaced. An id not found is appended instead.
            var index = _entries.FindLastIndex(existing => existing.Id == entry.Id);
            if (index < 0)
            {
                _entries = _entries.Add(entry);
            }
            else
            {
                _entries = _entries.SetItem(index, entry);
            }

            Publish(new EntryReplaced(Id, entry));
        }
    }

    void UpdateUsage(AgentUsage usage)
    {
        lock (_lock)
        {
            Usage = usage;
            Publish(new UsageChanged(Id, usage));
        }
    }

    void ThrowIfEnded()
    {
        if (Status == AgentConversationStatus.Ended)
        {
            throw new InvalidOperationException($"Conversation {Id} has ended.");
        }
    }

    void SetStatus(AgentConversationStatus status, string error = null)
    {
        lock (_lock)
        {
            if (Status == AgentConversationStatus.Ended)
            {
                return;
            }

            // Any attempt to show Working is turned into WaitingForApproval while the host owes an
            // answer, so callers need not check for it.
            if (status == AgentConversationStatus.Working && _asked is not null)
            {
                status = AgentConversationStatus.WaitingForApproval;
            }

            // The same status without an error is not republished. One with an error is published
            // even when unchanged.
            if (Status == status && error is null)
            {
                return;
            }

            Status = status;
            Publish(new StatusChanged(Id, status, error));
        }
    }

    void Publish(AgentConversationEvent evt) => _events.Writer.TryWrite(evt);

    /// <summary>
    /// A call Codex has paused to ask whether it should run.
    ///
    /// <paramref name="Server"/> is the process that asked: the answer has to reach that one rather
    /// than whichever one the conversation is serving by then.
    /// </summary>
    sealed record ApprovalRequest(ICodexAppServer Server, CodexServerRequest Wire, string TurnId, string ItemId, string RequestId);

    /// <summary>A restart the loop is to carry out, with the status the interrupted turn ended with.</summary>
    sealed class Restart(AgentConversationStatus status, string error)
    {
        public AgentConversationStatus Status { get; } = status;
        public string Error { get; } = error;
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>One approval asked of the host.</summary>
    sealed class AskedApproval(ApprovalRequest request, PendingApproval approval, Guid entryId)
    {
        public ApprovalRequest Request { get; } = request;
        public PendingApproval Approval { get; } = approval;

        /// <summary>The entry the call is recorded under, which carries the decision.</summary>
        public Guid EntryId { get; } = entryId;

        public bool Answering { get; set; }
    }
}
