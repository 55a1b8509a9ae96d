using System.Reflection;
using Microsoft.Extensions.Logging;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Approvals;
using Aldania.Agents.Conversations;
using Aldania.Agents.Mcp;
using Aldania.Agents.Models;
using Aldania.Agents.Protocols.Codex;

namespace Aldania.Agents.Codex;

/// <summary>Opens Codex conversations by starting app servers and opening threads.</summary>
internal sealed class CodexConversationFactory
{
    readonly ICodexAppServerFactory _servers;
    readonly IAgentToolApprovalEvaluator _evaluator;
    readonly IAgentProviderConfiguration _configuration;
    readonly ILoggerFactory _loggerFactory;

    public CodexConversationFactory(ICodexAppServerFactory servers,
                                    IAgentToolApprovalEvaluator evaluator,
                                    IAgentProviderConfiguration configuration,
                                    ILoggerFactory loggerFactory)
    {
        _servers = servers;
        _evaluator = evaluator;
        _configuration = configuration;
        _loggerFactory = loggerFactory;
    }

    public async Task<IAgentConversation> StartAsync(CodexConversationOptions options, CancellationToken ct = default)
    {
        // Validation runs first, so a bad server list is rejected before the CLI path is looked up
        // or any process is started.
        AgentMcpServers.ValidateHosted(options.McpServers, options.HostServerName);
        string executable = await _configuration.GetCodexCliPathAsync(ct);
        // The id is fixed before the server starts so its tag can go into the server's
        // environment.
        var id = options.ConversationId ?? Guid.NewGuid();
        var environment = AgentProcessTag.Merge(options.Environment, AgentProcessTag.Of(id));
        // A session can be rebuilt under the owner's identity long after
        // it was opened (per-identity pooling), and the agent process it
        // spawns only inherits the environment it was spawned with — so
        // the conversation carries its factory and tag to be able to
        // rebuild with the same identity.
        var serverOptions = new CodexAppServerOptions(
            executable, options.WorkingDirectory, AgentMcpServers.ToDefinitions(options.McpServers),
            ClientVersion, environment, options.StrictMcpConfig, true);
        ICodexAppServer server = await _servers.StartAsync(serverOptions, ct);
        try
        {
            string threadId = await OpenThreadAsync(server, options, ct);
            // The conversation gets a way to start a fresh server with the same options, so a
            // rebuilt server keeps the tagged environment.
            var conversation = new CodexConversation(id, server,
                                                     cancellation => _servers.StartAsync(serverOptions, cancellation),
                                                     threadId, options, _evaluator,
                                                     _loggerFactory.CreateLogger<CodexConversation>());
            // Start runs inside the try, so if it throws, the server is stopped and disposed
            // before the exception propagates.
            conversation.Start();
            return conversation;
        }
        catch
        {
            // Any failure after the server starts, including a refused thread or cancellation,
            // stops the server so no process is left running.
            await StopAsync(server);
            throw;
        }
    }

    /// <summary>The concrete Codex model to run, or <c>null</c> for the CLI's configured default.</summary>
    internal static string? ModelId(AgentModel model)
    {
        // The comparison ignores case, so a model whose id differs from the Codex default only in
        // case still sends no model and leaves the choice to the CLI.
        return string.Equals(model.Id, AgentModels.Codex.Default.Id, StringComparison.OrdinalIgnoreCase) ? null : model.Id;
    }

    /// <summary>The parameters that start or resume a thread.</summary>
    internal static object ThreadParameters(CodexConversationOptions options)
    {
        // A whitespace-only session id is treated as absent, which opens a new thread instead of
        // resuming.
        string? resumeSessionId = Resumes(options) ? options.ResumeSessionId : null;
        return new
        {
            // A resumed thread takes from what it was opened with, and
            // only a deliberate model is sent; a changed working
            // directory is not taken, it simply has no effect on a
            // resumed thread — the CLI resumes where it was.
            threadId = resumeSessionId,
            cwd = options.WorkingDirectory,
            model = ModelId(options.Model),
            approvalPolicy = CodexPermissionModes.ToApprovalPolicy(options.PermissionMode),
            sandbox = CodexPermissionModes.ToSandboxMode(options.PermissionMode),
            developerInstructions = string.IsNullOrWhiteSpace(options.SystemPromptAppendix)
                ? null
                : options.SystemPromptAppendix,
            // Resuming a thread re-sends nothing, so a history the app
            // server kept cannot be reconciled against the transcript
            // being put back. The surface reconstructs instead.
            excludeTurns = Resumes(options) ? true : (bool?)null,
        };
    }

