namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// A null cliPath leaves locating the executable to the implementation; Ready combines both checks.
/// </summary>
public interface IClaudeCliStatusProvider
{
    /// <summary>
    /// Reports whether the Claude Code CLI is installed and authenticated —
    /// the gate an orchestrator checks before starting a chat session,
    /// rather than letting a real prompt fail halfway through.
    /// </summary>
    Task<ClaudeCliStatus> GetStatusAsync(string? cliPath = null, CancellationToken ct = default);
}
