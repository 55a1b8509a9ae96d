using Aldania.Agents.ChatClients;
using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Agents.Protocols.Codex;

namespace Aldania.Agents.Models;

/// <summary>
/// Resolves a <see cref="AgentModelChain"/> to the first model whose provider is
/// available, by checking availability in chain order exactly as a turn would.
/// Reports where a turn would run, never what it will cost: availability is a
/// snapshot and mid-turn fallback is a turn-loop concern, not this one's.
/// </summary>
internal sealed class AgentModelResolver : IAgentModelResolver
{
    private readonly IClaudeCliStatusProvider _cliStatus;
    private readonly ICodexStatusProvider _codexStatus;
    private readonly IAgentProviderConfiguration _configuration;
    private readonly ILocalModelDiscovery _localModels;

    public AgentModelResolver(
        IClaudeCliStatusProvider cliStatus,
        ICodexStatusProvider codexStatus,
        IAgentProviderConfiguration configuration,
        ILocalModelDiscovery localModels)
    {
        _cliStatus = cliStatus;
        _codexStatus = codexStatus;
        _configuration = configuration;
        _localModels = localModels;
    }

    /// <inheritdoc />
    public async Task<AgentModelResolution> ResolveAsync(
        AgentModelChain chain, CancellationToken ct = default)
    {
        // A fresh availability per call, so every resolution checks providers anew and none reuses
        // an earlier snapshot.
        var availability = CreateAvailability();
        var skipped = new List<AgentModelAttempt>();

        // Chain order is the priority: the first model that passes wins, and the later ones are
        // never checked.
        foreach (var model in chain.Models)
        {
            var skip = await availability.CheckAsync(model, ct);
            // A null skip means the model is available; the models passed over so far travel with
            // it.
            if (skip is null)
                return new AgentModelResolution(model, skipped);
            skipped.Add(skip);
        }

        // Every model was skipped, or the chain was empty; the caller gets the full list of
        // reasons.
        return new AgentModelResolution(null, skipped);
    }

    internal AgentAvailability CreateAvailability() =>
        new(_cliStatus, _codexStatus, _configuration, _localModels);
}
