/*
 * Renders the composer by hand: a wrapper div holding optional suggestions, a field row with an
 * AgentMessageInput and one action button, then an optional toolbar. The draft text lives in
 * _text. It is seeded from Value in OnParametersSet, replaced on every child ValueChanged, and
 * cleared by SendAsync. The send button and the child's OnSubmit both go through SendAsync, so
 * both paths share the same guards and clearing. While IsWorking is true, the input is disabled
 * and a stop button raising OnInterrupt replaces send.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Aldania.Framework.Components.Buttons;

namespace Aldania.Agents.Components.Input;

/// <summary>
/// Agent composer — multiline input with optional suggestion content above and
/// a toolbar/actions row below. Swaps send for an interrupt while the agent
/// is working. The toolbar content is opaque so each app can add its own
/// controls without the component knowing.
/// </summary>
public class AgentInputBar : ComponentBase
{
    /// <summary>
    /// The component's own copy of the draft, which survives renders even when the parent supplies
    /// no Value.
    /// </summary>
    private string _text = string.Empty;

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public EventCallback<string> OnSend { get; set; }

    [Parameter]
    public EventCallback OnInterrupt { get; set; }

    [Parameter]
    public bool IsWorking { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public string Placeholder { get; set; } = "Send a message";

    [Parameter]
    public RenderFragment? Suggestions { get; set; }

    [Parameter]
    public RenderFragment? Toolbar { get; set; }

    /// <summary>
    /// This only decides whether the send button looks enabled; SendAsync checks the trimmed text
    /// again itself.
    /// </summary>
    private bool CanSend => !string.IsNullOrWhiteSpace(_text);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "agent-input-bar " + (IsWorking ? "agent-input-working" : string.Empty));

        if (Suggestions is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "agent-input-suggestions");
            builder.AddContent(6, Suggestions);
            builder.CloseElement();
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "agent-input-field");

        builder.OpenComponent<AgentMessageInput>(10);
        builder.AddComponentParameter(11, "Value", _text);
        // The child reports each edit here, so _text stays current without waiting for the parent
        // to round-trip Value.
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, OnValueChangedAsync));
        builder.AddComponentParameter(13, "OnSubmit", EventCallback.Factory.Create(this, SendAsync));
        builder.AddComponentParameter(14, "Placeholder", Placeholder);
        // Typing is blocked during a run as well as when explicitly disabled.
        builder.AddComponentParameter(15, "Disabled", Disabled || IsWorking);
        builder.CloseComponent();

        builder.AddMarkupContent(16, "\n        ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "agent-input-actions");

        if (IsWorking)
        {
            builder.OpenComponent<MtIconButton>(20);
            builder.AddComponentParameter(21, "Class", "agent-stop");
            builder.AddComponentParameter(22, "Icon", AldaniaAgentsIcons.Stop);
            builder.AddComponentParameter(23, "Color", Color.Error);
            builder.AddComponentParameter(24, "Size", Size.Small);
            builder.AddComponentParameter(25, "Tooltip", "Stop");
            // The stop button has no Disabled parameter, so an interrupt can be raised even when
            // Disabled is true.
            builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create(this, OnInterrupt));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MtIconButton>(27);
            builder.AddComponentParameter(28, "Class", "agent-send");
            builder.AddComponentParameter(29, "Icon", AldaniaAgentsIcons.Send);
            builder.AddComponentParameter(30, "Color", Color.Primary);
            builder.AddComponentParameter(31, "Size", Size.Small);
            builder.AddComponentParameter(32, "Tooltip", "Send");
            // Whitespace-only drafts such as "   " keep the button disabled.
            builder.AddComponentParameter(33, "Disabled", Disabled || !CanSend);
            builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create(this, SendAsync));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();

        if (Toolbar is not null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "agent-input-toolbar");
            builder.AddContent(38, Toolbar);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // A null Value keeps the local draft, so the bar also works without two-way binding; a
        // parent value such as "" does overwrite it.
        _text = Value ?? _text;
    }

    private async Task OnValueChangedAsync(string value)
    {
        _text = value;
        await ValueChanged.InvokeAsync(value);
    }

    private async Task SendAsync()
    {
        // A draft of "  hi \n" is sent as "hi".
        var text = _text.Trim();
        // This is repeated here because the keyboard submit from the child reaches SendAsync
        // without passing the button's disabled state.
        if (Disabled || IsWorking || text.Length == 0)
        {
            return;
        }

        // The draft is cleared, and the parent told so, before OnSend runs, so the parent's
        // handler sees an empty composer.
        _text = string.Empty;
        await ValueChanged.InvokeAsync(string.Empty);
        await OnSend.InvokeAsync(text);
    }
}
