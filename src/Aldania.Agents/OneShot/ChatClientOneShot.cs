using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Aldania.Agents.Conversations;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Models;
using Aldania.Agents.Workspace;
using Microsoft.Extensions.AI;

namespace Aldania.Agents.OneShot;

/// <summary>
/// Generates one answer from a hosted API: a single chat completion, or a tool loop when the
/// request carries read-only workspace tools.
///
/// The chat providers share this implementation and differ only in how the client is
/// constructed, which <see cref="IAgentChatClientFactory"/> already owns.
/// </summary>
internal sealed class ChatClientOneShot
{
    private readonly IAgentChatClientFactory _clients;

    public ChatClientOneShot(IAgentChatClientFactory clients)
    {
        _clients = clients;
    }

    /// <summary>
    /// Twenty round trips: enough to read a file a set of <c>rg</c> hits pointed at, answer, and
    /// still have room for a redirected question.
    ///
    /// This bounds the loop; the request's <see cref="AgentOneShotRequest.Timeout"/> bounds the
    /// wall clock, and the two are deliberately separate.
    /// </summary>
    internal const int MaximumIterations = 20;

    public async Task<AgentOneShotResult> RunAsync(
        AgentModel model, AgentOneShotRequest request, CancellationToken ct)
    {
        IChatClient client;
        try
        {
            client = await _clients.CreateAsync(model, ct);
        }
        catch (AgentProviderNotConfiguredException e)
        {
            // A request for a provider whose key is absent is a refusal to start, not a failure to
            // run, which is what lets a chain route around it rather than giving up.
            throw new AgentOneShotException(model, AgentOneShotFailure.NotConfigured, e.Message, innerException: e);
        }

        // The invoker is disposed after each request; the function-invocation layer only loops
        // when tools are supplied.
        using (var invoker = new ChatClientBuilder(client)
            .UseFunctionInvocation(configure: i => i.MaximumIterationsPerRequest = MaximumIterations)
            .Build())
        {
            // The history is the system prompt plus one user turn, because a one-shot has no
            // prior exchange to continue - everything it needs has to be in this request.
            var messages = string.IsNullOrEmpty(request.SystemPrompt)
                ? new List<ChatMessage> { new(ChatRole.User, request.Prompt) }
                : new List<ChatMessage> { new(ChatRole.System, request.SystemPrompt), new(ChatRole.User, request.Prompt) };

            var options = new ChatOptions
            {
                Tools = request.Tools == AgentToolAccess.ReadOnly
                    ? new List<AITool>(AgentWorkspaceTools.CreateReadOnly(request.WorkingDirectory))
                    : null,

                // A schema rides here rather than in the prompt text: a provider that supports
                // structured output enforces it, and one that does not ignores it - in which case
                // the text already said what to produce.
                ResponseFormat = request.ResponseSchema is { } schema
                    ? ChatResponseFormat.ForJsonSchema(schema, schemaName: "result")
                    : null,
            };

            // A linked source lets the request's timeout cancel the call without cancelling the
            // caller's token.
            using var clock = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (request.Timeout is { } timeout)
                clock.CancelAfter(timeout);

            var start = Stopwatch.GetTimestamp();
            ChatResponse response;
            try
            {
                response = await invoker.GetResponseAsync(messages, options, clock.Token);
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
            {
                // Only our own timeout is "timed out"; a caller's cancellation is cancellation.
                throw new AgentOneShotException(
                    model, AgentOneShotFailure.Timeout, $"{model.DisplayName} did not answer within {request.Timeout}.", innerException: e);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                var failure = IsUnreachable(e) ? AgentOneShotFailure.Unavailable : AgentOneShotFailure.ProviderError;
                throw new AgentOneShotException(model, failure, e.Message, innerException: e);
            }

            // Usage is computed before parsing, so an invalid-output failure still reports what
            // was spent.
            var usage = UsageOf(model, response.Usage);
            var text = response.Text;

            JsonElement? json = null;
            if (request.ResponseSchema is not null)
            {
                json = ParseJson(text);
                if (json is null)
                {
                    // A model that was asked for a schema and answered with prose has produced
                    // nothing a caller can use, and that failure still carries what it spent.
                    throw new AgentOneShotException(
                        model, AgentOneShotFailure.InvalidOutput, $"{model.DisplayName} did not answer with JSON.", usage.CostUsd);
                }
            }

            return new AgentOneShotResult(model, text, json, usage, Stopwatch.GetElapsedTime(start));
        }
    }

    private static AgentUsage UsageOf(AgentModel model, UsageDetails? details)
    {
        // Missing counts are taken as zero; with no pricing the cost is zero too.
        var input = details?.InputTokenCount ?? 0;
        var output = details?.OutputTokenCount ?? 0;

        // The cost goes through the pricing's from-tokens computation rather than a number the
        // provider computed itself.
        var cost = model.Pricing?.CostOf(input, details?.CachedInputTokenCount ?? 0, output) ?? 0;
        return new AgentUsage(cost, Turns: 1, InputTokens: input, OutputTokens: output);
    }

    // A schema is a request, not a guarantee. This tolerates the fences models add anyway, and
    // reports nothing otherwise so the caller can say the generation produced no JSON.
    //
    // Only the fenced form is trusted to be a body: a response that merely starts mid-stream is a
    // truncation, and unwrapping it would splice a partial document together with the rest of the
    // text - producing JSON that parses and means the wrong thing.
    private static JsonElement? ParseJson(string text)
    {
        var candidate = text.Trim();
        if (candidate.StartsWith("```", StringComparison.Ordinal))
        {
            // A fence must be followed by a newline and a closing fence later on;
            // "```json\n{}\n```" yields "{}", while an unclosed fence is parsed as it stands and
            // fails.
            var start = candidate.IndexOf('\n');
            var end = candidate.LastIndexOf("```", StringComparison.Ordinal);
            if (start > 0 && end > start)
                candidate = candidate[(start + 1)..end].Trim();
        }

        try
        {
            using var document = JsonDocument.Parse(candidate);
            // Cloned because the element must outlive the disposed document.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool IsUnreachable(Exception exception)
    {
        // The whole inner-exception chain is searched, since the socket error is often wrapped by
        // the HTTP layer.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException)
                return true;

            // A host that did not resolve or a connection that failed could not be reached.
            // A certificate, protocol or proxy failure is a request that was refused or abandoned,
            // not one that could not connect - calling those Unavailable would credit the wrong cause.
            if (current is HttpRequestException
                {
                    HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError
                })
                return true;
        }

        return false;
    }
}
