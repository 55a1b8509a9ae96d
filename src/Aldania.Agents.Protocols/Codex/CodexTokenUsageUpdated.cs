/*
 * Typed "thread/tokenUsage/updated" notification: a required total usage, plus an optional last
 * usage and context window size.
 */
namespace Aldania.Agents.Protocols.Codex;

public sealed record CodexTokenUsageUpdated(
    string ThreadId,
    string TurnId,
    CodexTokenUsage Total,
    CodexTokenUsage? Last,
    int? ModelContextWindow) : CodexNotification("thread/tokenUsage/updated");
