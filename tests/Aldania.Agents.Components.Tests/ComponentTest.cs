/*
 * Shared bUnit base class for the component tests. Its constructor puts JS interop in loose mode,
 * registers the MudBlazor services and a recording ILinkOpenService, then renders a
 * MudPopoverProvider so that select lists have somewhere to render. The helpers build transcript
 * entries and pending approvals, and Pick drives a MudSelect through that popover provider.
 */
using System.Text.Json;
using Aldania.Agents.Approvals;
using Aldania.Agents.Conversations;
using Aldania.Framework.Infrastructure;
using Bunit;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;

namespace Aldania.Agents.Components.Tests;

/// <summary>
/// Adds each URL to Opened before deciding the outcome, so a failed open is still listed. When Fail
/// is set, the returned task is faulted with InvalidOperationException.
/// </summary>
public sealed class RecordingLinks : ILinkOpenService
{
    public bool Fail { get; set; }
    public List<string> Opened { get; } = [];
    public Task OpenLinkAsync(string url)
    {
        Opened.Add(url);
        return Fail ? Task.FromException(new InvalidOperationException("no browser")) : Task.CompletedTask;
    }
}

// MudBlazor's services dispose only asynchronously, so the context is disposed through IAsyncLifetime.
public abstract class ComponentTest : BunitContext, IAsyncLifetime
{
    protected readonly IRenderedComponent<MudPopoverProvider> Popovers;
    protected readonly RecordingLinks Links = new();

    protected ComponentTest()
    {
        // Loose mode makes unplanned JS calls from MudBlazor return default values instead of
        // failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddSingleton<ILinkOpenService>(Links);
        // Rendered only after the services are registered. MudSelect lists appear in this
        // provider, not in the component under test, which is why Pick searches Popovers.
        Popovers = Render<MudPopoverProvider>();
    }

    protected static AgentEntry Entry(AgentEntryRole role, params AIContent[] contents)
        => new() { Id = Guid.NewGuid(), Role = role, Contents = contents };

    protected static PendingApproval Approval(string tool, string json, bool question = false, AgentToolKind kind = AgentToolKind.Other)
    {
        // Clone gives an element that no longer depends on the parsed JsonDocument. The ids
        // "call-1" and "req-1" are fixed, so each test builds a single approval.
        var input = JsonDocument.Parse(json).RootElement.Clone();
        var call = new FunctionCallContent("call-1", tool, JsonSerializer.Deserialize<Dictionary<string, object?>>(json));
        return new PendingApproval("req-1", call, input, question) { Tool = new AgentToolRequest(tool, input, kind) };
    }

    // Opens a MudSelect by its class and clicks the item with the given text in the popover.
    protected void Pick<T>(IRenderedComponent<T> cut, string selectClass, string item) where T : Microsoft.AspNetCore.Components.IComponent
    {
        cut.Find($".{selectClass} .mud-select-input").MouseDown();
        // WaitForAssertion retries until the popover has rendered its items. Single fails if no
        // item, or more than one item, has exactly the trimmed text.
        Popovers.WaitForAssertion(() => Popovers.FindAll(".mud-list-item").Single(e => e.TextContent.Trim() == item).Click());
    }

    public Task InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// xUnit calls this explicit implementation, and it forwards to BunitContext's asynchronous
    /// disposal.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();
}
