/*
 * Declares immutable record types, one per kind of thread item, each deriving from an abstract
 * base that holds the shared item id, so callers can branch on the concrete type.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Aldania.Agents.Protocols.Codex;

/// <summary>
/// A normalized thread item. Each variant carries the item's id plus its
/// variant-specific payload.
/// </summary>
public abstract record CodexThreadItem(string Id);

public sealed record CodexUserMessageItem(string Id) : CodexThreadItem(Id);

public sealed record CodexAgentMessageItem(
    string Id,
    string? Text,
    string? Phase) : CodexThreadItem(Id);

public sealed record CodexReasoningItem(
    string Id,
    IReadOnlyList<string> Summary) : CodexThreadItem(Id);

/// <summary>
/// Every payload field is nullable, so each may be absent, and ExitCode uses int? rather than a
/// sentinel number.
/// </summary>
public sealed record CodexCommandExecutionItem(
    string Id,
    string? Command,
    string? Cwd,
    string? Status,
    string? AggregatedOutput,
    int? ExitCode) : CodexThreadItem(Id);

public sealed record CodexFileChangeItem(
    string Id,
    IReadOnlyList<CodexFileChange> Changes,
    string? Status) : CodexThreadItem(Id);

/// <summary>
/// Arguments stays a raw JsonElement instead of being parsed into a typed shape.
/// </summary>
public sealed record CodexMcpToolCallItem(
    string Id,
    string? Server,
    string? Tool,
    JsonElement Arguments,
    string? Status,
    string? ResultText,
    string? Error) : CodexThreadItem(Id);

public sealed record CodexWebSearchItem(
    string Id,
    string? Query) : CodexThreadItem(Id);
