/*
 * Checks how CodexJson turns single JSON-RPC lines from codex into typed messages and how its
 * serializer options write requests. Parse requires a successful parse to exactly the expected
 * type. Item embeds an item object in an item/completed notification so item decoding can be
 * tested on its own. The cases cover responses and error responses, server requests,
 * notifications, each item type and the Unknown types, which keep the raw method, params or type
 * of input not otherwise recognized.
 */
using System.Text.Json;
using Aldania.Agents.Protocols.Codex;

namespace Aldania.Agents.Protocols.Tests;

public sealed class CodexJsonTests
{
    private static T Parse<T>(string line)
    {
        // Assert.IsType requires the exact type, so a subtype would fail.
        Assert.True(CodexJson.TryParseMessage(line, out var message));
        return Assert.IsType<T>(message);
    }

    /// <summary>
    /// With $$$ the triple braces interpolate item while the single and double braces of the JSON
    /// stay literal.
    /// </summary>
    private static T Item<T>(string item) =>
        Assert.IsType<T>(Parse<CodexItemCompleted>($$$"""{"method":"item/completed","params":{"threadId":"th","turnId":"tu","item":{{{item}}}}}""").Item);

    /// <summary>
    /// Refused: text that isn't JSON, a JSON array, an object with a result but no id, and a
    /// non-integer id of 1.5.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1]")]
    [InlineData("""{"result":{}}""")]
    [InlineData("""{"id":1.5,"result":{}}""")]
    public void Non_messages_are_refused(string line) => Assert.False(CodexJson.TryParseMessage(line, out _));

    [Fact]
    public void Responses_errors_and_server_requests()
    {
        // A numeric id comes back as a CodexRequestId, and result stays a raw JsonElement that can
        // still be queried.
        var response = Parse<CodexResponse>("""{"id":3,"result":{"userAgent":"codex"}}""");
        Assert.Equal((new CodexRequestId(3), "codex"), (response.Id, response.Result.GetProperty("userAgent").GetString()));
        Assert.Equal(new CodexErrorResponse(new CodexRequestId(4), -32600, "bad"), Parse<CodexErrorResponse>("""{"id":4,"error":{"code":-32600,"message":"bad"}}"""));

        // Having both id and method makes this a server request rather than a notification; a
        // field absent from the JSON, like the fifth argument here, is null.
        var command = Parse<CodexCommandApprovalRequest>("""{"id":0,"method":"item/commandExecution/requestApproval","params":{"threadId":"th","turnId":"tu","itemId":"i","command":"ls","cwd":"/w","reason":"why"}}""");
        Assert.Equal(new CodexCommandApprovalRequest(new CodexRequestId(0), "th", "tu", "i", null, "ls", "/w", "why"), command);
        // A string id "s-1" is kept and prints as is; the optional reason and grant root are null
        // when absent.
        var patch = Parse<CodexFileChangeApprovalRequest>("""{"id":"s-1","method":"item/fileChange/requestApproval","params":{"threadId":"th","turnId":"tu","itemId":"i"}}""");
        Assert.Equal(("s-1", null, null), (patch.Id.ToString(), patch.Reason, patch.GrantRoot));
        // An unknown method that has an id still parses, keeping its method and its raw params.
        var other = Parse<CodexUnknownServerRequest>("""{"id":7,"method":"item/tool/call","params":{"x":1}}""");
        Assert.Equal(("item/tool/call", 1), (other.Method, other.Parameters.GetProperty("x").GetInt32()));
    }

