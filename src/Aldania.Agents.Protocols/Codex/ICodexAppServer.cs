/*
 * Handle to a running Codex app-server: incoming messages are read from a channel, and outgoing
 * calls go by method name as requests awaiting a JSON result, bare notifications, or replies.
 */
using System.Text.Json;
using System.Threading.Channels;
using Aldania.Agents.Protocols.Processes;

namespace Aldania.Agents.Protocols.Codex;

public interface ICodexAppServer : IAsyncDisposable
{
    ChannelReader<CodexMessage> Messages { get; }
    Task<int> Exited { get; }
    CliProcessInfo Process { get; }

    Task<JsonElement> RequestAsync(string method, object parameters, CancellationToken ct = default);
    Task NotifyAsync(string method, CancellationToken ct = default);
    /// <summary>
    /// Replies to a request the server sent, matched back by its id.
    /// </summary>
    Task RespondAsync(CodexRequestId id, object result, CancellationToken ct = default);
    Task RespondWithErrorAsync(CodexRequestId id, string message, CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
}
