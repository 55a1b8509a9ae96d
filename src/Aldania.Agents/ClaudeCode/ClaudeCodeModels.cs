using Aldania.Agents.Models;
using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.ClaudeCode;

/// <summary>The translation between Aldania's model vocabulary and <c>claude --model</c>'s.</summary>
internal static class ClaudeCodeModels
{
    /// <summary>
    /// What to pass as <c>--model</c> for a catalog model.
    ///
    /// The default model says "the CLI's own default" by <i>saying nothing</i>, so no id is
    /// passed for it.
    /// </summary>
    internal static string? ToCliModelId(this AgentModel model)
    {
        // Passing another provider's model is a programming error, not a fallback to the default.
        if (model.Provider != AgentModelProvider.ClaudeCode)
        {
            throw new ArgumentException(
                $"{model.DisplayName} is a {model.Provider} model, not a Claude Code one.",
                nameof(model));
        }

        // Compared by equality against the catalog default, so only that exact entry yields null
        // and lets the CLI choose.
        return model == AgentModels.ClaudeCode.Default ? null : model.Id;
    }
}
