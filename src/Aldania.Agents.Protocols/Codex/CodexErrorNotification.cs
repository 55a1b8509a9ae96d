/*
 * Typed "error" notification: message, retry flag, and optional thread and turn ids.
 */
using System.Text.Json;

namespace Aldania.Agents.Protocols.Codex;

public sealed record CodexErrorNotification(
    string? Message,
    bool WillRetry,
    string? ThreadId,
    string? TurnId) : CodexNotification("error");
