using System.Text.Json;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>Reads and writes the CLI's stream-json lines.</summary>
internal static class ClaudeJson
{
    private static readonly JsonSerializerOptions Options = new();

    /// <summary>The payload as one line of JSON.</summary>
    public static string Serialize<T>(T payload) => JsonSerializer.Serialize(payload, Options);

    /// <summary>Dispatches on <c>type</c>; an unknown type is kept raw. Throws only <see cref="JsonException"/>.</summary>
    public static ClaudeStreamMessage ParseStreamMessage(string line)
    {
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("A stream-json line must be a JSON object.");
        }

        var type = root.TryGetProperty("type", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return type switch
        {
            "assistant" => Read<ClaudeAssistantStreamMessage>(root),
            "user" => Read<ClaudeUserStreamMessage>(root),
            "system" => Read<ClaudeSystemStreamMessage>(root),
            "result" => Read<ClaudeResultStreamMessage>(root),
            "error" => Read<ClaudeErrorStreamMessage>(root),
            "control_request" => Read<ClaudeControlRequestMessage>(root),
            "control_response" => Read<ClaudeControlResponseMessage>(root),
            _ => new ClaudeUnknownStreamMessage(type ?? "", root.Clone())
            {
                SessionId = root.TryGetProperty("session_id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null,
            },
        };
    }

    private static T Read<T>(JsonElement root) where T : ClaudeStreamMessage =>
        root.Deserialize<T>(Options) ?? throw new JsonException($"Could not read a {typeof(T).Name}.");
}
