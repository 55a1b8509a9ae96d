/*
 * Opens a chat-client conversation for a model: it rejects providers served by other factories and
 * tool lists with repeated names, then creates the provider client, builds the conversation around
 * it and starts it before returning it.
 */
using Aldania.Agents.Approvals;
using Aldania.Agents.Models;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Aldania.Agents.ChatClients;

internal sealed class ChatClientConversationFactory(
    IAgentChatClientFactory clientFactory,
    IAgentToolApprovalEvaluator evaluator,
    TimeProvider time,
    ILoggerFactory loggerFactory)
    : IChatClientConversationFactory
{
    public async Task<IChatClientConversation> StartAsync(
        ChatClientConversationOptions options,
        CancellationToken ct = default)
    {
        // These checks run before any client is created, so a wrong provider fails without calling
        // the client factory.
        if (options.Model.Provider == AgentModelProvider.ClaudeCode)
            throw new ArgumentException(
                "Claude Code models run through IClaudeCodeConversationFactory.", nameof(options));
        if (options.Model.Provider == AgentModelProvider.Codex)
            throw new ArgumentException(
                "Codex models run through IAgentConversationFactory.", nameof(options));

        // Two tools sharing a name would collide in the keyed collections every check consults.
        var duplicates = (options.Tools ?? [])
            .GroupBy(tool => tool.Name, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToList();
        // Names compare ordinally, so "Read" and "read" do not clash; a null tool list counts as
        // empty.
        if (duplicates.Count > 0)
            throw new ArgumentException(
                "More than one tool is named " + string.Join(", ", duplicates) +
                "; the model could not tell them apart.", nameof(options));

        var client = await clientFactory.CreateAsync(options.Model, ct);
        // Without a supplied id, the conversation gets a fresh Guid.
        var conversation = new ChatClientConversation(
            options.ConversationId ?? Guid.NewGuid(),
            clientFactory,
            client,
            options,
            evaluator,
            time,
            loggerFactory.CreateLogger<ChatClientConversation>());
        // Callers receive a conversation that has already been started.
        conversation.Start();
        return conversation;
    }
}
