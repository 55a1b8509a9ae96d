/*
 * Typed result records for Codex app server calls, plus a generic RequestAsync extension that
 * sends a method name and parameters through ICodexAppServer, gets back a raw JsonElement and
 * turns it into T with CodexJson.Deserialize.
 */
using System.Text.Json;

namespace Aldania.Agents.Protocols.Codex;

public sealed record CodexThreadStartResult(CodexThread Thread, string Model);

public sealed record CodexTurnStartResult(CodexTurn Turn);

public sealed record CodexAccount(string Type, string? Email, string? PlanType);

public sealed record CodexAccountResult(CodexAccount? Account, bool RequiresOpenaiAuth);

public sealed record CodexReasoningEffortOption(string ReasoningEffort);

public sealed record CodexModel(
    string Id,
    string DisplayName,
    bool Hidden,
    bool IsDefault,
    IReadOnlyList<CodexReasoningEffortOption> SupportedReasoningEfforts,
    string? DefaultReasoningEffort);

public sealed record CodexModelListResult(
    IReadOnlyList<CodexModel> Data,
    string? NextCursor);

public static class CodexAppServerExtensions
{
    public static async Task<T?> RequestAsync<T>(this ICodexAppServer server, string method, object parameters, CancellationToken ct = default)
    {
        JsonElement element = await server.RequestAsync(method, parameters, ct);
        // A missing or JSON null reply returns default only when T admits null, as a reference or
        // nullable type does; for a non-nullable value type the element still goes to the
        // deserializer.
        if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null && default(T) is null) return default;
        return CodexJson.Deserialize<T>(element);
    }
}
