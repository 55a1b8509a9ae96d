namespace Aldania.Agents.Conversations;

/// <summary>Display naming for the mode the consumer chooses on an approval dialog.</summary>
public static class AgentPermissionModeExtensions
{
    /// <summary>The consumer's dialog label for <paramref name="mode"/>.</summary>
    public static string ToDisplayName(this AgentPermissionMode mode) => mode switch
    {
        AgentPermissionMode.AcceptEdits => "Edit automatically",
        AgentPermissionMode.Plan => "Plan",
        AgentPermissionMode.Auto => "Auto",
        _ => "Ask for edits",
    };

    /// <summary>Parses a consumer dialog label; the default mode when none matches.</summary>
    public static AgentPermissionMode FromDisplayName(string displayName)
    {
        // FirstOrDefault falls back to the enum's default value when no label matches; matching
        // ignores case, so "plan" parses as Plan.
        return Enum.GetValues<AgentPermissionMode>()
            .FirstOrDefault(mode => string.Equals(
                ToDisplayName(mode), displayName, StringComparison.OrdinalIgnoreCase));
    }
}
