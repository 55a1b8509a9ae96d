/*
 * Shared enums for conversation status, permission mode, entry roles, tool approval status,
 * background task kinds and process roles.
 */
namespace Aldania.Agents.Conversations;

public enum AgentConversationStatus
{
    Idle,
    Working,
    WaitingForApproval,
    Errored,
    Ended,
}

public enum AgentPermissionMode
{
    Default,
    AcceptEdits,
    Plan,
    Auto,
}

public enum AgentEntryRole
{
    User,
    Assistant,
    Tool,
    System,
}

public enum AgentApprovalStatus
{
    None,
    Pending,
    /// <summary>
    /// Keeps approvals granted without asking apart from ones a user gave.
    /// </summary>
    AutoApproved,
    Approved,
    Denied,
}

public enum AgentBackgroundTaskKind
{
    Command,
    Agent,
    Other,
}

public enum AgentProcessRole
{
    Cli,
    AppServer,
    Command,
    OneShot,
}