    /// <summary>
    /// This single check decides the method, the threadId, excludeTurns and the type of error, so
    /// all four always agree.
    /// </summary>
    static bool Resumes(CodexConversationOptions options) => !string.IsNullOrWhiteSpace(options.ResumeSessionId);

    static async Task<string> OpenThreadAsync(ICodexAppServer server,
                                              CodexConversationOptions options,
                                              CancellationToken ct)
    {
        string method = Resumes(options) ? "thread/resume" : "thread/start";
        try
        {
            var result = await server.RequestAsync<CodexThreadStartResult>(method, ThreadParameters(options), ct);
            string? id = result?.Thread?.Id;
            if (!string.IsNullOrEmpty(id))
                return id;
            // A reply with a missing or empty thread id counts as a refusal, the same as an RPC
            // error.
            throw Refused(options, "the answer named no thread", null);
        }
        catch (CodexRpcException exception)
        {
            throw Refused(options, exception.Message, exception);
        }
        catch (TimeoutException exception)
        {
            // Only RPC errors and timeouts are turned into refusals; any other exception passes
            // through unchanged.
            throw Refused(options, "the app server did not answer", exception);
        }
    }

    static Exception Refused(CodexConversationOptions options, string reason, Exception? inner)
    {
        // A failed start gives InvalidOperationException, while a failed resume gives
        // AgentResumeException naming the session id, so callers can tell the two apart.
        if (!Resumes(options))
            return new InvalidOperationException("Codex could not start a thread: " + reason, inner);
        // The inner exception is not passed on here, so for a failed resume only the reason text
        // is kept.
        return new AgentResumeException(AgentModelProvider.Codex, "Codex could not resume thread " + options.ResumeSessionId + ": " + reason);
    }

    async Task StopAsync(ICodexAppServer server)
    {
        try
        {
            // Stopping ignores the caller's token, so an already cancelled start still shuts the
            // server down.
            await server.StopAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            _loggerFactory.CreateLogger<CodexConversationFactory>()
                .LogDebug(exception, "Stopping the Codex app server after a failed start failed");
        }

        // Disposal runs even when stopping threw, because that exception is only logged.
        await server.DisposeAsync();
    }

    /// <summary>
    /// The host's own version, as Codex is told its client is — the
    /// CLI checks it, so a hard-coded version would be wrong on every
    /// host.
    /// </summary>
    internal static string ClientVersion { get; } = ReadClientVersion();

    static string ReadClientVersion()
    {
        string? version = typeof(CodexConversationFactory).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // An assembly without an informational version still sends a version string, "0.0.0",
        // rather than none.
        if (string.IsNullOrEmpty(version))
            return "0.0.0";
        int plus = version.IndexOf('+');
        // Drops build metadata after '+', so "1.4.2+abc123" is sent as "1.4.2"; a version with no
        // '+' passes through whole.
        return plus >= 0 ? version[..plus] : version;
    }
}

/// <summary>Options for opening a Codex conversation.</summary>
internal sealed record CodexConversationOptions(
    string WorkingDirectory,
    AgentPermissionMode PermissionMode,
    AgentModel Model,
    string? ResumeSessionId = null,
    string? SystemPromptAppendix = null,
    IReadOnlyList<AgentEntry>? PriorEntries = null,
    IReadOnlyList<AgentMcpServer>? McpServers = null,
    // Supplied before the conversation opens so the process it runs can
    // carry it — the identity prefix applies within a minute, too late
    // for a query the agent is at that moment starting.
    Guid? ConversationId = null,
    AgentEffort? Effort = null,
    IReadOnlyList<string>? AdditionalDirectories = null,
    // The process's own environment (for example, a credential) — the
    // Codex CLI speaks to its model itself, so it is the CLI's
    // environment that carries one.
    IReadOnlyDictionary<string, string>? Environment = null,
    // The server's own name — refused from the caller's list rather
    // than overwritten, as the servers are a shared resource.
    string? HostServerName = null,
    // Codex's own load is additive, so every surface passes this to
    // hold Codex to the host's declared servers.
    bool StrictMcpConfig = false);

internal static class CodexEfforts
{
    internal static string ToCodexValue(this AgentEffort effort) => effort.ToCliValue();

    /// <summary>
    /// Returns null when no effort's value matches, including for a null value; matching ignores
    /// case.
    /// </summary>
    internal static AgentEffort? Parse(string? value) =>
        Enum.GetValues<AgentEffort>().Cast<AgentEffort?>().FirstOrDefault(
            effort => string.Equals(effort!.Value.ToCodexValue(), value, StringComparison.OrdinalIgnoreCase));
}
