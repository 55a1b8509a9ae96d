namespace Aldania.Agents.Models;

/// <summary>
/// Where a turn on a model chain would run: the first available model, or <c>null</c>
/// when none is, and the models passed over on the way.
/// </summary>
public sealed record AgentModelResolution(
    AgentModel? Model,
    IReadOnlyList<AgentModelAttempt> Skipped);
