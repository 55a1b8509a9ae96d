namespace Aldania.Agents.Models;

using OneShot;

/// <summary>
/// A model the chain tried and why it was passed over.
/// </summary>
public sealed record AgentModelAttempt(
    AgentModel Model,
    AgentOneShotFailure Failure,
    string Message,
    double CostUsd = 0);
