namespace Aldania.Agents.ChatClients;

using Aldania.Agents.Conversations;
using Microsoft.Extensions.AI;

/// <summary>
/// Turns stored entries back into messages a model accepts, keeping the rule that each call has a
/// result.
/// </summary>
internal static class ChatHistoryMapper
{
    /// <summary>
    /// What a call still waiting for its result is completed with when the entries are replayed to a
    /// model. A call needs its result, and an interrupted host can leave a call with no result.
    /// </summary>
    public const string NotAnsweredReason = "Not answered before the conversation ended";

    /// <summary>
    /// The chat history a stored conversation gives a model, and its entries with every
    /// pending approval settled.
    ///
    /// Only user, assistant and tool entries are replayed; entries in any other role are skipped.
    /// </summary>
    public static (List<ChatMessage> History, IReadOnlyList<AgentEntry> Entries) Rebuild(
        IReadOnlyList<AgentEntry> entries)
    {
        // Every result the stored entries already hold, so a rebuild can tell a call that was
        // answered from one that was not.
        var answered = entries
            .Where(entry => entry.Role == AgentEntryRole.Tool)
            .SelectMany(entry => entry.Contents.OfType<FunctionResultContent>())
            .Select(result => result.CallId)
            .ToHashSet();

        // The replayed history can hold fewer messages than the entries, since roles are merged
        // and other roles skipped.
        var history = new List<ChatMessage>();
        // Every entry is kept in rebuilt, even one skipped from the history, so the two lists
        // differ in length.
        var rebuilt = new List<AgentEntry>(entries.Count);

        // Each entry is also marked complete, since nothing will ever finish it after a rebuild.
        foreach (var entry in entries)
        {
            // Nothing can answer a pending approval after a rebuild, so it counts as denied.
            rebuilt.Add(entry with
            {
                IsComplete = true,
                ApprovalStatus = entry.ApprovalStatus == AgentApprovalStatus.Pending
                    ? AgentApprovalStatus.Denied
                    : entry.ApprovalStatus,
            });

            var role = entry.Role switch
            {
                AgentEntryRole.User => ChatRole.User,
                AgentEntryRole.Assistant => ChatRole.Assistant,
                AgentEntryRole.Tool => ChatRole.Tool,
                _ => (ChatRole?)null,
            };
            // Roles other than user, assistant and tool reach rebuilt but never the history.
            if (role is not { } chatRole)
                continue;

            // Errors are display-only and are not replayed.
            Append(
                history,
                chatRole,
                entry.Contents.Where(content => content is not ErrorContent));

            // Every call needs its result, and an interrupted host can leave one without.
            if (chatRole == ChatRole.Assistant)
            {
                // A call whose id is in answered is left alone even if its result comes later in
                // the list, since answered covers all entries.
                var unanswered = entry.Contents.OfType<FunctionCallContent>()
                    .Where(call => !answered.Contains(call.CallId))
                    .Select(call => (AIContent)new FunctionResultContent(call.CallId, NotAnsweredReason))
                    .ToList();
                if (unanswered.Count > 0)
                    Append(history, ChatRole.Tool, unanswered);
            }
        }

        return (history, rebuilt);
    }

    /// <summary>
    /// Appends contents under a role, merging them into the last message when it has the same role.
    /// </summary>
    private static void Append(List<ChatMessage> history, ChatRole role, IEnumerable<AIContent> contents)
    {
        // Consecutive contents of one role are merged into one message.
        if (history.Count > 0 && history[^1].Role == role)
        {
            foreach (var content in contents)
                history[^1].Contents.Add(content);
            return;
        }

        // The contents are copied into a new list, so the message does not hold the caller's
        // enumerable.
        var message = new List<AIContent>();
        message.AddRange(contents);
        history.Add(new ChatMessage(role, message));
    }
}
