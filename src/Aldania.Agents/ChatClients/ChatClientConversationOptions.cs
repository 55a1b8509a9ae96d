using Microsoft.Extensions.AI;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;

namespace Aldania.Agents.ChatClients;

/// <summary>
/// What a chat-model conversation starts with: the model, the system prompt, its tools, and any earlier entries to
/// continue from. A null <paramref name="ConversationId"/> starts a new one.
/// </summary>
public sealed record ChatClientConversationOptions(
    AgentModel Model,
    string? SystemPrompt,
    IReadOnlyList<AIFunction>? Tools,
    IReadOnlyList<AgentEntry>? PriorEntries,
    Guid? ConversationId,
    AgentPermissionMode PermissionMode,
    string WorkingDirectory)
{
    /// <summary>Tools the user allowed for the whole conversation.</summary>
    public IReadOnlyCollection<string>? AlwaysAllowedTools { get; init; }

    internal AgentProcessRelay? ProcessRelay { get; init; }
}
