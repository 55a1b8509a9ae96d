// Stand-in for the model APIs: POST /v1/chat/completions in the OpenAI-compatible Chat Completions shape,
// streaming (data: chunks ending in [DONE]) and not.
using System.Text.Json;

namespace ModelServer;

public static class ChatCompletionsRoute
{
    public static Turn Read(JsonElement body)
    {
        var t = new Turn();
        foreach (var tool in body.Get("tools").Items())
            if (tool.Get("function").Str("name") is { } name) t.Tools.Add(name);
        t.WantsJson = body.Get("response_format").Str("type") is "json_schema" or "json_object";
        foreach (var message in body.Get("messages").Items())
        {
            foreach (var call in message.Get("tool_calls").Items())
                t.CallNames[call.Str("id") ?? ""] = call.Get("function").Str("name") ?? "";
            var text = StandinModel.TextOf(message.Get("content"));
            switch (message.Str("role"))
            {
                case "user": t.User(text); break;
                case "tool": t.Result(message.Str("tool_call_id") ?? "", text); break;
                default: t.Texts.Add(text); break;
            }
        }
        return t;
    }

    public static async Task Handle(JsonElement body, Sse sse)
    {
        var reply = StandinModel.Answer(Read(body));
        if (reply.Status != 0)
        {
            await sse.Json(StandinModel.OpenAIError(reply), reply.Status);
            return;
        }
        var id = "chatcmpl-" + reply.Id;
        var model = body.Str("model") ?? "";
        var finish = reply.CallName is null ? "stop" : "tool_calls";
        var usage = new { prompt_tokens = reply.InputTokens, completion_tokens = reply.OutputTokens, total_tokens = reply.InputTokens + reply.OutputTokens };
        var calls = reply.CallName is null ? null : new[]
        {
            new { index = 0, id = "call_" + reply.Id, type = "function", function = new { name = reply.CallName, arguments = reply.CallArgs } },
        };
        object Chunk(object[] choices, object? u = null) => new { id, @object = "chat.completion.chunk", created = StandinModel.Now, model, choices, usage = u };
        if (body.Get("stream").ValueKind != JsonValueKind.True)
        {
            await sse.Json(new
            {
                id, @object = "chat.completion", created = StandinModel.Now, model, usage,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply.Text, tool_calls = calls }, finish_reason = finish } },
            });
            return;
        }
        object Delta(object delta, string? reason = null) => new { index = 0, delta, finish_reason = reason };
        // As OpenAI streams it: a call's first chunk carries the call and no empty text.
        await sse.Send(null, Chunk([calls is null ? Delta(new { role = "assistant", content = "" }) : Delta(new { role = "assistant", tool_calls = calls })]));
        foreach (var piece in StandinModel.Pieces(reply.Text ?? ""))
            await sse.Send(null, Chunk([Delta(new { content = piece })]));
        await sse.Send(null, Chunk([Delta(new { }, finish)]));
        // This usage chunk, with empty choices, is always sent here; OpenAI sends it only when the
        // request sets stream_options.include_usage, and this stub never reads stream_options.
        await sse.Send(null, Chunk([], usage));
        await sse.Send(null, "[DONE]");
    }
}
