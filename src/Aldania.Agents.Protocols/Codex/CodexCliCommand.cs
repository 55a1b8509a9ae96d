using Aldania.Framework.Infrastructure.Shell;

namespace Aldania.Agents.Protocols.Codex;

/// <summary>
/// The command that starts the Codex CLI, or the reason it could not be found.
/// </summary>
internal sealed record CodexCliCommand(string? Command, string? Problem)
{
    public static CodexCliCommand Found(string command) => new(command, null);

    public static CodexCliCommand Missing(string problem) => new(null, problem);

    /// <summary>
    /// The command to start the CLI with, or the reason there is none to start.
    /// </summary>
    public string Require() => Command ?? throw new InvalidOperationException(Problem);
}
