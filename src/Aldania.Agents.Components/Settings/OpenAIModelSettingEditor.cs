/*
 * Renders an AgentModelSelect that offers only OpenAI models for one settings property, showing
 * the model resolved from the property's current id and sending a new pick to SelectAsync, which
 * saves the id and raises OnValueChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Aldania.Agents.Components.Input;
using Aldania.Agents.Models;

namespace Aldania.Agents.Components.Settings;

/// <summary>
/// Editor for the <see cref="AgentModelProvider.OpenAI"/> provider — an
/// <c>AgentModelSelect</c> scoped to that provider.
/// </summary>
public class OpenAIModelSettingEditor : AgentModelSettingEditorBase
{
    protected override AgentModelProvider Provider => AgentModelProvider.OpenAI;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AgentModelSelect>(0);
        builder.AddComponentParameter(1, "Provider", Provider);
        // Selected is recomputed from the property on each render, so a value changed elsewhere
        // appears on the next render.
        builder.AddComponentParameter(2, "Value", Selected);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<AgentModel>(this, SelectAsync));
        builder.CloseComponent();
    }
}
