/*
 * Wraps a single-row textarea whose every input event is forwarded as ValueChanged, while script
 * handles submit and reset. After the first render, it imports a script module and attaches it to
 * the textarea along with a .NET reference, through which script calls SubmitFromJsAsync to raise
 * OnSubmit. Later renders call the module's reset whenever Value has changed. Disposal detaches
 * and releases both the module and the reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Aldania.Framework.Infrastructure.Guards;

namespace Aldania.Agents.Components.Input;

/// <summary>
/// Multi-line message composer.
/// </summary>
public class AgentMessageInput : ComponentBase, IAsyncDisposable
{
    private const string ModulePath = "./_content/Aldania.Agents.Components/agentMessageInput.js";

    private ElementReference _element;
    private DotNetObjectReference<AgentMessageInput>? _self;
    private IJSObjectReference? _module;
    /// <summary>
    /// Value as of the last render, used to tell whether the parent has changed it since.
    /// </summary>
    private string? _lastValue;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public EventCallback OnSubmit { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public string Placeholder { get; set; } = string.Empty;

    [Parameter]
    public bool AutoFocus { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "textarea");
        builder.AddAttribute(1, "class", "agent-message-input");
        builder.AddAttribute(2, "rows", "1");
        builder.AddAttribute(3, "placeholder", Placeholder);
        builder.AddAttribute(4, "disabled", Disabled);
        // The textarea shows the parent's Value, so a parent that never feeds edits back keeps
        // showing its own text.
        builder.AddAttribute(5, "value", Value);
        builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputAsync));
        builder.AddElementReferenceCapture(8, element => _element = element);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The reference is created before attach, because the module needs it to call back
            // into SubmitFromJsAsync.
            _self = DotNetObjectReference.Create(this);
            _module = await JS.InvokeSafeAsync<IJSObjectReference>("import", ModulePath);
            await InvokeModuleAsync("attach", _element, _self);
            if (AutoFocus)
            {
                await _element.FocusAsync();
            }

            // Recorded here so that the next render does not treat the initial Value as a change.
            _lastValue = Value;
            return;
        }

        // When Value changes, for example "hi" cleared to "" after a send, the module's reset is
        // called.
        if (Value != _lastValue)
        {
            _lastValue = Value;
            await InvokeModuleAsync("reset", _element);
        }
    }

    [JSInvokable]
    public Task SubmitFromJsAsync()
    {
        return OnSubmit.InvokeAsync();
    }

    private Task OnInputAsync(ChangeEventArgs e)
    {
        return ValueChanged.InvokeAsync(e.Value?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Does nothing before the module has loaded; disconnect and disposal errors are ignored, so
    /// teardown after a lost circuit does not throw.
    /// </summary>
    private async Task InvokeModuleAsync(string identifier, params object?[] args)
    {
        if (_module is null)
        {
            return;
        }

        try
        {
            await _module.InvokeVoidAsync(identifier, args);
        }
        catch (JSDisconnectedException) { }
        catch (ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Detach runs first, while _module is still set; once the module is disposed,
        // InvokeModuleAsync would have nothing left to call.
        await InvokeModuleAsync("detach", _element);
        if (_module is not null)
        {
            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            catch (ObjectDisposedException) { }
        }

        _self?.Dispose();
    }
}
