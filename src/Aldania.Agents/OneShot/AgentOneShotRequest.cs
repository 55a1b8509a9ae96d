using System.Text.Json;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;

namespace Aldania.Agents.OneShot;

/// <summary>
/// Request for a typed, single-turn inference in a chained workflow: prompt +
/// guardrails + optional constrained-decoding options + the chat pipeline.
/// Fallback chains are built at the app layer, not here.
/// </summary>
public sealed record AgentOneShotRequest<T>(

    AgentOneShotRequest Request,

    /// <summary>Guardrails. Tripwires fail the call; corrections regenerate.</summary>
    IReadOnlyList<IGuardrail<T>>? Guardrails = null,

    /// <summary>Correction regenerations before giving up.</summary>
    int MaxRegenerations = 1,

    /// <summary>Serializer options for schema derivation and value round-trip.</summary>
    JsonSerializerOptions? SerializerOptions = null);

/// <summary>Result of a typed one-shot inference.</summary>
public sealed record AgentOneShotResult<T>(
    AgentModel Model,

    /// <summary>The produced, guardrail-approved value.</summary>
    T Value,

    /// <summary>Raw model text (pre-structuring) — useful for caching/debugging.</summary>
    string Text,

    AgentUsage? Usage,
    TimeSpan Duration,

    /// <summary>Guardrail regenerations performed (0 = first allocation accepted).</summary>
    int Regenerations);

/// <summary>Untyped one-shot results across a fallback chain, cheapest usable first.</summary>
public sealed record AgentChainResult(
    AgentOneShotResult Result,
    IReadOnlyList<AgentModelAttempt> Attempts,
    double TotalCostUsd);

/// <summary>One-shot results across a fallback chain, cheapest usable first.</summary>
public sealed record AgentChainResult<T>(
    AgentOneShotResult<T> Result,
    IReadOnlyList<AgentModelAttempt> Attempts,
    double TotalCostUsd);
