/*
 * Builds the model choices for the select: the caller's list, or the provider's default list when
 * none is given, with the current value put first whenever that list lacks it.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Aldania.Agents.Models;
using Aldania.Framework.Components.Input;

namespace Aldania.Agents.Components.Input;

public partial class AgentModelSelect : ComponentBase
{
    [Parameter] public AgentModelProvider Provider { get; set; }
    [Parameter] public AgentModel? Value { get; set; }
    [Parameter] public EventCallback<AgentModel?> ValueChanged { get; set; }
    [Parameter] public IReadOnlyList<AgentModel>? Models { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? AdornmentIcon { get; set; }
    [Parameter] public string? Class { get; set; }

    private IReadOnlyList<AgentModel> Options => OptionsFor(Provider, Models, Value);

    internal static IReadOnlyList<AgentModel> OptionsFor(
        AgentModelProvider provider,
        IReadOnlyList<AgentModel>? models,
        AgentModel? value)
    {
        var all = models ?? AgentModels.For(provider);
        // Putting a missing value first keeps it shown and selectable; for example, list [A, B]
        // with value C gives [C, A, B], while value A leaves [A, B] unchanged.
        return value == null || all.Contains(value) ? all : [value, .. all];
    }
}
