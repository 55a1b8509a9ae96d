using System.Text.Json.Serialization;
using Microsoft.Extensions.AI;

namespace Aldania.Agents.Conversations;

/// <summary>
/// One entry in an agent <see cref="Conversation"/>.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Contents"/> holds the Microsoft.Extensions.AI content items of a message —
/// their types already distinguish text from tool calls and tool results.
/// </para>
/// <para>Entries serialize with <see cref="AgentEntryJson"/>.</para>
/// </remarks>
public sealed record AgentEntry
{
    /// <summary>Stable identity for UI diffing; never surfaces to the runtime.</summary>
    public required Guid Id { get; init; }

    /// <summary>Who produced the entry.</summary>
    public required AgentEntryRole Role { get; init; }

    /// <summary>The message content — text, tool calls, tool results, whichever applies.</summary>
    public required IReadOnlyList<AIContent> Contents { get; init; }

    /// <summary>When the adapter observed the entry.</summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Whether an assistant entry is final or still being produced.
    /// </summary>
    public bool IsComplete { get; init; } = true;

    /// <summary>Where the entry stands in the tool-approval flow; meaningful on tool-call entries.</summary>
    public AgentApprovalStatus ApprovalStatus { get; init; } = AgentApprovalStatus.None;

    /// <summary>Join key between a tool-call entry and its result; meaningful on tool entries.</summary>
    public string? ToolCallId { get; init; }

    /// <summary>Renderer convenience — the concatenated text of <see cref="Contents"/> in order.</summary>
    [JsonIgnore]
    public string Text => string.Concat(Contents.OfType<TextContent>().Select(static content => content.Text));
}
