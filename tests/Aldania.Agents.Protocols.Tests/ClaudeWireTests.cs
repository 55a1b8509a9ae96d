/*
 * Tests the stream-json lines exchanged with the Claude CLI, the MCP config file, and print-mode
 * output. Incoming lines go through ClaudeJson.ParseStreamMessage, which returns a typed message
 * for each known "type" and an unknown-message record otherwise. Malformed lines must surface only
 * as JsonException. Outgoing envelopes are compared exactly with ClaudeJson.Serialize, so property
 * order and escaping matter.
 */
using System.Text.Json;
using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Agents.Protocols.Mcp;

namespace Aldania.Agents.Protocols.Tests;

public sealed class ClaudeWireTests
{
    /// <summary>
    /// Parses one line and fails unless the result is of type T exactly.
    /// </summary>
    private static T Parse<T>(string line) => Assert.IsType<T>(ClaudeJson.ParseStreamMessage(line));

    [Fact]
    public void Assistant_and_user_lines_carry_blocks_usage_and_parents()
    {
        // The extra top-level field is ignored, and the unrecognised block type server_tool_use
        // becomes ClaudeUnknownContentBlock instead of failing the whole message.
        var assistant = Parse<ClaudeAssistantStreamMessage>("""
            {"type":"assistant","session_id":"s1","parent_tool_use_id":null,"extra":1,"message":{"content":[
            {"type":"text","text":"hi"},{"type":"thinking","thinking":"hm"},{"type":"tool_use","id":"toolu_1","name":"Bash","input":{"command":"ls"}},
            {"type":"server_tool_use","id":"x"}],"usage":{"input_tokens":7,"output_tokens":3}}}
            """);
        Assert.Equal("s1", assistant.SessionId);
        Assert.Null(assistant.ParentToolUseId);
        Assert.Collection(assistant.Message.Content!,
            b => Assert.Equal("hi", Assert.IsType<ClaudeTextBlock>(b).Text),
            b => Assert.Equal("hm", Assert.IsType<ClaudeThinkingBlock>(b).Thinking),
            b => Assert.Equal(("toolu_1", "Bash", "ls"), (((ClaudeToolUseBlock)b).Id, ((ClaudeToolUseBlock)b).Name, ((ClaudeToolUseBlock)b).Input.GetProperty("command").GetString())),
            b => Assert.IsType<ClaudeUnknownContentBlock>(b));
        Assert.Equal((7, 3), (assistant.Message.Usage!.InputTokens, assistant.Message.Usage.OutputTokens));

        // A string content is read as a single text block, so callers always get a block list.
        var text = Parse<ClaudeUserStreamMessage>("""{"type":"user","parent_tool_use_id":"toolu_9","message":{"role":"user","content":"plain"}}""");
        Assert.Equal("toolu_9", text.ParentToolUseId);
        Assert.Equal("plain", Assert.IsType<ClaudeTextBlock>(Assert.Single(text.Message.Content!)).Text);

        var results = Parse<ClaudeUserStreamMessage>("""
            {"type":"user","message":{"content":[{"type":"tool_result","tool_use_id":"t1","content":"out","is_error":false},
            {"type":"tool_result","tool_use_id":"t2","content":[{"type":"text","text":"a"},{"type":"image"},{"type":"text","text":"b"}],"is_error":true}]}}
            """);
        // Array tool-result content is flattened: text parts are joined with "\n" and the image
        // part is dropped, giving "a\nb". A string content is kept as is.
        Assert.Equal([new ClaudeToolResultBlock("t1", "out", false), new ClaudeToolResultBlock("t2", "a\nb", true)], results.Message.Content!);
    }

