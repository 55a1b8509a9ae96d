using System.Diagnostics;
using System.Text.Json;
using Aldania.Agents.Conversations;
using Aldania.Agents.ChatClients;
using Aldania.Agents.ClaudeCode;
using Aldania.Agents.Models;
using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Agents.Protocols.Processes;

namespace Aldania.Agents.OneShot;

internal sealed class ClaudeCodeOneShot
{
    // The conventional shell status for an executable that could not be found.
    private const int CommandNotFound = 127;

    private readonly IClaudeCliRunner runner;
    private readonly IAgentProviderConfiguration configuration;

    public ClaudeCodeOneShot(IClaudeCliRunner runner, IAgentProviderConfiguration configuration)
    {
        this.runner = runner;
        this.configuration = configuration;
    }

    public async Task<AgentOneShotResult> RunAsync(
        AgentModel model,
        AgentOneShotRequest request,
        string tag,
        CancellationToken ct)
    {
        // `--bare` drops conversation context, so the working directory only anchors tool results;
        // when the caller named none, a throwaway scratch directory stands in rather than `~/.claude`.
        DirectoryInfo? scratch = request.WorkingDirectory is null
            ? Directory.CreateTempSubdirectory("agents-oneshot-")
            : null;

        try
        {
            string cliPath = await configuration.GetClaudeCliPathAsync(ct);

            var report = request.Processes is null ? null : new ProcessReport(request.Processes, tag);
            // A working directory the caller named is used only when no scratch directory was
            // created.
            var options = ToPrintOptions(model, request, scratch?.FullName ?? request.WorkingDirectory, cliPath, tag) with
            {
                Started = report is null ? null : report.StartedAsync,
            };
            var started = Stopwatch.GetTimestamp();
            ClaudeCliPrintResult? result = null;

            try
            {
                try
                {
                    result = await runner.RunJsonAsync(options, ct);
                }
                catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
                {
                    throw new AgentOneShotException(
                        model,
                        AgentOneShotFailure.Timeout,
                        $"{model.DisplayName} did not answer within {request.Timeout}.",
                        0d,
                        ex);
                }
                catch (Exception ex) when (ex is not OperationCanceledException && !ReferenceEquals(ex, report?.ObserverFailure))
                {
                    throw new AgentOneShotException(model, AgentOneShotFailure.Unavailable, ex.Message, 0d, ex);
                }
            }
            finally
            {
                // Exit is reported even when the run threw, but only if a start was reported;
                // result is null on failure, so the exit code then reaches the observer as null.
                if (report is not null)
                {
                    await report.ExitedAsync(result?.ExitCode);
                }
            }

            // Map is only reached after RunJsonAsync returned, so result is non-null here.
            return Map(model, request, result, Stopwatch.GetElapsedTime(started));
        }
        finally
        {
            // The scratch directory is removed whether the run succeeded, failed or was cancelled;
            // when the caller named a working directory, scratch is null and nothing is deleted.
            TryDelete(scratch);
        }
    }

    internal static ClaudeCliPrintOptions ToPrintOptions(
        AgentModel model,
        AgentOneShotRequest request,
        string? workingDirectory,
        string cliPath,
        string? tag)
    {
        // `--bare` is what makes a run side-effect free: hooks, plugins and the working
        // directory's CLAUDE.md are the interactive agent's configuration, and one-shot work is
        // delegated *to* that agent rather than performed *as* it.
        var readOnly = request.Tools == AgentToolAccess.ReadOnly;

        // Read-only access is a fixed list of tools rather than a knob.
        var allowedTools = readOnly ? ReadOnlyTools : Array.Empty<string>();

        // Effort is optional by nature: a model that lists no levels takes none, so a requested
        // level is dropped rather than refused.
        var effort = model.EffortLevels is { Count: 0 }
            ? null
            : request.Effort?.ToCliValue();

        return new ClaudeCliPrintOptions(
            WorkingDirectory: workingDirectory,
            Prompt: request.Prompt,
            ModelId: model.ToCliModelId(),
            SystemPrompt: request.SystemPrompt,
            Tools: allowedTools,
            Restricted: readOnly,
            JsonSchema: request.ResponseSchema?.GetRawText(),
            Effort: effort,
            MaxBudgetUsd: request.MaxBudgetUsd,
            CliPath: cliPath,
            Timeout: request.Timeout,
            Environment: AgentProcessTag.Merge(request.Environment, tag));
    }

