using System.Text.Json;
using Microsoft.Extensions.AI;
using Aldania.Agents.Approvals;

namespace Aldania.Agents.Conversations;

/// <summary>
/// A tool call the agent wants to make that waits for the user's decision.
/// </summary>
public sealed record PendingApproval(
    string RequestId,
    FunctionCallContent ToolCall,
    JsonElement Input,
    bool IsQuestion = false)
{
    /// <summary>Tool request derived from the call's name and input.</summary>
    public AgentToolRequest Tool { get; init; } =
        new AgentToolRequest(ToolCall.Name, Input, AgentToolKind.Other);
}
