using Aldania.Agents.Approvals;

namespace Aldania.Agents.Example;

/// <summary>
/// The example's part of tool approval: a shell command that the patterns saved by "Allow always"
/// match runs without asking, and anything else asks. The patterns are kept in memory while the
/// example runs.
/// </summary>
public sealed class ExampleApprovalEvaluator : IAgentToolApprovalEvaluator
{
    public string SavedPatterns { get; private set; } = string.Empty;

    public void Save(IEnumerable<string> patterns)
        => SavedPatterns = string.Join('\n', [SavedPatterns, .. patterns]).Trim('\n');

    public AgentToolApprovalDecision Evaluate(AgentToolRequest request, AgentToolApprovalContext context)
        => request is { Kind: AgentToolKind.Shell, Command: { } command }
           && new ShellCommandPatterns(SavedPatterns).Matches(command, context.WorkingDirectory)
            ? AgentToolApprovalDecision.AutoApprove
            : AgentToolApprovalDecision.RequireManualApproval;
}
