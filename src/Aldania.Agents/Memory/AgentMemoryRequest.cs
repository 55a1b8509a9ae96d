namespace Aldania.Agents.Memory;

/// <summary>
/// What this turn needs recalled.
/// </summary>
/// <param name="Scopes">Which scopes a recall covers.</param>
/// <param name="WorkingDirectory">
/// Where this process runs. Required before
/// <see cref="AgentMemoryScopes.Repository"/> names anything, and before
/// a memory can be saved.
/// </param>
/// <param name="CanSave">
/// Whether this turn can write. Only then do the instructions give the
/// rules: a reader handed a save procedure it cannot follow learns to
/// deny a request the person made.
/// </param>
public sealed record AgentMemoryRequest(
    AgentMemoryScopes Scopes,
    string? WorkingDirectory = null,
    bool CanSave = false);
