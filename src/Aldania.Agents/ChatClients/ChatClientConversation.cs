using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using Aldania.Agents.Approvals;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Aldania.Agents.ChatClients;

/// <summary>
/// Speaks to a chat model over HTTP. Unlike the agent engines it holds no process to lose:
/// <see cref="Status"/> reaches <see cref="AgentConversationStatus.Idle"/> between turns, and the
/// model sees the whole transcript on every call. Our own history is the conversation log.
/// </summary>
internal sealed partial class ChatClientConversation : IChatClientConversation
{
    /// <summary>
    /// A tool call the model was cut off inside. On Claude it arrives complete and is rejected;
    /// on a local model the arguments are half a JSON object and there is nothing to approve.
    /// It is always the last call of a reply, so nothing downstream may be invented for it.
    /// </summary>
    internal const string CutOffReason = "The reply was cut off before this call ran.";

    /// <summary>Said to the model in place of the result of an approval that was never answered.</summary>
    internal const string InterruptedReason = "Interrupted";

    /// <summary>
    /// Appended once when the history the model sees above is trimmed, so the user reading the
    /// transcript learns that what was actually sent is shorter. The model is told nothing: it cannot
    /// distinguish this note from content it wrote itself.
    /// </summary>
    internal const string HistoryTrimmedNote =
        "Earlier tool results were dropped from what the model sees, to fit its context window. " +
        "This transcript keeps everything.";

    private readonly IAgentChatClientFactory _clientFactory;
    private readonly string _systemPrompt;
    private readonly ILogger<ChatClientConversation> _logger;
    private readonly Channel<AgentConversationEvent> _events = Channel.CreateUnbounded<AgentConversationEvent>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private readonly Channel<CancellationTokenSource> _turns = Channel.CreateUnbounded<CancellationTokenSource>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private readonly object _lock = new();
    private readonly List<ChatMessage> _history;
    private readonly List<IChatClient> _ownedClients = [];
    private readonly HashSet<string> _alwaysAllowed;
    private readonly Queue<QueuedApproval> _approvals = new();
    private readonly ChatToolPolicy _policy;
    private readonly ChatRetryPolicy _retry;
    private ImmutableList<AgentProcess> _processes = [];
    private IChatClient _client;
    private IList<AITool> _turnTools;
    private ImmutableList<AgentEntry> _entries;
    private CancellationTokenSource? _turnCts;
    private int _rollbackTo;
    /// <summary>The assistant text entry still streaming into this call, if there is one.</summary>
    private Guid? _textEntryId;
    /// <summary>The model's id for the message that entry started from; a new id starts a new entry.</summary>
    private string? _textMessageId;
    private Task _loop = Task.CompletedTask;
    private readonly Lazy<Task> _end;
    private bool _endRequested;
    private bool _notedTrimThisTurn;
    private bool _interruptRequested;
    /// <summary>
    /// The turn's text entry left running when a surfaced failure rolled back a call that never
    /// produced a result, so the retry's words continue it. Once a call has a result, a new block of
    /// text is a fresh entry.
    /// </summary>
    private bool _reuseTextEntry;
    /// <summary>
    /// The dialog shown while a failed call waits out its backoff. The reason and the retry number
    /// together describe the wait, and are kept here so the note can be ended with what it ended with.
    /// </summary>
    private Guid? _retryNoteId;
    private string? _retryNoteReason;
    private int _retryNoteRetries;

    public ChatClientConversation(
        Guid id,
        IAgentChatClientFactory clientFactory,
        IChatClient client,
        ChatClientConversationOptions options,
        IAgentToolApprovalEvaluator evaluator,
        TimeProvider time,
        ILogger<ChatClientConversation> logger)
    {
        Id = id;
        _clientFactory = clientFactory;
        _systemPrompt = options.SystemPrompt;

        _alwaysAllowed = new(StringComparer.Ordinal);
        foreach (var tool in options.AlwaysAllowedTools ?? [])
            _alwaysAllowed.Add(tool);

        _policy = new(options.Tools ?? [], evaluator, options.WorkingDirectory, options.Model.Provider);
        _retry = new(time);
        _logger = logger;
        Model = options.Model;
        PermissionMode = options.PermissionMode;
        _ownedClients.Add(client);
        _client = Pipeline(client, options.Model);

        options.ProcessRelay?.Attach(new ProcessReports(this));

        _end = new(EndCoreAsync);

        var (history, entries) = ChatHistoryMapper.Rebuild(options.PriorEntries ?? []);
        _history = history;
        _entries = [.. entries];
    }

    public Guid Id { get; }

    public AgentConversationStatus Status { get; private set; }

    public string? SessionId => null;

    public AgentPermissionMode PermissionMode { get; private set; }

    public PendingApproval? PendingApproval { get; private set; }

    public IReadOnlyList<AgentEntry> Entries => _entries;

    public AgentUsage Usage { get; private set; } = AgentUsage.Zero;

    public bool HasBackgroundWork => false;

    public IReadOnlyList<AgentBackgroundTask> BackgroundTasks => [];

    public IReadOnlyList<AgentProcess> Processes => _processes;

    public IReadOnlyCollection<string> AlwaysAllowedTools
    {
        get { lock (_lock) return [.. _alwaysAllowed]; }
    }

    public ChannelReader<AgentConversationEvent> Events => _events.Reader;

    public AgentModel Model { get; private set; }

    /// <summary>Registers the turn runner. Called once, after construction, by the factory.</summary>
    internal void Start() => _loop = RunLoopAsync();

