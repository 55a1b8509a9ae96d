using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Aldania.Agents.Components.Transcript;

/// <summary>
/// Turns a tool call's argument payload into the one-line summary shown on
/// the collapsed tool card, and pretty-printed JSON for the expanded view.
/// </summary>
public static class ToolInputSummary
{
    private static readonly JsonSerializerOptions PrettyOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Up to this many characters of the input shown on the collapsed line.
    /// Longer inputs are truncated with an ellipsis.
    /// </summary>
    private const int MaxLength = 120;

    /// <summary>
    /// A short one-line rendering of the tool's input. Prefers the common
    /// argument names (command, file_path) so a Bash call reads as
    /// the command it runs; falls back to the first string argument, then a
    /// truncated raw rendering.
    /// </summary>
    public static string Summarize(string toolName, JsonElement? input)
    {
        // Anything other than a JSON object, including null, arrays and plain strings, gives an
        // empty summary.
        if (input is not { ValueKind: JsonValueKind.Object } obj)
        {
            return string.Empty;
        }

        var preferred = toolName switch
        {
            "Bash" => "command",
            "Read" or "Edit" or "Write" => "file_path",
            _ => null,
        };

        // The preferred name is used only when it holds a string; otherwise the search falls
        // through to the first string argument.
        if (preferred is not null && obj.TryGetProperty(preferred, out var value) && value.ValueKind == JsonValueKind.String)
        {
            return Truncate(value.GetString() ?? string.Empty);
        }

        // Properties are taken in payload order, so which string wins depends on how the caller
        // wrote the JSON.
        foreach (var prop in obj.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.String)
            {
                return Truncate(prop.Value.GetString() ?? string.Empty);
            }
        }

        // With no string arguments the compact raw JSON is shown, truncated like any other value.
        return Truncate(obj.GetRawText());
    }

    /// <summary>Indented JSON of the input for the expanded card body.</summary>
    public static string Pretty(JsonElement? input)
    {
        return input is null ? string.Empty : JsonSerializer.Serialize(input.Value, PrettyOptions);
    }

    /// <summary>
    /// The tool call's argument payload as a JSON element, whether it arrived
    /// as a raw <see cref="JsonElement"/> or as an argument dictionary.
    /// Null when the call carries no arguments.
    /// </summary>
    public static JsonElement? InputOf(FunctionCallContent call)
    {
        // A raw JsonElement wins over Arguments, so its payload is shown even if an argument
        // dictionary is also present.
        if (call.RawRepresentation is JsonElement raw)
        {
            return raw;
        }

        return call.Arguments is null
            ? (JsonElement?)null
            : JsonSerializer.SerializeToElement(call.Arguments);
    }

    private static string Truncate(string value)
    {
        // The result never exceeds 120 characters: a 200-character value becomes its first 117
        // plus "...".
        return value.Length <= MaxLength ? value : value[..(MaxLength - 3)] + "...";
    }
}
