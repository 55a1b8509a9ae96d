namespace Aldania.Agents.Models;

/// <summary>
/// The strings the CLIs take for an effort level.
/// </summary>
public static class AgentEffortExtensions
{
    /// <summary>
    /// Any value outside the named members throws, so a new effort level needs a mapping here
    /// before a CLI can be given it.
    /// </summary>
    public static string ToCliValue(this AgentEffort effort) => effort switch
    {
        AgentEffort.Low => "low",
        AgentEffort.Medium => "medium",
        AgentEffort.High => "high",
        AgentEffort.XHigh => "xhigh",
        AgentEffort.Max => "max",
        AgentEffort.Ultra => "ultra",
        _ => throw new ArgumentOutOfRangeException(nameof(effort), effort, null),
    };
}
