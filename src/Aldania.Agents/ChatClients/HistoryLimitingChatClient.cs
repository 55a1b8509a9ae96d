using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Aldania.Agents.ChatClients;

/// <summary>
/// Keeps the conversation inside the model's context window. It sees the whole
/// conversation, unacknowledged progress included.
///
/// Three mechanisms keep the conversation inside the window:
/// <list type="bullet">
/// <item>when the conversation's size passes <see cref="TrimAbove"/> of the
/// window, tool results too large on their own are shortened, keeping their
/// beginning and end;</item>
/// <item>if that is not enough, results in older rounds are stubbed and whole
/// oldest rounds dropped until the size is back near <see cref="TrimTo"/>;</item>
/// <item>if the provider rejects the request as too large anyway, the history
/// is trimmed harder and the request retried once.</item>
/// </list>
///
/// Size is measured, not time-based; each successful response's reported input
/// tokens recalibrate the estimate.
/// </summary>
internal sealed class HistoryLimitingChatClient : DelegatingChatClient
{
    internal const int DefaultContextWindow = 32000;
    internal const double TrimAbove = 0.8;
    internal const double TrimTo = 0.5;
    internal const double MaxResultShare = 0.25;
    // The most recent model rounds, which are never reduced.
    internal const int ProtectedRounds = 3;
    internal const int CharactersPerToken = 4;
    internal const string DroppedResult = "[Result dropped to save context. Run the tool again if you need it.]";
    internal const string DroppedRounds = "[Earlier steps of this conversation were dropped to fit the context window.]";

    private static readonly string[] OverflowPhrases =
    [
        "context_length_exceeded",
        "context length",
        "context window",
        "prompt is too long",
        "maximum context",
        "exceed context limit",
        "available context size"
    ];

    private readonly int _window;
    private readonly Action _trimmed;
    private readonly object _lock = new();
    private readonly HashSet<string> _stubbed = new(StringComparer.Ordinal);
    private readonly HashSet<string> _shortened = new(StringComparer.Ordinal);
    private int _droppedUnits;
    private long _reportedTokens;
    private long _reportedCharacters;

    public HistoryLimitingChatClient(IChatClient inner, int contextWindow, Action trimmed)
        : base(inner)
    {
        _window = contextWindow;
        _trimmed = trimmed;
    }

    private long MaxResultCharacters => (long)(_window * MaxResultShare) * CharactersPerToken;

    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The list is copied once so that the retry can reduce the same messages again after the
        // first attempt.
        var source = messages.ToList();
        var reduced = Reduce(source, options);

        try
        {
            var response = await base.GetResponseAsync(reduced.View, options, cancellationToken);
            Record(response.Usage?.InputTokenCount, reduced.Characters);
            return response;
        }
        catch (Exception exception) when (IsContextOverflow(exception))
        {
            // The estimate was wrong or a reply grew. Trim harder and retry
            // once before failing.
            reduced = Reduce(source, options, harder: true);
            try
            {
                var response = await base.GetResponseAsync(reduced.View, options, cancellationToken);
                Record(response.Usage?.InputTokenCount, reduced.Characters);
                return response;
            }
            catch (Exception second) when (IsContextOverflow(second))
            {
                // The second overflow is wrapped so callers see one exception type. Other failures
                // are not caught and surface as they are.
                throw new AgentContextOverflowException(second);
            }
        }
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The opening happens before the first yield, so an overflow during opening can be caught
        // and retried; C# forbids yield inside a try that has a catch.
        var (inner, hasCurrent, characters) = await OpenAsync(messages.ToList(), options, cancellationToken);

