namespace Aldania.Agents.Models;

/// <summary>
/// A model that can be selected for a unit of work.
///
/// The same shape serves every provider. Model identifiers are data here
/// rather than enum members, so a new model is a table entry rather than a
/// source change.
/// </summary>
public sealed record AgentModel(
    AgentModelProvider Provider,
    string Id,
    string DisplayName,
    AgentModelPricing? Pricing = null,
    IReadOnlyList<AgentEffort>? EffortLevels = null,
    AgentEffort? DefaultEffort = null,
    int? ContextWindow = null);
