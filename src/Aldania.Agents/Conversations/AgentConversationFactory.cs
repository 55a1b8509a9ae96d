using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Aldania.Agents.ChatClients;
using Aldania.Agents.ClaudeCode;
using Aldania.Agents.Codex;
using Aldania.Agents.Mcp;
using Aldania.Agents.Memory;
using Aldania.Agents.Models;
using Aldania.Agents.Prompts;
using Aldania.Agents.Workspace;
using Aldania.Framework.Infrastructure.Mcp;
using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Conversations;

/// <summary>
/// Starts conversations, choosing the runtime from the model.
/// </summary>
/// <param name="chat">
/// The conversation factory for chat clients.
/// </param>
/// <param name="prompts">
/// The prompt source the chat prompt is built from.
/// </param>
/// <param name="time">
/// Supplies the date in the system prompt.
/// </param>
/// <param name="services">
/// Resolves the CLI runtimes, memory recall, logging and the shell executor.
/// </param>
internal sealed class AgentConversationFactory(
    IChatClientConversationFactory chat,
    IPromptSource prompts,
    TimeProvider time,
    IServiceProvider services) : IAgentConversationFactory
{
    /// <summary>
    /// Starts a conversation with the runtime that owns the model.
    /// </summary>
    /// <param name="options">
    /// The conversation configuration.
    /// </param>
    /// <param name="ct">Propagates notification that the start should be cancelled.</param>
    /// <returns>
    /// The started conversation.
    /// </returns>
    public async Task<IAgentConversation> StartAsync(
        AgentConversationOptions options,
        CancellationToken ct = default)
    {
        // Every check below runs before any id is assigned or any runtime is resolved, so bad
        // options fail fast and nothing has been started yet.
        ArgumentNullException.ThrowIfNull(options);

        if (!Directory.Exists(options.WorkingDirectory))
        {
            throw new DirectoryNotFoundException(
                $"The working directory {options.WorkingDirectory} does not exist.");
        }

        AgentEnvironment.Validate(options.Environment, nameof(options));
        AgentMcpServers.Validate(options.McpServers, options.HostTools?.ServerName);

        // The id is fixed here and written back into the options, so every runtime and the process
        // tags all use the same id even when the caller passed none.
        var id = options.ConversationId ?? Guid.NewGuid();
        options = options with { ConversationId = id };

        var provider = options.Model.Provider;
        // System entries on their own do not count as history. A list that holds only system
        // entries, or a null list, can still start a new session.
        var hasHistory = options.PriorEntries?.Any(
            entry => entry.Role is not AgentEntryRole.System) == true;
        var isNew = string.IsNullOrWhiteSpace(options.ResumeSessionId);

        // The CLI runtimes restore a conversation from their own session or thread id, not from
        // the entries. History with no id would be lost silently, so it is refused.
        if (provider is AgentModelProvider.ClaudeCode)
        {
            if (hasHistory && isNew)
            {
                throw new AgentResumeException(
                    provider,
                    "This conversation has history but no Claude session id, so the CLI cannot restore it.");
            }

            // Services are resolved only on the branch that needs them, so a host without a given
            // runtime registered still works for the other providers.
            var claude = services.GetRequiredService<IClaudeCodeConversationFactory>();
            var memory = await MemoryAsync(options, ct);

            return await claude
                .StartAsync(
                    ToClaude(options, Appendix(memory, options.SystemPromptAppendix)),
                    ct);
        }

        if (provider == AgentModelProvider.Codex)
        {
            if (hasHistory && isNew)
            {
                throw new AgentResumeException(
                    provider,
                    "This conversation has history but no Codex thread id, so the CLI cannot restore it.");
            }

            var codex = services.GetRequiredService<CodexConversationFactory>();
            var memory = await MemoryAsync(options, ct);

            return await codex
                .StartAsync(
                    ToCodex(options, Appendix(memory, options.SystemPromptAppendix)),
                    ct);
        }

        // The chat runtime works the other way round. It restores from the entries, so a resume id
        // with no history has nothing to restore from.
        if (!isNew && !hasHistory)
        {
            throw new AgentResumeException(
                provider,
                $"A {provider} conversation is restored from its entries, and none were passed.");
        }

        // MCP servers are dropped on this path. Only the host tools reach the chat model, and they
        // go in as tools, not as a server.
        var chatOptions = await ToChatAsync(options, id, ct);

        return await chat.StartAsync(chatOptions, ct);
    }

    /// <summary>
    /// Translates to the options the Claude runtime takes, giving it the
    /// host's tools as an MCP server ahead of the consumer's servers.
    /// </summary>
    internal static ClaudeCodeConversationOptions ToClaude(
        AgentConversationOptions options,
        string appendix) =>
        new(
            WorkingDirectory: options.WorkingDirectory,
            PermissionMode: options.PermissionMode,
            Model: options.Model,
            ResumeSessionId: options.ResumeSessionId,
            SystemPromptAppendix: appendix,
            PriorEntries: options.PriorEntries,
            McpServers: WithHostServer(options),
            ConversationId: options.ConversationId,
            Effort: options.Effort,
            AdditionalDirectories: options.AdditionalDirectories,
            Environment: options.Environment,
            HostServerName: options.HostTools?.ServerName,
            StrictMcpConfig: options.StrictMcpConfig);

    /// <summary>
    /// Translates to the options the Codex runtime takes.
    /// </summary>
    internal static CodexConversationOptions ToCodex(
        AgentConversationOptions options,
        string appendix) =>
        new(
            WorkingDirectory: options.WorkingDirectory,
            PermissionMode: options.PermissionMode,
            Model: options.Model,
            ResumeSessionId: options.ResumeSessionId,
            SystemPromptAppendix: appendix,
            PriorEntries: options.PriorEntries,
            McpServers: WithHostServer(options),
            ConversationId: options.ConversationId,
            Effort: options.Effort,
            AdditionalDirectories: options.AdditionalDirectories,
            Environment: options.Environment,
            HostServerName: options.HostTools?.ServerName,
            StrictMcpConfig: options.StrictMcpConfig);

    /// <summary>
    /// The host's tools as an HTTP MCP server, when there are any, followed
    /// by the consumer's servers.
    /// </summary>
    private static IReadOnlyList<AgentMcpServer> WithHostServer(
        AgentConversationOptions options) =>
    [
        .. options.HostTools is { } host
            ? new AgentMcpServer[] { new AgentHttpMcpServer(host.ServerName, host.Endpoint) }
            : [],
        .. options.McpServers ?? [],
    ];

    /// <summary>
    /// Renders memory for the system prompt. <see langword="null"/> when
    /// memory is off or nothing was rendered.
    /// </summary>
    private async Task<string?> MemoryAsync(
        AgentConversationOptions options,
        CancellationToken ct)
    {
        // When memory is off, recall is never resolved, so memory recall need not be registered.
        if (options.Memory == AgentMemoryScopes.None)
        {
            return null;
        }

        var recall = await services
            .GetRequiredService<IAgentMemoryRecall>()
            .RenderAsync(
                new AgentMemoryRequest(
                    options.Memory,
                    options.WorkingDirectory,
                    CanSave(options)),
                ct);

        // An empty render becomes null, so Appendix and the prompt builder add no blank section.
        return recall.Length == 0 ? null : recall;
    }

    /// <summary>
    /// Whether this conversation can save memory, and so should be taught
    /// how.
    /// </summary>
    internal static bool CanSave(AgentConversationOptions options)
    {
        // Codex is left out even when the host has a remember tool. A registry that lacks the tool
        // is also false, so IsToolEnabled is only asked about a tool that exists.
        if (options.Model.Provider is not AgentModelProvider.Codex
            && options.HostTools?.Registry is { } registry
            && registry.HasTool(AgentMemoryTools.Remember))
        {
            return registry.IsToolEnabled(AgentMemoryTools.Remember);
        }

        return false;
    }

    private static string? Appendix(string? memory, string? host)
    {
        // Memory first, so the host's own instructions read last.
        if (!string.IsNullOrWhiteSpace(memory))
        {
            // The host text is trimmed but memory is not. With memory "M" and host " H ", the
            // result is "M\n\nH". When memory is blank, host is returned untrimmed and may be
            // null.
            return string.IsNullOrWhiteSpace(host)
                ? memory
                : memory + "\n\n" + host.Trim();
        }

        return host;
    }

    /// <summary>
    /// Builds the chat client's options. The workspace tools share one
    /// process relay, so a conversation's shells carry its tags and can be
    /// killed; the host's tools are added after them.
    /// </summary>
    private async Task<ChatClientConversationOptions> ToChatAsync(
        AgentConversationOptions options,
        Guid id,
        CancellationToken ct)
    {
        // Only a non-empty list is logged. A null or empty list is ignored without a message.
        if (options.McpServers is { Count: > 0 } servers)
        {
            services.GetService<ILogger<AgentConversationFactory>>()?.LogDebug(
                "Ignoring {Count} MCP servers for the chat model {Model}, which takes none.",
                servers.Count,
                options.Model.Id);
        }

        // One relay for the processes the workspace tools start.
        var processes = new AgentProcessRelay();
        // The tag is merged into the environment of every shell the workspace tools start, so
        // those processes can be found and killed by conversation.
        var tag = AgentProcessTag.Of(id);
        var environment = AgentProcessTag.Merge(options.Environment, tag);

        // The shell executor is optional here. GetService returns null when none is registered,
        // and AgentWorkspaceTools receives that null.
        var tools = AgentWorkspaceTools.Create(
                options.WorkingDirectory,
                options.AdditionalDirectories,
                services.GetService<IShellExecutor>(),
                environment,
                processes)
            .ToList();

        var host = options.HostTools;
        if (host is not null)
        {
            // The host tools are added after the workspace tools, so they come last in the list.
            tools.AddRange(FrameworkMcpTools.Create(host.Registry, host.Invoker));
        }

        // Memory, instruction files and the host's appendix, built into one prompt.
        var memory = await MemoryAsync(options, ct);
        var prompt = await ChatAgentPrompt.BuildAsync(
            prompts,
            options.WorkingDirectory,
            options.AdditionalDirectories,
            options.InstructionFiles,
            memory,
            options.SystemPromptAppendix,
            time,
            ct);

        // The same relay given to the tools is handed to the conversation. A second relay would
        // leave the conversation unable to see the shells its tools start.
        return new ChatClientConversationOptions(
            Model: options.Model,
            SystemPrompt: prompt,
            Tools: tools,
            PriorEntries: options.PriorEntries,
            ConversationId: id,
            PermissionMode: options.PermissionMode,
            WorkingDirectory: options.WorkingDirectory)
        {
            ProcessRelay = processes,
        };
    }
}
