// Stand-in for the model APIs: POST /v1/messages in the Anthropic Messages shape, streaming (event: and data:
// lines) and not. Unknown request fields (thinking, metadata, cache_control, ...) are read past.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModelServer;

public static class AnthropicRoute
{
    public static Turn Read(JsonElement body)
    {
        var t = new Turn();
        t.Texts.Add(StandinModel.TextOf(body.Get("system")));
        foreach (var tool in body.Get("tools").Items())
            if (tool.Str("name") is { } name) t.Tools.Add(name);
        t.WantsJson = body.Get("output_format").Str("type") == "json_schema"
            || body.Get("output_config").Get("format").Str("type") == "json_schema";
        // claude's --json-schema offers the schema as the input of a StructuredOutput tool it tells the model to call
        if (t.Tools.Contains("StructuredOutput")) t.JsonTool = "StructuredOutput";
        foreach (var message in body.Get("messages").Items())
        {
            var content = message.Get("content");
            var results = content.Items().Where(b => b.Str("type") == "tool_result").ToList();
            foreach (var block in content.Items().Where(b => b.Str("type") == "tool_use"))
                t.CallNames[block.Str("id") ?? ""] = block.Str("name") ?? "";
            // claude puts <system-reminder> blocks of its own beside the user's text: they are not the user's words
            var own = content.ValueKind == JsonValueKind.String ? content.GetString()! : string.Join("\n", content.Items()
                .Where(b => b.Str("type") == "text" && b.Str("text") is { } x && !x.StartsWith("<system-reminder>")).Select(b => b.Str("text")));
            foreach (var r in results) t.Result(r.Str("tool_use_id") ?? "", StandinModel.TextOf(r.Get("content")));
            if (message.Str("role") == "user" && results.Count == 0 && own.Length > 0) t.User(own);
            else t.Texts.Add(StandinModel.TextOf(content));
        }
        return t;
    }

    public static async Task Handle(JsonElement body, Sse sse)
    {
        var reply = StandinModel.Answer(Read(body));
        var model = body.Str("model") ?? "";
        if (reply.Status != 0)
        {
            await sse.Json(new { type = "error", error = new { type = StandinModel.ErrorType(reply.Status), message = $"status {reply.Status} asked for" } }, reply.Status);
            return;
        }
        var id = "msg_" + reply.Id;
        var stop = reply.CallName is null ? "end_turn" : "tool_use";
        var callId = "toolu_" + reply.Id;
        // The cache_creation_input_tokens and cache_read_input_tokens counts are fixed at 0 here,
        // whatever the request sends; the real Messages API fills them when prompt caching
        // applies.
        var usage = new { input_tokens = reply.InputTokens, output_tokens = reply.OutputTokens, cache_creation_input_tokens = 0, cache_read_input_tokens = 0 };
        object block = reply.CallName is null
            ? new { type = "text", text = reply.Text }
            : new { type = "tool_use", id = callId, name = reply.CallName, input = JsonNode.Parse(reply.CallArgs!) };
        if (body.Get("stream").ValueKind != JsonValueKind.True)
        {
            await sse.Json(new { id, type = "message", role = "assistant", model, content = new[] { block }, stop_reason = stop, stop_sequence = (string?)null, usage });
            return;
        }
        await sse.Send("message_start", new
        {
            type = "message_start",
            message = new { id, type = "message", role = "assistant", model, content = Array.Empty<object>(), stop_reason = (string?)null, stop_sequence = (string?)null, usage = usage with { output_tokens = 0 } },
        });
        object start = reply.CallName is null
            ? new { type = "text", text = "" }
            : new { type = "tool_use", id = callId, name = reply.CallName, input = new { } };
        // The real Messages stream sends a ping event after message_start; this stub sends none
        // and goes straight to content_block_start.
        await sse.Send("content_block_start", new { type = "content_block_start", index = 0, content_block = start });
        foreach (var piece in StandinModel.Pieces(reply.Text ?? reply.CallArgs!))
            await sse.Send("content_block_delta", new
            {
                type = "content_block_delta",
                index = 0,
                delta = reply.CallName is null ? (object)new { type = "text_delta", text = piece } : new { type = "input_json_delta", partial_json = piece },
            });
        await sse.Send("content_block_stop", new { type = "content_block_stop", index = 0 });
        await sse.Send("message_delta", new { type = "message_delta", delta = new { stop_reason = stop, stop_sequence = (string?)null }, usage });
        await sse.Send("message_stop", new { type = "message_stop" });
    }
}
