/*
 * Record for an acknowledgement to a control request: Subtype and RequestId must be present when
 * deserialized, while Response and Error stay null when the JSON omits them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldania.Agents.Protocols.ClaudeCode;

public sealed record ClaudeControlResponseAck
{
    [JsonPropertyName("subtype")]
    public required string Subtype { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("response")]
    public JsonElement? Response { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}
