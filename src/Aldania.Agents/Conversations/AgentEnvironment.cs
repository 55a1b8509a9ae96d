using System.Text.RegularExpressions;

namespace Aldania.Agents.Conversations;

// Names are POSIX identifiers so a Windows process environment cannot deduplicate
// `path` and `PATH` into a single last-writer-wins value.
internal static partial class AgentEnvironment
{
    public static void Validate(IReadOnlyDictionary<string, string> environment, string paramName)
    {
        // A null dictionary is treated as empty, so it passes.
        foreach (string name in (environment ?? new Dictionary<string, string>()).Keys)
        {
            if (!ValidName().IsMatch(name))
            {
                throw new ArgumentException(
                    $"The environment variable name '{name}' is not a valid POSIX name ([A-Za-z_][A-Za-z0-9_]*).",
                    paramName);
            }
        }
    }

    /// <summary>
    /// Anchored at both ends (\z, as $ would allow a final line break) so a partial match inside a
    /// longer name is not accepted; a leading digit or an empty name fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*\z")]
    private static partial Regex ValidName();
}
