using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Aldania.Agents.Conversations;

/// <summary>
/// JSON for one <see cref="AgentEntry"/>.
/// </summary>
/// <remarks>
/// Based on <see cref="AIJsonUtilities.DefaultOptions"/> because the contents are the
/// library's polymorphic <see cref="AIContent"/>.
/// </remarks>
public static class AgentEntryJson
{
    /// <summary>
    /// Copies the library defaults so the polymorphic AIContent type discriminators still apply;
    /// compact output keeps one entry per line of text.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(AIJsonUtilities.DefaultOptions)
    {
        WriteIndented = false,
    };

    public static string Serialize(AgentEntry entry) => JsonSerializer.Serialize(entry, Options);

    /// <summary>
    /// Decodes one serialized entry. A document that does not hold a valid entry
    /// is rejected with a <see cref="JsonException"/>.
    /// </summary>
    public static AgentEntry Deserialize(string json)
    {
        AgentEntry entry;
        try
        {
            entry = JsonSerializer.Deserialize<AgentEntry>(json, Options)
                ?? throw new JsonException("The JSON held null rather than an entry.");
        }
        catch (NotSupportedException failure)
        {
            // An AIContent subtype this serializer cannot round-trip surfaces as
            // NotSupportedException; for a caller treating JSON as foreign data it
            // is the same rejection as a bad document.
            throw new JsonException(failure.Message, failure);
        }

        // JSON can set Contents or one of its items to null despite the non-nullable types, so
        // both are checked after binding.
        if (entry.Contents is null || entry.Contents.Any(static content => content is null))
        {
            throw new JsonException("The JSON held a null content item.");
        }

        // Enum binding accepts any number, so a value outside the declared members would pass
        // without this check.
        if (!Enum.IsDefined(entry.Role))
        {
            throw new JsonException($"The JSON named an undefined role {entry.Role}.");
        }

        if (!Enum.IsDefined(entry.ApprovalStatus))
        {
            throw new JsonException($"The JSON named an undefined approval status {entry.ApprovalStatus}.");
        }

        return entry;
    }
}
