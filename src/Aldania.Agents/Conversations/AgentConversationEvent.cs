using Microsoft.Extensions.AI;
using Aldania.Agents.Protocols;

namespace Aldania.Agents.Conversations;

/// <summary>
/// Base of every conversation notification. Each record compares by value, so two events with the
/// same fields are equal; list-typed members such as Tasks compare by reference, not by contents.
/// </summary>
public abstract record AgentConversationEvent(Guid ConversationId);

public sealed record EntryAdded(Guid ConversationId, AgentEntry Entry)
    : AgentConversationEvent(ConversationId);

public sealed record EntryReplaced(Guid ConversationId, AgentEntry Entry)
    : AgentConversationEvent(ConversationId);

/// <summary>
/// Error travels beside Status, so a consumer cannot assume it is null whenever the status is not a
/// failure.
/// </summary>
public sealed record StatusChanged(Guid ConversationId, AgentConversationStatus Status, string? Error)
    : AgentConversationEvent(ConversationId);

public sealed record ApprovalRequested(Guid ConversationId, PendingApproval Approval)
    : AgentConversationEvent(ConversationId);

public sealed record ApprovalResolved(Guid ConversationId, string RequestId, AgentApprovalStatus Status)
    : AgentConversationEvent(ConversationId);

public sealed record SessionIdChanged(Guid ConversationId, string? SessionId)
    : AgentConversationEvent(ConversationId);

public sealed record UsageChanged(Guid ConversationId, AgentUsage Usage)
    : AgentConversationEvent(ConversationId);

/// <summary>
/// HasBackgroundWork is carried separately from Tasks, and nothing here forces it to agree with
/// whether Tasks is empty.
/// </summary>
public sealed record BackgroundWorkChanged(
    Guid ConversationId,
    bool HasBackgroundWork,
    IReadOnlyList<AgentBackgroundTask> Tasks)
    : AgentConversationEvent(ConversationId);

/// <summary>
/// A process an agent runtime started within the conversation.
/// </summary>
public sealed record ProcessStarted(Guid ConversationId, AgentProcess Process) : AgentConversationEvent(ConversationId);

/// <summary>
/// A process an agent runtime started within the conversation exited.
/// </summary>
/// <param name="ConversationId">
/// The conversation the process belonged to.
/// </param>
/// <param name="Process">
/// The process that exited.
/// </param>
/// <param name="ExitCode">
/// The process exit code, if any.
/// </param>
public sealed record ProcessExited(
    Guid ConversationId,
    AgentProcess Process,
    int? ExitCode)
    : AgentConversationEvent(ConversationId);

/// <summary>
/// The conversation has ended. The events channel is completed.
/// </summary>
/// <param name="ConversationId">
/// The conversation that ended.
/// </param>
/// <param name="ExitCode">
/// The process exit code.
/// </param>
/// <param name="Stopped">
/// <see langword="true"/> when the conversation was stopped rather than
/// left to exit on its own.
/// </param>
public sealed record ConversationEnded(
    Guid ConversationId,
    int ExitCode,
    bool Stopped = false)
    : AgentConversationEvent(ConversationId);
