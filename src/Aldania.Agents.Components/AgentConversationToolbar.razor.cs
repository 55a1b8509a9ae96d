using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Aldania.Agents.Components.Input;
using Aldania.Agents.Components.Transcript;

namespace Aldania.Agents.Components;

public partial class AgentConversationToolbar : ComponentBase
{
    [Parameter] public AgentPermissionMode PermissionMode { get; set; }
    [Parameter] public EventCallback<AgentPermissionMode> PermissionModeChanged { get; set; }
    [Parameter, EditorRequired] public AgentModel Model { get; set; } = null!;
    [Parameter] public EventCallback<AgentModel?> ModelChanged { get; set; }
    [Parameter] public IReadOnlyList<AgentModel>? Models { get; set; }
    /// <summary>Running usage to display; null hides the block.</summary>
    [Parameter] public AgentUsage? Usage { get; set; }
    [Parameter] public bool ShowUsage { get; set; } = true;
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// The compact menus show only an icon, so the tooltip is where the current choice is shown.
    /// </summary>
    private string ModeTooltip => $"Permission mode: {PermissionMode.ToDisplayName()}";
    private string ModelTooltip => $"Model: {Model.DisplayName}";

    // The check is prepended to the icon (rather than a menu item's own check slot) so
    // every row reserves the same box and the labels line up.
    private static string MarkFor(bool current) =>
        current ? AldaniaAgentsIcons.Selected : AldaniaAgentsIcons.Unselected;

    /// <summary>
    /// Claude Code usage always shows cost; other providers show it only when the model has pricing
    /// or some cost was already charged.
    /// </summary>
    private bool ShowsCost(AgentUsage usage) => Model.Provider == AgentModelProvider.ClaudeCode
        || Model.Pricing != null
        || usage.CostUsd > 0;

    private string UsageTooltip(AgentUsage usage)
    {
        var parts = new List<string>();
        if (ShowsCost(usage))
            parts.Add(AgentEntryView.FormatCost(usage.CostUsd));
        // Invariant culture keeps separators fixed regardless of the server locale, e.g. 12345
        // renders as "12,345".
        parts.Add(string.Create(CultureInfo.InvariantCulture, $"{usage.InputTokens:N0} tokens in"));
        parts.Add(string.Create(CultureInfo.InvariantCulture, $"{usage.OutputTokens:N0} tokens out"));
        parts.Add(AgentEntryView.FormatTurns(usage.Turns));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Compact form for the toolbar: 999 stays "999", 1500 becomes "1.5k", 2000 becomes "2k",
    /// 2340000 becomes "2.3M".
    /// </summary>
    public static string FormatTokens(long tokens)
    {
        string formatted;
        // From 999950 on, one decimal of k would round to "1000k", so those counts take "M".
        if (tokens < 1000)
            formatted = tokens.ToString(CultureInfo.InvariantCulture);
        else if (tokens < 999_950)
            formatted = (tokens / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        else
            formatted = (tokens / 1_000_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        return formatted;
    }
}
