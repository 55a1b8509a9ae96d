/*
 * Tests two pieces of the chat-client layer. HistoryLimitingChatClient shortens the message list
 * before passing it to an inner client. ChatRetryPolicy classifies failures, describes them per
 * provider and computes retry delays. The history tests put a recording client underneath and
 * inspect exactly what reached it, and the policy tests call its static methods with fixed inputs
 * and a fixed clock.
 */
using System.Net;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Models;
using Microsoft.Extensions.AI;

namespace Aldania.Agents.Tests;

public class ChatClientRulesTests
{
    /// <summary>
    /// An IChatClient that keeps a copy of each message list it receives; fail gets the 1-based
    /// call number and returns the exception to throw, or null to answer "ok". Streaming is not
    /// supported.
    /// </summary>
    sealed class Recorder(Func<int, Exception?> fail) : IChatClient
    {
        public List<List<ChatMessage>> Calls { get; } = [];
        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default)
        {
            Calls.Add(messages.ToList());
            return fail(Calls.Count) is { } ex ? throw ex : Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, "ok")));
        }
        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default) => throw new NotSupportedException();
        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    /// <summary>
    /// Builds a system and a user message followed by one read_file call c{i} and its result per
    /// round, so History(6, 900) holds 2 + 12 = 14 messages. Each result is resultLength copies of
    /// one letter, 'a' for round 0 and 'b' for round 1, which keeps rounds apart when inspected.
    /// </summary>
    static List<ChatMessage> History(int rounds, int resultLength)
    {
        List<ChatMessage> messages = [new(ChatRole.System, "sys"), new(ChatRole.User, "goal")];
        for (var i = 0; i < rounds; i++)
        {
            messages.Add(new(ChatRole.Assistant, [new FunctionCallContent($"c{i}", "read_file")]));
            messages.Add(new(ChatRole.Tool, [new FunctionResultContent($"c{i}", new string((char)('a' + i), resultLength))]));
        }
        return messages;
    }

    /// <summary>
    /// Requires exactly one function result in the message.
    /// </summary>
    static string Result(ChatMessage message) => message.Contents.OfType<FunctionResultContent>().Single().Result!.ToString()!;

    [Fact]
    public async Task History_under_the_threshold_is_sent_unchanged()
    {
        var inner = new Recorder(_ => null);
        var trims = 0;
        // Two results of 500 characters each stay within the limit of 1000, so nothing changes and
        // the trim callback never runs.
        await new HistoryLimitingChatClient(inner, 1000, () => trims++).GetResponseAsync(History(2, 500));
        Assert.Equal(History(2, 500).Select(Render), inner.Calls[0].Select(Render));
        Assert.Equal(0, trims);
    }

    /// <summary>
    /// Flattens a message to role:part|part so lists can be compared by value; unknown content
    /// kinds render as ?.
    /// </summary>
    static string Render(ChatMessage m) => m.Role + ":" + string.Join("|", m.Contents.Select(c => c switch
    {
        TextContent t => t.Text,
        FunctionCallContent f => f.CallId,
        FunctionResultContent r => r.Result?.ToString(),
        _ => "?",
    }));

    [Fact]
    public async Task Oversized_history_drops_old_rounds_and_keeps_the_last_three()
    {
        var inner = new Recorder(_ => null);
        var trims = 0;
        await new HistoryLimitingChatClient(inner, 1000, () => trims++).GetResponseAsync(History(6, 900));
        var sent = inner.Calls[0];
        // Six rounds of 900 exceed 1000, so the older three are dropped. What remains is the
        // system message, the user goal with the DroppedRounds note as a second part, and three
        // call/result pairs: 2 + 6 = 8 messages.
        Assert.Equal(8, sent.Count);
        Assert.Equal("user:goal|" + HistoryLimitingChatClient.DroppedRounds, Render(sent[1]));
        Assert.Equal(["c3", "c4", "c5"], sent.SelectMany(m => m.Contents).OfType<FunctionCallContent>().Select(c => c.CallId));
        // Kept results stay whole at 900 characters, and the callback fires once for the one trim.
        Assert.All(sent.Where(m => m.Role == ChatRole.Tool), m => Assert.Equal(900, Result(m).Length));
        Assert.Equal(1, trims);
    }

    [Fact]
    public async Task A_huge_result_is_shortened_to_head_and_tail()
    {
        var inner = new Recorder(_ => null);
        await new HistoryLimitingChatClient(inner, 1000, () => { }).GetResponseAsync(History(1, 6000));
        var result = Result(inner.Calls[0][3]);
        // A single 6000-character result keeps its first and last 500 characters and names the
        // 6000 - 1000 = 5000 cut between them.
        Assert.Equal(new string('a', 500) + "\n[5000 characters cut]\n" + new string('a', 500), result);
    }

    [Fact]
    public async Task Context_overflow_retries_once_shorter_then_gives_up()
    {
        // Only the first call fails, with a context-length message.
        var inner = new Recorder(call => call == 1 ? new InvalidOperationException("This model's maximum context length is 1000") : null);
        await new HistoryLimitingChatClient(inner, 100_000, () => { }).GetResponseAsync(History(6, 900));
        // The high limit of 100000 sends all 14 messages at first; the retry after the overflow
        // message must be shorter in total rendered length.
        Assert.Equal(14, inner.Calls[0].Count);
        Assert.True(inner.Calls[1].Sum(m => Render(m).Length) < inner.Calls[0].Sum(m => Render(m).Length));

        // When every call reports an overflow, the client gives up with
        // AgentContextOverflowException; an unrelated HttpRequestException passes through
        // unchanged.
        var always = new Recorder(_ => new Exception("prompt is too long"));
        await Assert.ThrowsAsync<AgentContextOverflowException>(() => new HistoryLimitingChatClient(always, 100_000, () => { }).GetResponseAsync(History(6, 900)));
        await Assert.ThrowsAsync<HttpRequestException>(() => new HistoryLimitingChatClient(new Recorder(_ => new HttpRequestException("down")), 1000, () => { }).GetResponseAsync(History(1, 10)));
    }

    /// <summary>
    /// Status 503, 429 and 408 are retryable with their own descriptions, while a 400, the overflow
    /// exception and a plain InvalidOperationException are not. An IOException inside another
    /// exception and a TaskCanceledException count as retryable connection failures.
    /// </summary>
    public static TheoryData<Exception, bool, string> Failures => new()
    {
        { new HttpRequestException("x", null, HttpStatusCode.ServiceUnavailable), true, "OpenAI reported a server error." },
        { new HttpRequestException("x", null, HttpStatusCode.TooManyRequests), true, "Rate limited by OpenAI." },
        { new HttpRequestException("x", null, HttpStatusCode.RequestTimeout), true, "OpenAI timed out." },
        { new HttpRequestException("x", null, HttpStatusCode.BadRequest), false, "The connection to OpenAI failed." },
        { new Exception("wrapped", new IOException("reset")), true, "The connection to OpenAI failed." },
        { new TaskCanceledException("timeout"), true, "The connection to OpenAI failed." },
        { new AgentContextOverflowException(new IOException("x")), false, "The connection to OpenAI failed." },
        { new InvalidOperationException("bug"), false, "The connection to OpenAI failed." },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Retry_policy_retries_transient_failures_only(Exception failure, bool retryable, string description)
    {
        Assert.Equal(retryable, ChatRetryPolicy.IsRetryable(failure));
        Assert.Equal(description, ChatRetryPolicy.Describe(failure, AgentModelProvider.OpenAI));
    }

    /// <summary>
    /// Whole seconds are taken as is and capped at 300, and negative, NaN and non-numeric values
    /// give null. An HTTP date is measured against the fixed now passed in: 30 seconds later gives
    /// 30, and a date in the past gives null.
    /// </summary>
    [Theory]
    [InlineData("3", 3.0)]
    [InlineData("100000", 300.0)]
    [InlineData("-1", null)]
    [InlineData("NaN", null)]
    [InlineData("soon", null)]
    [InlineData("Thu, 01 Jan 2026 00:00:30 GMT", 30.0)]
    [InlineData("Wed, 31 Dec 2025 23:59:00 GMT", null)]
    public void Retry_after_is_read_as_seconds_or_a_date_and_capped(string value, double? seconds) =>
        Assert.Equal(seconds, ChatRetryPolicy.ParseRetryAfter(value, new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero))?.TotalSeconds);

    /// <summary>
    /// The ranges fit a delay that doubles per retry with up to a quarter added: retry 3 lands in 8
    /// to 10 seconds, and retry 9 is held to 60 to 75. A Retry-After value is used exactly, capped
    /// at 300.
    /// </summary>
    [Theory]
    [InlineData(3, null, 8, 10)]
    [InlineData(9, null, 60, 75)]
    [InlineData(1, 40.0, 40, 40)]
    [InlineData(1, 1000.0, 300, 300)]
    public void Retry_delay_doubles_with_jitter_and_honours_retry_after(int retry, double? retryAfter, double min, double max) =>
        Assert.InRange(ChatRetryPolicy.DelayFor(retry, retryAfter is { } s ? TimeSpan.FromSeconds(s) : null).TotalSeconds, min, max);
}
