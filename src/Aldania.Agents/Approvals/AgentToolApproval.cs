/*
 * Defines what a tool approval evaluator receives and returns: a tool call with its raw JSON input
 * and kind, the working directory, permission mode and provider, and a decision to auto-approve or
 * ask.
 */
using System.Text.Json;

namespace Aldania.Agents.Approvals;

public enum AgentToolApprovalDecision
{
    AutoApprove,
    RequireManualApproval,
}

public enum AgentToolKind
{
    Other,
    Read,
    Write,
    Shell,
    Host,
}

/// <summary>
/// The trailing fields default to null, so evaluators must cope with their absence.
/// </summary>
public sealed record AgentToolRequest(
    string Name,
    JsonElement Input,
    AgentToolKind Kind,
    string? Command = null,
    string? HostToolName = null,
    string? McpServerName = null,
    string? McpToolName = null);

public sealed record AgentToolApprovalContext(
    string WorkingDirectory,
    Aldania.Agents.Conversations.AgentPermissionMode PermissionMode,
    Aldania.Agents.Models.AgentModelProvider Provider);

public interface IAgentToolApprovalEvaluator
{
    AgentToolApprovalDecision Evaluate(AgentToolRequest request, AgentToolApprovalContext context);
}