    [Fact]
    public void Other_kinds_parse_and_unknown_types_stay_raw()
    {
        var tasks = Parse<ClaudeSystemStreamMessage>("""{"type":"system","subtype":"background_tasks_changed","tasks":[{"task_id":"b1","task_type":"local_bash","description":"npm run dev","status":"running"}]}""");
        Assert.Equal(("background_tasks_changed", "b1", "local_bash", "npm run dev"), (tasks.Subtype, tasks.Tasks![0].TaskId, tasks.Tasks[0].TaskType, tasks.Tasks[0].Description));

        // is_error is read independently of subtype, so a "success" result can still report an
        // error. total_cost_usd stays null when absent.
        var result = Parse<ClaudeResultStreamMessage>("""{"type":"result","subtype":"success","is_error":true,"result":"boom","total_cost_usd":0.0006,"num_turns":2}""");
        Assert.Equal((true, "boom", 0.0006, 2), (result.IsError, result.Result, result.TotalCostUsd, result.NumTurns));
        Assert.Null(Parse<ClaudeResultStreamMessage>("""{"type":"result","subtype":"success"}""").TotalCostUsd);

        // The error field is accepted both as an object with a message and as a bare string.
        Assert.Equal("bad", Parse<ClaudeErrorStreamMessage>("""{"type":"error","error":{"message":"bad"}}""").Error!.Message);
        Assert.Equal("worse", Parse<ClaudeErrorStreamMessage>("""{"type":"error","error":"worse"}""").Error!.Message);

        var request = Parse<ClaudeControlRequestMessage>("""{"type":"control_request","request_id":"r1","request":{"subtype":"can_use_tool","tool_name":"Bash","input":{"command":"ls"},"tool_use_id":"toolu_1","permission_suggestions":[]}}""");
        Assert.Equal(("r1", "can_use_tool", "Bash", "toolu_1", "ls"), (request.RequestId, request.Request.Subtype, request.Request.ToolName, request.Request.ToolUseId, request.Request.Input!.Value.GetProperty("command").GetString()));

        var ack = Parse<ClaudeControlResponseMessage>("""{"type":"control_response","response":{"subtype":"error","request_id":"q","error":"no"}}""");
        Assert.Equal(("error", "q", "no"), (ack.Response.Subtype, ack.Response.RequestId, ack.Response.Error));

        // Unknown types keep their type name and session id.
        var unknown = Parse<ClaudeUnknownStreamMessage>("""{"type":"rate_limit_event","session_id":"s"}""");
        Assert.Equal(("rate_limit_event", "s"), (unknown.Type, unknown.SessionId));
    }

    /// <summary>
    /// Each case is malformed differently: not JSON, not an object, a wrongly typed field, content
    /// that is neither string nor array, and a control request without its request. All must throw
    /// JsonException or a subclass, never any other exception type.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    [InlineData("""{"type":"result","num_turns":"many"}""")]
    [InlineData("""{"type":"user","message":{"content":5}}""")]
    [InlineData("""{"type":"control_request","request_id":"r"}""")]
    public void Bad_lines_throw_only_JsonException(string line) =>
        Assert.ThrowsAny<JsonException>(() => ClaudeJson.ParseStreamMessage(line));

