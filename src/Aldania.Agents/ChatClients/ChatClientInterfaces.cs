/*
 * Declares factories that build a chat client for a model and start a chat conversation from
 * options, plus a conversation that lists always-allowed tools and accepts an always-allow keyed
 * by request id.
 */
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Microsoft.Extensions.AI;
using System.Text.Json;
using Aldania.Agents.Approvals;

namespace Aldania.Agents.ChatClients;

public interface IAgentChatClientFactory
{
    Task<IChatClient> CreateAsync(AgentModel model, CancellationToken ct = default);
}

public interface IChatClientConversation : IAgentConversation, IAsyncDisposable
{
    IReadOnlyCollection<string> AlwaysAllowedTools { get; }
    Task AllowAlwaysAsync(string requestId, CancellationToken ct = default);
}

public interface IChatClientConversationFactory
{
    Task<IChatClientConversation> StartAsync(ChatClientConversationOptions options, CancellationToken ct = default);
}