    public Task SendAsync(string text, CancellationToken ct = default)
    {
        lock (_lock)
        {
            ThrowIfEnded();
            // A chat model's history cannot take a user message between a call and its result, so
            // sending mid-turn is refused.
            if (Status is AgentConversationStatus.Working or AgentConversationStatus.WaitingForApproval)
                throw new InvalidOperationException(
                    $"Conversation {Id} is {Status}; a chat model cannot take a message mid-turn.");

            // Remember where the transcript ended so that any backward step below can blame the reply
            // it failed against and not the message it argued with. Read before the new message is
            // appended, where an unchanged transcript means the message itself was never sent.
            _rollbackTo = _history.Count;

            _history.Add(new ChatMessage(ChatRole.User, text));
            AddEntry(new AgentEntry
            {
                Id = Guid.NewGuid(),
                Role = AgentEntryRole.User,
                Contents = [new TextContent(text)],
                Timestamp = DateTimeOffset.UtcNow,
            });

            _turnTools = _policy.ToolsFor(PermissionMode);
            _notedTrimThisTurn = false;
            QueueTurn();
        }

        return Task.CompletedTask;
    }

    public Task RespondToApprovalAsync(string requestId, ApprovalDecision decision, CancellationToken ct = default)
    {
        lock (_lock)
        {
            ThrowIfEnded();
            var queued = TakePending(requestId, decision);

            // The saying may carry arguments the user edited, and the call we run is not the call
            // the model made. The result we owe the model stays tied to that call's id.
            var call = decision.Allow && decision.UpdatedInput is { } input
                ? new FunctionCallContent(queued.Call.CallId, queued.Call.Name, JsonSerializer.Deserialize<Dictionary<string, object?>>(input, AIJsonUtilities.DefaultOptions)!)
                : queued.Call;
            Resolve(queued, new ToolApprovalResponseContent(queued.Request.RequestId, decision.Allow, call) { Reason = decision.Message }, decision.Allow ? AgentApprovalStatus.Approved : AgentApprovalStatus.Denied);
            AdvanceApprovals();
        }

        return Task.CompletedTask;
    }

    public Task AllowAlwaysAsync(string requestId, CancellationToken ct = default)
    {
        lock (_lock)
        {
            ThrowIfEnded();
            var queued = TakePending(requestId, new ApprovalDecision(true, null));

            // A shell command is judged on what it says, so a standing rule for the tool would
            // un-gate every command the model ever writes.
            if (_policy.Describe(queued.Call).Kind != AgentToolKind.Shell)
                _alwaysAllowed.Add(queued.Call.Name);

            Resolve(queued, new ToolApprovalResponseContent(queued.Request.RequestId, true, queued.Call), AgentApprovalStatus.Approved);
            AdvanceApprovals();
        }

        return Task.CompletedTask;
    }

    public async Task SetModelAsync(AgentModel model, CancellationToken ct = default)
    {
        lock (_lock)
            ThrowIfEnded();

        // A pipeline is built around one provider's client, so switching provider is refused
        // before a client is opened.
        if (model.Provider != Model.Provider)
            throw new ArgumentException(
                $"{model.DisplayName} is a {model.Provider} model; this conversation runs on {Model.Provider}.",
                nameof(model));

        // Open before taking the lock: a factory call may be awaiting the network.
        var client = await _clientFactory.CreateAsync(model, ct);
        lock (_lock)
        {
            // If the conversation ended while the client was being opened, the new client is
            // disposed here because the end no longer disposes clients added after it.
            if (_endRequested)
            {
                client.Dispose();
                ThrowIfEnded();
            }

            // The previous client stays in the owned list so it is disposed at the end, because a
            // turn in flight may still be using it.
            _ownedClients.Add(client);
            _client = Pipeline(client, model);
            Model = model;
        }
    }

