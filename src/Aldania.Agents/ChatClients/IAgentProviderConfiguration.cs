using Aldania.Agents.Models;

namespace Aldania.Agents.ChatClients;

/// <summary>
/// Where the agents find their providers: API keys, the local model server, and the CLI programs.
/// </summary>
public interface IAgentProviderConfiguration
{
    /// <summary>Null or blank means the provider is not configured.</summary>
    Task<string?> GetApiKeyAsync(AgentModelProvider provider, CancellationToken ct = default);

    /// <summary>The base URL of the OpenAI-compatible local server, such as <c>http://127.0.0.1:1234/v1/</c>.</summary>
    Task<Uri> GetLocalEndpointAsync(CancellationToken ct = default);

    /// <summary>Null means <c>claude</c> is looked up on PATH.</summary>
    Task<string?> GetClaudeCliPathAsync(CancellationToken ct = default);

    /// <summary>Null means <c>codex</c> is looked up on PATH.</summary>
    Task<string?> GetCodexCliPathAsync(CancellationToken ct = default);
}

/// <summary>
/// The fallback when the host configures nothing: no keys, CLIs from PATH, and no local server.
/// </summary>
internal sealed class UnconfiguredAgentProviderConfiguration : IAgentProviderConfiguration
{
    public Task<string?> GetApiKeyAsync(AgentModelProvider provider, CancellationToken ct = default) => Task.FromResult<string?>(null);

    public Task<Uri> GetLocalEndpointAsync(CancellationToken ct = default) =>
        throw new AgentProviderNotConfiguredException(AgentModelProvider.Local);

    public Task<string?> GetClaudeCliPathAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);

    public Task<string?> GetCodexCliPathAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
