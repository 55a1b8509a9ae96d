/*
 * Contract for listing available local models, cancellable by token.
 */
using Microsoft.Extensions.AI;
using Aldania.Agents.Models;

namespace Aldania.Agents.ChatClients;

public interface ILocalModelDiscovery
{
    Task<IReadOnlyList<AgentModel>> ListAsync(CancellationToken ct = default);
}
