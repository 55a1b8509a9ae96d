namespace Aldania.Agents.Conversations;

/// <summary>The correlation key the adapter stamps onto an agent subprocess.</summary>
/// <remarks>
/// The adapter generates the tag before it spawns, hands it to the spawn request as an
/// environment variable, and matches what it observes by that value instead of by pid.
/// </remarks>
public static class AgentProcessTag
{
    /// <summary>
    /// The environment variable the adapter injects.
    /// </summary>
    public const string VariableName = "ALDANIA_AGENT_TAG";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the tag is plain alphanumeric text.
    /// </summary>
    internal static string Of(Guid id) => id.ToString("N");

    /// <summary>
    /// A fresh Guid per call, so each spawn gets its own tag.
    /// </summary>
    internal static string New() => Of(Guid.NewGuid());

    /// <summary>A copy of <paramref name="environment"/> with the tag variable set to <paramref name="tag"/>.</summary>
    internal static IReadOnlyDictionary<string, string> Merge(IReadOnlyDictionary<string, string> environment, string tag) =>
        new Dictionary<string, string>(environment ?? new Dictionary<string, string>(), StringComparer.Ordinal)
        {
            [VariableName] = tag,
        };
}
