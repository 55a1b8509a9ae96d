/*
 * Renders a tool approval as a Blazor component built by hand in BuildRenderTree, and reports the
 * user's choice through one of two callbacks. OnParametersSet derives the deduplicated shell
 * patterns and resets the per-request state when the request id or attempt changes.
 * BuildRenderTree reads that state, and each click handler sets _decided, which disables every
 * button after the first choice. DecideAsync sends Allow, Deny or the Other reason to OnDecision,
 * while AllowAlwaysAsync sends the request with its shell patterns to OnAllowAlways.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Aldania.Agents.Approvals;
using Aldania.Agents.Components.Transcript;
using Aldania.Agents.Conversations;
using Aldania.Framework.Components.Buttons;
using Aldania.Framework.Components.Input;

namespace Aldania.Agents.Components.Approvals;

/// <summary>
/// The agent's tool request, rendered in the conversation. Allow and Deny are
/// immediate. Other reveals a field for the reason; it goes back as a refusal
/// that carries the reason.
/// </summary>
public class AgentApprovalCard : ComponentBase
{
    /// <summary>
    /// Set by the first handler that runs and passed to every button's Disabled; only
    /// OnParametersSet clears it, when a new request or attempt arrives.
    /// </summary>
    private bool _decided;
    private bool _showOther;
    /// <summary>
    /// Together with _attempt, this records which request the card's current state belongs to;
    /// OnParametersSet compares incoming parameters against both.
    /// </summary>
    private string _requestId = default!;
    private int _attempt;

    [Parameter, EditorRequired] public PendingApproval Approval { get; set; } = default!;
    [Parameter] public EventCallback<AgentApprovalAnswer> OnDecision { get; set; }
    [Parameter] public EventCallback<AgentAllowAlways> OnAllowAlways { get; set; }

    /// <summary>
    /// The attempt the request belongs to. A new attempt at the same request
    /// makes the card ask again, so it comes back live.
    /// </summary>
    [Parameter] public int Attempt { get; set; }

    /// <summary>
    /// A shell request runs a whole command line. Allowing it always is offered
    /// only where the line names its commands, and covers the commands it names.
    /// </summary>
    private bool ShowAllowAlways =>
        OnAllowAlways.HasDelegate &&
        (Approval.Tool.Kind != AgentToolKind.Shell || ShellPatterns.Count > 0);

    /// <summary>
    /// The first word of each command the line runs, for a shell request. One
    /// pattern covers each distinct command, even when the line names it twice.
    /// </summary>
    [Parameter] public IReadOnlyList<string> AllowAlwaysPatterns { get; set; } = [];

    /// <summary>
    /// Recomputed on every parameter set, and empty for any non-shell tool, so the pattern caption
    /// only ever renders for shell requests.
    /// </summary>
    private IReadOnlyList<string> ShellPatterns { get; set; } = [];

    /// <summary>
    /// Holds the typed reason across renders through ValueChanged; it is cleared along with the
    /// other state when the request changes.
    /// </summary>
    private string _otherText = string.Empty;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each position, so Blazor's diff can match frames
    /// across renders. Conditional blocks keep their own numbers, so showing or hiding one does not
    /// renumber the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "approval-card");

        // Header: the tool the agent wants to run.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "approval-header");
        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, "Icon", AldaniaAgentsIcons.Tool);
        builder.AddComponentParameter(6, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(7, " ");
        builder.OpenComponent<MudText>(8);
        builder.AddComponentParameter(9, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(10, "Class", "approval-tool");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, Approval.ToolCall.Name);
            content.AddContent(1, " wants to run");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, " ");

        // What the call does, then its input in full.
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "approval-summary");
        builder.AddContent(15, ToolInputSummary.Summarize(Approval.ToolCall.Name, Approval.Input));
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");
        builder.OpenElement(17, "pre");
        builder.AddAttribute(18, "class", "approval-input");
        builder.AddContent(19, ToolInputSummary.Pretty(Approval.Input));
        builder.CloseElement();

        // ShowAllowAlways alone is also true for non-shell tools, so the extra count check keeps
        // the caption to shell requests that have patterns to list.
        if (ShowAllowAlways && ShellPatterns.Count > 0)
        {
            builder.OpenComponent<MudText>(20);
            builder.AddComponentParameter(21, "Typo", Typo.caption);
            builder.AddComponentParameter(22, "Class", "approval-remember");
            builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(0, "Allow always stops asking for commands that start with ");
                for (var index = 0; index < ShellPatterns.Count; index++)
                {
                    content.OpenElement(1, "code");
                    content.AddAttribute(2, "class", "approval-remember-pattern");
                    // Keying by pattern text is sound only because OnParametersSet has already
                    // removed duplicates.
                    content.SetKey(ShellPatterns[index]);
                    content.AddContent(3, ShellPatterns[index]);
                    content.CloseElement();
                    // With the patterns git, npm and ls, this produces "git, npm or ls."
                    content.AddContent(4, AfterPattern(index));
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "approval-actions");
        // Allow sends true and Deny sends false; neither fills the third field, which only Send
        // uses, to carry the trimmed reason.
        AddButton(builder, 26, "approval-allow", Color.Success, null, AldaniaAgentsIcons.Approve, _decided,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => DecideAsync(new ApprovalDecision(true, null, null))),
            "Allow");
        if (ShowAllowAlways)
        {
            AddButton(builder, 27, "approval-allow-always", Color.Success, Variant.Outlined, AldaniaAgentsIcons.AllowAlways, _decided,
                EventCallback.Factory.Create<MouseEventArgs>(this, AllowAlwaysAsync),
                "Allow always");
        }
        AddButton(builder, 28, "approval-deny", Color.Error, Variant.Outlined, AldaniaAgentsIcons.Deny, _decided,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => DecideAsync(new ApprovalDecision(false, null, null))),
            "Deny");
        builder.AddMarkupContent(29, " ");
        // Other only toggles the text field and sends nothing itself; like the other buttons, it
        // is disabled once a decision is made.
        AddButton(builder, 30, "approval-other", Color.Default, Variant.Text, AldaniaAgentsIcons.Other, _decided,
            EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOther),
            "Other");
        builder.CloseElement();

        if (_showOther)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "approval-other-input");
            builder.OpenComponent<MtTextField<string>>(33);
            builder.AddComponentParameter(34, "Placeholder", "Tell the agent what to do instead");
            builder.AddComponentParameter(35, "Disabled", _decided);
            builder.AddComponentParameter(36, "Value", _otherText);
            builder.AddComponentParameter(37, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _otherText = value));
            builder.CloseComponent();
            builder.AddMarkupContent(38, " ");
            // Send stays disabled while the text is empty or whitespace, so the trimmed reason it
            // sends is never empty.
            AddButton(builder, 39, "approval-other-send", Color.Primary, null, AldaniaAgentsIcons.Send,
                _decided || string.IsNullOrWhiteSpace(_otherText),
                EventCallback.Factory.Create<MouseEventArgs>(this, () => DecideAsync(new ApprovalDecision(false, null, _otherText.Trim()))),
                "Send");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private static void AddButton(
        RenderTreeBuilder builder,
        int sequence,
        string cssClass,
        Color color,
        Variant? variant,
        string icon,
        bool disabled,
        EventCallback<MouseEventArgs> onClick,
        string label)
    {
        // The region gives each button its own sequence space, so the inner numbers 0 to 8 cannot
        // clash with the caller's. When variant is null, sequence 3 is skipped and MtButton keeps
        // its own default.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MtButton>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddComponentParameter(2, "Color", color);
        if (variant is { } chosen)
        {
            builder.AddComponentParameter(3, "Variant", chosen);
        }
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddComponentParameter(5, "StartIcon", icon);
        builder.AddComponentParameter(6, "Disabled", disabled);
        builder.AddComponentParameter(7, "OnClick", onClick);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override void OnParametersSet()
    {
        // Duplicates are compared case-insensitively and the first spelling of each is kept, so
        // "Git", "git" and "npm" become "Git" and "npm".
        ShellPatterns = Approval.Tool.Kind == AgentToolKind.Shell
            ? AllowAlwaysPatterns.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : [];

        // A new request is a new card for the same component instance. The
        // buttons unlock on every new request or attempt, not just the first one.
        if (Approval.RequestId != _requestId || Attempt != _attempt)
        {
            _requestId = Approval.RequestId;
            _attempt = Attempt;
            // Resetting all three fields stops a decision, an open reason field or half-typed text
            // from one request carrying over to the next.
            _decided = false;
            _showOther = false;
            _otherText = string.Empty;
        }
    }

    private void ToggleOther() => _showOther = !_showOther;

    private async Task DecideAsync(ApprovalDecision decision)
    {
        // The flag is checked and set before the await, so a second click while the callback is
        // still running returns here instead of sending twice.
        if (_decided) return;
        _decided = true;
        await OnDecision.InvokeAsync(new AgentApprovalAnswer(Approval, decision));
    }

    private async Task AllowAlwaysAsync()
    {
        if (_decided) return;
        _decided = true;
        // Sends the same deduplicated list the caption shows; for a non-shell tool the list is
        // empty.
        await OnAllowAlways.InvokeAsync(new AgentAllowAlways(Approval, ShellPatterns));
    }

    private string AfterPattern(int index)
    {
        // With one pattern, index 0 is the last and gets "."; with two, the first gets " or ";
        // with more, the earlier ones get ", ".
        var last = ShellPatterns.Count - 1;
        if (index == last) return ".";
        if (index == last - 1) return " or ";
        return ", ";
    }
}
