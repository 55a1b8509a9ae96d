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
