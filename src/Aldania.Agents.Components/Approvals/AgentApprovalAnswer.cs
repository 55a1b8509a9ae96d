using Aldania.Agents.Conversations;

namespace Aldania.Agents.Components.Approvals;

/// <summary>
/// One user answer to a gated operation — which pending approval and the decision.
/// </summary>
public sealed record AgentApprovalAnswer(PendingApproval Approval, ApprovalDecision Decision);
