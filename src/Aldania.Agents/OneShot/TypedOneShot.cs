namespace Aldania.Agents.OneShot;

using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Conversations;
using Microsoft.Extensions.AI;
using Models;

/// <summary>
/// The typed one-shot run loop, provider-blind. It owns the schema, strict
/// deserialisation, the guardrails and regeneration. What it does not own is
/// where one answer comes from: the caller hands in a delegate that produces
/// a single answer, and the loop is the same whatever that delegate wraps.
/// Usage is summed across every attempt, including ones that were rejected,
/// because the tokens were spent.
/// </summary>
internal static class TypedOneShot
{
    /// <summary>
    /// The longest previous answer pasted back into the regeneration prompt,
    /// in characters.
    /// </summary>
    internal const int MaximumPreviousAnswerLength = 8000;

    private const string ShapeReason = "The answer did not match the required JSON shape: ";

    /// <summary>
    /// The schema a typed run asks the model for, derived from
    /// <typeparamref name="T"/>. The same serialisation options are used for
    /// every deserialisation, so what the model was told and what the answer
    /// is read back as cannot drift apart.
    /// </summary>
    public static JsonElement SchemaOf<T>(AgentOneShotRequest<T> request)
    {
        var schema = AIJsonUtilities.CreateJsonSchema(
            typeof(T),
            serializerOptions: OptionsOf(request));

        // Checked here rather than per run, where a provider rejecting the
        // schema would be the only signal.
        if (schema.ValueKind == JsonValueKind.Object
            && schema.TryGetProperty("type", out var type)
            && type.ValueKind == JsonValueKind.String
            && type.ValueEquals("object"))
        {
            return schema;
        }

        throw new ArgumentException(
            $"{typeof(T).Name} does not serialize as a JSON object, which providers require at the root. Wrap it in a record.",
            nameof(request));
    }

    /// <summary>
    /// Runs one attempt, validates its shape and the guardrails, and regenerates with the reasons
    /// until an answer passes or MaxRegenerations is reached. With MaxRegenerations of 2 there are
    /// at most three calls to run, and usage covers all of them.
    /// </summary>
    public static async Task<AgentOneShotResult<T>> RunAsync<T>(
        AgentModel model,
        AgentOneShotRequest<T> request,
        JsonElement schema,
        Func<AgentOneShotRequest, CancellationToken, Task<AgentOneShotResult>> run,
        CancellationToken ct)
    {
        var options = OptionsOf(request);
        var guardrails = request.Guardrails ?? [];
        // Every attempt reuses this request with only the prompt replaced, so the schema and the
        // other settings stay fixed across regenerations.
        var current = request.Request with { ResponseSchema = schema };
        var usage = AgentUsage.Zero;
        var duration = TimeSpan.Zero;
        var regenerations = 0;

        while (true)
        {
            AgentOneShotResult? answer = null;
            string? invalid = null;
            var started = Stopwatch.GetTimestamp();
            Rejection rejection;

            try
            {
                answer = await run(current, ct);
            }
            catch (AgentOneShotException failure) when (failure.Failure is AgentOneShotFailure.InvalidOutput)
            {
                // The answer itself was unusable; it is treated as a rejected
                // attempt and regenerated like any other.
                usage = usage with
                {
                    CostUsd = usage.CostUsd + failure.CostUsd,
                    Turns = usage.Turns + 1,
                };
                duration += Stopwatch.GetElapsedTime(started);
                invalid = failure.Message;
            }
            catch (AgentOneShotException failure) when (usage.Turns > 0)
            {
                throw new AgentOneShotException(
                    model,
                    failure.Failure,
                    failure.Message,
                    usage.CostUsd + failure.CostUsd,
                    failure);
            }

            // A null answer here means the catch above ran, so invalid holds its message and there
            // is no previous answer to paste back.
            if (answer is null)
            {
                rejection = new Rejection(AgentOneShotFailure.InvalidOutput, PreviousAnswer: null, Reasons: [invalid!]);
            }
            else
            {
                usage = new AgentUsage(
                    usage.CostUsd + answer.Usage.CostUsd,
                    usage.Turns + answer.Usage.Turns,
                    usage.InputTokens + answer.Usage.InputTokens,
                    usage.OutputTokens + answer.Usage.OutputTokens);
                duration += answer.Duration;

                // The pasted-back text comes from the raw answer, not the
                // deserialised value.
                var previous = answer.Output?.GetRawText() ?? answer.Text;

                if (!TryRead(answer.Output, options, out T? value, out var shapeError))
                {
                    rejection = new Rejection(AgentOneShotFailure.InvalidOutput, previous, [shapeError]);
                }
                else
                {
                    var reasons = await CheckAsync(guardrails, value, ct);
                    if (reasons.Count is 0)
                    {
                        return new AgentOneShotResult<T>(model, value, answer.Text, usage, duration, regenerations);
                    }

                    rejection = new Rejection(AgentOneShotFailure.GuardrailRejected, previous, reasons);
                }
            }

            // This is checked after the rejection is built, so the last attempt's failure kind and
            // reasons reach the caller.
            if (regenerations == request.MaxRegenerations)
            {
                throw new AgentOneShotException(
                    model,
                    rejection.Failure,
                    $"{model.DisplayName}'s answer was rejected: {string.Join(" ", rejection.Reasons)}",
                    usage.CostUsd);
            }

            // Each prompt is built from the original prompt, not the current one, so rejection
            // blocks do not pile up across regenerations.
            current = current with { Prompt = RegenerationPrompt(request.Request.Prompt, rejection.PreviousAnswer, rejection.Reasons) };
            regenerations++;
        }
    }