    private static AgentOneShotResult Map(
        AgentModel model,
        AgentOneShotRequest request,
        ClaudeCliPrintResult result,
        TimeSpan duration)
    {
        var output = result.Output;

        // No envelope at all means the process never produced one: a missing binary or transport
        // failure, distinguished from an error the CLI reported on the usual channel.
        if (output is null)
        {
            // Exit status 127 means the executable itself was not found, so it counts as
            // Unavailable rather than a provider error.
            var failure = result.ExitCode == CommandNotFound
                ? AgentOneShotFailure.Unavailable
                : AgentOneShotFailure.ProviderError;
            var detail = string.IsNullOrWhiteSpace(result.StandardError)
                ? $"claude exited with code {result.ExitCode} and no result."
                : result.StandardError.Trim();
            throw new AgentOneShotException(model, failure, detail);
        }

        // A zero exit with an error envelope, or a non-zero exit with a clean one, are both
        // treated as provider errors; the reported cost is still passed on.
        if (output.IsError || result.ExitCode != 0)
        {
            var detail = output.Result
                ?? (string.IsNullOrWhiteSpace(result.StandardError)
                    ? $"claude reported {output.Subtype}."
                    : result.StandardError.Trim());
            throw new AgentOneShotException(model, AgentOneShotFailure.ProviderError, detail, output.TotalCostUsd);
        }

        // A schema was asked for but nothing structured came back, so the plain text is not
        // offered as a substitute.
        if (request.ResponseSchema is not null && output.StructuredOutput is null)
        {
            throw new AgentOneShotException(
                model,
                AgentOneShotFailure.InvalidOutput,
                "claude returned no structured output for the schema.",
                output.TotalCostUsd);
        }

        // `total_cost_usd` is the CLI's own trailing-turn estimate - not a meter of the run - so
        // it is the only cost signal a one-shot has. Where the CLI withholds it (a flat-rate
        // subscription) none is reported, rather than a fabricated `$0`.
        var usage = new AgentUsage(output.TotalCostUsd, Turns: 1, output.InputTokens, output.OutputTokens);
        // An answer with no result text yields an empty string, never null.
        return new AgentOneShotResult(model, output.Result ?? string.Empty, output.StructuredOutput, usage, duration);
    }

    private static readonly IReadOnlyList<string> ReadOnlyTools = ["Read", "Grep", "Glob"];

    /// <summary>
    /// Cleanup failures are swallowed so they never mask the run's own result or exception.
    /// </summary>
    private static void TryDelete(DirectoryInfo? directory)
    {
        if (directory is null) return;

        try
        {
            directory.Delete(recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reports the run's subprocess through the caller's observer, once per occurrence. The
    /// observer is awaited before the CLI runner moves on.
    /// </summary>
    private sealed class ProcessReport
    {
        private readonly IAgentProcessObserver observer;
        private readonly string? tag;
        private AgentProcess? process;

        public ProcessReport(IAgentProcessObserver observer, string? tag)
        {
            this.observer = observer;
            this.tag = tag;
        }

        public Exception? ObserverFailure { get; private set; }

        public async ValueTask StartedAsync(CliProcessInfo process, CancellationToken ct)
        {
            // The process is recorded before the observer is called, so its exit is reported even
            // if the observer throws on start.
            this.process = AgentProcess.From(process, AgentProcessRole.OneShot, tag);

            try
            {
                await observer.ProcessStartedAsync(this.process, ct);
            }
            catch (Exception ex)
            {
                // Kept so RunAsync can recognise this exact exception and let it through
                // unwrapped.
                ObserverFailure = ex;
                throw;
            }
        }

        public async ValueTask ExitedAsync(int? exitCode)
        {
            if (process is not null)
            {
                // Not cancellable, so the exit still reaches the observer after the run was
                // cancelled.
                await observer.ProcessExitedAsync(process, exitCode, CancellationToken.None);
            }
        }
    }
}
