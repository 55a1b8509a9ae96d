namespace Aldania.Agents.Models;

/// <summary>Per-million-token pricing for one model.</summary>
public sealed record AgentModelPricing(
    double InputPerMillion,
    double CachedInputPerMillion,
    double OutputPerMillion)
{
    /// <summary>The cost of one call at these rates.</summary>
    public double CostOf(long inputTokens, long cachedInputTokens, long outputTokens) =>
        ((inputTokens - cachedInputTokens) * InputPerMillion +
         cachedInputTokens * CachedInputPerMillion +
         outputTokens * OutputPerMillion) / 1_000_000.0;
}
