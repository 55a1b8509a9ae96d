using System.ClientModel;
using System.ClientModel.Primitives;
using Microsoft.Extensions.Logging;
using Aldania.Agents.Models;
using OpenAI;

namespace Aldania.Agents.ChatClients;

/// <summary>
/// Lists the models of the local OpenAI-compatible server (<c>GET {endpoint}/models</c>), in the server's order.
/// </summary>
internal sealed class LocalModelDiscovery(IAgentProviderConfiguration configuration, ILogger<LocalModelDiscovery> logger)
    : ILocalModelDiscovery
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Never throws for a missing or failing server: any error yields an empty list, and only a cancellation of this
    /// call's own token propagates.
    /// </summary>
    public async Task<IReadOnlyList<AgentModel>> ListAsync(CancellationToken ct = default)
    {
        try
        {
            var endpoint = await configuration.GetLocalEndpointAsync(ct);
            var client = new OpenAIClient(new ApiKeyCredential("local"), new OpenAIClientOptions
            {
                Endpoint = endpoint,
                NetworkTimeout = Timeout,
                RetryPolicy = new ClientRetryPolicy(0),
            });
            var models = await client.GetOpenAIModelClient().GetModelsAsync(ct);
            return models.Value
                .Select(model => model.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => AgentModels.Resolve(AgentModelProvider.Local, id))
                .ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogDebug(ex, "No local model server answered");
            return [];
        }
    }
}
