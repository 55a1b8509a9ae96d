using System.Text;
using Aldania.Agents.Context;

namespace Aldania.Agents.Prompts;

/// <summary>
/// Builds a prompt from its stored text followed by the sections every context provider contributes,
/// each under a heading of its own.
/// </summary>
public sealed class PromptComposer
{
    private readonly IPromptSource _prompts;
    private readonly IReadOnlyList<IAgentContextProvider> _providers;

    public PromptComposer(IPromptSource prompts, IEnumerable<IAgentContextProvider> providers)
    {
        _prompts = prompts;
        // The providers are materialised once, so every composition walks them in the same order
        // and an enumerable that yields afresh is not re-run per prompt.
        _providers = providers.ToList();
    }

    public async Task<string> ComposeAsync(string promptId, CancellationToken ct = default)
    {
        var prompt = await _prompts.GetAsync(promptId, ct);
        var builder = new StringBuilder(prompt);

        // Providers are awaited one after another, so their sections appear in registration order
        // after the stored text; a provider with no sections adds nothing.
        foreach (var provider in _providers)
        {
            var context = await provider.GetContextAsync(ct);
            foreach (var section in context.Sections)
                builder.Append("\n\n## ").Append(section.Title).Append("\n\n").Append(section.Markdown.Trim());
        }

        return builder.ToString();
    }
}
