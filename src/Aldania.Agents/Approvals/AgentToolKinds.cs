/*
 * Tags AI functions with a tool kind by wrapping them, and reads that tag and approval support
 * back through GetService on the delegation chain.
 */
using Microsoft.Extensions.AI;

namespace Aldania.Agents.Approvals;

internal sealed class KindedAIFunction(AIFunction inner, AgentToolKind kind)
	: DelegatingAIFunction(inner)
{
	public AgentToolKind Kind { get; } = kind;
}

internal static class AgentToolKinds
{
	public static AIFunction WithKind(this AIFunction function, AgentToolKind kind) =>
		new KindedAIFunction(function, kind);

	/// <summary>
	/// Functions never wrapped by WithKind report Other.
	/// </summary>
	public static AgentToolKind KindOf(AITool tool) =>
		tool.GetService<KindedAIFunction>()?.Kind ?? AgentToolKind.Other;

	/// <summary>
	/// True when the tool is, or wraps, an ApprovalRequiredAIFunction.
	/// </summary>
	public static bool CanAsk(AITool tool) =>
		tool.GetService<ApprovalRequiredAIFunction>() is not null;
}

/// <summary>
/// Ignores request and context, so every call needs manual approval.
/// </summary>
internal sealed class AskAlwaysToolApprovalEvaluator : IAgentToolApprovalEvaluator
{
	public AgentToolApprovalDecision Evaluate(
		AgentToolRequest request,
		AgentToolApprovalContext context) =>
		AgentToolApprovalDecision.RequireManualApproval;
}
