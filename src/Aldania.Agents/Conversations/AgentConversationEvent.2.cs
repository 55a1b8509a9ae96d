using System.Threading.Channels;

namespace Aldania.Agents.Conversations;

/// <summary>
/// A process an agent runtime started within the conversation.
/// </summary>
public sealed record ProcessStarted(Guid ConversationId, AgentProcess Process) : AgentConversationEvent(ConversationId);

/// <summary>
/// A process an agent runtime started within the conversation exited.
/// </summary>
/// <param name="ConversationId">
/// The conversation the process belonged to.
/// </param>
/// <param name="Process">
/// The process that exited.
/// </param>
/// <param name="ExitCode">
/// The process exit code, if any.
/// </param>
public sealed record ProcessExited(
    Guid ConversationId,
    AgentProcess Process,
    int? ExitCode)
    : AgentConversationEvent(ConversationId);

/// <summary>
/// The conversation has ended. The events channel is completed.
/// </summary>
/// <param name="ConversationId">
/// The conversation that ended.
/// </param>
/// <param name="ExitCode">
/// The process exit code.
/// </param>
/// <param name="Stopped">
/// <see langword="true"/> when the conversation was stopped rather than
/// left to exit on its own.
/// </param>
public sealed record ConversationEnded(
    Guid ConversationId,
    int ExitCode,
    bool Stopped = false)
    : AgentConversationEvent(ConversationId);
