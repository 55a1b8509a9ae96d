using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldania.Agents.Protocols.Codex;

/// <summary>The app server's JSON: camelCase, nulls left out on write, and classification of inbound lines.</summary>
public static class CodexJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static T? Deserialize<T>(JsonElement element) => element.Deserialize<T>(Options);

    /// <summary>False for a line that is not a JSON object or not a message.</summary>
    public static bool TryParseMessage(string line, out CodexMessage message)
    {
        message = null!;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var method = Text(root, "method");
            var parameters = root.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p : default;
            if (root.TryGetProperty("id", out var idElement) && idElement.ValueKind != JsonValueKind.Null)
            {
                if (!CodexRequestId.TryParse(idElement, out var id))
                {
                    return false;
                }

                if (root.TryGetProperty("result", out var result))
                {
                    message = new CodexResponse(id, result.Clone());
                }
                else if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                {
                    message = new CodexErrorResponse(id,
                        error.TryGetProperty("code", out var code) && code.TryGetInt32(out var number) ? number : 0,
                        Text(error, "message") ?? "");
                }
                else if (method is not null)
                {
                    message = ServerRequest(id, method, parameters);
                }
                else
                {
                    return false;
                }

                return true;
            }

            if (method is null)
            {
                return false;
            }

            message = Notification(method, parameters);
            return true;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    private static CodexServerRequest ServerRequest(CodexRequestId id, string method, JsonElement p) => method switch
    {
        "item/commandExecution/requestApproval" => new CodexCommandApprovalRequest(id,
            Text(p, "threadId"), Text(p, "turnId"), Text(p, "itemId"), Text(p, "approvalId"),
            Text(p, "command"), Text(p, "cwd"), Text(p, "reason")),
        "item/fileChange/requestApproval" => new CodexFileChangeApprovalRequest(id,
            Text(p, "threadId") ?? "", Text(p, "turnId") ?? "", Text(p, "itemId") ?? "", Text(p, "reason"), Text(p, "grantRoot")),
        _ => new CodexUnknownServerRequest(id, method, p.Clone()),
    };

    private static CodexNotification Notification(string method, JsonElement p)
    {
        switch (method)
        {
            case "turn/started" when Turn(p) is { } turn:
                return new CodexTurnStarted(Text(p, "threadId") ?? "", turn);
            case "turn/completed" when Turn(p) is { } turn:
                return new CodexTurnCompleted(Text(p, "threadId") ?? "", turn);
            case "item/started" or "item/completed" when Member(p, "item") is { ValueKind: JsonValueKind.Object } item:
                var threadItem = Item(item);
                return method == "item/started"
                    ? new CodexItemStarted(Text(p, "threadId") ?? "", Text(p, "turnId") ?? "", threadItem)
                    : new CodexItemCompleted(Text(p, "threadId") ?? "", Text(p, "turnId") ?? "", threadItem);
            case "item/agentMessage/delta":
                return new CodexAgentMessageDelta(Text(p, "threadId") ?? "", Text(p, "turnId") ?? "", Text(p, "itemId") ?? "", Text(p, "delta") ?? "");
            case "thread/tokenUsage/updated" when Member(p, "tokenUsage") is { ValueKind: JsonValueKind.Object } usage
                && Member(usage, "total") is { ValueKind: JsonValueKind.Object } total:
                return new CodexTokenUsageUpdated(Text(p, "threadId") ?? "", Text(p, "turnId") ?? "",
                    Deserialize<CodexTokenUsage>(total)!,
                    Member(usage, "last") is { ValueKind: JsonValueKind.Object } last ? Deserialize<CodexTokenUsage>(last) : null,
                    Member(usage, "modelContextWindow") is { ValueKind: JsonValueKind.Number } window && window.TryGetInt32(out var size) ? size : null);
            case "mcpServer/startupStatus/updated":
                return new CodexMcpServerStartupStatus(Text(p, "name") ?? "", Text(p, "status") ?? "", Text(p, "error") ?? Text(Member(p, "error"), "message"));
            case "error":
                return new CodexErrorNotification(Text(Member(p, "error"), "message"),
                    Member(p, "willRetry") is { ValueKind: JsonValueKind.True }, Text(p, "threadId"), Text(p, "turnId"));
            default:
                return new CodexUnknownNotification(method, p.Clone());
        }
    }

    private static CodexTurn? Turn(JsonElement p) =>
        Member(p, "turn") is { ValueKind: JsonValueKind.Object } turn
            ? new CodexTurn(Text(turn, "id") ?? "", Text(turn, "status") ?? "",
                Member(turn, "error") is { ValueKind: JsonValueKind.Object } error
                    ? new CodexTurnError(Text(error, "message") ?? "", Text(error, "additionalDetails"))
                    : null)
            : null;

    private static CodexThreadItem Item(JsonElement item)
    {
        var id = Text(item, "id") ?? "";
        var type = Text(item, "type") ?? "";
        return type switch
        {
            "userMessage" => new CodexUserMessageItem(id),
            "agentMessage" => new CodexAgentMessageItem(id, Text(item, "text"), Text(item, "phase")),
            "reasoning" => new CodexReasoningItem(id, Strings(Member(item, "summary"))),
            "commandExecution" => new CodexCommandExecutionItem(id, Text(item, "command"), Text(item, "cwd"), Text(item, "status"),
                Text(item, "aggregatedOutput"), Member(item, "exitCode") is { ValueKind: JsonValueKind.Number } code && code.TryGetInt32(out var exit) ? exit : null),
            "fileChange" => new CodexFileChangeItem(id, Changes(Member(item, "changes")), Text(item, "status")),
            "mcpToolCall" => new CodexMcpToolCallItem(id, Text(item, "server"), Text(item, "tool"),
                Member(item, "arguments")?.Clone() ?? default, Text(item, "status"),
                ResultText(Member(item, "result")), Text(Member(item, "error"), "message")),
            "webSearch" => new CodexWebSearchItem(id, Text(item, "query")),
            "plan" => new CodexPlanItem(id, Text(item, "text") ?? ""),
            "contextCompaction" => new CodexContextCompactionItem(id),
            _ => new CodexUnknownItem(id, type, item.Clone()),
        };
    }

    private static IReadOnlyList<CodexFileChange> Changes(JsonElement? changes) =>
        changes is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Object).Select(change =>
            {
                var kind = Member(change, "kind");
                return new CodexFileChange(Text(change, "path") ?? "",
                    (kind?.ValueKind == JsonValueKind.String ? kind.Value.GetString() : Text(kind, "type")) ?? "",
                    Text(change, "diff") ?? "",
                    Text(kind, "move_path"));
            }).ToList()
            : [];

    private static string? ResultText(JsonElement? result) =>
        Member(result, "content") is { ValueKind: JsonValueKind.Array } content
            ? string.Join("\n", content.EnumerateArray().Where(part => Text(part, "type") == "text").Select(part => Text(part, "text")))
            : null;

    private static IReadOnlyList<string> Strings(JsonElement? array) =>
        array is { ValueKind: JsonValueKind.Array } items
            ? items.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : [];

    private static JsonElement? Member(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var value) ? value : null;

    private static string? Text(JsonElement? element, string name) =>
        Member(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
}
