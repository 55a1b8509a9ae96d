/*
 * Declares combinable memory scopes, plus contracts to render recalled memory, to list, save and
 * delete named memories, and to get the user store or a per-directory store.
 */
namespace Aldania.Agents.Memory;

/// <summary>
/// Scopes combine bitwise, so All is 3, the same as User | Repository.
/// </summary>
[Flags]
public enum AgentMemoryScopes { None = 0, User = 1, Repository = 2, All = User | Repository }

public interface IAgentMemoryRecall { Task<string> RenderAsync(AgentMemoryRequest request, CancellationToken ct = default); }
public interface IAgentMemoryStore {
  Task<IReadOnlyList<AgentMemory>> ListAsync(CancellationToken ct = default);
  Task<AgentMemorySaveResult> SaveAsync(string name, string description, string content, CancellationToken ct = default);
  Task<bool> DeleteAsync(string name, CancellationToken ct = default);
}
public interface IAgentMemoryStores {
  IAgentMemoryStore User { get; }
  IAgentMemoryStore ForDirectory(string workingDirectory);
}
