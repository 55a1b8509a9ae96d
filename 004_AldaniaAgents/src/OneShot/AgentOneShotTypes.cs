namespace Aldania.Agents.OneShot;

/// <summary>
/// NotConfigured and Unavailable mean the provider was never reached; GuardrailRejected means
/// output arrived but failed an IGuardrail check.
/// </summary>
public enum AgentOneShotFailure { NotConfigured, Unavailable, Timeout, ProviderError, InvalidOutput, GuardrailRejected }
public enum AgentToolAccess { None, ReadOnly }

/// <summary>
/// Chain overloads return a chain result so callers can see which model in the fallback chain
/// answered.
/// </summary>
public interface IAgentOneShot {
	Task<AgentOneShotResult> RunAsync(Aldania.Agents.Models.AgentModel model, AgentOneShotRequest request, CancellationToken ct = default);
	Task<AgentChainResult> RunAsync(Aldania.Agents.Models.AgentModelChain chain, AgentOneShotRequest request, CancellationToken ct = default);
	Task<AgentOneShotResult<T>> RunAsync<T>(Aldania.Agents.Models.AgentModel model, AgentOneShotRequest<T> request, CancellationToken ct = default);
	Task<AgentChainResult<T>> RunAsync<T>(Aldania.Agents.Models.AgentModelChain chain, AgentOneShotRequest<T> request, CancellationToken ct = default);
}

/// <summary>
/// Contravariant, so a guardrail written for a base type can check a derived result type.
/// </summary>
public interface IGuardrail<in T> { ValueTask<GuardrailResult> CheckAsync(T value, CancellationToken ct); }
