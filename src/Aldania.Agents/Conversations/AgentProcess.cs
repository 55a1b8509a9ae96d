using Aldania.Agents.Protocols.Processes;

namespace Aldania.Agents.Conversations;

/// <summary>One agent subprocess — the detail behind <see cref="AgentPhase.Running"/>.</summary>
/// <param name="ProcessId">The OS process id.</param>
/// <param name="StartedAt">When the subprocess was spawned.</param>
/// <param name="Role">What the subprocess is for.</param>
/// <param name="Tag">
/// The per-process tag the adapter injected as <see cref="AgentProcessTag.VariableName"/>.
/// </param>
public sealed record AgentProcess(
    int ProcessId,
    DateTimeOffset StartedAt,
    AgentProcessRole Role,
    string Tag)
{
    /// <summary>Binds a spawned subprocess to this conversation as observed data.</summary>
    internal static AgentProcess From(CliProcessInfo process, AgentProcessRole role, string tag) =>
        new(process.ProcessId, process.StartedAt, role, tag);
}