        try
        {
            while (hasCurrent)
            {
                var update = inner.Current;
                foreach (var usage in update.Contents.OfType<UsageContent>())
                {
                    // Usage can arrive in any update, usually the last one. Each report
                    // recalibrates against the characters of the request that was actually sent.
                    Record(usage.Details.InputTokenCount, characters);
                }

                yield return update;
                hasCurrent = await inner.MoveNextAsync();
            }
        }
        finally
        {
            await inner.DisposeAsync();
        }
    }

    private async Task<(IAsyncEnumerator<ChatResponseUpdate> Inner, bool Opened, long Characters)> OpenAsync(
        List<ChatMessage> source, ChatOptions? options, CancellationToken cancellationToken)
    {
        // Opening is where a provider rejects an oversized request, so that is
        // where the harder trim has something to catch.
        var reduction = Reduce(source, options);
        var inner = base.GetStreamingResponseAsync(
                reduction.View, options, cancellationToken)
            .GetAsyncEnumerator(cancellationToken);
        try
        {
            // Moving to the first item is the step that sends the request, so an overflow surfaces
            // here and not when the enumerator is created.
            var opened = await inner.MoveNextAsync();
            return (inner, opened, reduction.Characters);
        }
        catch (Exception exception) when (IsContextOverflow(exception))
        {
            await inner.DisposeAsync();
            var harder = Reduce(source, options, harder: true);
            var retry = base.GetStreamingResponseAsync(
                    harder.View, options, cancellationToken)
                .GetAsyncEnumerator(cancellationToken);
            // An overflow on the retry is not caught here and reaches the caller as the provider's
            // own exception.
            var opened = await retry.MoveNextAsync();
            return (retry, opened, harder.Characters);
        }
    }

    /// <summary>
    /// True when the exception — or any exception it wraps — is the provider
    /// rejecting the request as too large. Checked against the exception's own
    /// message rather than a provider exception type, so this holds across
    /// providers.
    /// </summary>
    internal static bool IsContextOverflow(Exception exception)
    {
        var current = exception;
        while (current is not null)
        {
            // Matching is case-insensitive on substrings, so any exception whose message contains
            // one of these phrases counts as an overflow.
            if (OverflowPhrases.Any(
                    phrase => current.Message.Contains(phrase, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            current = current.InnerException;
        }

        return false;
    }

    // --- Measurement -------------------------------------------------------

    private void Record(long? inputTokens, long characters)
    {
        if (inputTokens is > 0)
        {
            lock (_lock)
            {
                // Only the latest positive report is kept; a missing or zero count leaves the
                // earlier calibration in place.
                _reportedTokens = inputTokens.Value;
                _reportedCharacters = characters;
            }
        }
    }

    private long Estimate(long characters)
    {
        if (_reportedTokens <= 0)
        {
            return characters / CharactersPerToken;
        }

        // Calibrated estimate: the last reported input tokens plus new characters at four per
        // token. For example, 10,000 tokens reported at 38,000 characters, now 42,000 characters,
        // gives 10,000 + 4,000 / 4 = 11,000. A shorter history adds nothing; it does not subtract.
        return _reportedTokens + Math.Max(0, characters - _reportedCharacters) / CharactersPerToken;
    }

    // --- Reduction ---------------------------------------------------------

    private Reduction Reduce(List<ChatMessage> source, ChatOptions? options, bool harder = false)
    {
        Reduction result;
        bool trimmedNow = false;
        lock (_lock)
        {
            // Everything up to and including the goal is permanent.
            var goal = source.FindIndex(message => message.Role == ChatRole.User);
            // Before the first user message appears, nothing is reduced and the history passes
            // through unchanged.
            if (goal < 0)
            {
                return new Reduction(source, Characters(source) + ToolCharacters(options));
            }

            var head = source.GetRange(0, goal + 1);
            var units = Units(source.GetRange(goal + 1, source.Count - goal - 1));
            // Stubbed and shortened call IDs, plus the drop count, persist across calls and are
            // applied again to every later request, so a result reduced once stays reduced. The
            // clamp keeps earlier drops from ever reaching into the protected rounds when the
            // history changes.
            _droppedUnits = Math.Min(_droppedUnits, ProtectedFrom(units));

            var tools = ToolCharacters(options);
            var view = Build(head, units);
            var characters = Characters(view) + tools;
            var estimate = Estimate(characters);

            if (harder || estimate > _window * TrimAbove)
            {
                // With a 32,000 window, normal trimming begins above 25,600 estimated tokens and
                // aims for 16,000. The harder pass ignores those thresholds and aims for half the
                // current estimate, whether or not it was over them.
                var target = harder ? estimate / 2 : (long)(_window * TrimTo);
                // The excess is converted back to characters, since every trim step counts its
                // savings in characters.
                trimmedNow = Trim(units, (estimate - target) * CharactersPerToken);
                if (trimmedNow)
                {
                    // Once the history shrinks below the calibrated size, the estimate can no
                    // longer fall, so clearing the calibration makes the next estimate use the
                    // plain ratio.
                    _reportedTokens = 0; // Recalibrate against the shorter history.
                    view = Build(head, units);
                    characters = Characters(view) + tools;
                }
            }

            result = new Reduction(view, characters);
        }

        // The callback runs outside the lock, so it cannot deadlock by calling back into this
        // client.
        if (trimmedNow)
        {
            _trimmed();
        }

        return result;
    }

    /// <summary>
    /// Gives back room by shortening, then stubbing, then dropping.
    /// </summary>
    private bool Trim(List<List<ChatMessage>> units, long excess)
    {
        var trimmed = false;
        var max = MaxResultCharacters;

        // 1. Shorten each result still in view that is too large on its own.
        foreach (var result in units.Skip(_droppedUnits).SelectMany(Results))
        {
            var text = ResultText(result);
            var shortened = Shorten(text, max);
            // The shortened version is built before the checks so the saved length can be counted.
            // Adding to the set is the last check, so a result counts as saved only the first time
            // it is shortened.
            if (text.Length > max
                && shortened.Length < text.Length
                && !_stubbed.Contains(result.CallId)
                && _shortened.Add(result.CallId))
            {
                // A stubbed result is never shortened again.
                excess -= text.Length - shortened.Length;
                trimmed = true;
            }
        }

        if (excess <= 0)
        {
            return trimmed;
        }

        // 2. Stub the results in rounds older than the protected ones, oldest
        //    first, until enough room is freed.
        var protectedUnits = ProtectedFrom(units);
        for (var i = _droppedUnits; i < protectedUnits; i++)
        {
            foreach (var result in Results(units[i]))
            {
                var length = CurrentLength(result, max);
                // A result already stubbed is skipped by the set, and one already shorter than the
                // stub saves nothing, so neither is counted twice.
                if (length > DroppedResult.Length && _stubbed.Add(result.CallId))
                {
                    excess -= length - DroppedResult.Length;
                    trimmed = true;
                    if (excess <= 0)
                    {
                        return true;
                    }
                }
            }
        }

        // 3. Last, drop whole rounds from the front.
        while (_droppedUnits < protectedUnits)
        {
            // The dropped round is measured after rewriting, so room already freed by shortening
            // or stubbing is not counted again.
            excess -= Characters(units[_droppedUnits].Select(Rewrite));
            _droppedUnits++;
            trimmed = true;

            if (excess <= 0)
            {
                return true;
            }
        }

        return trimmed;
    }

    /// <summary>
    /// The first index that is never reduced, counted from the end: the last
    /// <see cref="ProtectedRounds"/> rounds. A round is a model reply, however
    /// many calls it made.
    /// </summary>
    private static int ProtectedFrom(List<List<ChatMessage>> units)
    {
        var seen = 0;
        for (var index = units.Count - 1; index >= 0; index--)
        {
            // Counting begins at assistant messages only, so user turns between rounds do not use
            // up protected slots. With fewer than three assistant rounds, the result is zero and
            // nothing can be stubbed or dropped.
            if (units[index][0].Role == ChatRole.Assistant && ++seen == ProtectedRounds)
            {
                return index;
            }
        }

        return 0;
    }

    /// <summary>
    /// The conversation grouped into rounds, so dropping one never orphans a
    /// result from the call it answers.
    /// </summary>
    private static List<List<ChatMessage>> Units(List<ChatMessage> messages)
    {
        var units = new List<List<ChatMessage>>();
        foreach (var message in messages)
        {
            // Tool messages join the unit before them; a tool message at the very start opens a
            // unit of its own.
            if (message.Role == ChatRole.Tool && units.Count > 0)
            {
                units[^1].Add(message);
            }
            else
            {
                units.Add([message]);
            }
        }

        return units;
    }

    private List<ChatMessage> Build(List<ChatMessage> head, List<List<ChatMessage>> units)
    {
        var view = new List<ChatMessage>(head.Count + units.Count * 2);
        view.AddRange(head);

        // Tell the model, with the goal, that earlier rounds were dropped.
        if (_droppedUnits > 0)
        {
            var goal = head[^1];
            // The replacement copies only the goal's role and contents, adding the note after
            // them.
            view[^1] = new ChatMessage(
                ChatRole.User,
                [.. goal.Contents, new TextContent(DroppedRounds)]);
        }

        for (var u = _droppedUnits; u < units.Count; u++)
        {
            foreach (var message in units[u])
            {
                var rewritten = Rewrite(message);

                // A user message right after the dropped rounds joins the goal,
                // so two user turns never follow each other.
                if (_droppedUnits > 0 && u == _droppedUnits && rewritten.Role == ChatRole.User)
                {
                    view[^1] = new ChatMessage(
                        ChatRole.User,
                        [.. view[^1].Contents, .. rewritten.Contents]);
                }
                else
                {
                    view.Add(rewritten);
                }
            }
        }

        return view;
    }

    private ChatMessage Rewrite(ChatMessage message)
    {
        if (!message.Contents.Any(content =>
                content is FunctionResultContent result
                && (_stubbed.Contains(result.CallId) || _shortened.Contains(result.CallId))))
        {
            return message;
        }

        var max = MaxResultCharacters;
        var contents = message.Contents.Select(content => content switch
        {
            FunctionResultContent result when _stubbed.Contains(result.CallId)
                => (AIContent)new FunctionResultContent(result.CallId, DroppedResult),
            FunctionResultContent result when _shortened.Contains(result.CallId)
                => new FunctionResultContent(result.CallId, Shorten(ResultText(result), max)),
            _ => content,
        }).ToList();

        // A new message carries only role, contents and message ID, so the original message is
        // never changed.
        return new ChatMessage(message.Role, contents) { MessageId = message.MessageId };
    }

    private long CurrentLength(FunctionResultContent result, long max)
        => _shortened.Contains(result.CallId) ? Shorten(ResultText(result), max).Length
            : ResultText(result).Length;

    private static IEnumerable<FunctionResultContent> Results(List<ChatMessage> unit)
        => unit.SelectMany(message => message.Contents).OfType<FunctionResultContent>();

    private static string ResultText(FunctionResultContent result)
        => result.Result?.ToString() ?? string.Empty;

    private static string Shorten(string text, long max)
    {
        if (text.Length <= max)
        {
            return text;
        }

        // With a 32,000 window the limit is 8,000 tokens, or 32,000 characters. A 50,000-character
        // result keeps its first and last 16,000 characters with a note saying 18,000 were cut, so
        // it grows by only the note's length.
        var half = (int)(max / 2);
        return $"{text[..half]}\n[{text.Length - half * 2} characters cut]\n{text[^half..]}";
    }

    private static long Characters(IEnumerable<ChatMessage> messages)
        => messages.SelectMany(message => message.Contents).Sum(Characters);

    private static long Characters(AIContent content) => content switch
    {
        TextContent text => text.Text.Length,
        TextReasoningContent reasoning => reasoning.Text.Length + (reasoning.ProtectedData?.Length ?? 0),
        FunctionCallContent call => call.Name.Length
            + (call.Arguments is null ? 0 : JsonSerializer.Serialize(call.Arguments, AIJsonUtilities.DefaultOptions).Length),
        FunctionResultContent result => ResultText(result).Length,
        _ => 0,
    };

    private static long ToolCharacters(ChatOptions? options)
        => (options?.Tools ?? []).Sum(tool => (long)tool.Name.Length + tool.Description.Length
            + (tool is AIFunction function ? function.JsonSchema.GetRawText().Length : 0));

    private sealed record Reduction(List<ChatMessage> View, long Characters);
}
