namespace Aldania.Agents.ChatClients;

using Aldania.Agents.Approvals;

/// <summary>
/// What a tool call becomes once the conversation's permission mode has been applied to it: run,
/// wait for a person, or come back as the outcome the policy gave it.
/// </summary>
internal sealed record ChatToolDecision(
    ChatToolOutcome Outcome,
    AgentToolRequest Request,
    string? Reason = null);
