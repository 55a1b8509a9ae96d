// Stand-in for the model APIs: the "model" behind every route. Each route reads its request into a Turn,
// and Answer applies the same five rules to it, so nothing is canned: every answer comes from the input.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ModelServer;

/// <summary>What the rules read from one request, whatever its API.</summary>
public sealed class Turn
{
    public List<string> Texts { get; } = [];
    public HashSet<string> Tools { get; } = [];
    public Dictionary<string, string> CallNames { get; } = [];
    public string UserText { get; set; } = "";
    /// <summary>Set when the last input is a tool result: the called tool's name and the result's text.</summary>
    public (string Name, string Text)? ToolResult { get; set; }
    public bool WantsJson { get; set; }
    /// <summary>A tool through which the request asks for its JSON answer (claude's --json-schema), if any.</summary>
    public string? JsonTool { get; set; }

    public void User(string text) { UserText = text; ToolResult = null; Texts.Add(text); }

    public void Result(string callId, string text)
    {
        ToolResult = (CallNames.GetValueOrDefault(callId, callId), text);
        Texts.Add(text);
    }
}

/// <summary>The answer: text, a tool call (name and JSON arguments) or an HTTP error status; usage in words.</summary>
public sealed record Reply(string? Text, string? CallName, string? CallArgs, int Status, int InputTokens, int OutputTokens)
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
}

public static partial class StandinModel
{
    public static Reply Answer(Turn t)
    {
        var input = t.Texts.Sum(Words);
        Reply Text(string text) => new(text, null, null, 0, input, Words(text));
        if (t.ToolResult is var (name, result))
            return Text($"Tool {name} returned: {(result.Length > 200 ? result[..200] : result)}");
        foreach (Match m in CallLine().Matches(t.UserText))
            if (t.Tools.Contains(m.Groups[1].Value) && JsonObjectAt(m.Groups[2].Value, 0) is { } args)
                return new(null, m.Groups[1].Value, args, 0, input, Words(m.Groups[1].Value) + Words(args));
        if (t.WantsJson || t.JsonTool is not null)
            for (var i = t.UserText.IndexOf('{'); i >= 0; i = t.UserText.IndexOf('{', i + 1))
                if (JsonObjectAt(t.UserText, i) is { } obj)
                    return t.JsonTool is null ? Text(obj) : new(null, t.JsonTool, obj, 0, input, Words(t.JsonTool) + Words(obj));
        if (StatusLine().Match(t.UserText) is { Success: true } s)
            return new(null, null, null, int.Parse(s.Groups[1].Value), input, 0);
        return Text("Echo: " + t.UserText);
    }

    public static int Words(string? text) => text is null ? 0 : WordRun().Count(text);

    /// <summary>The text of the JSON object that starts at index, or null.</summary>
    private static string? JsonObjectAt(string text, int index)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text[index..]);
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { AllowTrailingCommas = false });
        try
        {
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject || !reader.TrySkip()) return null;
            return System.Text.Encoding.UTF8.GetString(bytes, 0, (int)reader.BytesConsumed);
        }
        catch (JsonException) { return null; }
    }

    [GeneratedRegex(@"^[ \t]*call[ \t]+(\S+)[ \t]+(\{.*\})[ \t]*\r?$", RegexOptions.Multiline)]
    private static partial Regex CallLine();

    [GeneratedRegex(@"^[ \t]*status[ \t]+([1-5]\d\d)[ \t]*\r?$", RegexOptions.Multiline)]
    private static partial Regex StatusLine();

    [GeneratedRegex(@"\S+")]
    private static partial Regex WordRun();

    /// <summary>The text of a content value: a string, or the "text" of each part of an array, one per line.</summary>
    public static string TextOf(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => content.GetString()!,
        JsonValueKind.Array => string.Join("\n", content.EnumerateArray()
            .Where(p => p.ValueKind == JsonValueKind.Object && p.TryGetProperty("text", out var x) && x.ValueKind == JsonValueKind.String)
            .Select(p => p.GetProperty("text").GetString())),
        _ => "",
    };

    public static string? Str(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static JsonElement Get(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    public static IEnumerable<JsonElement> Items(this JsonElement e)
        => e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : [];

    /// <summary>Splits a text into word-sized pieces for streamed deltas (joined they give the text back).</summary>
    public static IEnumerable<string> Pieces(string text) => Regex.Split(text, @"(?<=\s)(?=\S)").Where(p => p.Length > 0);

    public static string ErrorType(int status) => status switch
    {
        400 => "invalid_request_error",
        401 => "authentication_error",
        403 => "permission_error",
        404 => "not_found_error",
        413 => "request_too_large",
        429 => "rate_limit_error",
        529 => "overloaded_error",
        _ => "api_error",
    };

    /// <summary>The OpenAI routes' error body.</summary>
    public static object OpenAIError(Reply r)
        => new { error = new { message = $"status {r.Status} asked for", type = ErrorType(r.Status), param = (string?)null, code = (string?)null } };

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
