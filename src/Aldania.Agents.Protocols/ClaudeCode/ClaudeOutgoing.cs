using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>A user turn written to the CLI's stdin.</summary>
public sealed record ClaudeInputMessage
{
    [JsonPropertyName("type")]
    public string Type => "user";

    [JsonPropertyName("message")]
    public required ClaudeInputMessageBody Message { get; init; }

    public static ClaudeInputMessage UserText(string text) => new() { Message = new ClaudeInputMessageBody("user", text) };
}

public sealed record ClaudeInputMessageBody(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] string Content);

/// <summary>The host's answer to a CLI control request such as <c>can_use_tool</c>.</summary>
public sealed record ClaudeControlResponseBody
{
    private const string DefaultDenyMessage = "The user denied this tool use.";

    [JsonPropertyName("behavior")]
    public required string Behavior { get; init; }

    [JsonPropertyName("updatedInput")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? UpdatedInput { get; init; }

    [JsonPropertyName("message")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; init; }

    public static ClaudeControlResponseBody Allow(JsonElement updatedInput) => new() { Behavior = "allow", UpdatedInput = updatedInput };

    /// <summary>The CLI needs a message with a denial, so a fixed one stands in for null.</summary>
    public static ClaudeControlResponseBody Deny(string? message) => new() { Behavior = "deny", Message = message ?? DefaultDenyMessage };
}

/// <summary><c>{"type":"control_response","response":{"subtype":"success"|"error",…}}</c>.</summary>
internal sealed record ClaudeControlResponseEnvelope
{
    [JsonPropertyName("type")]
    public string Type => "control_response";

    [JsonPropertyName("response")]
    public required Inner Response { get; init; }

    public static ClaudeControlResponseEnvelope For(string requestId, ClaudeControlResponseBody body) =>
        new() { Response = new Inner("success", requestId, body, null) };

    internal sealed record Inner(
        [property: JsonPropertyName("subtype")] string Subtype,
        [property: JsonPropertyName("request_id")] string RequestId,
        [property: JsonPropertyName("response"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ClaudeControlResponseBody? Response,
        [property: JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Error);
}

/// <summary>The error form of <see cref="ClaudeControlResponseEnvelope"/>.</summary>
internal static class ClaudeControlErrorEnvelope
{
    public static ClaudeControlResponseEnvelope For(string requestId, string error) =>
        new() { Response = new ClaudeControlResponseEnvelope.Inner("error", requestId, null, error) };
}

/// <summary>A request from the host to the CLI.</summary>
internal sealed record ClaudeControlRequestEnvelope
{
    [JsonPropertyName("type")]
    public string Type => "control_request";

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("request")]
    public required ClaudeOutgoingControlRequest Request { get; init; }
}

/// <summary>The body of a host request; each kind writes only its own fields.</summary>
[JsonDerivedType(typeof(ClaudeInterruptRequest))]
[JsonDerivedType(typeof(ClaudeSetPermissionModeRequest))]
[JsonDerivedType(typeof(ClaudeSetModelRequest))]
internal abstract record ClaudeOutgoingControlRequest([property: JsonPropertyName("subtype")] string Subtype)
{
    public static ClaudeOutgoingControlRequest Interrupt() => new ClaudeInterruptRequest();

    public static ClaudeOutgoingControlRequest SetPermissionMode(ClaudePermissionMode mode) => new ClaudeSetPermissionModeRequest(mode.ToCliFlag());

    /// <summary>Null asks for the CLI's default model and is sent as JSON null.</summary>
    public static ClaudeOutgoingControlRequest SetModel(string? model) => new ClaudeSetModelRequest(model);
}

internal sealed record ClaudeInterruptRequest() : ClaudeOutgoingControlRequest("interrupt");

internal sealed record ClaudeSetPermissionModeRequest([property: JsonPropertyName("mode")] string Mode)
    : ClaudeOutgoingControlRequest("set_permission_mode");

internal sealed record ClaudeSetModelRequest([property: JsonPropertyName("model")] string? Model)
    : ClaudeOutgoingControlRequest("set_model");
