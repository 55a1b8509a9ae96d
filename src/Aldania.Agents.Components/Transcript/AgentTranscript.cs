using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.AI;
using MudBlazor;
using Aldania.Agents.Conversations;

namespace Aldania.Agents.Components.Transcript;

/// <summary>
/// Renders a conversation's entries: the shared leaf of the review and the
/// sessions surfaces. Virtualizes above <see cref="VirtualizeThreshold"/> entries;
/// auto-scrolls when new content arrives while <see cref="IsWorking"/>.
/// </summary>
public class AgentTranscript : ComponentBase
{
    /// <summary>
    /// Transcripts larger than this virtualize (`Virtualize`, inside an element
    /// whose height comes from the parent flex chain). Smaller ones render all
    /// entries in a plain div — `Virtualize` renders nothing until its size
    /// measurement lands, which both happens late and stays invisible to renders
    /// that do not involve the child; small transcripts must not depend on it.
    /// </summary>
    internal const int VirtualizeThreshold = 100;

    /// <summary>
    /// A GUID suffix keeps the id unique when several transcripts are on one page, since scrolling
    /// finds the element by this id.
    /// </summary>
    private readonly string _elementId = $"agent-transcript-{Guid.NewGuid():N}";
    private int _lastCount;
    private bool _wasWorking;
    private AgentEntry? _lastEntry;

    [Inject] private IScrollManager ScrollManager { get; set; } = default!;

    /// <summary>
    /// Entries to render.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<AgentEntry> Entries { get; set; } = Array.Empty<AgentEntry>();

    /// <summary>
    /// Whether the agent is actively producing content; shows an activity
    /// indicator and drives auto-scroll.
    /// </summary>
    [Parameter] public bool IsWorking { get; set; }

    /// <summary>
    /// Text shown when there are no entries and the session is idle.
    /// </summary>
    [Parameter] public string EmptyText { get; set; } = "No messages yet";

    /// <summary>
    /// Scrolls to the newest content when new content arrives while
    /// <see cref="IsWorking"/>.
    /// </summary>
    [Parameter] public bool AutoScroll { get; set; } = true;

    /// <summary>
    /// Header label of a user entry.
    /// </summary>
    [Parameter] public string UserLabel { get; set; } = "You";

    /// <summary>
    /// Header label of an assistant entry.
    /// </summary>
    [Parameter] public string AssistantLabel { get; set; } = "Assistant";

    /// <summary>
    /// Optional template for <see cref="AIContent"/> subtypes the library does not
    /// recognize; passed through to each entry view.
    /// </summary>
    [Parameter] public RenderFragment<AIContent>? ContentTemplate { get; set; }

    // Virtualize takes its items as an ICollection — IReadOnlyList is not one.
    // Copy only when the parameter is not already a collection.
    private ICollection<AgentEntry> Virtualizable => Entries as ICollection<AgentEntry> ?? [.. Entries];

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "agent-transcript");
        builder.AddAttribute(2, "id", _elementId);

        // The empty text appears only when idle; while working an empty transcript shows just the
        // typing indicator.
        if (Entries.Count == 0 && !IsWorking)
        {
            builder.OpenComponent<MudText>(3);
            builder.AddComponentParameter(4, nameof(MudText.Typo), Typo.body2);
            builder.AddComponentParameter(5, nameof(MudText.Class), "agent-transcript-empty mud-text-secondary pa-4");
            builder.AddComponentParameter(6, nameof(MudText.ChildContent), (RenderFragment)(content => content.AddContent(0, EmptyText)));
            builder.CloseComponent();
        }
        else if (Entries.Count <= VirtualizeThreshold)
        {
            foreach (var entry in Entries)
            {
                RenderEntry(builder, entry);
            }
        }
        else
        {
            builder.OpenComponent<Virtualize<AgentEntry>>(10);
            builder.AddComponentParameter(11, nameof(Virtualize<AgentEntry>.Items), Virtualizable);
            // 40 pixels is the size estimate Virtualize starts from before it measures real rows;
            // the overscan renders 8 extra entries beyond the viewport on each side.
            builder.AddComponentParameter(12, nameof(Virtualize<AgentEntry>.ItemSize), 40f);
            builder.AddComponentParameter(13, nameof(Virtualize<AgentEntry>.OverscanCount), 8);
            builder.AddComponentParameter(14, nameof(Virtualize<AgentEntry>.ChildContent),
                (RenderFragment<AgentEntry>)(entry => item => RenderEntry(item, entry)));
            builder.CloseComponent();
        }

        if (IsWorking)
        {
            builder.AddMarkupContent(40, "<div class=\"agent-typing\"><span></span><span></span><span></span></div>");
        }

        builder.CloseElement();
    }

    private void RenderEntry(RenderTreeBuilder builder, AgentEntry entry)
    {
        builder.OpenComponent<AgentEntryView>(30);
        builder.AddComponentParameter(31, nameof(AgentEntryView.Entry), entry);
        builder.AddComponentParameter(32, nameof(AgentEntryView.ContentTemplate), ContentTemplate);
        builder.AddComponentParameter(33, nameof(AgentEntryView.UserLabel), UserLabel);
        builder.AddComponentParameter(34, nameof(AgentEntryView.AssistantLabel), AssistantLabel);
        // Keying by entry id makes Blazor move an entry's view with its entry instead of reusing
        // it by position, which keeps expansion state attached to the right entry.
        builder.SetKey(entry.Id);
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var last = Entries.Count > 0 ? Entries[^1] : null;

        // Only grew or grew-in-place scrolls: the content *above* the viewport
        // changing (a tool entry expanding) must not yank the reader — they
        // might be reading upward.
        var contentAdded = Entries.Count != _lastCount || !ReferenceEquals(last, _lastEntry);

        // Working just started — even when the final content already rendered in
        // the same pass (tokens and the callback that resets IsWorking can all
        // land inside one render pass).
        var becameWorking = IsWorking && !_wasWorking;

        // These are recorded before the early return so the next pass compares against this
        // render, even when scrolling is off.
        _lastCount = Entries.Count;
        _wasWorking = IsWorking;
        _lastEntry = last;

        if (!AutoScroll || (!contentAdded && !becameWorking))
        {
            return;
        }

        try
        {
            // The interop call fails once the circuit is gone; only those two exceptions are
            // swallowed, and any other failure propagates.
            await ScrollManager.ScrollToBottomAsync("#" + _elementId);
        }
        catch (Exception ex) when (ex is Microsoft.JSInterop.JSDisconnectedException or ObjectDisposedException)
        {
            // Circuit disconnected mid-invocation — nothing to scroll for.
        }
    }
}
