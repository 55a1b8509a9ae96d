/*
 * Supplies file stores under the resolved root. One user store is made once in the constructor,
 * and each ForDirectory call makes a new repository store keyed by MemoryRepositoryName.
 */
namespace Aldania.Agents.Memory;

internal sealed class AgentMemoryStores : IAgentMemoryStores
{
    readonly AgentMemoryOptions options;

    public AgentMemoryStores(AgentMemoryOptions options)
    {
        this.options = options;
        User = new FileAgentMemoryStore(
            Path.Combine(options.ResolvedRoot, "user"), options);
    }

    public IAgentMemoryStore User { get; }

    public IAgentMemoryStore ForDirectory(string workingDirectory) =>
        new FileAgentMemoryStore(Path.Combine(
            options.ResolvedRoot, "repos",
            MemoryRepositoryName.For(workingDirectory)), options);
}
