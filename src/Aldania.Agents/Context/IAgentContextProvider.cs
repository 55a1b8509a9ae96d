/*
 * Contract for fetching the agent context asynchronously, cancellable by token.
 */
namespace Aldania.Agents.Context;

public interface IAgentContextProvider
{
    Task<AgentContext> GetContextAsync(CancellationToken ct = default);
}
