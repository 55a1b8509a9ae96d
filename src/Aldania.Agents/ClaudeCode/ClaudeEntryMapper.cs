using System.Text.Json;
using Microsoft.Extensions.AI;
using Aldania.Agents.Conversations;
using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.ClaudeCode;

/// <summary>
/// Projecting Claude Code's stream onto <see cref="AgentEntry"/>, the framework's provider-neutral
/// unit.
///
/// Content is carried as the <i>same</i> <c>Microsoft.Extensions.AI</c> values every other
/// provider uses.
/// </summary>
internal static class ClaudeEntryMapper
{
    public static AgentEntry User(string text, DateTimeOffset now) => new()
    {
        Id = Guid.NewGuid(),
        Role = AgentEntryRole.User,
        Contents = [new TextContent(text)],
        Timestamp = now
    };

    /// <summary>
    /// One assistant <i>message</i> → its entries, in order.
    ///
    /// Text and reasoning blocks are gathered into one assistant entry; each tool call
    /// closes the pending entry and becomes an entry of its own.
    /// </summary>
    public static IReadOnlyList<AgentEntry> FromAssistant(ClaudeAssistantStreamMessage message, DateTimeOffset now)
    {
        var entries = new List<AgentEntry>();
        var pending = new List<AIContent>();

        // A message with no content yields an empty list, not an entry with no contents.
        foreach (var block in message.Message.Content ?? [])
        {
            switch (block)
            {
                // Empty text or thinking blocks are dropped, so they never create an empty
                // assistant entry.
                case ClaudeTextBlock { Text: { } text } when text.Length > 0:
                    pending.Add(new TextContent(text));
                    break;

                case ClaudeThinkingBlock { Thinking: { } thinking } when thinking.Length > 0:
                    pending.Add(new TextReasoningContent(thinking));
                    break;

                // Flushing first keeps text written before a call ahead of it; e.g. text, call,
                // text gives three entries in that order.
                case ClaudeToolUseBlock toolUse:
                    Flush(entries, pending, now);
                    entries.Add(ToolUse(toolUse.Id, toolUse.Name, toolUse.Input, AgentApprovalStatus.None, now));
                    break;
            }
        }

        Flush(entries, pending, now);
        return entries;
    }

    /// <summary>
    /// The results in a user-shaped stream event → one tool-role entry each.
    ///
    /// Each result entry carries the id of the call it answers in
    /// <see cref="AgentEntry.ToolCallId"/>.
    /// </summary>
    public static IReadOnlyList<AgentEntry> FromToolResults(ClaudeUserStreamMessage message, DateTimeOffset now)
    {
        var entries = new List<AgentEntry>();

        // Only tool results become entries; any other block in a user-shaped event is ignored.
        foreach (var result in (message.Message.Content ?? []).OfType<ClaudeToolResultBlock>())
        {
            var contents = new List<AIContent>
            {
                new FunctionResultContent(result.ToolUseId, result.Content)
            };

            // A failed result carries the same content twice: as the function result and as an
            // error, so either reader sees it.
            if (result.IsError)
            {
                contents.Add(new ErrorContent(result.Content));
            }

            entries.Add(new AgentEntry
            {
                Id = Guid.NewGuid(),
                Role = AgentEntryRole.Tool,
                Contents = contents,
                Timestamp = now,
                ToolCallId = result.ToolUseId
            });
        }

        return entries;
    }

    /// <summary>
    /// The turn's terminal result event → its system-role usage entry. A failed turn also
    /// carries an error content.
    /// </summary>
    public static AgentEntry FromResult(ClaudeResultStreamMessage result, AgentUsage usage, DateTimeOffset now)
    {
        var details = new UsageDetails
        {
            InputTokenCount = usage.InputTokens,
            OutputTokenCount = usage.OutputTokens,
            AdditionalCounts = new AdditionalPropertiesDictionary<long>
            {
                ["turns"] = usage.Turns
            }
        };

        var contents = new List<AIContent>
        {
            new UsageContent(details) { AdditionalProperties = new AdditionalPropertiesDictionary { ["cost_usd"] = usage.CostUsd } }
        };

        if (result.IsError)
        {
            // Falls back from the result text to the subtype to a fixed message, so a failed turn
            // always has an error text.
            contents.Add(new ErrorContent(result.Result ?? result.Subtype ?? "The turn ended with an error."));
        }

        return new AgentEntry
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.System,
            Contents = contents,
            Timestamp = now
        };
    }

    public static AgentEntry Error(string message, DateTimeOffset now) => new()
    {
        Id = Guid.NewGuid(),
        Role = AgentEntryRole.System,
        Contents = [new ErrorContent(message)],
        Timestamp = now
    };

    /// <summary>One tool invocation → one entry, in the framework's own call shape.</summary>
    public static AgentEntry ToolUse(
        string toolUseId,
        string toolName,
        JsonElement input,
        AgentApprovalStatus status,
        DateTimeOffset now) => new()
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.Assistant,
            Contents = [ToolCall(toolUseId, toolName, input)],
            Timestamp = now,
            ToolCallId = toolUseId,
            ApprovalStatus = status
        };

    public static FunctionCallContent ToolCall(string toolUseId, string toolName, JsonElement input)
    {
        // Only an object input becomes named arguments; any other kind, including default, gives
        // null arguments, with the raw JSON kept.
        Dictionary<string, object?>? arguments = input.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(input.GetRawText())
            : null;

        return new FunctionCallContent(toolUseId, toolName, arguments)
        {
            RawRepresentation = input
        };
    }

    /// <summary>
    /// Resume's replay: the prior transcript as entries, so whoever owns the conversation
    /// can seed it and hand it out as history. User entries, tool calls and assistant
    /// text each become one entry.
    /// </summary>
    public static IReadOnlyList<AgentEntry> FromTranscript(IReadOnlyList<ClaudeTranscriptEntry> entries)
    {
        return entries.Select(entry =>
        {
            // Transcript timestamps are taken as UTC whatever their kind, without conversion.
            var timestamp = new DateTimeOffset(DateTime.SpecifyKind(entry.Timestamp, DateTimeKind.Utc));

            return entry.Role switch
            {
                ClaudeTranscriptRole.User => new AgentEntry
                {
                    Id = Guid.NewGuid(),
                    Role = AgentEntryRole.User,
                    Contents = [new TextContent(entry.Text)],
                    Timestamp = timestamp
                },
                ClaudeTranscriptRole.ToolUse => ToolUse(
                    entry.ToolUseId ?? string.Empty,
                    entry.ToolName ?? string.Empty,
                    entry.ToolInput ?? default,
                    AgentApprovalStatus.None,
                    timestamp),
                _ => new AgentEntry
                {
                    Id = Guid.NewGuid(),
                    Role = AgentEntryRole.Assistant,
                    Contents = [new TextContent(entry.Text)],
                    Timestamp = timestamp
                }
            };
        }).ToList();
    }

    /// <summary>
    /// Copies the pending contents before clearing, so the entry does not share the reused list.
    /// </summary>
    private static void Flush(List<AgentEntry> entries, List<AIContent> pending, DateTimeOffset now)
    {
        if (pending.Count == 0)
        {
            return;
        }

        entries.Add(new AgentEntry
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.Assistant,
            Contents = pending.ToList(),
            Timestamp = now
        });
        pending.Clear();
    }
}
