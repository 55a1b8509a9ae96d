using System.ClientModel;
using Anthropic;
using Microsoft.Extensions.AI;
using Aldania.Agents.ClaudeCode;
using Aldania.Agents.Models;
using OpenAI;

namespace Aldania.Agents.ChatClients;

internal sealed class AgentChatClientFactory : IAgentChatClientFactory
{
    /// <summary>
    /// Sent only to a local endpoint. The OpenAI client requires some credential, but local servers
    /// ignore it.
    /// </summary>
    private const string LocalPlaceholderKey = "local";

    /// <summary>The Anthropic API's own origin, unless ANTHROPIC_BASE_URL names another.</summary>
    private const string AnthropicBaseUrl = "https://api.anthropic.com";

    /// <summary>A shared HTTP client for the Anthropic API with automatic decompression and an
    /// infinite handler-level timeout (a handler-level timeout would wrongly cancel every long
    /// completion).</summary>
    private static readonly HttpClient AnthropicHttp = new(new HttpClientHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
    })
    {
        // The infinite timeout leaves cancellation entirely to the caller's token, so a streaming
        // completion is never cut off by the client's default timeout.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    private readonly IAgentProviderConfiguration _configuration;

    public AgentChatClientFactory(IAgentProviderConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task<IChatClient> CreateAsync(AgentModel model, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Only OpenAI and Anthropic require a stored key, which is looked up only after the
        // provider is matched, so a Local model never triggers a missing-key error.
        return model.Provider switch
        {
            AgentModelProvider.OpenAI =>
                CreateOpenAI(model, await RequireKeyAsync(model.Provider, ct)),

            AgentModelProvider.Anthropic =>
                CreateAnthropic(model, await RequireKeyAsync(model.Provider, ct)),

            AgentModelProvider.Local =>
                CreateLocal(model, await _configuration.GetLocalEndpointAsync(ct)),

            // a CLI-agent provider runs its own loop; the protocol factory routes it
            // to its own conversation factory before this point
            _ => throw new ArgumentException(
                $"{model.DisplayName} is a {model.Provider} model, which runs through its own conversation factory.",
                nameof(model)),
        };
    }

    private async Task<string> RequireKeyAsync(AgentModelProvider provider, CancellationToken ct)
    {
        var key = await _configuration.GetApiKeyAsync(provider, ct);
        // A blank or whitespace-only key counts as absent, so the failure surfaces here as a
        // configuration error rather than as an authentication failure from the remote service.
        if (string.IsNullOrWhiteSpace(key))
            throw new AgentProviderNotConfiguredException(provider);

        return key;
    }

    // the shared, decompressing HTTP client with no handler-level timeout, so long
    // completions are not cut off
    private static IChatClient CreateAnthropic(AgentModel model, string key)
        => new AnthropicClient
        {
            ApiKey = key,
            AuthToken = null,
            BaseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") is { Length: > 0 } url ? url : AnthropicBaseUrl,
            HttpClient = AnthropicHttp,
        }.AsIChatClient(model.Id);

    /// <summary>
    /// OpenAI goes through the Responses client, whereas a local endpoint uses the chat-completions
    /// client, which OpenAI-compatible local servers are expected to implement. OPENAI_BASE_URL, when
    /// set, replaces the SDK's default address.
    /// </summary>
    private static IChatClient CreateOpenAI(AgentModel model, string key)
        => (Environment.GetEnvironmentVariable("OPENAI_BASE_URL") is { Length: > 0 } url
            ? new OpenAIClient(new ApiKeyCredential(key), new OpenAIClientOptions { Endpoint = new Uri(url) })
            : new OpenAIClient(key)).GetResponsesClient().AsIChatClient(model.Id);

    /// <summary>
    /// A local OpenAI-compatible endpoint through its chat-completions client; the key is a
    /// placeholder, since local servers need none.
    /// </summary>
    private static IChatClient CreateLocal(AgentModel model, Uri endpoint)
        => new OpenAIClient(
            new ApiKeyCredential(LocalPlaceholderKey),
            new OpenAIClientOptions { Endpoint = endpoint })
            .GetChatClient(model.Id)
            .AsIChatClient();
}

/// <summary>
/// Raised when a turn asks for a provider the configuration cannot reach — no API
/// key, or an unreachable local endpoint.
/// </summary>
public sealed class AgentProviderNotConfiguredException : Exception
{
    /// <summary>
    /// Identifies which provider was unreachable, so the caller can direct the user to configure
    /// that specific provider.
    /// </summary>
    public AgentModelProvider Provider { get; }

    public AgentProviderNotConfiguredException(AgentModelProvider provider)
        : base($"No {provider} provider is configured.") => Provider = provider;
}
