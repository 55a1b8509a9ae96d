using Aldania.Agents.ChatClients;
using Aldania.Agents.Models;

namespace Aldania.Agents.Example;

/// <summary>
/// The example's provider settings, read from the "Agents" section of appsettings.json (or the
/// environment, e.g. Agents__AnthropicApiKey). Blank values count as not configured.
/// </summary>
public sealed class ExampleProviderConfiguration(IConfiguration configuration) : IAgentProviderConfiguration
{
    private string? Value(string key) => configuration[$"Agents:{key}"] is { Length: > 0 } value ? value : null;

    public Task<string?> GetApiKeyAsync(AgentModelProvider provider, CancellationToken ct = default)
        => Task.FromResult(provider switch
        {
            AgentModelProvider.Anthropic => Value("AnthropicApiKey"),
            AgentModelProvider.OpenAI => Value("OpenAIApiKey"),
            _ => null,
        });

    public Task<Uri> GetLocalEndpointAsync(CancellationToken ct = default)
        => Value("LocalEndpoint") is { } endpoint
            ? Task.FromResult(new Uri(endpoint))
            : Task.FromException<Uri>(new AgentProviderNotConfiguredException(AgentModelProvider.Local));

    public Task<string?> GetClaudeCliPathAsync(CancellationToken ct = default) => Task.FromResult(Value("ClaudeCliPath"));

    public Task<string?> GetCodexCliPathAsync(CancellationToken ct = default) => Task.FromResult(Value("CodexCliPath"));
}
