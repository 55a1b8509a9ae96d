/*
 * Code-behind for a Blazor conversation view. The parent supplies the transcript entries, any
 * pending approval and the conversation status. The view reports user actions back through
 * callbacks for sending, approval answers, allow-always choices and interrupts. It derives its
 * working and send-enabled flags solely from Status.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.AI;
using Aldania.Agents.Components.Approvals;
using Aldania.Agents.Components.Input;
using Aldania.Agents.Components.Transcript;
using Aldania.Agents.Conversations;

namespace Aldania.Agents.Components;

public partial class AgentConversationView
{
    /// <summary>
    /// Defaults to an empty list so the view has a non-null collection before the parent sets it.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<AgentEntry> Entries { get; set; } = [];
    [Parameter] public PendingApproval? PendingApproval { get; set; }
    [Parameter] public AgentConversationStatus Status { get; set; }
    [Parameter] public EventCallback<string> OnSend { get; set; }
    [Parameter] public EventCallback<AgentApprovalAnswer> OnDecision { get; set; }
    [Parameter] public EventCallback<AgentAllowAlways> OnAllowAlways { get; set; }
    [Parameter] public EventCallback OnInterrupt { get; set; }
    [Parameter] public int DecisionAttempt { get; set; }
    [Parameter] public RenderFragment? Toolbar { get; set; }
    [Parameter] public RenderFragment? Suggestions { get; set; }
    [Parameter] public IReadOnlyList<string> AllowAlwaysPatterns { get; set; } = [];
    /// <summary>
    /// These four texts are defaults that the parent can override.
    /// </summary>
    [Parameter] public string EmptyText { get; set; } = "No messages yet";
    [Parameter] public string Placeholder { get; set; } = "Send a message";
    [Parameter] public string UserLabel { get; set; } = "You";
    [Parameter] public string AssistantLabel { get; set; } = "Assistant";
    [Parameter] public RenderFragment<AIContent>? ContentTemplate { get; set; }

    /// <summary>
    /// True only in the Working state.
    /// </summary>
    private bool IsWorking => Status == AgentConversationStatus.Working;

    /// <summary>
    /// Sending stays enabled while an approval is pending, not only when idle. Working and any
    /// other status disable it.
    /// </summary>
    private bool CanSend => Status == AgentConversationStatus.Idle
                            || Status == AgentConversationStatus.WaitingForApproval;
}
