using Microsoft.Extensions.AI;

namespace Aldania.Agents.ChatClients;

internal sealed partial class ChatClientConversation
{
    /// <summary>
    /// Before a retry, keeps the calls the failed attempt finished, with their results, as the turn's
    /// history; its text, approval requests and unanswered calls are dropped. Called under the lock.
    /// Returns whether anything was kept, which restarts the retry count.
    /// </summary>
    private bool KeepCompleted(List<ChatResponseUpdate> updates)
    {
        var contents = updates.SelectMany(update => update.Contents).ToList();
        var results = contents.OfType<FunctionResultContent>().ToList();
        var calls = contents.OfType<FunctionCallContent>()
            .Where(call => results.Any(result => result.CallId == call.CallId))
            .Select(call => new FunctionCallContent(call.CallId, call.Name, call.Arguments))
            .ToList();

        if (calls.Count > 0)
        {
            _history.Add(new ChatMessage(ChatRole.Assistant, [.. calls]));
            _history.Add(new ChatMessage(ChatRole.Tool, [.. results.Where(result =>
                calls.Any(call => call.CallId == result.CallId))]));
            CloseText();
            _rollbackTo = _history.Count;
        }
        else
        {
            // Nothing ran, so the retry's words replace the abandoned text.
            _reuseTextEntry = true;
        }

        DiscardQueuedApprovals();

        return calls.Count > 0;
    }
}
