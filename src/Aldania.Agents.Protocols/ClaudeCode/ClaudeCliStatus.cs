namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// Whether Claude Code CLI is installed and authenticated.
/// </summary>
public sealed record ClaudeCliStatus(
    bool Installed,
    string? Version,
    string? Path,
    bool LoggedIn,
    string? AuthMethod,
    string? Error)
{
    /// <summary>True when the CLI is installed AND logged in.</summary>
    public bool Ready => Installed && LoggedIn;
}
