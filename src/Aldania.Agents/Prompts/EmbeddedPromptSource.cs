using System.Reflection;

namespace Aldania.Agents.Prompts;

/// <summary>
/// Loads prompt fragments embedded as assembly resources.
/// </summary>
/// <remarks>
/// Fragments are .md files embedded under Prompts/Resources and addressed by the
/// id in their file name. Asking for a fragment that is not embedded throws
/// <see cref="KeyNotFoundException"/>.
/// </remarks>
public sealed class EmbeddedPromptSource : IPromptSource
{
    /// <summary>
    /// The assistant's base instructions.
    /// </summary>
    public const string AssistantBase = "assistant-base";

    /// <summary>
    /// The coding agents' base instructions.
    /// </summary>
    public const string CodingAgentBase = "coding-agent-base";

    /// <summary>
    /// How the memory tools are used.
    /// </summary>
    public const string MemoryInstructions = "memory-instructions";

    private static readonly Assembly Assembly = typeof(EmbeddedPromptSource).Assembly;

    /// <inheritdoc />
    public async Task<string> GetAsync(string promptId, CancellationToken ct = default)
    {
        // The id is joined into the resource name as given, so it has to match the file name
        // exactly, case included.
        var name = "Aldania.Agents.Prompts.Resources." + promptId + ".md";
        await using var stream = Assembly.GetManifestResourceStream(name)
            ?? throw new KeyNotFoundException($"No embedded prompt named '{promptId}'.");
        using var reader = new StreamReader(stream);
        // A cancelled request is reported as cancelled rather than returned
        // as if its fragment had loaded.
        var text = await reader.ReadToEndAsync(ct);
        // Leading and trailing whitespace is trimmed, so a fragment's final newline never reaches
        // the prompt.
        return text.Trim();
    }
}
