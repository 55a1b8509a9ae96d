/*
 * Registers the agents library in a DI container: first the Claude Code and Codex protocol
 * transports, then the conversation factories, tool approval, model discovery, one-shot, prompt
 * and memory services. Each registration made directly here uses TryAdd, so a service the host
 * registered before this call is kept and the default is skipped. Calling the method twice adds no
 * duplicates of these entries.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Aldania.Agents.Approvals;
using Aldania.Agents.ChatClients;
using Aldania.Agents.ClaudeCode;
using Aldania.Agents.Codex;
using Aldania.Agents.Conversations;
using Aldania.Agents.Memory;
using Aldania.Agents.Models;
using Aldania.Agents.OneShot;
using Aldania.Agents.Prompts;
using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Agents.Protocols.Codex;

namespace Aldania.Agents;

/// <summary>
/// Wires the agents library and its protocol transports into a DI container.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the transports, session factory, and the <c>UnconfiguredAgentProviderConfiguration</c> default.
    /// </summary>
    /// <remarks>
    /// The host is expected to register an <c>IAgentProviderConfiguration</c> of its own; the default is
    /// only added when none is registered yet.
    /// </remarks>
    public static IServiceCollection AddAldaniaAgents(this IServiceCollection services)
    {
        services.AddClaudeCodeProtocol();
        services.AddCodexProtocol();

        services.TryAddSingleton<IClaudeCodeConversationFactory, ClaudeCodeConversationFactory>();
        services.TryAddSingleton<CodexConversationFactory>();
        services.TryAddSingleton<IAgentToolApprovalEvaluator, AskAlwaysToolApprovalEvaluator>();
        services.TryAddSingleton<IAgentProviderConfiguration, UnconfiguredAgentProviderConfiguration>();
        services.TryAddSingleton<IAgentChatClientFactory, AgentChatClientFactory>();
        services.TryAddSingleton<IChatClientConversationFactory, ChatClientConversationFactory>();
        services.TryAddSingleton<ILocalModelDiscovery, LocalModelDiscovery>();
        services.TryAddSingleton<ICodexModelDiscovery, CodexModelDiscovery>();
        services.TryAddSingleton<AgentModelResolver>();
        // The interface maps to the concrete AgentModelResolver singleton, so asking for either
        // type returns the same object rather than two separate resolvers.
        services.TryAddSingleton<IAgentModelResolver>(provider => provider.GetRequiredService<AgentModelResolver>());
        services.TryAddSingleton<ClaudeCodeOneShot>();
        services.TryAddSingleton<CodexOneShot>();
        services.TryAddSingleton<ChatClientOneShot>();
        services.TryAddSingleton<IAgentOneShot, AgentOneShot>();
        services.TryAddSingleton<IPromptSource, EmbeddedPromptSource>();
        services.TryAddSingleton<PromptComposer>();
        // Defaults to the real clock; a host can register another TimeProvider first, for example
        // to control time in tests.
        services.TryAddSingleton<TimeProvider>(TimeProvider.System);
        // One default options instance is shared by every consumer unless the host registers its
        // own.
        services.TryAddSingleton<AgentMemoryOptions>(new AgentMemoryOptions());
        services.TryAddSingleton<IAgentMemoryStores, AgentMemoryStores>();
        services.TryAddSingleton<IAgentMemoryRecall, AgentMemoryRecall>();

        services.TryAddSingleton<IAgentConversationFactory, AgentConversationFactory>();

        // Returns the collection so that further registrations can be chained.
        return services;
    }
}
