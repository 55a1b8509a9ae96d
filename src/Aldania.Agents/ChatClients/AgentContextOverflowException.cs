namespace Aldania.Agents.ChatClients;

/// <summary>
/// The provider rejected a request because it no longer fits the model's context window.
/// Retrying is pointless: this thread's messages are what is too big.
/// </summary>
internal sealed class AgentContextOverflowException : Exception
{
    /// <summary>
    /// IsRetryable checks the whole chain for this type, so wrapping the provider error keeps it
    /// from being retried.
    /// </summary>
    public AgentContextOverflowException(Exception inner)
        : base("The conversation no longer fits the model's context window.", inner)
    {
    }
}
