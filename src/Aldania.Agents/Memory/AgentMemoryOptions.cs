namespace Aldania.Agents.Memory;

/// <summary>
/// Settings for the memory stores declared by
/// <c>AddAgentMemoryTools</c>.
/// </summary>
public sealed record AgentMemoryOptions(
    string? Root = null,
    int ScopeBudgetBytes = 8 * 1024,
    int MemoryBudgetBytes = 2 * 1024)
{
    /// <summary>
    /// Where memories live when <see cref="Root"/> is unset:
    /// <c>~/.aldania/agents/memory</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Underneath it, a user scope at <c>user/</c> and one folder per
    /// repository at <c>repos/&lt;repository&gt;/</c>, where the
    /// repository is the project's real path with every character that
    /// is not a letter or a digit turned into <c>-</c>.
    /// </para>
    /// </remarks>
    public static string DefaultRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".aldania", "agents", "memory");

    /// <summary>
    /// The most a scope's memories may add to the turn. Memories past it
    /// are only named. Saving a memory that would take a scope over this is
    /// refused with the scope's memories listed, so there is something
    /// concrete to replace or forget.
    /// </summary>
    /// <minimum>0</minimum>
    /// <default>8192</default>
    public int ScopeBudgetBytes { get; init; } = ScopeBudgetBytes;

    /// <summary>
    /// The most one memory may hold.
    /// </summary>
    /// <minimum>0</minimum>
    /// <default>2048</default>
    public int MemoryBudgetBytes { get; init; } = MemoryBudgetBytes;

    /// <summary>
    /// Root wins whenever it is set, even to an empty string; only null falls back to the default
    /// under the user profile.
    /// </summary>
    internal string ResolvedRoot => Root ?? DefaultRoot;
}
