namespace Aldania.Agents.Memory;

/// <summary>
/// One memory file: a short, focused note the agent keeps for itself across
/// conversations. The metadata (a precise name and a one-line description) is what
/// lets the agent pick the right memory without reading every body, and it is what
/// <see cref="IAgentMemoryOverview"/> puts in the system prompt for every file.
/// </summary>
public sealed record AgentMemory(
    string Name,
    string Description,
    string Content,
    DateTimeOffset Updated);

/// <summary>The outcome of <see cref="IAgentMemoryStore.SaveAsync"/>.</summary>
public enum AgentMemorySaveOutcome
{
    /// <summary>A new memory was created.</summary>
    Saved,

    /// <summary>An existing memory was overwritten.</summary>
    Replaced,

    /// <summary>
    /// The store is out of room for a new memory. Never raised for a replacement:
    /// replacing always fits, because a file's bytes are what it occupies.
    /// </summary>
    Full,

    /// <summary>
    /// The name is not a valid memory name, or the description is blank or too
    /// long.
    /// </summary>
    Refused,
}

/// <summary>
/// The result of a memory save: the <see cref="AgentMemorySaveOutcome">outcome</see>
/// plus, when the name or description was refused, the rule that was violated.
/// </summary>
public sealed record AgentMemorySaveResult(AgentMemorySaveOutcome Outcome, string? Reason = null)
{
    /// <summary>A new memory was created.</summary>
    public static AgentMemorySaveResult Saved { get; } = new(AgentMemorySaveOutcome.Saved);

    /// <summary>An existing memory was overwritten.</summary>
    public static AgentMemorySaveResult Replaced { get; } = new(AgentMemorySaveOutcome.Replaced);

    /// <summary>The name or description was refused; <paramref name="reason"/> says why.</summary>
    public static AgentMemorySaveResult Refused(string reason) =>
        new(AgentMemorySaveOutcome.Refused, reason);
}
