using System.Text.Json;

namespace Aldania.Agents.Conversations;

/// <summary>Reads adapter-supplied metadata off a usage entry's additional properties.</summary>
/// <remarks>
/// An adapter writes a plain <see cref="double"/>; a transcript that round-tripped through
/// JSON reads back as a <see cref="JsonElement"/> number, which is handled too.
/// </remarks>
public static class UsageContentExtensions
{
    private const string CostKey = "cost_usd";

    /// <summary>The adapter-reported cost in USD, or <c>0</c> when the entry carries none.</summary>
    public static double GetCostUsd(this Microsoft.Extensions.AI.UsageContent usage)
    {
        // A null dictionary, a missing key and a null value all end up as null here and so report
        // 0.
        object? value = usage.AdditionalProperties?.TryGetValue(CostKey, out object? found) == true
            ? found
            : null;
        // Any other type, such as a string, a float or a JSON string holding a number, also reads
        // as 0 rather than throwing.
        return value switch
        {
            double price => price,
            JsonElement { ValueKind: JsonValueKind.Number } element => element.GetDouble(),
            _ => 0,
        };
    }
}
