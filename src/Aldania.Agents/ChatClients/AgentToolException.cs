namespace Aldania.Agents.ChatClients;

/// <summary>
/// A tool failed. A request that failed this way is never retried.
/// </summary>
/// <param name="message">What went wrong.</param>
/// <param name="inner">The exception that caused the failure.</param>
internal sealed class AgentToolException(string message, Exception inner) : Exception(message, inner);
