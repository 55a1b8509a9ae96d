namespace Aldania.Agents.OneShot;

/// <summary>
/// NotConfigured and Unavailable mean the provider was never reached; GuardrailRejected means
/// output arrived but failed an IGuardrail check.
/// </summary>
public enum AgentOneShotFailure { NotConfigured, Unavailable, Timeout, ProviderError, InvalidOutput, GuardrailRejected }
public enum AgentToolAccess { None, ReadOnly }

/// <summary>
/// A bounded, non-interactive request to one model: prompt in, text out, nothing else.
/// </summary>
/// <remarks>
/// <para>
/// A one-shot is not a session. It owns no conversation, no transcript and no history: each run
/// is a fresh single-turn call, and it may run for several models in parallel and keep every
/// result. This is what distinguishes a one-shot from a conversation seat, which is a bootstrap
/// persona surface intended to be followed up with.
/// </para>
/// <para>
/// The natural shape is a council — hand one prompt to several models, keep all the answers and
/// weigh them — but nothing here composes across models.
/// </para>
/// <para>
/// <see cref="AgentToolAccess.None"/> is the load-bearing choice: a one-shot may reason over
/// what the host feeds it, but it cannot read, search or fetch anything itself.
/// </para>
/// <para>
/// Chain overloads return a chain result so callers can see which model in the fallback chain
/// answered.
/// </para>
/// </remarks>
public interface IAgentOneShot {
	/// <exception cref="AgentOneShotException">The model refused, timed out or returned unusable output.</exception>
	Task<AgentOneShotResult> RunAsync(Aldania.Agents.Models.AgentModel model, AgentOneShotRequest request, CancellationToken ct = default);
	Task<AgentChainResult> RunAsync(Aldania.Agents.Models.AgentModelChain chain, AgentOneShotRequest request, CancellationToken ct = default);
	Task<AgentOneShotResult<T>> RunAsync<T>(Aldania.Agents.Models.AgentModel model, AgentOneShotRequest<T> request, CancellationToken ct = default);
	Task<AgentChainResult<T>> RunAsync<T>(Aldania.Agents.Models.AgentModelChain chain, AgentOneShotRequest<T> request, CancellationToken ct = default);
}

