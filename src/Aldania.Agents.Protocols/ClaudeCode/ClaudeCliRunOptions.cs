using Aldania.Agents.Protocols.Processes;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// The inputs to one non-interactive Claude Code run: a prompt, optional resume session, and the
/// working directory / CLI path / timeout settings.
/// </summary>
/// <param name="Started">
/// Invoked once, after the owning process has started, with its process id and start time.
/// </param>
public sealed record ClaudeCliRunOptions(
    string WorkingDirectory,
    string Prompt,
    string? ResumeSessionId = null,
    string? CliPath = null,
    TimeSpan? Timeout = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    Func<CliProcessInfo, CancellationToken, ValueTask>? Started = null);
