namespace Aldania.Agents.Conversations;

/// <summary>
/// Long-running subscriber to a conversation's observable processes. A
/// conversation must not depend on the application assembly, so ownership is
/// by injection instead of pushing chat documents, <c>Shell</c> and
/// <c>TerminalManager</c> into this project.
/// </summary>
public interface IAgentProcessObserver {
	/// <summary>
	/// Invoked for each observed process start; the process record is also exposed through
	/// IAgentConversation.Processes.
	/// </summary>
	ValueTask ProcessStartedAsync(AgentProcess process, CancellationToken ct);
	/// <summary>
	/// The exit code is null when none was observed.
	/// </summary>
	ValueTask ProcessExitedAsync(AgentProcess process, int? exitCode, CancellationToken ct);
}
