/*
 * Draws one conversation entry as a root div with an optional role label, followed by one block
 * per content item, chosen by the item's runtime type. Reasoning, tool-call and tool-result rows
 * have a clickable header that toggles a detail block. Which rows are open is held in a
 * per-instance set keyed by content position. That set is reset in OnParametersSet whenever a
 * different entry id arrives, so it runs before each render with new parameters. Error presence
 * across the whole entry drives the failed styling and the icons on result and turn rows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.AI;
using MudBlazor;
using System.Text.Json;
using Aldania.Agents.Conversations;
using Aldania.Framework.Components.Badge;

namespace Aldania.Agents.Components.Transcript;

/// <summary>
/// Renders a single <see cref="AgentEntry"/> — the full entry vocabulary:
/// messages, expandable reasoning and tool-call rows, tool results, error
/// rows, and the per-turn cost entry. An unrecognized <c>AIContent</c> subtype
/// renders nothing unless a <see cref="ContentTemplate"/> handles it.
/// </summary>
public class AgentEntryView : ComponentBase
{
    /// <summary>
    /// The entry to render.
    /// </summary>
    [Parameter, EditorRequired] public AgentEntry Entry { get; set; } = default!;

    /// <summary>
    /// Optional template for <see cref="AIContent"/> subtypes the library does not
    /// recognize. Unrecognized subtypes render nothing when no template is set.
    /// </summary>
    [Parameter] public RenderFragment<AIContent>? ContentTemplate { get; set; }

    /// <summary>
    /// Header label of a user entry.
    /// </summary>
    [Parameter] public string UserLabel { get; set; } = "You";

    /// <summary>
    /// Header label of an assistant entry.
    /// </summary>
    [Parameter] public string AssistantLabel { get; set; } = "Assistant";

    /// <summary>
    /// Holds the positions in Entry.Contents whose detail block is open; positions absent from the
    /// set are collapsed.
    /// </summary>
    private readonly HashSet<int> _expanded = [];
    /// <summary>
    /// The id of the entry whose expansion state _expanded describes; compared against Entry.Id on
    /// every parameter update.
    /// </summary>
    private Guid _entryId;

    /// <summary>
    /// True when any content item of the entry is an error, whichever row it belongs to.
    /// </summary>
    private bool Failed => Entry.Contents.OfType<ErrorContent>().Any();

    /// <summary>
    /// A header label appears only for user or assistant entries that carry at least one text item,
    /// so a tool-only assistant entry gets no label.
    /// </summary>
    private bool ShowLabel => Entry.Role is AgentEntryRole.User or AgentEntryRole.Assistant
        && Entry.Contents.OfType<TextContent>().Any();

    /// <summary>
    /// For example, an assistant entry holding an error yields "entry entry-assistant
    /// entry-failed"; any role other than user, assistant or tool falls back to entry-system.
    /// </summary>
    private string RootClass => "entry "
        + (Entry.Role switch
        {
            AgentEntryRole.User => "entry-user",
            AgentEntryRole.Assistant => "entry-assistant",
            AgentEntryRole.Tool => "entry-tool-entry",
            _ => "entry-system",
        })
        + (Failed ? " entry-failed" : string.Empty);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the Blazor diff can match elements
        // between renders; each content case below uses its own numeric range.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootClass);

        if (ShowLabel)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "entry-label");
            builder.AddContent(4, Entry.Role == AgentEntryRole.User ? UserLabel : AssistantLabel);
            builder.CloseElement();
        }

        // Items render in list order, and the loop position doubles as the key for expansion
        // state.
        for (var position = 0; position < Entry.Contents.Count; position++)
        {
            // The loop counter is copied because the click lambdas below capture a variable;
            // capturing the shared counter would make every header toggle the position one past
            // the last item.
            var index = position;
            var content = Entry.Contents[index];

            switch (content)
            {
                case TextContent text:
                    builder.OpenElement(10, "div");
                    // System entries show their text as plain system text, while every other role
                    // gets a chat bubble; either way the text goes through the markdown component.
                    builder.AddAttribute(11, "class", Entry.Role == AgentEntryRole.System ? "entry-system-text" : "entry-bubble");
                    builder.OpenComponent<AgentMarkdown>(12);
                    builder.AddComponentParameter(13, nameof(AgentMarkdown.Text), text.Text);
                    builder.CloseComponent();
                    builder.CloseElement();
                    break;

                case TextReasoningContent reasoning:
                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "class", "entry-row entry-reasoning");
                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "entry-row-header");
                    // Clicking the header only flips this position in _expanded; the callback is
                    // created with this component as receiver, so the component re-renders and the
                    // chevron and detail follow the new state.
                    builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(index)));
                    AddIcon(builder, 25, ChevronFor(index));
                    AddIcon(builder, 26, AldaniaAgentsIcons.Reasoning);
                    builder.OpenElement(27, "span");
                    builder.AddAttribute(28, "class", "entry-row-summary");
                    builder.AddContent(29, "Thought for a moment");
                    builder.CloseElement();
                    builder.CloseElement();
                    // The reasoning text is placed in the tree only while expanded; when
                    // collapsed, only the fixed summary line is shown.
                    if (IsExpanded(index))
                    {
                        AddDetail(builder, 30, reasoning.Text);
                    }
                    builder.CloseElement();
                    break;

                case FunctionCallContent call:
                {
                    // The parsed input is computed once and reused for both the one-line summary
                    // and the pretty-printed detail.
                    JsonElement? input = ToolInputSummary.InputOf(call);
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "class", "entry-row entry-tool");
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "entry-row-header");
                    builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(index)));
                    AddIcon(builder, 45, ChevronFor(index));
                    AddIcon(builder, 46, AldaniaAgentsIcons.Tool);
                    builder.OpenElement(47, "span");
                    builder.AddAttribute(48, "class", "entry-tool-name");
                    builder.AddContent(49, call.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(50, " ");
                    builder.OpenElement(51, "span");
                    builder.AddAttribute(52, "class", "entry-row-summary");
                    builder.AddContent(53, ToolInputSummary.Summarize(call.Name, input));
                    builder.CloseElement();
                    // The badge is omitted while the entry's approval status still holds its enum
                    // default; any other value gets a color and label from the two mappers at the
                    // end of the class.
                    if (Entry.ApprovalStatus != default)
                    {
                        builder.OpenComponent<MtBadge>(54);
                        builder.AddComponentParameter(55, "Class", "entry-approval");
                        builder.AddComponentParameter(56, "Size", Size.Small);
                        builder.AddComponentParameter(57, "Variant", Variant.Outlined);
                        builder.AddComponentParameter(58, "Color", ApprovalColor(Entry.ApprovalStatus));
                        builder.AddComponentParameter(59, "Text", ApprovalLabel(Entry.ApprovalStatus));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                    if (IsExpanded(index))
                    {
                        AddDetail(builder, 60, ToolInputSummary.Pretty(input));
                    }
                    builder.CloseElement();
                    break;
                }

                case FunctionResultContent result:
                {
                    // The result object is shown through its ToString, so a null result becomes
                    // null and the summary reads "(no output)".
                    var output = result.Result?.ToString();
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "entry-row entry-tool-result");
                    builder.OpenElement(72, "div");
                    builder.AddAttribute(73, "class", "entry-row-header");
                    builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(index)));
                    AddIcon(builder, 75, ChevronFor(index));
                    // The icon reflects Failed for the whole entry, not this particular result
                    // item.
                    AddIcon(builder, 76, Failed ? AldaniaAgentsIcons.Error : AldaniaAgentsIcons.Result);
                    builder.OpenElement(77, "span");
                    builder.AddAttribute(78, "class", "entry-row-summary");
                    builder.AddContent(79, FirstLine(output));
                    builder.CloseElement();
                    builder.CloseElement();
                    if (IsExpanded(index))
                    {
                        AddDetail(builder, 80, output);
                    }
                    builder.CloseElement();
                    break;
                }

                // For non-tool entries the error gets its own row with an error-colored icon and
                // the error message.
                case ErrorContent error:
                    // A tool entry's failure already shows on its result row.
                    if (Entry.Role == AgentEntryRole.Tool)
                    {
                        break;
                    }
                    builder.OpenElement(90, "div");
                    builder.AddAttribute(91, "class", "entry-row entry-error");
                    AddIcon(builder, 92, AldaniaAgentsIcons.Error, Color.Error);
                    builder.OpenElement(93, "span");
                    builder.AddContent(94, error.Message);
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                // The turn summary row shows the cost and the turn count taken from the usage
                // details.
                case UsageContent usage:
                    builder.OpenElement(100, "div");
                    builder.AddAttribute(101, "class", "entry-row entry-turn" + (Failed ? " entry-failed" : string.Empty));
                    AddIcon(builder, 102, Failed ? AldaniaAgentsIcons.Error : AldaniaAgentsIcons.TurnDone);
                    builder.AddMarkupContent(103, "<span>Turn finished</span> ");
                    builder.OpenElement(104, "span");
                    builder.AddAttribute(105, "class", "entry-turn-cost");
                    builder.AddContent(106, FormatCost(usage.GetCostUsd()));
                    builder.CloseElement();
                    builder.AddMarkupContent(107, " ");
                    builder.OpenElement(108, "span");
                    builder.AddAttribute(109, "class", "entry-turn-count");
                    // Missing turn data shows as "0 turns", because TurnsOf returns 0.
                    builder.AddContent(110, FormatTurns(TurnsOf(usage)));
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                default:
                    // Without a template, unrecognized content adds nothing to the tree.
                    if (ContentTemplate is not null)
                    {
                        builder.AddContent(120, ContentTemplate(content));
                    }
                    break;
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Adds a small icon followed by the separating space.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string icon, Color? color = null)
    {
        // The region gives the helper its own sequence space starting at 0, so several calls from
        // different call sites cannot collide with each other's numbers.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudIcon>(0);
        builder.AddComponentParameter(1, nameof(MudIcon.Icon), icon);
        builder.AddComponentParameter(2, nameof(MudIcon.Size), Size.Small);
        // The color parameter is passed only when supplied, leaving the icon's own default
        // otherwise.
        if (color is { } iconColor)
        {
            builder.AddComponentParameter(3, nameof(MudIcon.Color), iconColor);
        }
        builder.CloseComponent();
        builder.AddMarkupContent(4, " ");
        builder.CloseRegion();
    }

    private static void AddDetail(RenderTreeBuilder builder, int sequence, string? text)
    {
        // The text is added as content inside a pre element, so it is escaped rather than parsed
        // as markup, and line breaks are kept.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "pre");
        builder.AddAttribute(1, "class", "entry-row-detail");
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // The disclosure state is keyed positionally, so a component reused across
        // entries must not inherit the previous entry's expansion.
        if (Entry.Id != _entryId)
        {
            // Clearing on an id change means that, for example, an open row at position 2 does not
            // reappear open when the component is handed a different entry.
            _entryId = Entry.Id;
            _expanded.Clear();
        }
    }

    private bool IsExpanded(int index) => _expanded.Contains(index);

    private void Toggle(int index)
    {
        // Remove returns false when the position was absent, so a single call both closes an open
        // row and, through the Add, opens a closed one.
        if (!_expanded.Remove(index))
        {
            _expanded.Add(index);
        }
    }

    private string ChevronFor(int index) => IsExpanded(index)
        ? AldaniaAgentsIcons.ExpandLess
        : AldaniaAgentsIcons.ExpandMore;

    /// <summary>
    /// Produces the collapsed summary of a tool result.
    /// </summary>
    private static string FirstLine(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "(no output)";
        }

        // Only text before the first '\n' is kept; a single-line output is used whole.
        var newline = text.IndexOf('\n');
        var line = newline < 0 ? text : text[..newline];
        // Lines over 120 characters are cut to 117 and given "...", so a 200-character line
        // becomes exactly 120 characters.
        return line.Length > 120 ? line[..117] + "..." : line;
    }

    /// <summary>
    /// Formats a dollar cost.
    /// </summary>
    public static string FormatCost(double cost) => $"${cost:0.00}";

    /// <summary>
    /// For example, 1 gives "1 turn", while 0 or 3 give "0 turns" or "3 turns".
    /// </summary>
    internal static string FormatTurns(long turns) => turns == 1 ? "1 turn" : $"{turns} turns";

    private static long TurnsOf(UsageContent usage)
    {
        // Looks up the "turns" count in the usage's additional counts; a null dictionary makes the
        // comparison false, so the method returns 0.
        return usage.Details.AdditionalCounts?.TryGetValue("turns", out var turns) == true
            ? turns
            : 0;
    }

    /// <summary>
    /// Both kinds of approval map to success, denial to error and pending to warning; any other
    /// value falls back to the default color.
    /// </summary>
    private static Color ApprovalColor(AgentApprovalStatus status) => status switch
    {
        AgentApprovalStatus.Approved or AgentApprovalStatus.AutoApproved => Color.Success,
        AgentApprovalStatus.Denied => Color.Error,
        AgentApprovalStatus.Pending => Color.Warning,
        _ => Color.Default,
    };

    /// <summary>
    /// The labels match the colors above; an unlisted status gives an empty label.
    /// </summary>
    private static string ApprovalLabel(AgentApprovalStatus status) => status switch
    {
        AgentApprovalStatus.AutoApproved => "auto-approved",
        AgentApprovalStatus.Approved => "approved",
        AgentApprovalStatus.Denied => "denied",
        AgentApprovalStatus.Pending => "waiting",
        _ => string.Empty,
    };
}
