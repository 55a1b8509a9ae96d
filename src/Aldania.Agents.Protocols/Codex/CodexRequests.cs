using System.Globalization;
using System.Text.Json;

namespace Aldania.Agents.Protocols.Codex;

/// <summary>
/// A request from the app server asking for approval of a file change.
/// </summary>
public sealed record CodexFileChangeApprovalRequest(
    CodexRequestId Id,
    string ThreadId,
    string TurnId,
    string ItemId,
    string? Reason,
    string? GrantRoot)
    : CodexServerRequest(Id, "item/fileChange/requestApproval");

/// <summary>
/// Holds a request whose method has no dedicated type, keeping its raw parameters.
/// </summary>
public sealed record CodexUnknownServerRequest(CodexRequestId Id, string Method, JsonElement Parameters)
    : CodexServerRequest(Id, Method);

/// <summary>
/// Identifies a JSON-RPC request.
/// </summary>
public readonly record struct CodexRequestId
{
    /// <summary>
    /// Holds either a number or a string; a non-null _text marks the string form, so the default
    /// value is the number 0.
    /// </summary>
    private readonly long _number;
    private readonly string? _text;

    public CodexRequestId(long number)
    {
        _number = number;
    }

    public CodexRequestId(string text)
    {
        // Null is rejected so that a string id can never be mistaken for the number form.
        _text = text ?? throw new ArgumentNullException(nameof(text));
    }

    /// <summary>
    /// Reads the identifier from a JSON number or string.
    /// </summary>
    public static CodexRequestId Parse(JsonElement element)
    {
        if (!TryParse(element, out CodexRequestId id))
        {
            throw new JsonException("A request id must be an integer or a string.");
        }

        return id;
    }

    /// <summary>
    /// Reads the identifier if the element holds a JSON number or string.
    /// </summary>
    public static bool TryParse(JsonElement element, out CodexRequestId id)
    {
        switch (element.ValueKind)
        {
            // Numbers with a fraction or outside the long range fail TryGetInt64 and fall through
            // to the default case, so they are not accepted.
            case JsonValueKind.Number when element.TryGetInt64(out long number):
                id = new(number);
                return true;
            case JsonValueKind.String:
                id = new(element.GetString()!);
                return true;
            default:
                id = default;
                return false;
        }
    }

    /// <summary>
    /// Writes the id back in its original JSON kind, so a reply matches the request's id type.
    /// </summary>
    public void WriteTo(Utf8JsonWriter writer)
    {
        if (_text is null)
        {
            writer.WriteNumberValue(_number);
        }
        else
        {
            writer.WriteStringValue(_text);
        }
    }

    /// <summary>
    /// Invariant culture keeps numeric ids free of locale-specific formatting.
    /// </summary>
    public override string ToString() => _text ?? _number.ToString(CultureInfo.InvariantCulture);
}

