using System.ClientModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using Aldania.Agents.Models;
using Anthropic.Exceptions;

namespace Aldania.Agents.ChatClients;

/// <summary>
/// The retry rules the orchestrator applies around a model call: a small fixed list of transient
/// transport and provider-status failures, a bounded attempt count and the pauses between them.
/// </summary>
internal sealed class ChatRetryPolicy(TimeProvider time)
{
    /// <summary>
    /// With FirstDelay 2s the backoff doubles 2, 4, 8, 16, 32 and caps at 60s from retry 6 on.
    /// </summary>
    internal const int MaxRetries = 8;
    internal const double MaxJitter = 0.25;
    internal static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(5);
    private const string RetryAfterHeader = "retry-after";

    /// <summary>
    /// Whether trying the same prompt again has a chance.
    /// </summary>
    public static bool IsRetryable(Exception exception)
    {
        // Materialised once because the chain is walked twice below.
        var chain = Chain(exception).ToList();

        // Each of these means resending cannot succeed, whatever the exception looks like.
        if (chain.Any(current => current is AgentContextOverflowException
            or AgentProviderNotConfiguredException
            or AgentToolException))
            return false;

        // A status wins over transport types, so a 400 stays final even if an IOException is
        // wrapped inside.
        if (StatusOf(exception) is { } status)
            return status is >= 500 or 408 or 429;

        // No response arrived at all - a dropped connection, a timed-out socket or a broken
        // stream.
        return chain.Any(current => current
            is HttpRequestException or IOException or SocketException or TimeoutException
            or OperationCanceledException or AnthropicIOException or AnthropicSseException);
    }

    /// <summary>The HTTP status behind an exception, whichever provider client produced it.</summary>
    internal static int? StatusOf(Exception exception)
    {
        // The outermost exception that carries a status decides; inner ones are not consulted
        // after it.
        foreach (var current in Chain(exception))
        {
            switch (current)
            {
                // A Status of 0 means no response, so it falls through to the other cases.
                case ClientResultException { Status: > 0 } result:
                    return result.Status;
                case AnthropicApiException api:
                    return (int)api.StatusCode;
                case HttpRequestException { StatusCode: { } code }:
                    return (int)code;
            }
        }
        return null;
    }

    /// <summary>
    /// A short reason the user can act on, for the pauses shown while a turn still goes on.
    /// </summary>
    public static string Describe(Exception exception, AgentModelProvider provider)
    {
        if (StatusOf(exception) is { } status)
        {
            // Statuses other than 408, 429 and 5xx still read as a failed connection.
            return status switch
            {
                429 => $"Rate limited by {provider}.",
                408 => $"{provider} timed out.",
                >= 500 => $"{provider} reported a server error.",
                _ => $"The connection to {provider} failed.",
            };
        }
        return $"The connection to {provider} failed.";
    }

    /// <summary>
    /// The pause before retry <paramref name="retry"/> (1 for the first). A server's stated wait,
    /// read from the exception's response, replaces the backoff when it is longer; either is
    /// capped at <see cref="MaxRetryAfter"/>.
    /// </summary>
    public TimeSpan DelayFor(int retry, Exception exception)
    {
        return DelayFor(retry, RetryAfterOf(exception));
    }

    /// <summary>The exponential backoff, jittered, or a longer stated wait, never above <see cref="MaxRetryAfter"/>.</summary>
    internal static TimeSpan DelayFor(int retry, TimeSpan? retryAfter)
    {
        // Retry 3 gives min(2·4, 60) = 8s, then times 1 to 1.25 for jitter, so 8 to 10s.
        var exponential = TimeSpan.FromSeconds(
            Math.Min(FirstDelay.TotalSeconds * Math.Pow(2, retry - 1), MaxDelay.TotalSeconds)
            * (1 + Random.Shared.NextDouble() * MaxJitter));
        // A stated wait only replaces the backoff when it is longer; a shorter one is ignored.
        var delay = retryAfter is { } stated && stated > exponential ? stated : exponential;
        // Jitter on the 60s cap gives at most 75s, so this cap only bites on a stated wait.
        return delay < MaxRetryAfter ? delay : MaxRetryAfter;
    }

    /// <summary>
    /// Waits through the injected TimeProvider so tests can advance time.
    /// </summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, time, ct);

    /// <summary>A <c>Retry-After</c> value: whole-ish seconds, or a date a moment from now.</summary>
    internal static TimeSpan? ParseRetryAfter(string? value, DateTimeOffset now)
    {
        // A number is read as seconds; negative, NaN or infinite values give null and no date
        // parse is tried.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            return double.IsFinite(seconds) && seconds >= 0
                ? TimeSpan.FromSeconds(Math.Min(seconds, MaxRetryAfter.TotalSeconds))
                : null;
        // A date without an offset is read as UTC.
        return DateTimeOffset.TryParse(
                value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            && date > now
            ? TimeSpan.FromSeconds(Math.Min((date - now).TotalSeconds, MaxRetryAfter.TotalSeconds))
            : null;
    }

    /// <summary>
    /// Only ClientResultException responses are read; Anthropic exceptions give no stated wait.
    /// </summary>
    private TimeSpan? RetryAfterOf(Exception exception)
    {
        foreach (var current in Chain(exception))
        {
            if (current is ClientResultException result
                && result.GetRawResponse() is { Headers: var headers }
                && headers.TryGetValue(RetryAfterHeader, out var value))
                return ParseRetryAfter(value, time.GetUtcNow());
        }
        return null;
    }

    /// <summary>The exception and everything it wraps.</summary>
    private static IEnumerable<Exception> Chain(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
            yield return current;
    }
}
