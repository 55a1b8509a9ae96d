namespace Aldania.Agents.Protocols.Codex;

/// <summary>
/// A JSON-RPC server-initiated request (a message that has both `id` and `method` but is being
/// delivered from Codex Server to the client).
/// </summary>
public abstract record CodexServerRequest(
    CodexRequestId Id,
    string Method) : CodexMessage;