    public Task SetPermissionModeAsync(AgentPermissionMode mode, CancellationToken ct = default)
    {
        lock (_lock)
        {
            ThrowIfEnded();
            PermissionMode = mode;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the running call, or refuses the approval a call is waiting on. Either way every
    /// call the model asked for ends with a result it can read, so the history stays answerable.
    /// </summary>
    public Task InterruptAsync(CancellationToken ct = default)
    {
        CancellationTokenSource? turn = null;
        lock (_lock)
        {
            if (_endRequested)
                return Task.CompletedTask;

            // The state no longer exists by the time a denial has been delivered back through the
            // function-invocation loop, so the refusals are collected now rather than picked up there.
            if (Status == AgentConversationStatus.WaitingForApproval)
            {
                DenyQueued(InterruptedReason);
                SetStatus(AgentConversationStatus.Idle);
                return Task.CompletedTask;
            }

            if (Status != AgentConversationStatus.Working)
                return Task.CompletedTask;

            // The flag tells the attempt that the coming exception is an interrupt, since it may
            // arrive as a tool error and not a cancellation.
            _interruptRequested = true;
            turn = _turnCts;
        }

        // Cancelled outside the lock so continuations that run from the cancellation can take the
        // lock themselves.
        CancelQuietly(turn);
        return Task.CompletedTask;
    }

    public AgentEntry AddNote(string text)
    {
        var entry = new AgentEntry
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.System,
            Contents = [new TextContent(text)],
            Timestamp = DateTimeOffset.UtcNow,
        };

        lock (_lock)
        {
            ThrowIfEnded();
            AddEntry(entry);
        }

        return entry;
    }

    public Task StopAsync(CancellationToken ct = default) => _end.Value;

    /// <inheritdoc/>
    public async ValueTask DisposeAsync() => await _end.Value;

    private static void CancelQuietly(CancellationTokenSource? turn)
    {
        try
        {
            turn?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The turn ended between being read under the lock and being cancelled.
        }
    }

    private IChatClient Pipeline(IChatClient client, AgentModel model)
    {
        return new ChatClientBuilder(client)
            .UseFunctionInvocation(null, invoker =>
            {
                // So a model that asked for a directory that does not exist can be told which ones do.
                invoker.IncludeDetailedErrors = true;
                invoker.FunctionInvoker = InvokeToolAsync;
            })
            .Use(inner => new HistoryLimitingChatClient(inner, model.ContextWindow is { } window && window > 0 ? window : HistoryLimitingChatClient.DefaultContextWindow, NoteTrimmed))
            .Build();
    }

    /// <summary>
    /// Carries cancellation into a tool. A failure is wrapped as a tool error unless the call was
    /// cancelled, so the invocation loop reports cancellation as such.
    /// </summary>
    private static async ValueTask<object?> InvokeToolAsync(FunctionInvocationContext context, CancellationToken ct)
    {
        try
        {
            return await context.Function.InvokeAsync(context.Arguments, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            throw new AgentToolException(ex.Message, ex);
        }
    }

    /// <summary>
    /// One entry per turn, however many of its requests had to be trimmed to fit the history.
    /// </summary>
    private void NoteTrimmed()
    {
        lock (_lock)
        {
            // After the end has been requested, trimming notes are no longer added.
            if (_endRequested || _notedTrimThisTurn)
                return;

            _notedTrimThisTurn = true;
            AddEntry(new AgentEntry
            {
                Id = Guid.NewGuid(),
                Role = AgentEntryRole.System,
                Contents = [new TextContent(HistoryTrimmedNote)],
                Timestamp = DateTimeOffset.UtcNow,
            });
        }
    }

    private void QueueTurn()
    {
        _interruptRequested = false;
        // A new message is not a retry: the dialog from the last outage belongs to that outage.
        _retryNoteId = null;
        _turnCts = new CancellationTokenSource();
        SetStatus(AgentConversationStatus.Working);
        _turns.Writer.TryWrite(_turnCts);
    }

    private async Task RunLoopAsync()
    {
        await foreach (var cts in _turns.Reader.ReadAllAsync())
        {
            await RunTurnAsync(cts.Token);
            lock (_lock)
            {
                // A turn queued while this one ran has replaced the source already; only this
                // turn's own source is cleared.
                if (ReferenceEquals(_turnCts, cts))
                    _turnCts = null;
            }

            // Disposed only after the turn finished, so an interrupt that read the source under
            // the lock may find it disposed, which CancelQuietly allows.
            cts.Dispose();
        }
    }

    /// <summary>
    /// Retries a turn the model could not finish:
    /// the provider refused the stream or the connection dropped mid-reply, so the user never has to
    /// say "try again" for what is really a congested server or a flapping network.
    /// <para/>
    /// A retryable failure is retried while retries remain, waiting longer each time and listening to
    /// the <see cref="TimeProvider"/> while it does. A failure after the reply had got as far as its
    /// tools keeps what it finished and starts the count again. Anything else is surfaced, with the
    /// conversation left where the user can say what they meant.
    /// </summary>
    private async Task RunTurnAsync(CancellationToken ct)
    {
        var retries = 0;
        while (true)
        {
            // With eight retries spent, a retryable failure that made no progress is surfaced
            // instead of retried.
            var attempt = await RunAttemptAsync(ct, retries < ChatRetryPolicy.MaxRetries);

            if (attempt.Failure is not { } failure)
                return;

            // A failure after tools ran keeps its work and restarts the count, so the next retry
            // is numbered 1 again.
            if (attempt.Progress)
                retries = 0;

            retries++;
            // The retry number and the failure together set the delay; the wait itself goes
            // through the TimeProvider so it can be cancelled.
            var delay = _retry.DelayFor(retries, failure);
            ShowRetry(ChatRetryPolicy.Describe(failure, attempt.Provider), retries, delay);

            try
            {
                await _retry.WaitAsync(delay, ct);
            }
            catch (OperationCanceledException)
            {
                // The caller's cancellation and an interrupt both cancel the turn's source, and both
                // are what the re-check below reports. Nothing to re-throw into the invocation loop:
                // the rollback is already done.
            }

            lock (_lock)
            {
                // Explicit cancellation keeps no half-call, however the attempt had ended; an interrupt
                // may still have found a finished reply and kept it.
                if (ct.IsCancellationRequested || _interruptRequested || _endRequested)
                {
                    CancelTurn([]);
                    return;
                }
            }
        }
    }

    private static string RetriedText(int retries) => $"Retried {retries} {(retries == 1 ? "time" : "times")}.";

    /// <summary>
    /// One call into the model, with nothing waiting yet. The failure travels out so the decision on
    /// what to do about it happens outside the function invocation loop's context.
    /// </summary>
    private async Task<Attempt> RunAttemptAsync(CancellationToken ct, bool retriesRemain)
    {
        AgentModelProvider provider;
        IChatClient client;
        List<ChatMessage> messages;
        AgentModelPricing pricing;
        IList<AITool> tools;
        AgentPermissionMode mode;
        lock (_lock)
        {
            provider = Model.Provider;
            client = _client;
            // The history is copied under the lock so the system prompt can be put first without
            // touching the kept history.
            messages = [.. _history];
            pricing = Model.Pricing;
            tools = _turnTools;
            mode = PermissionMode;
        }

        // In plan mode the plan instruction is appended after any configured system prompt,
        // separated by a blank line; with none configured it stands alone.
        var systemPrompt = mode == AgentPermissionMode.Plan
            ? string.IsNullOrEmpty(_systemPrompt)
                ? ChatToolPolicy.PlanPromptLine
                : _systemPrompt + "\n\n" + ChatToolPolicy.PlanPromptLine
            : _systemPrompt;
        // With no (or an empty) system prompt and plan mode off, no system message is sent.
        if (!string.IsNullOrEmpty(systemPrompt))
            messages.Insert(0, new ChatMessage(ChatRole.System, systemPrompt));

        // Partial updates accumulate until a response that could be replayed finishes, so that
        // a cancellation or failure still leaves a coherent history behind.
        var updates = new List<ChatResponseUpdate>();

        try
        {
            // A snapshot of history, tools and client is sent, so changes made under the lock
            // during the stream apply from the next attempt.
            await foreach (var update in client.GetStreamingResponseAsync(messages, new ChatOptions { Tools = tools }, ct))
            {
                updates.Add(update);
                lock (_lock) Apply(update, pricing);
            }

            lock (_lock)
            {
                // A stream that ended normally but was cancelled or interrupted meanwhile is still
                // settled as cancelled, keeping what it finished.
                if (ct.IsCancellationRequested || _interruptRequested || _endRequested)
                    CancelTurn(updates);
                else
                    CompleteTurn(updates);
            }

            return new();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            lock (_lock) CancelTurn(updates);
            return new();
        }
        catch (Exception ex)
        {
            // The interrupt reaches the model as a tool error and ends the loop with a plain exception
            // rather than a cancellation. That is the one wanted here however the attempt had reached
            // when the flag was set, half a call or the end of the reply.
            lock (_lock)
            {
                if (ct.IsCancellationRequested || _interruptRequested || _endRequested)
                {
                    CancelTurn(updates);
                    return new();
                }
            }

            if (ChatRetryPolicy.IsRetryable(ex))
            {
                // A reply that ran tools is retried even with no retries left, since the count
                // restarts once progress is kept.
                if (retriesRemain || MadeProgress(updates))
                {
                    _logger.LogInformation(ex, "Conversation {ConversationId} turn failed and will be retried", Id);
                    // What the reply finished is kept, so the retry carries on from it.
                    bool progress;
                    // Keeping what was completed is done under the lock, as it changes the history
                    // and the transcript.
                    lock (_lock)
                        progress = KeepCompleted(updates);
                    return new(ex, progress, provider);
                }
            }

            _logger.LogWarning(ex, "Conversation {ConversationId} turn failed", Id);
            // The failure is surfaced with the history rolled back to before it, and the status
            // becomes Errored with the message.
            lock (_lock) FailTurn(updates, ex.Message);
            return new();
        }
    }

    private static List<ChatMessage> Assemble(List<ChatResponseUpdate> updates)
    {
        List<ChatMessage> messages = [];
        messages.AddMessages(updates);
        return messages;
    }

    /// <summary>
    /// Whether the attempt got as far as its tools, so that what it did is worth keeping.
    /// </summary>
    private static bool MadeProgress(List<ChatResponseUpdate> updates) =>
        Assemble(updates).Any(message => message.Role == ChatRole.Tool);

    /// <summary>
    /// Refuses the answers still owed to a call the user never saw. Their conversation says the
    /// user cut the reply off, so the only decision here that could be wrong is the user's own.
    /// </summary>
    private void DiscardQueuedApprovals()
    {
        while (_approvals.TryDequeue(out var approval))
        {
            // The entry may be missing; the call then still gets its cut-off result below.
            var entry = _entries.Find(entry => entry.Id == approval.EntryId);
            if (entry is not null)
                ReplaceEntry(entry with { ApprovalStatus = AgentApprovalStatus.Denied });

            AddEntry(ToolResultEntry(new(approval.Call.CallId, CutOffReason), CutOffReason));
        }

        ClearResponses();
    }

    /// <summary>
    /// Shows that a retry is under way and what it was for. The conversation has not moved to
    /// <see cref="AgentConversationStatus.Errored"/>: the turn is still going to succeed, and saying
    /// otherwise would take the composer's Stop button away from the wait it exists to cancel.
    /// </summary>
    private void ShowRetry(string reason, int retries, TimeSpan delay)
    {
        lock (_lock)
        {
            _retryNoteReason = reason;
            _retryNoteRetries = retries;
            // The delay is rounded up to whole seconds, so 1.2 s shows as "Retrying in 2 s (retry
            // 1 of 8)".
            SetRetryNote($"{reason} Retrying in {Math.Ceiling(delay.TotalSeconds):0} s (retry {retries} of {ChatRetryPolicy.MaxRetries}).");
        }
    }

    /// <summary>
    /// Ends the retry dialog because the turn has moved on, whether the new attempt finished or the
    /// wait was abandoned. An abandoned wait is ended with what the caller says; otherwise with how
    /// many retries there were.
    /// </summary>
    private void CloseRetryNote(string? ending = null)
    {
        if (_retryNoteId is null)
            return;

        // The reason is kept so the ending reads, for example, "<reason> Retried 3 times." in the
        // same entry.
        SetRetryNote($"{_retryNoteReason} {ending ?? RetriedText(_retryNoteRetries)}");
        _retryNoteId = null;
    }

    private void SetRetryNote(string text)
    {
        var entry = new AgentEntry
        {
            Id = _retryNoteId ?? Guid.NewGuid(),
            Role = AgentEntryRole.System,
            Contents = [new TextContent(text)],
            Timestamp = DateTimeOffset.UtcNow,
        };

        // The first note of an outage adds an entry; later retries rewrite that same entry in
        // place.
        if (_retryNoteId is null)
        {
            _retryNoteId = entry.Id;
            AddEntry(entry);
        }
        else
        {
            ReplaceEntry(entry);
        }
    }

    /// <summary>Renders one streamed piece onto the transcript. Called under the lock.</summary>
    private void Apply(ChatResponseUpdate update, AgentModelPricing? pricing)
    {
        foreach (var content in update.Contents)
        {
            switch (content)
            {
                case TextContent or TextReasoningContent
                    when update.Role != ChatRole.Tool:
                    AppendText(update.MessageId, content);
                    break;

                // An approval request carries the call it governs, so the call becomes its own
                // entry and the approval is asked with it, not before it.
                case ToolApprovalRequestContent { ToolCall: FunctionCallContent proposed } request:
                    CloseText();
                    // The entry's status comes from the policy now, so a call that needs no
                    // decision is shown as auto-approved or denied from the start.
                    var entry = ToolCallEntry(proposed, StatusOf(Decide(proposed).Outcome));
                    AddEntry(entry);
                    _approvals.Enqueue(new(request, proposed, entry.Id));
                    // The arrival order is kept separately because the queue is reordered later
                    // and responses go back in this order.
                    _requestOrder.Add(request.RequestId);
                    break;

                // Informational calls report what the provider did, not something to run here.
                case FunctionCallContent { InformationalOnly: true }:
                    break;

                // A call already shown with its approval request is not shown again.
                case FunctionCallContent call when FindToolCall(call.CallId) is null:
                    CloseText();
                    AddEntry(ToolCallEntry(call, AgentApprovalStatus.None));
                    break;

                // A result is shown only once, even when it arrives in more than one update.
                case FunctionResultContent result when FindToolResult(result.CallId) is null:
                    CloseText();
                    AddEntry(ToolResultEntry(result, FailureOf(result)));
                    break;

                case UsageContent { Details: var counts }:
                    var inputTokens = counts.InputTokenCount ?? 0;
                    var outputTokens = counts.OutputTokenCount ?? 0;
                    SetUsage(Usage with
                    {
                        CostUsd = Usage.CostUsd + (pricing?.CostOf(inputTokens, counts.CachedInputTokenCount ?? 0, outputTokens) ?? 0),
                        InputTokens = Usage.InputTokens + inputTokens,
                        OutputTokens = Usage.OutputTokens + outputTokens,
                    });
                    break;
            }
        }
    }

    private void CompleteTurn(List<ChatResponseUpdate> updates)
    {
        CloseText();
        CloseRetryNote();
        _history.AddMessages(updates);

        // With approvals queued the turn is not finished: the next approval is surfaced, or all
        // responses go back to the model.
        if (_approvals.Count > 0)
        {
            AdvanceApprovals();
            return;
        }

        // Any call still without a result is answered, so the next turn can be sent.
        SettleHistory(InterruptedReason);
        // Turns are counted only when a turn completes and goes Idle, not when it pauses for
        // approval, is cancelled or fails.
        SetUsage(Usage with { Turns = Usage.Turns + 1 });
        SetStatus(AgentConversationStatus.Idle);
    }

    /// <summary>
    /// Settles a turn the user ended. Keeps whatever the model finished before the interrupt and
    /// closes off the rest, leaving a history the next turn can send.
    /// </summary>
    private void CancelTurn(List<ChatResponseUpdate> updates)
    {
        CloseText();
        // A cancelled turn ends its retry note with this text rather than the count of retries.
        CloseRetryNote("Stopped retrying.");
        _history.AddMessages(updates);
        // Queued approvals are refused before settling so their responses are dropped and their
        // calls answered with the same reason.
        DenyQueued(InterruptedReason);
        SettleHistory(InterruptedReason);
        SetStatus(AgentConversationStatus.Idle);
    }

    /// <summary>
    /// A failure cannot be handed back to the model as a result, so the history is trimmed back to
    /// before it; the calls the model had finished this turn, with their results, are kept. Any call
    /// left unanswered is answered, because a history that ends in a call cannot be sent.
    /// </summary>
    private void FailTurn(List<ChatResponseUpdate> updates, string message)
    {
        CloseText();
        CloseRetryNote();

        // Approvals still waiting are refused with the failure text, so every call the model asked
        // for ends with a verdict before the history is settled.
        while (_approvals.TryDequeue(out var approval))
            Resolve(approval, new(approval.Request.RequestId, false, approval.Call) { Reason = message }, AgentApprovalStatus.Denied);

        ClearResponses();
        PendingApproval = null;

        var contents = updates.SelectMany(update => update.Contents).ToList();
        var results = contents.OfType<FunctionResultContent>().ToList();
        // Only calls that have a result are kept, rebuilt as plain calls; a call with no result,
        // or an approval request, would leave the history unanswerable.
        var calls = contents.OfType<FunctionCallContent>()
            .Where(call => results.Any(result => result.CallId == call.CallId))
            .Select(call => new FunctionCallContent(call.CallId, call.Name, call.Arguments))
            .ToList();

        if (calls.Count == 0)
        {
            // Nothing of this reply ran, so the transcript goes back to where the turn began.
            _history.RemoveRange(_rollbackTo, _history.Count - _rollbackTo);
        }
        else
        {
            // The kept calls and their results are written as one assistant message followed by
            // one tool message, so each result follows its call.
            _history.Add(new ChatMessage(ChatRole.Assistant, [.. calls]));
            _history.Add(new ChatMessage(ChatRole.Tool, [.. results.Where(result =>
                calls.Any(call => call.CallId == result.CallId))]));
            SettleHistory(InterruptedReason);
        }

        AddEntry(new AgentEntry
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.System,
            Contents = [new ErrorContent(message)],
            Timestamp = DateTimeOffset.UtcNow,
        });
        SetStatus(AgentConversationStatus.Errored, message);
    }

    /// <summary>
    /// Extends the conversation's current assistant entry, or starts one when the model's next
    /// words open a new message. Consecutive text from one message is a single transcript entry
    /// so that a streamed reply doesn't become one bubble per chunk.
    /// </summary>
    private void AppendText(string? messageId, AIContent content)
    {
        // What the retry said continues the text that was abandoned, rather than beginning one more
        // message for the transcript only.
        var current = _textEntryId is { } id ? _entries.Find(entry => entry.Id == id) : null;
        // A retry after a rolled-back call overwrites the abandoned text instead of adding to it,
        // and takes on the retry's message id.
        if (current is not null && _reuseTextEntry)
        {
            _reuseTextEntry = false;
            _textMessageId = messageId;
            ReplaceEntry(current with { Contents = [CopyText(content)] });
            return;
        }

        // A null message id equals a null current id, so a provider that sends no ids continues a
        // single entry.
        if (current is null || messageId != _textMessageId)
        {
            CloseText();
            var entry = new AgentEntry
            {
                Id = Guid.NewGuid(),
                Role = AgentEntryRole.Assistant,
                Contents = [CopyText(content)],
                Timestamp = DateTimeOffset.UtcNow,
                IsComplete = false,
            };
            _textEntryId = entry.Id;
            _textMessageId = messageId;
            AddEntry(entry);
            return;
        }

        ReplaceEntry(current with { Contents = MergeText(current.Contents, content) });
    }

    /// <summary>Marks the in-flight text entry as final once its message has ended.</summary>
    private void CloseText()
    {
        if (_textEntryId is { } id)
        {
            var entry = _entries.Find(entry => entry.Id == id);
            if (entry is not null)
                ReplaceEntry(entry with { IsComplete = true });
        }

        _textEntryId = null;
        _textMessageId = null;
        // Closing also ends any reuse, so once a call or result is shown, the next text starts a
        // fresh entry.
        _reuseTextEntry = false;
    }

    /// <summary>
    /// A fresh copy of streamed text, so the entry does not share the update's content object.
    /// </summary>
    private static AIContent CopyText(AIContent content) => content switch
    {
        TextContent text => new TextContent(text.Text),
        TextReasoningContent reasoning => new TextReasoningContent(reasoning.Text) { ProtectedData = reasoning.ProtectedData },
        _ => content,
    };

    private static IReadOnlyList<AIContent> MergeText(IReadOnlyList<AIContent> contents, AIContent next)
    {
        // Only a run of the same kind merges; reasoning after text, or text after reasoning,
        // becomes its own content in the same entry.
        AIContent? merged = contents[^1] switch
        {
            TextContent text when next is TextContent more => new TextContent(text.Text + more.Text),
            TextReasoningContent reasoning when next is TextReasoningContent more =>
                new TextReasoningContent(reasoning.Text + more.Text) { ProtectedData = more.ProtectedData ?? reasoning.ProtectedData },
            _ => null,
        };

        return merged is null
            ? [.. contents, CopyText(next)]
            : [.. contents.Take(contents.Count - 1), merged];
    }

    private QueuedApproval TakePending(string requestId, ApprovalDecision? decision)
    {
        // Only the approval on show can be answered; an old or unknown request id is refused.
        if (PendingApproval?.RequestId != requestId)
            throw new InvalidOperationException($"No approval is pending for request {requestId}.");

        // UpdatedInput is validated here, against the requested call, so that a decision
        // that would be invalid fails the respond call rather than the next send.
        if (decision is { Allow: true, UpdatedInput: { } input } && input.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("UpdatedInput must be a JSON object of the tool's arguments.", nameof(decision));

        // The queue's head is the pending approval, since only the head is ever surfaced.
        return _approvals.Dequeue();
    }

    /// <summary>
    /// Either surfaces the next approval for the user, or - once every call the model asked for
    /// has a verdict - hands them all back to the model in one message and carries on.
    /// </summary>
    private void AdvanceApprovals()
    {
        SettleQueued();

        if (_approvals.Count > 0)
        {
            SurfaceNextApproval();
            return;
        }

        // All responses of the turn go back as one user message, in the order the requests arrived
        // and not the order the user answered them.
        _history.Add(new ChatMessage(ChatRole.User, [.. _responses.OrderBy(r => _requestOrder.IndexOf(r.RequestId))]));
        ClearResponses();

        // The denial was this call's answer, not an argument with the reply it followed.
        _rollbackTo = _history.Count;
        QueueTurn();
    }

    /// <summary>
    /// Calls that needed no decision are run now rather than held for the model to ask for,
    /// and ones whose call can never run are refused. The refusals are queued behind the actual
    /// asks and, where there are none, delivered together with them.
    /// </summary>
    private void SettleQueued()
    {
        // Decisions are taken again here, not reused from when the request arrived, so an
        // always-allow rule or permission change made while waiting applies to the calls still
        // queued.
        var decided = _approvals
            .Select(approval => (approval, decision: Decide(approval.Call)))
            .ToList();

        foreach (var (approval, decision) in decided)
        {
            var status = StatusOf(decision.Outcome);
            var entry = _entries.Find(entry => entry.Id == approval.EntryId);
            // The entry is rewritten only when the status actually changes, to avoid an
            // EntryReplaced event for every queued call on every advance.
            if (entry is not null && entry.ApprovalStatus != status)
                ReplaceEntry(entry with { ApprovalStatus = status });
        }

        _approvals.Clear();

        // While any call still needs the user, the asks are queued first in request order so the
        // user sees them in call order, and the settled calls wait behind them to be delivered in
        // the same message.
        if (decided.Any(item => item.decision.Outcome == ChatToolOutcome.Ask))
        {
            foreach (var (approval, _) in decided.Where(item => item.decision.Outcome == ChatToolOutcome.Ask)
                .OrderBy(item => _requestOrder.IndexOf(item.approval.Request.RequestId)))
                _approvals.Enqueue(approval);

            foreach (var (approval, _) in decided.Where(item => item.decision.Outcome != ChatToolOutcome.Ask)
                .OrderBy(item => _requestOrder.IndexOf(item.approval.Request.RequestId)))
                _approvals.Enqueue(approval);

            return;
        }

        // With no asks left, every call is settled at once without a pending approval or an
        // ApprovalResolved event, since the user was never shown one.
        foreach (var (approval, decision) in decided)
        {
            if (decision.Outcome == ChatToolOutcome.Refuse)
                Resolve(approval, new(approval.Request.RequestId, false, approval.Call) { Reason = decision.Reason }, AgentApprovalStatus.Denied, answered: false);
            else
                Resolve(approval, new(approval.Request.RequestId, true, approval.Call), StatusOf(decision.Outcome), answered: false);
        }
    }

    private ChatToolDecision Decide(FunctionCallContent call) => _policy.Decide(call, PermissionMode, _alwaysAllowed);

    private static AgentApprovalStatus StatusOf(ChatToolOutcome outcome) => outcome switch
    {
        ChatToolOutcome.AutoApprove => AgentApprovalStatus.AutoApproved,
        ChatToolOutcome.Refuse => AgentApprovalStatus.Denied,
        ChatToolOutcome.Ask => AgentApprovalStatus.Pending,
        _ => AgentApprovalStatus.None,
    };

    /// <summary>The unanswered responses of a turn, by request id; they form one message, in call order.</summary>
    private readonly List<ToolApprovalResponseContent> _responses = [];
    private readonly List<string> _requestOrder = [];

    private void ClearResponses()
    {
        _responses.Clear();
        _requestOrder.Clear();
    }

    /// <summary>Surfaces the oldest outstanding approval, so they are asked of the user in call order.</summary>
    private void SurfaceNextApproval()
    {
        var approval = _approvals.Peek();
        var request = _policy.Describe(approval.Call);
        var pending = new PendingApproval(approval.Request.RequestId, approval.Call, request.Input)
        {
            Tool = request,
        };

        PendingApproval = pending;
        SetStatus(AgentConversationStatus.WaitingForApproval);
        Publish(new ApprovalRequested(Id, pending));
    }

    private void Resolve(QueuedApproval approval, ToolApprovalResponseContent response, AgentApprovalStatus status, bool answered = true)
    {
        _responses.Add(response);

        var entry = _entries.Find(entry => entry.Id == approval.EntryId);
        if (entry is not null)
            ReplaceEntry(entry with { ApprovalStatus = status, Contents = [response.ToolCall] });

        // A call settled without asking the user has no pending approval to resolve.
        if (!answered)
            return;

        PendingApproval = null;
        Publish(new ApprovalResolved(Id, approval.Request.RequestId, status));
    }

    /// <summary>Refuses whatever is outstanding, for a reason the user and not the model is acting on.</summary>
    private void DenyQueued(string reason)
    {
        // With nothing queued and no responses held, there is no call to refuse and the history is
        // left as it is.
        if (_approvals.Count == 0 && _responses.Count == 0)
            return;

        while (_approvals.TryDequeue(out var approval))
            Resolve(approval, new(approval.Request.RequestId, false, approval.Call) { Reason = reason }, AgentApprovalStatus.Denied);

        ClearResponses();
        SettleHistory(reason);
    }

    /// <summary>
    /// Reconciles the pairing between tool calls and approval requests.
    /// <list type="bullet">
    /// <item>A request becomes its plain call, unless that call is already in the history.</item>
    /// <item>Approval responses are dropped; a message left with nothing is removed.</item>
    /// <item>A call without a result is answered with <paramref name="unansweredReason"/>,
    /// since a history that ends in an unanswered call cannot be sent.</item>
    /// </list>
    /// </summary>
    private void SettleHistory(string unansweredReason)
    {
        // Collected before the rewrite so a request is turned into a plain call only when no
        // message already carries that call id.
        var called = _history.SelectMany(message => message.Contents).OfType<FunctionCallContent>().Select(call => call.CallId).ToHashSet();

        for (var index = _history.Count - 1; index >= 0; index--)
        {
            var message = _history[index];
            if (!message.Contents.Any(content => content is ToolApprovalRequestContent or ToolApprovalResponseContent))
                continue;

            var rebuilt = new List<AIContent>();
            foreach (var content in message.Contents)
            {
                switch (content)
                {
                    // A request whose call already appears as a plain call in the history is
                    // dropped rather than copied, so the call is never sent twice; otherwise it
                    // becomes a plain call the model can read without approval content.
                    case ToolApprovalRequestContent { ToolCall: FunctionCallContent call }:
                        if (!called.Contains(call.CallId))
                            rebuilt.Add(new FunctionCallContent(call.CallId, call.Name, call.Arguments));
                        break;

                    case ToolApprovalRequestContent:
                        break;

                    case ToolApprovalResponseContent:
                        break;

                    default:
                        rebuilt.Add(content);
                        break;
                }
            }

            // A message that held only approval requests or responses has nothing left to say and
            // is removed; walking backwards keeps the remaining indexes valid while removing.
            if (rebuilt.Count == 0)
                _history.RemoveAt(index);
            else
            {
                message.Contents = rebuilt;
                // The raw representation still holds the approval content that was just removed,
                // so it is cleared to keep it from being sent as it was.
                message.RawRepresentation = null;
            }
        }

        // Results added below are recorded here too, so a call repeated later in the history is
        // answered once, not twice.
        var answered = _history.SelectMany(message => message.Contents).OfType<FunctionResultContent>().Select(r => r.CallId).ToHashSet();
        for (var index = 0; index < _history.Count; index++)
        {
            var missing = _history[index].Contents.OfType<FunctionCallContent>()
                .Where(call => !answered.Contains(call.CallId))
                .Select(call => new FunctionResultContent(call.CallId, unansweredReason))
                .ToList();
            if (missing.Count == 0)
                continue;

            // Results for calls of one assistant message are gathered into the Tool message that
            // directly follows it; a fresh Tool message is inserted only when the next message is
            // something else, so each call's answer sits right after the call.
            if (index + 1 < _history.Count && _history[index + 1].Role == ChatRole.Tool)
            {
                foreach (var result in missing)
                    _history[index + 1].Contents.Add(result);
            }
            else
            {
                _history.Insert(index + 1, new ChatMessage(ChatRole.Tool, [.. missing]));
            }

            foreach (var result in missing)
            {
                answered.Add(result.CallId);
                AddEntry(ToolResultEntry(result, unansweredReason));
            }
        }
    }

    /// <summary>The failure to show beside a result, or null when the result is a success.</summary>
    private string? FailureOf(FunctionResultContent result)
    {
        // A thrown error is shown as the failure; otherwise a result counts as failed only when
        // its call was denied, showing the denial text or "Denied".
        if (result.Exception is { } exception)
            return exception.Message;

        return FindToolCall(result.CallId)?.ApprovalStatus == AgentApprovalStatus.Denied
            ? result.Result?.ToString() ?? "Denied"
            : null;
    }

    private static AgentEntry ToolResultEntry(FunctionResultContent result, string? failure) => new()
    {
        Id = Guid.NewGuid(),
        Role = AgentEntryRole.Tool,
        Contents = failure is null ? [result] : [result, new ErrorContent(failure)],
        ToolCallId = result.CallId,
        Timestamp = DateTimeOffset.UtcNow,
    };

    private AgentEntry? FindToolResult(string callId)
        => _entries.LastOrDefault(entry => entry.Role == AgentEntryRole.Tool && entry.ToolCallId == callId);

    /// <summary>The call an approval request is about, for a call that arrives only with the request.</summary>
    private AgentEntry? FindToolCall(string callId)
        => _entries.LastOrDefault(entry => entry.Role == AgentEntryRole.Assistant && entry.ToolCallId == callId);

    private sealed record QueuedApproval(ToolApprovalRequestContent Request, FunctionCallContent Call, Guid EntryId);

    private static AgentEntry ToolCallEntry(FunctionCallContent call, AgentApprovalStatus status) => new()
    {
        Id = Guid.NewGuid(),
        Role = AgentEntryRole.Assistant,
        Contents = [call],
        ToolCallId = call.CallId,
        ApprovalStatus = status,
        Timestamp = DateTimeOffset.UtcNow,
    };

    private async Task EndCoreAsync()
    {
        CancellationTokenSource? cts;
        lock (_lock)
        {
            // Set first under the lock so every path checking it stops adding to the history
            // before the loop is awaited.
            _endRequested = true;
            cts = _turnCts;
        }

        CancelQuietly(cts);
        // Completing the writer lets the loop finish once the running turn returns, so awaiting it
        // below waits for that turn to settle.
        _turns.Writer.TryComplete();
        await _loop;

        lock (_lock)
        {
            // Approvals still queued at the end are refused with no reason; the history is not
            // settled, since no further turn will be sent.
            while (_approvals.TryDequeue(out var approval))
                Resolve(approval, new(approval.Request.RequestId, false, approval.Call), AgentApprovalStatus.Denied);

            SetStatus(AgentConversationStatus.Ended);
            // Ended is published before the event channel is completed, so readers get it as their
            // last event.
            Publish(new ConversationEnded(Id, 0, true));
        }

        _events.Writer.TryComplete();
        // Clients are disposed only after the loop has finished, so no attempt is still streaming
        // through one.
        foreach (var client in _ownedClients)
            client.Dispose();
    }

    private void ThrowIfEnded()
    {
        if (_endRequested)
            throw new InvalidOperationException($"Conversation {Id} has ended.");
    }

    private void AddEntry(AgentEntry entry)
    {
        lock (_lock)
        {
            _entries = _entries.Add(entry);
            Publish(new EntryAdded(Id, entry));
        }
    }

    /// <summary>Replaces an existing entry (matched by id), or adds it if it is new. Raised as one event.</summary>
    private void ReplaceEntry(AgentEntry entry)
    {
        lock (_lock)
        {
            var index = _entries.FindIndex(existing => existing.Id == entry.Id);
            // An id that is not there yet is added at the end, so a replace never drops an entry.
            _entries = index < 0 ? _entries.Add(entry) : _entries.SetItem(index, entry);
            Publish(new EntryReplaced(Id, entry));
        }
    }

    private void SetUsage(AgentUsage usage)
    {
        lock (_lock)
        {
            Usage = usage;
            Publish(new UsageChanged(Id, usage));
        }
    }

    private void SetStatus(AgentConversationStatus status, string? error = null)
    {
        lock (_lock)
        {
            // Ended is final, so no later status change is published; a repeated status is
            // published again only when it carries an error.
            if (Status == AgentConversationStatus.Ended || (Status == status && error is null))
                return;

            Status = status;
            Publish(new StatusChanged(Id, status, error));
        }
    }

    private void Publish(AgentConversationEvent evt) => _events.Writer.TryWrite(evt);

    /// <summary>
    /// How one attempt ended: the failure to retry on, whether it got as far as its tools, and the
    /// provider it ran on.
    /// </summary>
    private readonly record struct Attempt(Exception? Failure, bool Progress = false, AgentModelProvider Provider = AgentModelProvider.ClaudeCode);

    private sealed class ProcessReports(ChatClientConversation conversation) : IAgentProcessObserver
    {
        public ValueTask ProcessStartedAsync(AgentProcess process, CancellationToken ct)
        {
            lock (conversation._lock)
            {
                // Processes are swapped for a new immutable list under the lock, so a reader of
                // Processes always sees a complete list.
                conversation._processes = conversation._processes.Add(process);
                conversation.Publish(new ProcessStarted(conversation.Id, process));
            }

            return ValueTask.CompletedTask;
        }

        public ValueTask ProcessExitedAsync(AgentProcess process, int? exitCode, CancellationToken ct)
        {
            lock (conversation._lock)
            {
                conversation._processes = conversation._processes.Remove(process);
                conversation.Publish(new ProcessExited(conversation.Id, process, exitCode));
            }

            return ValueTask.CompletedTask;
        }
    }
}
