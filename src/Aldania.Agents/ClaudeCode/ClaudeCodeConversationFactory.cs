using Microsoft.Extensions.Logging;
using Aldania.Agents.Approvals;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Conversations;
using Aldania.Agents.Mcp;
using Aldania.Agents.Models;
using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.ClaudeCode;

/// <summary>
/// The Claude Code provider factory.
///
/// Starting a conversation is "spawn the <c>claude</c> process, fold its stream into
/// entries".
/// </summary>
internal sealed class ClaudeCodeConversationFactory : IClaudeCodeConversationFactory
{
    private readonly IClaudeCliProcessFactory _processFactory;
    private readonly IAgentToolApprovalEvaluator _evaluator;
    private readonly IAgentProviderConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;

    public ClaudeCodeConversationFactory(
        IClaudeCliProcessFactory processFactory,
        IAgentToolApprovalEvaluator evaluator,
        IAgentProviderConfiguration configuration,
        ILoggerFactory loggerFactory)
    {
        _processFactory = processFactory;
        _evaluator = evaluator;
        _configuration = configuration;
        _loggerFactory = loggerFactory;
    }

    public async Task<IAgentConversation> StartAsync(
        ClaudeCodeConversationOptions options,
        CancellationToken ct = default)
    {
        // Both checks run before the CLI path is looked up or any process exists, so invalid
        // options fail without spawning anything.
        AgentEnvironment.Validate(options.Environment, nameof(options));
        AgentMcpServers.ValidateHosted(options.McpServers, options.HostServerName);

        // The same id names the conversation and is tagged into the process environment below, so
        // the two can be matched up.
        var id = options.ConversationId ?? Guid.NewGuid();

        var cliPath = await _configuration.GetClaudeCliPathAsync(ct);

        // The tag is merged over the caller's environment only here; ToCliOptions alone passes the
        // environment untouched.
        var cliOptions = ToCliOptions(options, cliPath) with
        {
            Environment = AgentProcessTag.Merge(options.Environment, AgentProcessTag.Of(id))
        };
        var process = await _processFactory.StartAsync(cliOptions, ct);

        // From here on the process is owned by this method until the conversation takes it; any
        // failure while building or starting the conversation disposes it before rethrowing.
        try
        {
            var conversation = new ClaudeCodeConversation(
                id,
                process,
                _evaluator,
                options.WorkingDirectory,
                options.PermissionMode,
                options.Model ?? AgentModels.ClaudeCode.Default,
                options.PriorEntries,
                options.HostServerName,
                _loggerFactory.CreateLogger<ClaudeCodeConversation>());
            conversation.Start();
            return conversation;
        }
        catch
        {
            await process.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The conversation's configuration, in <c>claude</c>'s own spelling.
    /// </summary>
    internal static ClaudeCliOptions ToCliOptions(ClaudeCodeConversationOptions options, string cliPath)
    {
        // Must resolve the model the same way as the conversation constructor above, or the CLI
        // and the conversation would disagree on the model.
        var model = options.Model ?? AgentModels.ClaudeCode.Default;

        // The efforts the model can take. A catalog entry that lists none means the model
        // takes no effort, so nothing is passed and `claude --effort`'s own default applies.
        var supportedEfforts = model.EffortLevels;
        // A null list (nothing known) still lets the requested effort through; only an explicitly
        // empty list suppresses it. A null Effort passes null either way.
        var effort = supportedEfforts is not { Count: 0 } ? options.Effort?.ToCliValue() : null;

        return new ClaudeCliOptions(
            WorkingDirectory: options.WorkingDirectory,
            PermissionMode: options.PermissionMode.ToClaude(),
            ModelId: model.ToCliModelId(),
            ResumeSessionId: options.ResumeSessionId,
            AdditionalArguments: null,
            CliPath: cliPath,
            SystemPromptAppendix: options.SystemPromptAppendix,
            McpServers: AgentMcpServers.ToDefinitions(options.McpServers),
            Effort: effort,
            MaxBudgetUsd: options.MaxBudgetUsd is { } b && !double.IsNaN(b) ? b : null,
            AdditionalDirectories: options.AdditionalDirectories,
            Environment: options.Environment,
            StrictMcpConfig: options.StrictMcpConfig);
    }
}

public static class ClaudeCodeConversationOptionsExtensions
{
    /// <summary>
    /// Adds an <b>additional</b> MCP server, keeping those already configured.
    /// </summary>
    public static ClaudeCodeConversationOptions WithMcpServer(
        this ClaudeCodeConversationOptions options,
        string name,
        Uri endpoint)
    {
        // Copies the record so the caller's options are not changed; the server array is rebuilt
        // rather than appended to.
        var existing = options.McpServers ?? [];
        // The new server always goes last, after every existing one, with a duplicate name not
        // checked here.
        var combined = new AgentMcpServer[1 + existing.Count];
        var i = 0;
        foreach (var server in existing)
        {
            combined[i++] = server;
        }
        combined[i] = new AgentHttpMcpServer(name, endpoint);
        return options with { McpServers = combined };
    }

    /// <summary>
    /// Adds the framework host's MCP server over its HTTP endpoint and marks it as the
    /// host's server (<see cref="ClaudeCodeConversationOptions.HostServerName"/>).
    ///
    /// When the server is not running or its endpoint is not an absolute URI, the options
    /// come back unchanged.
    /// </summary>
    public static ClaudeCodeConversationOptions WithFrameworkMcpServer(
        this ClaudeCodeConversationOptions options,
        Aldania.Framework.Infrastructure.Mcp.McpServerState state,
        string name)
    {
        // A stopped server, a missing endpoint or a relative URI all return the same instance,
        // with no host server set.
        if (!(state.IsRunning &&
              state.HttpEndpoint is { } url &&
              Uri.TryCreate(url, UriKind.Absolute, out var endpoint)))
        {
            return options;
        }

        // HostServerName is set only alongside a successful add, so it always names a server
        // present in the list.
        return options.WithMcpServer(name, endpoint) with { HostServerName = name };
    }
}
