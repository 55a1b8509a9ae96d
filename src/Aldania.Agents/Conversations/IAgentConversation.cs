using System.Threading.Channels;
using Aldania.Agents.Models;

namespace Aldania.Agents.Conversations;

/// <summary>
/// A persistent, multi-turn agent conversation with live event streaming,
/// approval gates, mid-conversation control, and lifecycle bookkeeping. Every
/// backend implements this; backends that lack a capability (e.g. mid-turn
/// permission-mode switching, or <see cref="AgentConversationOptions.Effort"/>)
/// ignore the one they can't honor — never a hard failure.
/// </summary>
public interface IAgentConversation : IAsyncDisposable {
	/// <summary>
	/// Stable identity of this conversation; the provider's own identifier lives in SessionId and
	/// may diverge from it.
	/// </summary>
	Guid Id { get; }

	/// <summary>
	/// Ready is the state SendAsync requires; Stopped is terminal and is when the Events stream
	/// completes.
	/// </summary>
	AgentConversationStatus Status { get; }

	/// <summary>The provider-assigned session ID — equal to <see cref="Id"/> until/unless the provider assigns its own.</summary>
	string SessionId { get; }

	/// <summary>
	/// Accumulated usage for the conversation as reported by the backend.
	/// </summary>
	AgentUsage Usage { get; }

	AgentModel Model { get; }

	/// <summary>
	/// Can change mid-conversation through SetPermissionModeAsync; a backend unable to switch
	/// mid-turn ignores the request rather than failing.
	/// </summary>
	AgentPermissionMode PermissionMode { get; }

	/// <summary>
	/// The approval currently awaiting a decision, or null — tracked as a
	/// stream consumer resolves approvals, so a listener attaching mid-conversation
	/// can discover one it missed; its completion later waits for the stream to
	/// reach that point (see <see cref="RespondToApprovalAsync"/>).
	/// </summary>
	PendingApproval PendingApproval { get; }

	/// <summary>Durable record of the conversation so far: <see cref="SendAsync"/> turns, notes, boundary errors.</summary>
	IReadOnlyList<AgentEntry> Entries { get; }

	/// <summary>
	/// Whether provider-owned background work is outstanding — background tasks,
	/// monitors, autonomous scheduled runs, tool-started background agents. Known
	/// only for Claude Code; <c>false</c> elsewhere (no work yet observed), not
	/// "known not to".
	/// </summary>
	bool HasBackgroundWork { get; }

	/// <summary>The latest aggregate of provider-owned background work. The durable audit is <see cref="Entries"/>.</summary>
	IReadOnlyList<AgentBackgroundTask> BackgroundTasks { get; }

	/// <summary>Supplementary Claude-local fallback; unchanged by the background ledger.</summary>
	IReadOnlyList<AgentProcess> Processes { get; }

	/// <summary>
	/// Single-consumer live stream; ends when the conversation reaches
	/// <see cref="AgentConversationStatus.Stopped"/>.
	/// </summary>
	ChannelReader<AgentConversationEvent> Events { get; }

	/// <summary>
	/// Sends one user message to an idle (Ready) conversation and waits for that
	/// turn to start, then stream it via <see cref="Events"/>. A backend that
	/// can't yet absorb a turn during already-accepted background autonomy stages
	/// the message until that work settles. Throws the conversation's captured
	/// terminal error if one is present. Does NOT wait for the turn to finish.
	/// </summary>
	Task SendAsync(string text, CancellationToken ct = default);

	/// <summary>
	/// Approves, denies, or answers a pending approval by its <see cref="AgentToolUseEvent.RequestId"/>.
	/// A <see cref="AgentQuestionResult"/> answers an <see cref="AgentConversationEvent.AgentQuestion"/>
	/// the same way.
	/// </summary>
	Task RespondToApprovalAsync(string requestId, ApprovalDecision decision, CancellationToken ct = default);

	/// <summary>
	/// Aborts the running turn, but keeps the conversation alive —
	/// <see cref="Status"/> returns to <see cref="AgentConversationStatus.Ready"/>
	/// and the conversation still accepts further <see cref="SendAsync"/> calls.
	/// Distinct from <see cref="StopAsync"/> and from just disposing.
	/// </summary>
	Task InterruptAsync(CancellationToken ct = default);

	/// <summary>
	/// Ends the conversation for good: <see cref="Status"/> ->
	/// <see cref="AgentConversationStatus.Stopped"/>, the event stream completes,
	/// and the underlying process/client is released.
	/// </summary>
	Task StopAsync(CancellationToken ct = default);

	/// <summary>
	/// Switches the model for later turns; a backend lacking the capability ignores it instead of
	/// throwing.
	/// </summary>
	Task SetModelAsync(AgentModel model, CancellationToken ct = default);

	/// <summary>
	/// Backends that cannot change permission mode mid-turn ignore this rather than fail, so
	/// callers must not assume the change took effect.
	/// </summary>
	Task SetPermissionModeAsync(AgentPermissionMode mode, CancellationToken ct = default);

	/// <summary>
	/// Appends an app-lifecycle note to <see cref="Entries"/> — records a fact the
	/// application observed (app restart, background cancellation) in the history
	/// agents and catch-up agree on, without a turn, a model prompt, or failed
	/// background task events. Synchronous; throws if the conversation has stopped.
	/// Raises no <see cref="AgentConversationEvent"/> — observers read it from
	/// <see cref="Entries"/>.
	/// </summary>
	AgentEntry AddNote(string text);
}