    /// <summary>
    /// Regeneration hands the model back its own answer alongside the reasons
    /// it was rejected. A clumsy first attempt gets a second chance informed by
    /// what was wrong, without anything being silently repaired.
    /// </summary>
    internal static string RegenerationPrompt(string prompt, string? previousAnswer, IReadOnlyList<string> reasons)
    {
        var builder = new StringBuilder(prompt)
            .Append("\n\nYour previous answer was rejected.\n\n");

        if (previousAnswer is not null)
        {
            builder.Append("Previous answer:\n");
            // The limit counts UTF-16 chars; a cut that would split a surrogate pair drops its
            // first half too.
            if (previousAnswer.Length > MaximumPreviousAnswerLength)
            {
                // Cut at a character boundary, and say so: a prefix reads as a
                // complete answer otherwise.
                var cut = char.IsHighSurrogate(previousAnswer[MaximumPreviousAnswerLength - 1])
                    ? MaximumPreviousAnswerLength - 1
                    : MaximumPreviousAnswerLength;
                builder.Append(previousAnswer, 0, cut)
                    .Append("\n(The answer was cut short here.)");
            }
            else
            {
                builder.Append(previousAnswer);
            }

            builder.Append("\n\n");
        }

        builder.Append("Problems:\n");
        foreach (var reason in reasons)
        {
            builder.Append("- ").Append(reason).Append('\n');
        }

        return builder.Append("\nAnswer again and fix every problem.").ToString();
    }

    /// <summary>
    /// Declared required members must be present, and nullable annotations are
    /// respected, so a reference the model omits is a shape error rather than
    /// a null smuggled past a non-nullable type.
    /// </summary>
    private static readonly JsonSerializerOptions StrictOptions = new(AIJsonUtilities.DefaultOptions)
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
    };

    /// <summary>
    /// A caller's own options replace the strict defaults completely, so required and nullable
    /// checks hold only if those options enable them.
    /// </summary>
    private static JsonSerializerOptions OptionsOf<T>(AgentOneShotRequest<T> request)
        => request.SerializerOptions ?? StrictOptions;

    private static bool TryRead<T>(
        JsonElement? output,
        JsonSerializerOptions options,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? value,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? reason)
    {
        value = default;
        reason = null;

        if (output is not { } element)
        {
            reason = ShapeReason + "it had no JSON.";
            return false;
        }

        try
        {
            value = element.Deserialize<T>(options);
        }
        catch (JsonException error)
        {
            // The message tells the model where its JSON went wrong, which is
            // what it needs to repair it.
            reason = ShapeReason + error.Message;
            return false;
        }

        // Valid JSON such as a literal null deserialises without throwing, so a null result is
        // rejected separately.
        if (value is null)
        {
            reason = ShapeReason + "it was null.";
            return false;
        }

        return true;
    }

    private static async Task<IReadOnlyList<string>> CheckAsync<T>(
        IReadOnlyList<IGuardrail<T>> guardrails,
        T value,
        CancellationToken ct)
    {
        // The list is allocated only when a guardrail objects. Every guardrail runs, so all
        // reasons are reported together rather than only the first.
        List<string>? reasons = null;
        foreach (var guardrail in guardrails)
        {
            GuardrailResult result;
            try
            {
                result = await guardrail.CheckAsync(value, ct);
            }
            catch (AgentOneShotException rejected)
            {
                // A guardrail that fails to decide must not be read as an
                // answer that was judged unacceptable.
                throw new AgentGuardrailException(rejected);
            }

            if (result.Reason is { } reason)
            {
                (reasons ??= []).Add(reason);
            }
        }

        return reasons ?? (IReadOnlyList<string>)[];
    }

    private sealed record Rejection(AgentOneShotFailure Failure, string? PreviousAnswer, IReadOnlyList<string> Reasons);
}
