/*
 * Defines immutable Codex protocol message records: an error reply tied to a request id, and
 * notifications whose subclasses each fix their method string through the base constructor.
 */
namespace Aldania.Agents.Protocols.Codex;

public sealed record CodexErrorResponse(CodexRequestId Id, int Code, string Message)
    : CodexMessage;

/// <summary>
/// Each derived record passes a constant such as "turn/started" as Method, so the string always
/// matches the record type.
/// </summary>
public abstract record CodexNotification(string Method) : CodexMessage;

public sealed record CodexTurnStarted(string ThreadId, CodexTurn Turn)
    : CodexNotification("turn/started");

public sealed record CodexTurnCompleted(string ThreadId, CodexTurn Turn)
    : CodexNotification("turn/completed");

public sealed record CodexItemStarted(string ThreadId, string TurnId, CodexThreadItem Item)
    : CodexNotification("item/started");

public sealed record CodexItemCompleted(string ThreadId, string TurnId, CodexThreadItem Item)
    : CodexNotification("item/completed");

/// <summary>
/// Carries one text fragment for the agent message item named by ItemId, within the given thread
/// and turn.
/// </summary>
public sealed record CodexAgentMessageDelta(string ThreadId, string TurnId, string ItemId, string Delta)
    : CodexNotification("item/agentMessage/delta");
