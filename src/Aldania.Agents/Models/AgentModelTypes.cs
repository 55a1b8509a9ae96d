/*
 * Lists model providers and effort levels, and declares an asynchronous resolver that turns a
 * model chain into a resolution.
 */
namespace Aldania.Agents.Models;

public enum AgentModelProvider { ClaudeCode, OpenAI, Anthropic, Local, Codex }

public enum AgentEffort { Low, Medium, High, XHigh, Max, Ultra }

public interface IAgentModelResolver {
	Task<AgentModelResolution> ResolveAsync(
		AgentModelChain chain,
		CancellationToken ct = default
	);
}
