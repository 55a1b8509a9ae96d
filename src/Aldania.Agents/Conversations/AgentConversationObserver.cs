using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Aldania.Agents.Conversations;

/// <summary>
/// Delivers a conversation's events through a callback, one at a time and
/// in order.
/// </summary>
public sealed class AgentConversationObserver : IAsyncDisposable
{
    private readonly IAgentConversation _conversation;
    private readonly Func<AgentConversationEvent, Task> _onEvent;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Task _loop;

    private int _disposed;

    /// <summary>
    /// Observes the conversation's events.
    /// </summary>
    /// <param name="conversation">
    /// The conversation to watch.
    /// </param>
    /// <param name="onEvent">
    /// Called once per event, in order, as each is read.
    /// </param>
    public AgentConversationObserver(
        IAgentConversation conversation,
        Func<AgentConversationEvent, Task> onEvent)
        : this(conversation, onEvent, NullLogger.Instance)
    {
    }

    /// <summary>
    /// Observes the conversation's events.
    /// </summary>
    /// <param name="conversation">
    /// The conversation to watch.
    /// </param>
    /// <param name="onEvent">
    /// Called once per event, in order, as each is read.
    /// </param>
    /// <param name="logger">
    /// Logs a callback that throws.
    /// </param>
    public AgentConversationObserver(
        IAgentConversation conversation,
        Func<AgentConversationEvent, Task> onEvent,
        ILogger logger)
    {
        _conversation = conversation;
        _onEvent = onEvent;
        _logger = logger;

        // The loop starts in the constructor, and the observer owns it until DisposeAsync awaits
        // it.
        _loop = RunAsync();
    }

    private async Task RunAsync()
    {
        // Let the constructor return before the first event is read.
        await Task.Yield();

        try
        {
            // The loop ends normally once the conversation completes its events channel.
            // Cancellation only ends a wait that is still pending.
            await foreach (var evt in _conversation.Events
                .ReadAllAsync(_cancellation.Token))
            {
                try
                {
                    // Each callback is awaited before the next read, which keeps delivery one at a
                    // time and in order. A slow callback holds back every later event.
                    await _onEvent(evt);
                }
                catch (Exception exception)
                {
                    // One bad callback must not take the observer down with it,
                    // nor stop every event after it from being delivered.
                    _logger.LogError(
                        exception,
                        "Observer callback failed for conversation {ConversationId} on {EventType}",
                        _conversation.Id,
                        evt.GetType().Name);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Disposed: the loop stops waiting for events.
        }
    }

    /// <summary>
    /// Stops observing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Exchange makes disposal run once. A second or concurrent call returns at once, without
        // waiting for the first call to finish.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        await _cancellation.CancelAsync();
        // The loop is awaited before the source is disposed. Disposing it first could let a read
        // still in progress touch a disposed token. The loop swallows cancellation and callback
        // errors, so this await does not throw for those.
        await _loop;
        _cancellation.Dispose();
    }
}
