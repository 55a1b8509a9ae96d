/*
 * Reports Codex CLI status, optionally for a given executable path.
 */
namespace Aldania.Agents.Protocols.Codex;

public interface ICodexStatusProvider
{
    Task<CodexCliStatus> GetStatusAsync(string? cliPath = null, CancellationToken ct = default);
}
