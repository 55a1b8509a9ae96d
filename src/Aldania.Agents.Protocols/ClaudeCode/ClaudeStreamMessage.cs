using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>One line of <c>claude --output-format stream-json</c>, dispatched on its <c>type</c>.</summary>
public abstract record ClaudeStreamMessage
{
    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }
}

/// <summary><c>assistant</c>: a model message; a non-null parent marks an inner (sub-agent) turn.</summary>
public sealed record ClaudeAssistantStreamMessage : ClaudeStreamMessage
{
    [JsonPropertyName("message")]
    public ClaudeMessage Message { get; init; } = new();

    [JsonPropertyName("parent_tool_use_id")]
    public string? ParentToolUseId { get; init; }
}

/// <summary><c>user</c>: usually tool results fed back to the model.</summary>
public sealed record ClaudeUserStreamMessage : ClaudeStreamMessage
{
    [JsonPropertyName("message")]
    public ClaudeMessage Message { get; init; } = new();

    [JsonPropertyName("parent_tool_use_id")]
    public string? ParentToolUseId { get; init; }
}

/// <summary>The <c>message</c> of an assistant or user line.</summary>
public sealed record ClaudeMessage
{
    /// <summary>A string on the wire becomes one text block.</summary>
    [JsonPropertyName("content")]
    [JsonConverter(typeof(ClaudeContentListConverter))]
    public IReadOnlyList<ClaudeContentBlock>? Content { get; init; }

    [JsonPropertyName("usage")]
    public ClaudeUsage? Usage { get; init; }
}

public sealed record ClaudeUsage
{
    [JsonPropertyName("input_tokens")]
    public long InputTokens { get; init; }

    [JsonPropertyName("output_tokens")]
    public long OutputTokens { get; init; }
}

/// <summary><c>system</c>: <c>init</c>, <c>background_tasks_changed</c> and other notices.</summary>
public sealed record ClaudeSystemStreamMessage : ClaudeStreamMessage
{
    [JsonPropertyName("subtype")]
    public string? Subtype { get; init; }

    [JsonPropertyName("tasks")]
    public IReadOnlyList<ClaudeBackgroundTask>? Tasks { get; init; }
}

public sealed record ClaudeBackgroundTask
{
    [JsonPropertyName("task_id")]
    public string TaskId { get; init; } = "";

    /// <summary><c>local_bash</c> or <c>local_agent</c>.</summary>
    [JsonPropertyName("task_type")]
    public string? TaskType { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; } = "";
}

/// <summary><c>result</c>: ends a turn.</summary>
public sealed record ClaudeResultStreamMessage : ClaudeStreamMessage
{
    [JsonPropertyName("subtype")]
    public string? Subtype { get; init; }

    [JsonPropertyName("is_error")]
    public bool IsError { get; init; }

    [JsonPropertyName("result")]
    public string? Result { get; init; }

    [JsonPropertyName("total_cost_usd")]
    public double? TotalCostUsd { get; init; }

    [JsonPropertyName("num_turns")]
    public int? NumTurns { get; init; }
}

/// <summary><c>error</c>: a stream-level error; on the wire the error is a string or an object.</summary>
public sealed record ClaudeErrorStreamMessage : ClaudeStreamMessage
{
    [JsonPropertyName("error")]
    [JsonConverter(typeof(ClaudeStreamErrorConverter))]
    public ClaudeStreamError? Error { get; init; }
}

public sealed record ClaudeStreamError(string? Message);

/// <summary><c>control_request</c>: the CLI asks the host, e.g. <c>can_use_tool</c>.</summary>
public sealed record ClaudeControlRequestMessage : ClaudeStreamMessage
{
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("request")]
    public required ClaudeControlRequestBody Request { get; init; }
}

public sealed record ClaudeControlRequestBody
{
    [JsonPropertyName("subtype")]
    public string Subtype { get; init; } = "";

    [JsonPropertyName("tool_name")]
    public string? ToolName { get; init; }

    [JsonPropertyName("tool_use_id")]
    public string? ToolUseId { get; init; }

    [JsonPropertyName("input")]
    public JsonElement? Input { get; init; }
}

/// <summary><c>control_response</c>: the CLI's answer to a host request.</summary>
public sealed record ClaudeControlResponseMessage : ClaudeStreamMessage
{
    [JsonPropertyName("response")]
    public required ClaudeControlResponseAck Response { get; init; }
}

/// <summary>Any other <c>type</c>, kept raw.</summary>
public sealed record ClaudeUnknownStreamMessage(string Type, JsonElement Raw) : ClaudeStreamMessage;