    [Fact]
    public void Notifications()
    {
        // The turn error's message and additionalDetails map to CodexTurnError; a turn without an
        // error gets null, as the turn/started case shows.
        var completed = Parse<CodexTurnCompleted>("""{"method":"turn/completed","params":{"threadId":"th","turn":{"id":"t1","status":"failed","error":{"message":"m","additionalDetails":"d"}}}}""");
        Assert.Equal(new CodexTurnCompleted("th", new CodexTurn("t1", "failed", new CodexTurnError("m", "d"))), completed);
        Assert.Equal(new CodexTurnStarted("th", new CodexTurn("t2", "inProgress", null)), Parse<CodexTurnStarted>("""{"method":"turn/started","params":{"threadId":"th","turn":{"id":"t2","status":"inProgress"}}}"""));
        Assert.Equal(new CodexAgentMessageDelta("th", "tu", "i", "He"), Parse<CodexAgentMessageDelta>("""{"method":"item/agentMessage/delta","params":{"threadId":"th","turnId":"tu","itemId":"i","delta":"He"}}"""));
        // item/started carries an item too, decoded by its type field.
        Assert.IsType<CodexUserMessageItem>(Parse<CodexItemStarted>("""{"method":"item/started","params":{"threadId":"th","turnId":"tu","item":{"type":"userMessage","id":"u"}}}""").Item);

        // Both total and last usage are decoded; last is nullable, hence the ! when its total of 2
        // is read.
        var usage = Parse<CodexTokenUsageUpdated>("""{"method":"thread/tokenUsage/updated","params":{"threadId":"th","turnId":"tu","tokenUsage":{"total":{"inputTokens":10,"cachedInputTokens":2,"outputTokens":5,"reasoningOutputTokens":1,"totalTokens":15},"last":{"inputTokens":1,"cachedInputTokens":0,"outputTokens":1,"reasoningOutputTokens":0,"totalTokens":2},"modelContextWindow":200000}}}""");
        Assert.Equal((new CodexTokenUsage(10, 2, 5, 1, 15), 2L, 200000), (usage.Total, usage.Last!.TotalTokens, usage.ModelContextWindow));

        Assert.Equal(new CodexMcpServerStartupStatus("host", "failed", "refused"), Parse<CodexMcpServerStartupStatus>("""{"method":"mcpServer/startupStatus/updated","params":{"name":"host","status":"failed","error":"refused"}}"""));
        // The nested error.message is flattened into the notification's first field, alongside
        // willRetry and the ids.
        Assert.Equal(new CodexErrorNotification("overloaded", true, "th", "tu"), Parse<CodexErrorNotification>("""{"method":"error","params":{"error":{"message":"overloaded"},"willRetry":true,"threadId":"th","turnId":"tu"}}"""));
        // A method without its own type, such as thread/started, becomes CodexUnknownNotification.
        Assert.Equal("thread/started", Parse<CodexUnknownNotification>("""{"method":"thread/started","params":{"thread":{}}}""").Method);
    }

    [Fact]
    public void Items()
    {
        Assert.Equal(new CodexAgentMessageItem("a", "Hello", "final_answer"), Item<CodexAgentMessageItem>("""{"type":"agentMessage","id":"a","text":"Hello","phase":"final_answer"}"""));
        Assert.Equal(["s1", "s2"], Item<CodexReasoningItem>("""{"type":"reasoning","id":"r","summary":["s1","s2"],"content":[]}""").Summary);
        Assert.Equal(new CodexCommandExecutionItem("c", "ls", "/w", "completed", "out", 0), Item<CodexCommandExecutionItem>("""{"type":"commandExecution","id":"c","command":"ls","cwd":"/w","status":"completed","aggregatedOutput":"out","exitCode":0}"""));
        // Each change's kind object is flattened: its type becomes the kind string, and move_path,
        // when present, becomes the last field, which is null otherwise.
        var change = Item<CodexFileChangeItem>("""{"type":"fileChange","id":"f","status":"completed","changes":[{"path":"a.txt","kind":{"type":"add"},"diff":"+x"},{"path":"b","kind":{"type":"update","move_path":"c"},"diff":""}]}""");
        Assert.Equal([new CodexFileChange("a.txt", "add", "+x", null), new CodexFileChange("b", "update", "", "c")], change.Changes);
        // ResultText joins only the text parts of the result with newlines, so "x", an image and
        // "y" give "x\ny"; the error object reduces to its message.
        var tool = Item<CodexMcpToolCallItem>("""{"type":"mcpToolCall","id":"m","server":"s","tool":"t","arguments":{"q":1},"status":"failed","result":{"content":[{"type":"text","text":"x"},{"type":"image"},{"type":"text","text":"y"}]},"error":{"message":"e"}}""");
        Assert.Equal(("s", "t", 1, "x\ny", "e"), (tool.Server, tool.Tool, tool.Arguments.GetProperty("q").GetInt32(), tool.ResultText, tool.Error));
        Assert.Equal("q", Item<CodexWebSearchItem>("""{"type":"webSearch","id":"w","query":"q"}""").Query);
        Assert.Equal("p", Item<CodexPlanItem>("""{"type":"plan","id":"p1","text":"p"}""").Text);
        Assert.IsType<CodexContextCompactionItem>(Item<CodexContextCompactionItem>("""{"type":"contextCompaction","id":"cc"}"""));
        // An unrecognized item type is kept as a string on CodexUnknownItem.
        Assert.Equal("imageView", Item<CodexUnknownItem>("""{"type":"imageView","id":"iv"}""").Type);
    }

    [Fact]
    public void Options_drop_nulls_and_use_camel_case()
    {
        // Properties are written in camelCase, so the record's parameter comes out as
        // refreshToken.
        Assert.Equal("""{"refreshToken":false}""", JsonSerializer.Serialize(new CodexAccountReadRequest(false), CodexJson.Options));
        // A null property is left out rather than written as null.
        Assert.Equal("""{"threadId":"t"}""", JsonSerializer.Serialize(new { threadId = "t", effort = (string?)null }, CodexJson.Options));
        // Deserialize reads straight from a JsonElement, mapping planType inside the nested
        // account.
        Assert.Equal("plus", CodexJson.Deserialize<CodexAccountResult>(JsonDocument.Parse("""{"account":{"type":"chatgpt","email":"e","planType":"plus"},"requiresOpenaiAuth":true}""").RootElement)!.Account!.PlanType);
    }
}
