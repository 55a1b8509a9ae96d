namespace Aldania.Agents.Protocols.Codex;

public sealed partial record CodexAppServerOptions
{
    /// <summary>Options for a short status check: not strict, so no <c>mcp list</c> runs.</summary>
    public static CodexAppServerOptions ForStatus(string? cliPath) => new(CliPath: cliPath, WorkingDirectory: Path.GetTempPath());
}
