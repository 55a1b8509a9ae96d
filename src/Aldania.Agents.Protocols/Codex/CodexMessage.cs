using System.Text.Json;

namespace Aldania.Agents.Protocols.Codex;

/// <summary>One inbound line of the app server: a response, an error response, a server request or a notification.</summary>
public abstract record CodexMessage;

/// <summary>The result of a request this client sent.</summary>
public sealed record CodexResponse(CodexRequestId Id, JsonElement Result) : CodexMessage;

/// <summary>The parameters of <c>account/read</c>.</summary>
public sealed record CodexAccountReadRequest(bool RefreshToken);
