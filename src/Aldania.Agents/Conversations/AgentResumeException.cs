/*
 * An exception for a failed conversation resume that records which model provider was involved.
 */
using Aldania.Agents.Models;

namespace Aldania.Agents.Conversations;

public sealed class AgentResumeException : Exception
{
    public AgentResumeException(AgentModelProvider provider, string message)
        : base(message)
    {
        Provider = provider;
    }

    public AgentModelProvider Provider { get; }
}
