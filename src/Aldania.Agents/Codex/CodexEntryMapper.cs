using System.Text.Json;
using Microsoft.Extensions.AI;
using Aldania.Agents.Conversations;
using Aldania.Agents.Protocols.Codex;

namespace Aldania.Agents.Codex;

/// <summary>
/// Translates a thread item into the transcript entries it replaces. Codex adapts more than one item type onto a Claude tool name,
/// so the name of a tool move carries here rather than being picked by the switcher.
/// </summary>
internal static class CodexEntryMapper
{
    /// <summary>
    /// Tool names the transcript uses for commands, file changes and searches; a mapped command,
    /// change or search is told apart later only by this name, so changing one breaks whatever
    /// reads it back.
    /// </summary>
    internal const string ShellTool = "shell";
    internal const string PatchTool = "apply_patch";
    internal const string WebSearchTool = "web_search";

    /// <summary>What a pending command or change is saying while nothing else has told it. Codex leaves it behind when the user interrupts.</summary>
    internal const string InterruptedReason = "Interrupted";

    /// <summary>
    /// Each factory here mints a fresh Guid, so mapping the same item twice yields two entries with
    /// different ids; callers that replace an entry must match on ToolCallId or their own
    /// reference.
    /// </summary>
    public static AgentEntry User(string text, DateTimeOffset now) =>
        new()
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.User,
            Contents = [new TextContent(text)],
            Timestamp = now
        };

    public static AgentEntry Note(string text, DateTimeOffset now) =>
        new()
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.System,
            Contents = [new TextContent(text)],
            Timestamp = now
        };

    public static AgentEntry Error(string message, DateTimeOffset now) =>
        new()
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.System,
            Contents = [new ErrorContent(message)],
            Timestamp = now
        };

    /// <summary>
    /// A written note, since a transcript shows what a server says and not what it throws. Without one a broken
    /// configuration leaves the model to report, in its own words, that the tool does not exist.
    /// </summary>
    public static AgentEntry ServerFailed(string name, string? error, DateTimeOffset now) =>
        Note(error is null ? $"The MCP server {name} failed to start." : $"The MCP server {name} failed to start: {error}", now);

    /// <summary>
    /// Token use, spend and turns for a run.
    /// </summary>
    public static AgentEntry Usage(AgentUsage usage, DateTimeOffset now)
    {
        // Turns travel as an additional count and cost as an additional property, because
        // UsageDetails has no field for either; a reader must look them up under "turns" and
        // "cost_usd".
        var content = new UsageContent(new UsageDetails
        {
            InputTokenCount = usage.InputTokens,
            OutputTokenCount = usage.OutputTokens,
            AdditionalCounts = new AdditionalPropertiesDictionary<long> { ["turns"] = usage.Turns }
        })
        {
            AdditionalProperties = new AdditionalPropertiesDictionary { ["cost_usd"] = usage.CostUsd }
        };

        return new AgentEntry
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.System,
            Contents = [content],
            Timestamp = now
        };
    }

    /// <summary>
    /// Maps a completed or started item onto the entry it shows, or nothing where it carries nothing to show.
    /// </summary>
    public static AgentEntry? FromItem(CodexThreadItem item, bool completed, DateTimeOffset now) =>
        item switch
        {
            CodexAgentMessageItem message => Assistant(new TextContent(message.Text), completed, now),
            CodexPlanItem plan => Assistant(new TextContent(plan.Text), completed, now),
            CodexReasoningItem reasoning => SummaryOf(reasoning) is { Length: > 0 } summary
                ? Assistant(new TextReasoningContent(summary), completed, now)
                : null,
            CodexCommandExecutionItem command => ToolUse(
                command.Id,
                ShellTool,
                ShellInput(CodexCommand.Unwrap(command.Command), command.Cwd),
                command.Status,
                now),
            CodexFileChangeItem change => ToolUse(
                change.Id,
                PatchTool,
                Input(new { changes = change.Changes.Select(file => new { path = file.Path, movePath = file.MovePath, kind = file.Kind, diff = file.Diff }) }),
                change.Status,
                now),
            CodexMcpToolCallItem call => ToolUse(call.Id, $"mcp__{call.Server}__{call.Tool}", call.Arguments, call.Status, now),
            CodexWebSearchItem search => ToolUse(search.Id, WebSearchTool, Input(new { query = search.Query }), null, now),
            CodexContextCompactionItem => Note("Codex compacted the conversation to free up context.", now),
            _ => null
        };

    /// <summary>
    /// The result a finished item settles its tool use with, or nothing where it carries no result.
    /// A finished command that failed lands a failure the title reads, so a command that could not run says as much rather than
    /// passing as one that ran clean.
    /// </summary>
    public static AgentEntry? ResultOf(CodexThreadItem item, DateTimeOffset now) =>
        item switch
        {
            CodexCommandExecutionItem { Status: DeclinedStatus } => null,
            CodexCommandExecutionItem command => Result(command.Id, command.AggregatedOutput ?? string.Empty, FailureOf(command), now),
            CodexFileChangeItem { Status: DeclinedStatus } => null,
            CodexFileChangeItem change => Result(change.Id, string.Empty, change.Status == FailedStatus ? "The change was not applied." : null, now),
            CodexMcpToolCallItem call => Result(call.Id, call.Error ?? call.ResultText ?? string.Empty, call.Error ?? (call.Status == FailedStatus ? "The tool call failed." : null), now),
            _ => null
        };

    /// <summary>
    /// The input a permission request reports for a command, one shared between an asked command and one that records failing
    /// for good: the command when the request carries it, otherwise the input requested and the directory the session is in.
    /// </summary>
    public static JsonElement AskedShellInput(JsonElement started, string? command, string? cwd, string reason) =>
        Input(new
        {
            command = string.IsNullOrEmpty(command) ? Text(started, CommandMember) : CodexCommand.Unwrap(command),
            cwd = cwd ?? Text(started, CwdMember),
            reason
        });

    /// <summary>
    /// The input a permission request reports for a change, one shared between an asked change and one that records failing
    /// for good: the change the thread started with, the directory a grant reaches tightened to it, and the reason
    /// the server gave.
    /// </summary>
    public static JsonElement AskedPatchInput(JsonElement started, string? grantRoot, string reason) =>
        Input(new { changes = Member(started, ChangesMember), grantRoot, reason });

    /// <summary>
    /// The command a shell tool use carries, unwrapped.
    /// </summary>
    public static string? CommandOf(JsonElement shellInput) => Text(shellInput, CommandMember);

    /// <summary>
    /// The paths a patch tool use carries, which is the server's answer to what the change touches: the path it changes and
    /// the one a change moves to.
    /// </summary>
    public static IReadOnlyList<string> ChangedPaths(JsonElement patchInput)
    {
        // Anything but an object with a "changes" array yields an empty list rather than throwing,
        // so a malformed or absent input reads as a change that touches nothing.
        if (patchInput.ValueKind != JsonValueKind.Object ||
            !patchInput.TryGetProperty(ChangesMember, out var changes) ||
            changes.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var paths = new List<string>();
        paths.AddRange(changes.EnumerateArray().SelectMany(PathsOf));
        return paths.AsReadOnly();
    }

    private const string ChangesMember = "changes";
    private const string PathMember = "path";
    private const string MovePathMember = "movePath";

    private static IEnumerable<string> PathsOf(JsonElement change)
    {
        // A change with no readable path still yields one empty string, so each change gives at
        // least one entry and a move gives two: the path it leaves and the one it moves to.
        yield return Text(change, PathMember) ?? string.Empty;

        var moved = Text(change, MovePathMember);
        if (moved is not null)
        {
            yield return moved;
        }
    }

    /// <summary>
    /// Appends to the whole text of the entry and replaces its contents with a single text part, so
    /// any reasoning or other content on the message is dropped; only text messages should take
    /// deltas.
    /// </summary>
    public static AgentEntry WithDelta(AgentEntry message, string delta) =>
        message with { Contents = [new TextContent(message.Text + delta)] };

    /// <summary>
    /// The result a use that Codex dropped gets from the run ending. Nothing complements a command that never finished or a
    /// change that never landed, so without one the transcript is left to flag what is owed.
    /// </summary>
    public static AgentEntry Interrupted(string callId, DateTimeOffset now) =>
        Result(callId, InterruptedReason, InterruptedReason, now);

    private static AgentEntry Assistant(AIContent content, bool completed, DateTimeOffset now) =>
        new()
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.Assistant,
            Contents = [content],
            Timestamp = now,
            IsComplete = completed
        };

    /// <summary>
    /// Only "declined" maps to Denied; every other status, including a null one, counts as
    /// Approved, so a search or a failed command still shows as approved.
    /// </summary>
    private static AgentEntry ToolUse(string itemId, string name, JsonElement input, string? status, DateTimeOffset now) =>
        new()
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.Assistant,
            Contents = [ToolCall(itemId, name, input)],
            Timestamp = now,
            ToolCallId = itemId,
            ApprovalStatus = status == DeclinedStatus ? AgentApprovalStatus.Denied : AgentApprovalStatus.Approved
        };

    /// <summary>
    /// Status values compared by exact, case-sensitive string equality with what the server sends.
    /// </summary>
    private const string DeclinedStatus = "declined";
    private const string FailedStatus = "failed";
    private const string CommandMember = "command";
    private const string CwdMember = "cwd";

    /// <summary>
    /// Serializes through the shared Codex options, so member names and null handling follow those
    /// options rather than the anonymous type's own casing.
    /// </summary>
    private static JsonElement Input(object value) => JsonSerializer.SerializeToElement(value, CodexJson.Options);

    private static JsonElement ShellInput(string command, string? cwd) => Input(new { command, cwd });

    // The member as the text it carries, which is null where the member is unset or carries something else.
    private static string? Text(JsonElement element, string member) =>
        Member(element, member) is { ValueKind: JsonValueKind.String } text
            ? text.GetString()
            : null;

    // The member when the element is an object that carries it.
    private static JsonElement? Member(JsonElement element, string member) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(member, out var found) ? found : null;

    /// <summary>
    /// The arguments dictionary is only built for an object input; any other input gives null
    /// arguments, and the untouched element is kept as RawRepresentation either way.
    /// </summary>
    public static FunctionCallContent ToolCall(string itemId, string name, JsonElement input)
    {
        var arguments = input.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(input.GetRawText())
            : null;

        return new FunctionCallContent(itemId, name, arguments)
        {
            RawRepresentation = input
        };
    }

    /// <summary>
    /// A failure adds an ErrorContent after the result rather than replacing it, so the output text
    /// stays visible beside the failure; with no failure the entry holds the result alone.
    /// </summary>
    private static AgentEntry Result(string callId, string text, string? failure, DateTimeOffset now) =>
        new()
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.Tool,
            Contents = failure is null
                ? [new FunctionResultContent(callId, text)]
                : [new FunctionResultContent(callId, text), new ErrorContent(failure)],
            Timestamp = now,
            ToolCallId = callId
        };

    // Where the command recorded its own failing, which is a nonzero exit first and otherwise a failed status.
    private static string? FailureOf(CodexCommandExecutionItem command) =>
        command.ExitCode switch
        {
            { } exitCode and not 0 => $"The command exited with code {exitCode}.",
            _ when command.Status == FailedStatus => "The command failed.",
            _ => null
        };

    // The summary parts as the one text a reasoning part carries, skipping the blank parts the server pads a summary with.
    private static string? SummaryOf(CodexReasoningItem reasoning) =>
        string.Join("\n\n", reasoning.Summary.Where(part => !string.IsNullOrWhiteSpace(part)));
}
