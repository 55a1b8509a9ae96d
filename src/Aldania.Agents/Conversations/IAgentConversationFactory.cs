namespace Aldania.Agents.Conversations;

/// <summary>
/// Starts a persistent <see cref="IAgentConversation"/> on a backend. Routing
/// to the right backend family is the CALLER's job: Claude Code, when the
/// <c>claude</c> CLI is detected locally, is preferred; everything else (and
/// Claude Code off-device) falls back to the raw-IChatClient backend, which
/// honors the identical seam.
/// </summary>
public interface IAgentConversationFactory {
	/// <summary>
	/// Performs no backend routing itself; the caller picks which factory to use, preferring Claude
	/// Code when the CLI is detected locally.
	/// </summary>
	Task<IAgentConversation> StartAsync(AgentConversationOptions options, CancellationToken ct = default);
}
