/*
 * Runs one prompt through a freshly started Codex app server and turns the outcome into a one-shot
 * result or an AgentOneShotException. RunAsync makes a linked token that fires on the caller's
 * cancellation or on the request timeout, starts the server, and tells an optional observer when
 * the process starts and exits. RunTurnAsync sends thread/start and then turn/start, and
 * ReadTurnAsync drains the server's message channel until the turn completes. Map then builds the
 * result. The server is stopped and the scratch directory deleted on every exit path, in that
 * order.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Conversations;
using Aldania.Agents.Models;
using Aldania.Agents.OneShot;
using Aldania.Agents.Protocols.Codex;

namespace Aldania.Agents.Codex;

/// <summary>
/// Runs a single turn through <c>codex app-server</c> and maps its answer onto a one-shot
/// result. Every request the server sends during the turn is answered with an error.
/// When the request asks for no tools, the thread gets a scratch working directory of
/// its own and is told not to use them.
/// </summary>
internal sealed class CodexOneShot
{
    /// <summary>
    /// Used only when the request allows no tools: it stands alone or is appended after the
    /// caller's system prompt.
    /// </summary>
    private const string NoToolsInstruction = "Answer from the prompt alone. Do not run commands or read files.";

    private readonly ICodexAppServerFactory servers;
    private readonly IAgentProviderConfiguration configuration;

    public CodexOneShot(ICodexAppServerFactory servers, IAgentProviderConfiguration configuration)
    {
        this.servers = servers;
        this.configuration = configuration;
    }

    public async Task<AgentOneShotResult> RunAsync(
        AgentModel model, AgentOneShotRequest request, string? tag, CancellationToken ct)
    {
        // A tool-less request never runs in the caller's directory, so it gets an empty temporary
        // one instead.
        DirectoryInfo? scratch = request.Tools == AgentToolAccess.None
            ? Directory.CreateTempSubdirectory("agents-oneshot-")
            : null;

        try
        {
            // When a scratch directory exists it replaces request.WorkingDirectory.
            string? workingDirectory = scratch?.FullName ?? request.WorkingDirectory;
            string? cliPath = await configuration.GetCodexCliPathAsync(ct);

            // Started before the server launches, so the reported duration includes startup time.
            Stopwatch clock = Stopwatch.StartNew();
            // The linked token cancels on the caller's token or on the timeout. The catch filters
            // test ct to tell these apart: a timeout becomes a Timeout failure, and a caller
            // cancellation propagates as OperationCanceledException.
            using var turnCt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (request.Timeout is { } timeout) turnCt.CancelAfter(timeout);

            ICodexAppServer server;
            try
            {
                server = await servers.StartAsync(new CodexAppServerOptions(
                    CliPath: cliPath,
                    WorkingDirectory: workingDirectory,
                    ClientVersion: CodexConversationFactory.ClientVersion,
                    Environment: AgentProcessTag.Merge(request.Environment, tag)),
                    turnCt.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any startup failure other than cancellation is reported as Unavailable, keeping
                // the original exception inside.
                throw new AgentOneShotException(model, AgentOneShotFailure.Unavailable, ex.Message, innerException: ex);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                throw TimedOut(model, request, ex);
            }

            var process = AgentProcess.From(server.Process, AgentProcessRole.OneShot, tag);

            try
            {
                try
                {
                    // If the observer throws here, the finally below still stops the server and
                    // reports the exit.
                    if (request.Processes is { } observer)
                        await observer.ProcessStartedAsync(process, turnCt.Token);
                    Turn turn = await RunTurnAsync(server, model, request, workingDirectory!, turnCt.Token);
                    return Map(model, request, turn, clock.Elapsed);
                }
                catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
                {
                    throw TimedOut(model, request, ex);
                }
            }
            finally
            {
                // ProcessExitedAsync gets CancellationToken.None so the exit is still reported
                // after a timeout or caller cancellation.
                int? exitCode = await StopAsync(server);
                if (request.Processes is { } observer)
                    await observer.ProcessExitedAsync(process, exitCode, CancellationToken.None);
            }
        }
        finally
        {
            // Runs after the inner finally, so the server has been stopped before its working
            // directory is removed.
            TryDelete(scratch);
        }
    }

    /// <summary>
    /// Converts RPC errors, a closed pipe and an unanswered request into ProviderError failures.
    /// Cancellation passes through so RunAsync can classify it.
    /// </summary>
    private static async Task<Turn> RunTurnAsync(
        ICodexAppServer server, AgentModel model, AgentOneShotRequest request, string workingDirectory, CancellationToken ct)
    {
        try
        {
            var started = await server.RequestAsync<CodexThreadStartResult>(
                "thread/start", ThreadParameters(model, request, workingDirectory), ct);
            // A reply without a thread id cannot be continued, so it fails here rather than at
            // turn/start.
            if (string.IsNullOrEmpty(started?.Thread?.Id))
            {
                throw new AgentOneShotException(model, AgentOneShotFailure.ProviderError,
                    "Codex started a thread but named none.");
            }

            // The turn/start reply is not read; the answer and status arrive later as
            // notifications on server.Messages.
            await server.RequestAsync("turn/start", TurnParameters(started.Thread!.Id!, model, request), ct);
            return await ReadTurnAsync(server, model, ct);
        }
        catch (CodexRpcException ex)
        {
            throw new AgentOneShotException(model, AgentOneShotFailure.ProviderError, ex.Message, innerException: ex);
        }
        catch (IOException ex)
        {
            throw new AgentOneShotException(model, AgentOneShotFailure.ProviderError, "The Codex app server closed its input.", innerException: ex);
        }
        catch (TimeoutException ex)
        {
            throw new AgentOneShotException(model, AgentOneShotFailure.ProviderError, "The Codex app server did not answer.", innerException: ex);
        }
    }

    private static async Task<Turn> ReadTurnAsync(ICodexAppServer server, AgentModel model, CancellationToken ct)
    {
        string? answer = null;
        CodexTokenUsage? usage = null;
        while (true)
        {
            // First drains everything already buffered, then waits below for more. Message types
            // not matched here are skipped.
            while (server.Messages.TryRead(out var message))
            {
                switch (message)
                {
                    case CodexItemCompleted { Item: CodexAgentMessageItem text }:
                        // Each completed agent message overwrites the previous one, so the last
                        // message of the turn is the answer.
                        answer = text.Text;
                        break;
                    case CodexTokenUsageUpdated tokens:
                        usage = tokens.Last;
                        break;
                    case CodexServerRequest request:
                        // No one is present to approve anything, so every server request is
                        // refused and the turn continues.
                        await server.RespondWithErrorAsync(request.Id, "A one-shot turn cannot answer this request.", ct);
                        break;
                    case CodexTurnCompleted { Turn: var turn }:
                        return Finish(model, turn, answer, usage);
                }
            }

            // A false result means the channel was completed before a turn/completed arrived.
            // Cancellation throws instead.
            if (!await server.Messages.WaitToReadAsync(ct))
            {
                throw new AgentOneShotException(model, AgentOneShotFailure.ProviderError,
                    "The Codex app server exited before the turn finished.");
            }
        }
    }

    private static Turn Finish(AgentModel model, CodexTurn turn, string? answer, CodexTokenUsage? usage)
    {
        // A completed turn with no agent message yields an empty string. Any other status fails:
        // for example, status "failed" with no error message gives "The Codex turn ended as
        // failed."
        if (turn.Status == "completed") return new Turn(answer ?? string.Empty, usage);

        string reason = string.IsNullOrWhiteSpace(turn.Error?.Message)
            ? "The Codex turn ended as " + turn.Status + "."
            : turn.Error!.Message!;
        throw new AgentOneShotException(model, AgentOneShotFailure.ProviderError, reason);
    }

    /// <summary>
    /// Every one-shot thread is read-only and never asks for approval, whatever the Tools setting.
    /// </summary>
    private static object ThreadParameters(AgentModel model, AgentOneShotRequest request, string workingDirectory)
        => new
        {
            cwd = workingDirectory,
            model = CodexConversationFactory.ModelId(model),
            approvalPolicy = "never",
            sandbox = "read-only",
            developerInstructions = Instructions(request),
        };

    private static object TurnParameters(string threadId, AgentModel model, AgentOneShotRequest request)
        => new
        {
            threadId,
            input = new object[] { new { type = "text", text = request.Prompt } },
            model = CodexConversationFactory.ModelId(model),
            effort = request.Effort is { } effort ? CodexEfforts.ToCodexValue(effort) : null,
            outputSchema = request.ResponseSchema,
        };

    private static string? Instructions(AgentOneShotRequest request)
    {
        // A whitespace-only system prompt counts as absent. With no tools, "Be brief." becomes "Be
        // brief." followed by a blank line and NoToolsInstruction.
        string? caller = string.IsNullOrWhiteSpace(request.SystemPrompt) ? null : request.SystemPrompt;
        if (request.Tools != AgentToolAccess.None) return caller;

        return caller is null
            ? NoToolsInstruction
            : caller + "\n\n" + NoToolsInstruction;
    }

    private static AgentOneShotResult Map(AgentModel model, AgentOneShotRequest request, Turn turn, TimeSpan duration)
    {
        // Cost is always reported as 0 and turns as 1. Missing usage counts as zero tokens.
        var usage = new AgentUsage(CostUsd: 0, Turns: 1,
            InputTokens: turn.Usage?.InputTokens ?? 0L,
            OutputTokens: turn.Usage?.OutputTokens ?? 0L);

        if (request.ResponseSchema is null)
            return new AgentOneShotResult(model, turn.Text, Output: null, usage, duration);

        try
        {
            // With a schema, the text must parse as a JSON object. An array, a scalar or invalid
            // JSON falls through to InvalidOutput.
            using var document = JsonDocument.Parse(turn.Text);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                return new AgentOneShotResult(model, turn.Text, document.RootElement.Clone(), usage, duration);
        }
        catch (JsonException) { }

        throw new AgentOneShotException(model, AgentOneShotFailure.InvalidOutput,
            "Codex did not answer with a JSON object for the schema.");
    }

    /// <summary>
    /// Only reached when the linked token fired while the caller's token had not, so the request
    /// timeout was the cause.
    /// </summary>
    private static AgentOneShotException TimedOut(AgentModel model, AgentOneShotRequest request, Exception inner)
        => new(model, AgentOneShotFailure.Timeout,
            $"{model.DisplayName} did not answer within {request.Timeout}.", innerException: inner);

    private static async Task<int?> StopAsync(ICodexAppServer server)
    {
        // Stop errors of these two kinds are ignored so that cleanup and the exit report still
        // happen.
        try { await server.StopAsync(CancellationToken.None); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }

        // The exit code is taken only if the process has already exited successfully. Otherwise
        // null is reported rather than waiting.
        int? exitCode = server.Exited.IsCompletedSuccessfully ? await server.Exited : null;
        await server.DisposeAsync();
        return exitCode;
    }

    private static void TryDelete(DirectoryInfo? directory)
    {
        if (directory is null) return;
        // A directory that cannot be deleted is left in place rather than hiding the turn's own
        // result or error.
        try { directory.Delete(recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The answer and its usage, gathered off the notification stream.</summary>
    private sealed record Turn(string Text, CodexTokenUsage? Usage);
}
