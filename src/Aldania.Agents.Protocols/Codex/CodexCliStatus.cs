/*
 * Holds the Codex CLI's install and login state; Ready needs both Installed and LoggedIn.
 */
namespace Aldania.Agents.Protocols.Codex;

public sealed record CodexCliStatus(
    bool Installed,
    string? Version,
    string? Path,
    bool LoggedIn,
    string? AuthMode,
    string? Plan,
    string? Error)
{
    public bool Ready => Installed && LoggedIn;
}
