using Aldania.Agents.Models;

namespace Aldania.Agents.OneShot;

/// <summary>
/// A generation that did not produce an answer, and why.
///
/// A type is what lets a fallback chain decide it catches <em>this</em> and not a bug in its own caller.
/// </summary>
public sealed class AgentOneShotException : Exception
{
    /// <summary>
    /// Cost defaults to zero for failures that never reached a model, such as a missing key.
    /// </summary>
    public AgentOneShotException(
        AgentModel model, AgentOneShotFailure failure, string message, double costUsd = 0, Exception? innerException = null)
        : base(message, innerException)
    {
        Model = model;
        Failure = failure;
        CostUsd = costUsd;
    }

    /// <summary>The model the generation was running against.</summary>
    public AgentModel Model { get; }

    /// <summary>
    /// The kind of failure, which a chain records against the attempt.
    /// </summary>
    public AgentOneShotFailure Failure { get; }

    /// <summary>What a failed generation had already spent, which no result reports.</summary>
    public double CostUsd { get; }
}

/// <summary>
/// A fallback chain that ran out before any model produced an answer.
///
/// This is the condition a workflow branches on rather than catches for safety: every model was
/// asked, and none of them could be.
/// </summary>
public sealed class AgentChainExhaustedException : Exception
{
    public AgentChainExhaustedException(IReadOnlyList<AgentModelAttempt> attempts, double totalCostUsd)
        : base("Every model in the chain failed: " + string.Join("; ", attempts.Select(attempt =>
            $"{attempt.Model.DisplayName} ({attempt.Failure}): {attempt.Message}")))
    {
        Attempts = attempts;
        TotalCostUsd = totalCostUsd;
    }

    public IReadOnlyList<AgentModelAttempt> Attempts { get; }

    public double TotalCostUsd { get; }
}

/// <summary>A typed answer that a guardrail rejected.</summary>
public sealed class AgentGuardrailException : Exception
{
    /// <summary>
    /// Wraps the guardrail's failure so its message and cost stay reachable through the inner
    /// exception.
    /// </summary>
    public AgentGuardrailException(AgentOneShotException innerException)
        : base("A guardrail failed: " + innerException.Message, innerException)
    {
    }
}
