/*
 * Starts a Codex app-server from options and returns a handle to it.
 */
namespace Aldania.Agents.Protocols.Codex;

public interface ICodexAppServerFactory
{
    Task<ICodexAppServer> StartAsync(CodexAppServerOptions options, CancellationToken ct = default);
}
