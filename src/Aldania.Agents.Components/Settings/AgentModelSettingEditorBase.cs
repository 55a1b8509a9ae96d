using System.Reflection;
using Microsoft.AspNetCore.Components;
using Aldania.Agents.Models;
using Aldania.Framework.Infrastructure.Settings;

namespace Aldania.Agents.Components.Settings;

/// <summary>
/// Base class for model setting editors. Reads the selected model from the bound setting
/// property and writes the chosen model's id back to it.
/// </summary>
public abstract class AgentModelSettingEditorBase : ComponentBase
{
    /// <summary>
    /// Each subclass fixes one provider; it scopes both how the stored id is resolved and which
    /// models the select offers.
    /// </summary>
    protected abstract AgentModelProvider Provider { get; }

    [Parameter, EditorRequired] public SettingsBase Settings { get; set; } = default!;
    [Parameter, EditorRequired] public PropertyInfo Property { get; set; } = default!;
    [Parameter, EditorRequired] public SettingAttribute Attribute { get; set; } = default!;
    [Parameter] public EventCallback OnValueChanged { get; set; }

    /// <summary>
    /// Resolved on every read, so an id the provider does not recognise, or a non-string property
    /// value, yields no selection.
    /// </summary>
    protected AgentModel? Selected
        => AgentModels.Resolve(Provider, Property.GetValue(Settings) as string);

    protected async Task SelectAsync(AgentModel model)
    {
        // Only the model's id is stored in the setting, and it is written before listeners are
        // notified.
        Property.SetValue(Settings, model.Id);
        await OnValueChanged.InvokeAsync();
    }
}
