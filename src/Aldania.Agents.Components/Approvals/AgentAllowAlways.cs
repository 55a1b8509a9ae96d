using Aldania.Agents.Conversations;

namespace Aldania.Agents.Components.Approvals;

/// <summary>
/// A pending approval the user agreed to extend with <see cref="Patterns"/>.
/// </summary>
public sealed record AgentAllowAlways(
    PendingApproval Approval,
    IReadOnlyList<string> Patterns);