    [Fact]
    public void Outgoing_lines_match_the_wire()
    {
        var input = JsonDocument.Parse("""{"answers":{"q":"a"}}""").RootElement;
        Assert.Equal("""{"type":"user","message":{"role":"user","content":"hi \u0022x\u0022"}}""", ClaudeJson.Serialize(ClaudeInputMessage.UserText("hi \"x\"")));
        // Allow echoes the tool input back as updatedInput, and Deny(null) falls back to a fixed
        // denial message.
        Assert.Equal("""{"type":"control_response","response":{"subtype":"success","request_id":"r1","response":{"behavior":"allow","updatedInput":{"answers":{"q":"a"}}}}}""",
            ClaudeJson.Serialize(ClaudeControlResponseEnvelope.For("r1", ClaudeControlResponseBody.Allow(input))));
        Assert.Contains("""{"behavior":"deny","message":"The user denied this tool use."}""", ClaudeJson.Serialize(ClaudeControlResponseEnvelope.For("r1", ClaudeControlResponseBody.Deny(null))));
        Assert.Equal("""{"type":"control_response","response":{"subtype":"error","request_id":"r2","error":"nope"}}""", ClaudeJson.Serialize(ClaudeControlErrorEnvelope.For("r2", "nope")));

        string Request(ClaudeOutgoingControlRequest request) => ClaudeJson.Serialize(new ClaudeControlRequestEnvelope { RequestId = "id", Request = request });
        Assert.Equal("""{"type":"control_request","request_id":"id","request":{"subtype":"interrupt"}}""", Request(ClaudeOutgoingControlRequest.Interrupt()));
        // In the request body, mode or model is written before subtype, and SetModel(null) writes
        // an explicit null.
        Assert.Equal("""{"type":"control_request","request_id":"id","request":{"mode":"acceptEdits","subtype":"set_permission_mode"}}""", Request(ClaudeOutgoingControlRequest.SetPermissionMode(ClaudePermissionMode.AcceptEdits)));
        Assert.Equal("""{"type":"control_request","request_id":"id","request":{"model":null,"subtype":"set_model"}}""", Request(ClaudeOutgoingControlRequest.SetModel(null)));
    }

    [Fact]
    public void Mcp_config_keeps_secrets_in_a_private_file()
    {
        McpServerDefinition[] servers = [new HttpMcpServerDefinition("host", new Uri("http://127.0.0.1:5000/mcp")), new StdioMcpServerDefinition("tool", "node", ["s.js"], new Dictionary<string, string> { ["KEY"] = "v" })];
        // HTTP servers write type and url; stdio servers write type, command, args and env.
        Assert.Equal("""{"mcpServers":{"host":{"type":"http","url":"http://127.0.0.1:5000/mcp"},"tool":{"type":"stdio","command":"node","args":["s.js"],"env":{"KEY":"v"}}}}""", ClaudeMcpConfig.Build(servers));
        // A stdio server with env makes NeedsFile true; a stdio server without env next to an HTTP
        // server does not.
        Assert.True(ClaudeMcpConfig.NeedsFile(servers));
        Assert.False(ClaudeMcpConfig.NeedsFile([servers[0], new StdioMcpServerDefinition("t", "node")]));

        var path = ClaudeMcpConfig.WriteFile(servers);
        Assert.Equal(ClaudeMcpConfig.Build(servers), File.ReadAllText(path));
        // The file must be readable and writable by its owner alone. GetUnixFileMode is not
        // supported on Windows, so this check needs a Unix host.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        ClaudeMcpConfig.DeleteFile(path);
        // Deleting the same path a second time must not throw.
        ClaudeMcpConfig.DeleteFile(path);
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// TryParse skips lines that are not JSON and uses the result-type line, returning null when
    /// there is none. When cost, usage and result are missing, the third case reads them as zeros
    /// and an empty result.
    /// </summary>
    [Theory]
    [InlineData("junk\n{\"type\":\"other\"}", null)]
    [InlineData("log line\n{\"type\":\"result\",\"subtype\":\"success\",\"is_error\":false,\"result\":\"ok\",\"structured_output\":{\"a\":1},\"total_cost_usd\":0.5,\"usage\":{\"input_tokens\":4,\"output_tokens\":2}}\n", "ok|0.5|4|2|1")]
    [InlineData("{\"type\":\"result\",\"is_error\":true,\"subtype\":\"error_max_turns\"}", "|0|0|0|")]
    public void Print_output_reads_the_last_result_envelope(string stdout, string? expected)
    {
        var output = ClaudeCliPrintOutput.TryParse(stdout);
        // The expected format is Result|cost|input tokens|output tokens|structured "a".
        Assert.Equal(expected, output is null ? null
            : $"{output.Result}|{output.TotalCostUsd}|{output.InputTokens}|{output.OutputTokens}|{output.StructuredOutput?.GetProperty("a")}");
    }
}
