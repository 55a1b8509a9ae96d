/*
 * Contract for listing available Codex models, cancellable by token.
 */
using Aldania.Agents.Models;

namespace Aldania.Agents.Codex;

public interface ICodexModelDiscovery
{
    Task<IReadOnlyList<AgentModel>> ListAsync(CancellationToken ct = default);
}
