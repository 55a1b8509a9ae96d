// Stand-in for the model APIs: POST /v1/responses in the OpenAI Responses shape, streaming (event: and data:
// lines, ending in response.completed) and not.
using System.Text.Json;

namespace ModelServer;

public static class ResponsesRoute
{
    public static Turn Read(JsonElement body)
    {
        var t = new Turn();
        t.Texts.Add(body.Str("instructions") ?? "");
        foreach (var tool in body.Get("tools").Items())
            if (tool.Str("name") is { } name) t.Tools.Add(name);
        t.WantsJson = body.Get("text").Get("format").Str("type") == "json_schema";
        var input = body.Get("input");
        if (input.ValueKind == JsonValueKind.String) t.User(input.GetString()!);
        foreach (var item in input.Items())
            switch (item.Str("type") ?? "message")
            {
                case "message" when item.Str("role") == "user": t.User(StandinModel.TextOf(item.Get("content"))); break;
                case "message": t.Texts.Add(StandinModel.TextOf(item.Get("content"))); break;
                case "function_call": t.CallNames[item.Str("call_id") ?? ""] = item.Str("name") ?? ""; break;
                case "function_call_output":
                    var output = item.Get("output");
                    t.Result(item.Str("call_id") ?? "", output.ValueKind == JsonValueKind.String ? output.GetString()! : StandinModel.TextOf(output));
                    break;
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
        var itemId = (reply.CallName is null ? "msg_" : "fc_") + reply.Id;
        object item = reply.CallName is null
            ? new { type = "message", id = itemId, status = "completed", role = "assistant", content = new[] { new { type = "output_text", text = reply.Text, annotations = Array.Empty<object>() } } }
            : new { type = "function_call", id = itemId, status = "completed", call_id = "call_" + reply.Id, name = reply.CallName, arguments = reply.CallArgs };
        // The response always reports an empty tools list, tool_choice "auto" and
        // parallel_tool_calls true, whatever the request sent; the real Responses API echoes the
        // request's tools and settings here.
        object Response(string status, object[] output) => new
        {
            id = "resp_" + reply.Id,
            @object = "response",
            created_at = StandinModel.Now,
            status,
            model = body.Str("model") ?? "",
            output,
            output_text = status == "completed" ? reply.Text : null,
            error = (object?)null,
            incomplete_details = (object?)null,
            parallel_tool_calls = true,
            tool_choice = "auto",
            tools = Array.Empty<object>(),
            usage = status != "completed" ? null : new
            {
                input_tokens = reply.InputTokens,
                input_tokens_details = new { cached_tokens = 0 },
                output_tokens = reply.OutputTokens,
                output_tokens_details = new { reasoning_tokens = 0 },
                total_tokens = reply.InputTokens + reply.OutputTokens,
            },
        };
        if (body.Get("stream").ValueKind != JsonValueKind.True)
        {
            await sse.Json(Response("completed", [item]));
            return;
        }
        var seq = 0;
        await sse.Send("response.created", new { type = "response.created", sequence_number = seq++, response = Response("in_progress", []) });
        object added = reply.CallName is null
            ? new { type = "message", id = itemId, status = "in_progress", role = "assistant", content = Array.Empty<object>() }
            : new { type = "function_call", id = itemId, status = "in_progress", call_id = "call_" + reply.Id, name = reply.CallName, arguments = "" };
        // The real stream also sends response.in_progress after response.created. For a message it
        // also sends response.content_part.added before the text and response.content_part.done
        // after it. This stub sends none of these.
        await sse.Send("response.output_item.added", new { type = "response.output_item.added", sequence_number = seq++, output_index = 0, item = added });
        var textual = reply.CallName is null;
        foreach (var piece in StandinModel.Pieces(reply.Text ?? reply.CallArgs!))
            await sse.Send(textual ? "response.output_text.delta" : "response.function_call_arguments.delta", new
            {
                type = textual ? "response.output_text.delta" : "response.function_call_arguments.delta",
                sequence_number = seq++, item_id = itemId, output_index = 0, content_index = 0, delta = piece,
            });
        if (textual)
            await sse.Send("response.output_text.done", new { type = "response.output_text.done", sequence_number = seq++, item_id = itemId, output_index = 0, content_index = 0, text = reply.Text });
        else
            await sse.Send("response.function_call_arguments.done", new { type = "response.function_call_arguments.done", sequence_number = seq++, item_id = itemId, output_index = 0, arguments = reply.CallArgs });
        await sse.Send("response.output_item.done", new { type = "response.output_item.done", sequence_number = seq++, output_index = 0, item });
        await sse.Send("response.completed", new { type = "response.completed", sequence_number = seq++, response = Response("completed", [item]) });
    }
}
