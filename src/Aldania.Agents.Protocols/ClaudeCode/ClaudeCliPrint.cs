using System.Text.Json;
using Aldania.Agents.Protocols.Processes;

namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>The outcome of a plain-text one-shot run.</summary>
public sealed record ClaudeCliRunResult(int ExitCode, string Output, string Error);

/// <summary>The inputs to a one-shot run with <c>--output-format json</c>.</summary>
/// <param name="Tools">Null omits <c>--tools</c>; an empty list sends <c>--tools ""</c>, which offers no tools.</param>
/// <param name="Restricted">Adds <c>--restricted</c>.</param>
public sealed record ClaudeCliPrintOptions(
    string? WorkingDirectory,
    string Prompt,
    string? ModelId = null,
    string? SystemPrompt = null,
    IReadOnlyList<string>? Tools = null,
    bool Restricted = false,
    string? JsonSchema = null,
    string? Effort = null,
    double? MaxBudgetUsd = null,
    string? CliPath = null,
    TimeSpan? Timeout = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    Func<CliProcessInfo, CancellationToken, ValueTask>? Started = null);

/// <summary>The outcome of a JSON one-shot run; <see cref="Output"/> is null when no result envelope was printed.</summary>
public sealed record ClaudeCliPrintResult(int ExitCode, string StandardError, ClaudeCliPrintOutput? Output);

/// <summary>The CLI's <c>{"type":"result",…}</c> envelope.</summary>
public sealed record ClaudeCliPrintOutput(
    bool IsError,
    string? Subtype,
    string? Result,
    double TotalCostUsd,
    JsonElement? StructuredOutput,
    long InputTokens,
    long OutputTokens)
{
    /// <summary>The last line of stdout that is a JSON object with <c>"type":"result"</c>; null when there is none.</summary>
    public static ClaudeCliPrintOutput? TryParse(string stdout)
    {
        foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Reverse())
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String && type.GetString() == "result")
                {
                    return new ClaudeCliPrintOutput(
                        root.TryGetProperty("is_error", out var isError) && isError.ValueKind == JsonValueKind.True,
                        Text(root, "subtype"),
                        Text(root, "result"),
                        root.TryGetProperty("total_cost_usd", out var cost) && cost.ValueKind == JsonValueKind.Number ? cost.GetDouble() : 0,
                        root.TryGetProperty("structured_output", out var structured) && structured.ValueKind != JsonValueKind.Null ? structured.Clone() : null,
                        Tokens(root, "input_tokens"),
                        Tokens(root, "output_tokens"));
                }
            }
            catch (JsonException)
            {
                // Not JSON: an earlier line may still be the envelope.
            }
        }

        return null;
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static long Tokens(JsonElement root, string name) =>
        root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object
            && usage.TryGetProperty(name, out var value) && value.TryGetInt64(out var count)
            ? count
            : 0;
}
