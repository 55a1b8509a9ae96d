/*
 * Wraps an already launched Claude CLI process as an agent conversation. Start publishes the CLI
 * process and starts a background loop that reads the CLI's stream messages and turns them into
 * transcript entries, usage totals, background-task snapshots and status changes. The same loop
 * answers tool permission requests, either at once or by opening a single pending approval that
 * the caller answers through RespondToApprovalAsync. Callers send messages, change mode or model,
 * interrupt and stop through the public methods. All shared state lives in immutable values
 * swapped under one reentrant lock, and every change is published to an event channel with one
 * reader. When the stream ends, the loop records the exit, marks the conversation Ended and
 * completes the channel.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Aldania.Agents.Approvals;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.ClaudeCode;

/// <summary>
/// A conversation with a Claude Code CLI process, relaying its stream messages and tool requests.
/// </summary>
internal sealed partial class ClaudeCodeConversation : IAgentConversation, IAsyncDisposable
{
    /// <summary>The stream message subtype a non-interactive Claude CLI uses for a task-state snapshot.</summary>
    private const string BackgroundTasksChangedSubtype = "background_tasks_changed";

    /// <summary>A Claude Code task that is a command. The spelling belongs to the Claude CLI.</summary>
    private const string LocalBashTaskType = "local_bash";

    /// <summary>A Claude Code task that is a subagent. The spelling belongs to the Claude CLI.</summary>
    private const string LocalAgentTaskType = "local_agent";

    /// <summary>The control request subtype Claude Code uses to ask before running a tool.</summary>
    private const string CanUseToolSubtype = "can_use_tool";

    /// <summary>Claude Code's question tool, whose reply comes back inside the permission answer.</summary>
    private const string QuestionTool = "AskUserQuestion";

    /// <summary>Fixed text returned to Claude when it requests a control operation this host does not implement.</summary>
    private const string UnsupportedRequestMessage = "This host does not support this request.";

    /// <summary>Fixed text returned when Claude asks twice while one prompt is already open.</summary>
    private const string PendingApprovalDenyMessage = "Another tool request is already waiting for an answer.";

    private readonly IClaudeCliProcess _process;
    private readonly IAgentToolApprovalEvaluator _evaluator;
    private readonly string _hostServer;
    private readonly string _workingDirectory;
    private readonly ILogger<ClaudeCodeConversation> _logger;
    /// <summary>
    /// Built once from the launched process and tagged with the conversation id. Start adds it to
    /// the process list and HandleExit removes it again by equality.
    /// </summary>
    private readonly AgentProcess _cli;

    /// <summary>
    /// There are several writers because the message loop and the callers' threads both publish,
    /// but only one consumer reads. The channel is completed by HandleExit or DisposeAsync, and
    /// completing it a second time is harmless because TryComplete then just returns false.
    /// </summary>
    private readonly Channel<AgentConversationEvent> _events =
        Channel.CreateUnbounded<AgentConversationEvent>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

    /// <summary>
    /// Guards the entries, the pending approval, the answering claim, the status, the usage and the
    /// task list. A C# lock is reentrant, so the helpers that take it can be called from sections
    /// that already hold it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Starts out completed so that DisposeAsync can await it even when Start was never called.
    /// </summary>
    private Task _loop = Task.CompletedTask;
    private ImmutableList<AgentEntry> _entries;
    private ImmutableList<AgentBackgroundTask> _backgroundTasks = ImmutableList<AgentBackgroundTask>.Empty;
    private ImmutableList<AgentProcess> _processes = ImmutableList<AgentProcess>.Empty;
    /// <summary>
    /// At most one approval is open at a time. HandleToolRequestAsync denies any request that
    /// arrives while this is set.
    /// </summary>
    private PendingApproval _pending;
    /// <summary>
    /// Holds the request id whose answer is currently being written to the CLI. While it is set, a
    /// second RespondToApprovalAsync for the same request is rejected.
    /// </summary>
    private string _answering;
    /// <summary>
    /// These three ints are used as 0/1 flags through Interlocked and Volatile, so they can be read
    /// from other threads without taking the lock.
    /// </summary>
    private int _disposed;
    private int _stopRequested;
    private int _interruptRequested;

    /// <summary>Creates a conversation around an already launched process.</summary>
    /// <param name="id">The conversation's identifier.</param>
    /// <param name="process">The launched process.</param>
    /// <param name="evaluator">The built-in rules used to decide whether a tool needs asking.</param>
    /// <param name="workingDirectory">The directory the conversation works in.</param>
    /// <param name="permissionMode">The permission mode the process was launched with.</param>
    /// <param name="model">The model the process was launched with.</param>
    /// <param name="priorEntries">Entries from an earlier session of the same conversation.</param>
    /// <param name="hostServer">
    /// The server section of the host's MCP configuration, used to label the host's own tools well.
    /// </param>
    /// <param name="logger">The logger.</param>
    public ClaudeCodeConversation(
        Guid id,
        IClaudeCliProcess process,
        IAgentToolApprovalEvaluator evaluator,
        string workingDirectory,
        AgentPermissionMode permissionMode,
        AgentModel model,
        IReadOnlyList<AgentEntry>? priorEntries,
        string? hostServer,
        ILogger<ClaudeCodeConversation> logger)
    {
        Id = id;
        _process = process;
        _evaluator = evaluator;
        _hostServer = hostServer;
        _workingDirectory = workingDirectory;
        PermissionMode = permissionMode;
        Model = model;
        _logger = logger;
        _cli = AgentProcess.From(process.Process, AgentProcessRole.Cli, AgentProcessTag.Of(id));
        // Prior entries are copied into an immutable list, so a resumed conversation keeps its
        // earlier transcript.
        _entries = priorEntries is null ? ImmutableList<AgentEntry>.Empty : [..priorEntries];
    }

    public Guid Id { get; }

    public AgentConversationStatus Status { get; private set; }

    public string? SessionId { get; private set; }

    public PendingApproval? PendingApproval => _pending;

    public IReadOnlyList<AgentEntry> Entries => _entries;

    public bool HasBackgroundWork => _backgroundTasks.Count > 0;

    public IReadOnlyList<AgentBackgroundTask> BackgroundTasks => _backgroundTasks;

    public IReadOnlyList<AgentProcess> Processes => _processes;

    public AgentUsage Usage { get; private set; } = AgentUsage.Zero;

    public ChannelReader<AgentConversationEvent> Events => _events.Reader;

    public AgentPermissionMode PermissionMode { get; private set; }

    public AgentModel Model { get; private set; }

    internal void Start()
    {
        lock (_lock)
        {
            // The list is set and the event published under the lock, so observers see the event
            // in the same order as the state change.
            _processes = ImmutableList.Create(_cli);
            Publish(new ProcessStarted(Id, _cli));
        }
        // Runs outside the lock. RunLoopAsync runs synchronously until its first await, so
        // messages start being read from this point on.
        _loop = RunLoopAsync();
    }

    /// <summary>
    /// Adds the message to the transcript and writes it to the CLI. The turn is not awaited: the
    /// CLI's result message sets the status back to Idle or Errored.
    /// </summary>
    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // The user entry and the Working status are recorded before the write. If the write
            // fails, the entry stays in the transcript and the status becomes Errored.
            ThrowIfEnded();
            AddEntry(ClaudeEntryMapper.User(text, DateTimeOffset.UtcNow));
            SetStatus(AgentConversationStatus.Working);
        }

        try
        {
            await _process.SendUserMessageAsync(text, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded, so a cancelled send is rethrown without the status being
            // changed.
            SetStatus(AgentConversationStatus.Errored, $"Could not send the message: {ex.Message}");
            throw;
        }
    }

    public async Task RespondToApprovalAsync(
        string requestId,
        ApprovalDecision decision,
        CancellationToken ct = default)
    {
        PendingApproval pending;
        lock (_lock)
        {
            ThrowIfEnded();
            // A wrong id, no open approval, or an answer already in flight all throw. For example,
            // if two calls race for the same request, the second one finds _answering set and
            // throws.
            if (_pending is null || _pending.RequestId != requestId || _answering is not null)
            {
                throw new InvalidOperationException($"No approval is pending for request {requestId}.");
            }
            // Claims the request under the lock so that the CLI write can happen outside it.
            _answering = requestId;
            pending = _pending;
        }

        var status = decision.Allow ? AgentApprovalStatus.Approved : AgentApprovalStatus.Denied;
        try
        {
            // An allow sends the decision's updated input when there is one, otherwise the input
            // the tool originally asked with. A deny carries the decision's message.
            ClaudeControlResponseBody body = decision.Allow
                ? ClaudeControlResponseBody.Allow(decision.UpdatedInput ?? pending.Input)
                : ClaudeControlResponseBody.Deny(decision.Message);
            await _process.RespondToControlRequestAsync(requestId, body, ct);
        }
        catch
        {
            // Releases the claim when the write fails, so the approval stays pending and can be
            // answered again.
            lock (_lock) _answering = null;
            throw;
        }

        lock (_lock)
        {
            // HandleExit may have denied and cleared this approval while the write was in flight.
            // In that case nothing more is recorded or published.
            if (!ReferenceEquals(_pending, pending))
            {
                _answering = null;
                return;
            }
            _pending = null;
            _answering = null;
            // The transcript entry, the resolution event and the return to Working are done
            // together under one lock hold.
            EnsureToolEntry(pending.ToolCall.CallId, pending.ToolCall.Name, pending.Input, status);
            Publish(new ApprovalResolved(Id, requestId, status));
            SetStatus(AgentConversationStatus.Working);
        }
    }

    public async Task SetPermissionModeAsync(AgentPermissionMode mode, CancellationToken ct = default)
    {
        // The ended check holds the lock only briefly. The property changes only after the CLI has
        // accepted the new mode, so a failed call leaves the old mode in place.
        lock (_lock) ThrowIfEnded();
        await _process.SetPermissionModeAsync(ClaudePermissionModeMapping.ToClaude(mode), ct);
        PermissionMode = mode;
    }

    public async Task SetModelAsync(AgentModel model, CancellationToken ct = default)
    {
        lock (_lock) ThrowIfEnded();
        // Model is updated only after the CLI call succeeds, in the same way as the permission
        // mode.
        await _process.SetModelAsync(ClaudeCodeModels.ToCliModelId(model), ct);
        Model = model;
    }

    public Task InterruptAsync(CancellationToken ct = default)
    {
        // The CLI ends an interrupted turn with an error result, which is not an error here.
        Volatile.Write(ref _interruptRequested, 1);
        // The flag is set before the interrupt is sent, so it is already visible when the CLI's
        // result for the interrupted turn arrives.
        return _process.InterruptAsync(ct);
    }

    public AgentEntry AddNote(string text)
    {
        var entry = new AgentEntry
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.System,
            Contents = [new Microsoft.Extensions.AI.TextContent(text)],
            Timestamp = DateTimeOffset.UtcNow
        };
        lock (_lock)
        {
            ThrowIfEnded();
            AddEntry(entry);
        }
        return entry;
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Set before stopping, so that HandleExit treats the coming exit as requested rather than
        // as an error. It is cleared again if the stop fails, so a later unexpected exit is still
        // reported.
        Volatile.Write(ref _stopRequested, 1);
        try
        {
            await _process.StopAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Volatile.Write(ref _stopRequested, 0);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds. Any later call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        Volatile.Write(ref _stopRequested, 1);
        try
        {
            // Failures here are only logged, so that disposal still goes on to dispose the process
            // and wait for the loop.
            await _process.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stopping the Claude CLI during disposal failed");
        }
        await _process.DisposeAsync();
        // Waits for the loop, which runs HandleExit once the message stream ends. Completing the
        // channel afterwards does nothing if HandleExit already completed it.
        await _loop;
        _events.Writer.TryComplete();
    }

    private async Task RunLoopAsync()
    {
        try
        {
            // No token is passed, so the loop runs until the process's message channel completes
            // or throws.
            await foreach (var message in _process.Messages.ReadAllAsync())
            {
                try
                {
                    // A failure on one message is logged and the loop moves on to the next
                    // message.
                    await HandleMessageAsync(message);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Conversation {ConversationId} failed to handle a {MessageType}",
                        Id, message.GetType().Name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Conversation {ConversationId} message loop ended unexpectedly", Id);
        }

        int? exitCode;
        try
        {
            // An exit code that cannot be observed is passed on as null, which HandleExit treats
            // as -1.
            exitCode = await _process.Exited;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Conversation {ConversationId} exit could not be observed", Id);
            exitCode = null;
        }

        try
        {
            // Runs even after the process has exited; the warning below names its aim as stopping
            // the CLI's process group.
            await _process.StopAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Conversation {ConversationId} could not stop the Claude CLI's process group", Id);
        }

        HandleExit(exitCode);
    }

    private async Task HandleMessageAsync(ClaudeStreamMessage message)
    {
        // Any message with a new, non-empty session id replaces the stored one and announces the
        // change.
        if (!string.IsNullOrEmpty(message.SessionId) && message.SessionId != SessionId)
        {
            SessionId = message.SessionId;
            Publish(new SessionIdChanged(Id, message.SessionId));
        }

        // A main-turn message brings an Idle or Errored conversation back to Working. Statuses
        // such as WaitingForApproval and Ended are left as they are.
        if (StartsMainTurn(message))
        {
            SetStatusIf(
                AgentConversationStatus.Working,
                current => current is AgentConversationStatus.Idle or AgentConversationStatus.Errored);
        }

        switch (message)
        {
            case ClaudeAssistantStreamMessage assistant:
                HandleAssistant(assistant);
                break;
            case ClaudeUserStreamMessage user:
                foreach (var entry in ClaudeEntryMapper.FromToolResults(user, DateTimeOffset.UtcNow))
                {
                    AddEntry(entry);
                }
                break;
            // Only background_tasks_changed snapshots with a non-null task list match here. Other
            // system messages fall through unhandled.
            case ClaudeSystemStreamMessage { Subtype: BackgroundTasksChangedSubtype, Tasks: { } tasks }:
                SetBackgroundTasks(tasks.Select(ToBackgroundTask).ToImmutableList());
                break;
            case ClaudeResultStreamMessage result:
                HandleResult(result);
                break;
            case ClaudeErrorStreamMessage error:
                HandleError(error.Error?.Message ?? "The Claude CLI reported an error.");
                break;
            // This case must come before the general control-request case below. Otherwise
            // can_use_tool requests would be rejected as unsupported.
            case ClaudeControlRequestMessage { Request.Subtype: CanUseToolSubtype } control:
                await HandleToolRequestAsync(control);
                break;
            case ClaudeControlRequestMessage control:
                _logger.LogDebug(
                    "Conversation {ConversationId} rejected unsupported control request {Subtype}",
                    Id, control.Request.Subtype);
                // Every other control request gets an error reply instead of being left
                // unanswered.
                await _process.RespondToControlRequestWithErrorAsync(control.RequestId, UnsupportedRequestMessage);
                break;
        }
    }

    /// <summary>
    /// Whether this message is the start of a turn reported by the main conversation rather than a
    /// query run inside a tool on its behalf.
    /// </summary>
    /// <remarks>
    /// A non-interactive Claude CLI tags those inner turns with the identifier of the tool that
    /// started them.
    /// </remarks>
    private static bool StartsMainTurn(ClaudeStreamMessage message)
    {
        // Only assistant and user messages with no parent tool-use id count as main-turn messages.
        // Every other message type returns false.
        return message switch
        {
            ClaudeAssistantStreamMessage { ParentToolUseId: null } => true,
            ClaudeUserStreamMessage { ParentToolUseId: null } => true,
            _ => false
        };
    }

    /// <summary>Converts one Claude Code task's wire shape to neutral vocabulary at the boundary.</summary>
    private static AgentBackgroundTask ToBackgroundTask(ClaudeBackgroundTask task)
    {
        // Any task type other than the two known spellings maps to Other.
        var kind = task.TaskType switch
        {
            LocalBashTaskType => AgentBackgroundTaskKind.Command,
            LocalAgentTaskType => AgentBackgroundTaskKind.Agent,
            _ => AgentBackgroundTaskKind.Other
        };
        return new AgentBackgroundTask(task.TaskId, kind, task.Description);
    }

    /// <summary>
    /// Publishes the report only when it is not the snapshot already shown, so the host is asked to
    /// render anew exactly when something changed rather than once per turn.
    /// </summary>
    private void SetBackgroundTasks(ImmutableList<AgentBackgroundTask> tasks)
    {
        lock (_lock)
        {
            // Compares the old and new lists element by element with default equality. An
            // identical snapshot publishes nothing.
            if (_backgroundTasks.SequenceEqual(tasks)) return;
            _backgroundTasks = tasks;
            Publish(new BackgroundWorkChanged(Id, tasks.Count > 0, tasks));
        }
    }

    private void HandleAssistant(ClaudeAssistantStreamMessage message)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in ClaudeEntryMapper.FromAssistant(message, now))
        {
            lock (_lock)
            {
                // An assistant entry for a tool call that already exists, for example one created
                // earlier by a permission request, replaces that entry. It keeps the old entry's
                // id and approval status, so the recorded decision survives. Entries without a
                // tool call id are always appended.
                var existing = entry.ToolCallId is null ? null : FindToolEntry(entry.ToolCallId);
                if (existing is null)
                {
                    AddEntry(entry);
                    continue;
                }

                ReplaceEntry(entry with { Id = existing.Id, ApprovalStatus = existing.ApprovalStatus });
            }
        }

        // Token counts add up over every assistant message that reports usage. For example, 100
        // input tokens followed by 50 gives 150.
        if (message.Message.Usage is { } turnUsage)
        {
            UpdateUsage(Usage with
            {
                InputTokens = Usage.InputTokens + turnUsage.InputTokens,
                OutputTokens = Usage.OutputTokens + turnUsage.OutputTokens
            });
        }
    }

    private void HandleResult(ClaudeResultStreamMessage result)
    {
        // Cost is replaced by the reported total, or kept when the result has none. Turns are
        // added, and a missing NumTurns adds 0.
        UpdateUsage(Usage with
        {
            CostUsd = result.TotalCostUsd ?? Usage.CostUsd,
            Turns = Usage.Turns + (result.NumTurns ?? 0)
        });
        // The result entry is built with the usage that was just updated.
        AddEntry(ClaudeEntryMapper.FromResult(result, Usage, DateTimeOffset.UtcNow));

        // The exchange consumes the interrupt flag. An error result that follows an interrupt
        // therefore ends the turn as Idle instead of Errored.
        if (result.IsError && Interlocked.Exchange(ref _interruptRequested, 0) == 0)
        {
            SetStatus(AgentConversationStatus.Errored, result.Result ?? result.Subtype ?? "The turn ended with an error.");
        }
        else
        {
            // Clears the flag on every non-error ending as well, so an interrupt whose turn ended
            // normally cannot hide a later error.
            Volatile.Write(ref _interruptRequested, 0);
            SetStatus(AgentConversationStatus.Idle);
        }
    }

    private void HandleError(string message)
    {
        AddEntry(ClaudeEntryMapper.Error(message, DateTimeOffset.UtcNow));
        SetStatus(AgentConversationStatus.Errored, message);
    }

    /// <summary>
    /// A tool request either passes evaluation and is answered at once, or becomes a pending
    /// approval the embedding application answers.
    /// </summary>
    private async Task HandleToolRequestAsync(ClaudeControlRequestMessage control)
    {
        var request = control.Request;
        // Missing fields default to empty strings and an empty JSON object, so the classifier and
        // mapper always receive values.
        var toolName = request.ToolName ?? string.Empty;
        var toolUseId = request.ToolUseId ?? string.Empty;
        var input = request.Input ?? JsonSerializer.SerializeToElement(new { });

        var isQuestion = toolName == QuestionTool;

        bool hasPending;
        // Only this loop sets _pending, so checking it under the lock and answering outside the
        // lock cannot open a second approval.
        lock (_lock) hasPending = _pending is not null;
        if (hasPending)
        {
            await _process.RespondToControlRequestAsync(control.RequestId,
                ClaudeControlResponseBody.Deny(PendingApprovalDenyMessage));
            // A denied request is recorded in the transcript only when its tool-use id is known.
            if (toolUseId.Length > 0)
            {
                EnsureToolEntry(toolUseId, toolName, input, AgentApprovalStatus.Denied);
            }
            return;
        }

        var descriptor = ClaudeToolClassifier.Describe(toolName, input, _hostServer);
        var context = new AgentToolApprovalContext(_workingDirectory, PermissionMode, AgentModelProvider.ClaudeCode);

        // The question tool always goes to the caller, whatever the evaluator decides.
        if (!isQuestion && _evaluator.Evaluate(descriptor, context) is AgentToolApprovalDecision.AutoApprove)
        {
            await _process.RespondToControlRequestAsync(control.RequestId, ClaudeControlResponseBody.Allow(input));
            // The CLI is answered first, and then the entry is marked as auto-approved.
            EnsureToolEntry(toolUseId, toolName, input, AgentApprovalStatus.AutoApproved);
            return;
        }

        var pending = new PendingApproval(
            control.RequestId,
            ClaudeEntryMapper.ToolCall(toolUseId, toolName, input),
            input,
            isQuestion) { Tool = descriptor };

        // The pending approval, the entry, the status and the event are all set under one lock
        // hold, so an observer never sees some of them without the others.
        lock (_lock)
        {
            _pending = pending;
            EnsureToolEntry(toolUseId, toolName, input, AgentApprovalStatus.Pending);
            SetStatus(AgentConversationStatus.WaitingForApproval);
            Publish(new ApprovalRequested(Id, pending));
        }
    }

    /// <summary>
    /// Adds the assistant entry for a requested tool if none exists yet, or records its approval
    /// outcome on the one that does.
    /// </summary>
    private void EnsureToolEntry(string toolUseId, string toolName, JsonElement input, AgentApprovalStatus status)
    {
        lock (_lock)
        {
            // An empty tool-use id never matches an existing entry, so it always adds a new entry.
            var existing = toolUseId.Length == 0 ? null : FindToolEntry(toolUseId);
            if (existing is null)
            {
                AddEntry(ClaudeEntryMapper.ToolUse(toolUseId, toolName, input, status, DateTimeOffset.UtcNow));
            }
            else
            {
                ReplaceEntry(existing with { ApprovalStatus = status });
            }
        }
    }

    private void HandleExit(int? leaderExitCode)
    {
        lock (_lock)
        {
            _processes = _processes.Remove(_cli);
            Publish(new ProcessExited(Id, _cli, leaderExitCode));

            // An approval still open when the process exits is marked Denied in the transcript and
            // through the event. The CLI is not answered, because it has already exited.
            var pending = _pending;
            if (pending is not null)
            {
                EnsureToolEntry(pending.ToolCall.CallId, pending.ToolCall.Name, pending.Input, AgentApprovalStatus.Denied);
                Publish(new ApprovalResolved(Id, pending.RequestId, AgentApprovalStatus.Denied));
            }
            _pending = null;
            _answering = null;
        }

        // A null exit code becomes -1 and therefore counts as a failure.
        var code = leaderExitCode ?? -1;
        var stopRequested = Volatile.Read(ref _stopRequested) == 1;
        // An exit code of 0, or any code after a requested stop, adds no error. An unrequested
        // exit with a null code adds "Claude exited with code -1".
        if (code != 0 && !stopRequested)
        {
            var message = $"Claude exited with code {code}";
            AddEntry(ClaudeEntryMapper.Error(message, DateTimeOffset.UtcNow));
            SetStatus(AgentConversationStatus.Errored, message);
        }
        // Errored is published before Ended, because SetStatus ignores every change once the
        // status is Ended.
        SetStatus(AgentConversationStatus.Ended);
        // Clears any snapshot still shown. An event is published only if tasks were present.
        SetBackgroundTasks(ImmutableList<AgentBackgroundTask>.Empty);
        Publish(new ConversationEnded(Id, code, stopRequested));
        _events.Writer.TryComplete();
    }

    private AgentEntry FindToolEntry(string toolCallId)
    {
        // Takes the last match, so a later entry with the same call id wins.
        return _entries.LastOrDefault(entry =>
            entry.Role == AgentEntryRole.Assistant && entry.ToolCallId == toolCallId);
    }

    private void AddEntry(AgentEntry entry)
    {
        lock (_lock)
        {
            _entries = _entries.Add(entry);
            Publish(new EntryAdded(Id, entry));
        }
    }

    private void ReplaceEntry(AgentEntry entry)
    {
        lock (_lock)
        {
            // Matches by entry id, and appends the entry if no match is found. EntryReplaced is
            // published in both cases.
            var index = _entries.FindIndex(existing => existing.Id == entry.Id);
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

    private void UpdateUsage(AgentUsage usage)
    {
        lock (_lock)
        {
            Usage = usage;
            Publish(new UsageChanged(Id, usage));
        }
    }

    private void ThrowIfEnded()
    {
        // Callers hold the lock, so the status cannot change between this check and the caller's
        // next step.
        if (Status == AgentConversationStatus.Ended)
        {
            throw new InvalidOperationException($"Conversation {Id} has ended.");
        }
    }

    private void SetStatus(AgentConversationStatus status, string? error = null)
    {
        lock (_lock)
        {
            // Once Ended, the status never changes again. A repeat of the same status is dropped
            // unless it carries an error, so two Errored updates with messages are both published.
            if (Status == AgentConversationStatus.Ended || (Status == status && error is null)) return;
            Status = status;
            Publish(new StatusChanged(Id, status, error));
        }
    }

    private void SetStatusIf(AgentConversationStatus status, Func<AgentConversationStatus, bool> when)
    {
        lock (_lock)
        {
            // The check and the change happen in one lock hold, so the status cannot move between
            // them.
            if (when(Status)) SetStatus(status);
        }
    }

    private void Publish(AgentConversationEvent evt)
    {
        // The channel is unbounded, so this cannot fail while the conversation is live.
        _events.Writer.TryWrite(evt);
    }
}
