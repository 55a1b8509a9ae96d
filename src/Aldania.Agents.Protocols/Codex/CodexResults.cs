/*
 * Immutable records for Codex protocol data: thread items built on CodexThreadItem, file changes,
 * turns with an optional error, token counts, the initialize result and a thread id.
 */
using System.Text.Json;

namespace Aldania.Agents.Protocols.Codex;

public sealed record CodexPlanItem(string Id, string Text) : CodexThreadItem(Id);

public sealed record CodexContextCompactionItem(string Id) : CodexThreadItem(Id);

/// <summary>
/// Holds the item's type string and its raw JSON element, so an item of any type can be kept
/// without a record of its own.
/// </summary>
public sealed record CodexUnknownItem(string Id, string Type, JsonElement Raw) : CodexThreadItem(Id);

public sealed record CodexFileChange(
    string Path,
    string Kind,
    string Diff,
    string? MovePath
);

public sealed record CodexTurn(
    string Id,
    string Status,
    CodexTurnError? Error
);

public sealed record CodexTurnError(
    string Message,
    string? AdditionalDetails
);

public sealed record CodexTokenUsage(
    long InputTokens,
    long CachedInputTokens,
    long OutputTokens,
    long ReasoningOutputTokens,
    long TotalTokens
);

public sealed record CodexInitializeResult(
    string UserAgent,
    string? CodexHome
);

public sealed record CodexThread(string Id);
