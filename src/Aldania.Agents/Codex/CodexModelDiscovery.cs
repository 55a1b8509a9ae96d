/*
 * Starts a Codex app server with the configured CLI path, asks it for its models, and turns each
 * one not marked hidden into an AgentModel with its parsed reasoning efforts. The server is
 * stopped whether or not the request succeeds, and any failure other than a cancellation of ct is
 * logged and yields an empty list.
 */
using Microsoft.Extensions.Logging;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Models;
using Aldania.Agents.Protocols.Codex;

namespace Aldania.Agents.Codex;

/// <summary>
/// Reads the models a Codex installation can run by starting its app server, listing the models there, and stopping it again.
/// </summary>
internal sealed class CodexModelDiscovery(
    ICodexAppServerFactory servers,
    IAgentProviderConfiguration configuration,
    ILogger<CodexModelDiscovery> logger)
    : ICodexModelDiscovery
{
    public async Task<IReadOnlyList<AgentModel>> ListAsync(CancellationToken ct = default)
    {
        try
        {
            var path = await configuration.GetCodexCliPathAsync(ct);

            // Listing models touches no working directory, so the temporary directory stands in.
            await using var server = await servers.StartAsync(
                new CodexAppServerOptions(path, Path.GetTempPath(), null, "0.0.0", null, true, false),
                ct);

            try
            {
                var result = await server.RequestAsync<CodexModelListResult>("model/list", new { }, ct);

                return result.Data
                    .Where(model => !model.Hidden)
                    .Select(ToModel)
                    .ToList();
            }
            finally
            {
                // CancellationToken.None lets the stop still run when ct has already been
                // cancelled.
                await server.StopAsync(CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A cancellation of ct is rethrown, while other errors, including cancellations not
            // raised through ct, come here.
            logger.LogDebug(ex, "The Codex CLI could not list its models");
            return [];
        }
    }

    /// <summary>
    /// OfType keeps only the efforts that Parse yields a value for.
    /// </summary>
    private static AgentModel ToModel(CodexModel model) =>
        new(
            AgentModelProvider.Codex,
            model.Id,
            model.DisplayName,
            null,
            model.SupportedReasoningEfforts
                .Select(option => CodexEfforts.Parse(option.ReasoningEffort))
                .OfType<AgentEffort>()
                .ToList(),
            CodexEfforts.Parse(model.DefaultReasoningEffort),
            null);
}
