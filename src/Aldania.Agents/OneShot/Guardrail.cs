namespace Aldania.Agents.OneShot;

/// <summary>
/// A predicate or guard over the host-side state a one-shot feeds a model.
///
/// <para>
/// Guardrails are the one place <see cref="AgentToolAccess.None"/> can constrain behaviour:
/// because no tool reads anything, a prompt cannot be told not to see something, but the
/// host can see to it that the prompt never contained it. They run where the state lives:
/// before a model seat is invoked, over what was assembled to hand it.
/// </para>
/// </summary>
public interface IGuardrail<in T>
{
    /// <summary>
    /// Whether <paramref name="value"/> is acceptable, and why not when it is not.
    /// </summary>
    ValueTask<GuardrailResult> CheckAsync(T value, CancellationToken ct);
}

/// <summary>
/// The outcome of a guardrail check. Passing carries no reason.
/// </summary>
public sealed record GuardrailResult
{
    // A record's constructor would let `new GuardrailResult(null)` dodge the check, so this one
    // is hand-written.
    private GuardrailResult(string? reason) { Reason = reason; }

    /// <summary>
    /// The acceptable result every passing guardrail shares.
    /// </summary>
    public static GuardrailResult Pass { get; } = new((string?)null);

    /// <summary>
    /// A refusal, carrying the human-legible reason that refused it.
    /// </summary>
    public static GuardrailResult Reject(string reason)
    {
        // A blank reason is refused because a null reason is what marks a pass; a rejection must
        // always carry one.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new GuardrailResult(reason);
    }

    /// <summary>
    /// Whether the guarded value may proceed.
    /// </summary>
    public bool Passed => Reason is null;

    /// <summary>
    /// Why the value was refused; <c>null</c> when it passed.
    /// </summary>
    public string? Reason { get; }
}

/// <summary>
/// Builds the common guardrails, and wraps anything else as one.
/// </summary>
public static class Guardrail
{
    /// <summary>
    /// A guardrail that passes exactly when <paramref name="rule"/> holds.
    /// </summary>
    public static IGuardrail<T> Require<T>(Func<T, bool> rule, string reason)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The rejection is built once here, so a blank reason fails when the guardrail is made
        // rather than on its first failing check.
        var rejection = GuardrailResult.Reject(reason);
        // Every failing check returns the same shared rejection instance, and every pass returns
        // the shared Pass.
        return new DelegateGuardrail<T>((value, _) => ValueTask.FromResult(rule(value) ? GuardrailResult.Pass : rejection));
    }

    /// <summary>
    /// A guardrail from a bare delegate, for checks that need the cancellation or a result
    /// richer than pass/fail.
    /// </summary>
    public static IGuardrail<T> Check<T>(Func<T, CancellationToken, ValueTask<GuardrailResult>> check)
    {
        ArgumentNullException.ThrowIfNull(check);
        // The delegate's result is returned unchanged, so it may pass, reject with a different
        // reason per value, or honour the token.
        return new DelegateGuardrail<T>(check);
    }

    private sealed class DelegateGuardrail<T>(Func<T, CancellationToken, ValueTask<GuardrailResult>> check) : IGuardrail<T>
    {
        /// <summary>
        /// The check runs on every call; nothing is cached between values.
        /// </summary>
        public ValueTask<GuardrailResult> CheckAsync(T value, CancellationToken ct) => check(value, ct);
    }
}
