using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Aldania.Agents.Conversations;

namespace Aldania.Agents.Components.Approvals;

/// <summary>
/// Interactive card shown when the agent asks structured questions through
/// <c>AskUserQuestion</c>. Full fidelity of the tool input — every question,
/// its options, descriptions and a freeform other answer — over the ordinary
/// approval round-trip: the answers ride back in
/// <see cref="ApprovalDecision.UpdatedInput"/>, merged over the original input,
/// and the guest resolves the question having asked them.
/// </summary>
public partial class AgentQuestionCard : ComponentBase
{
    private List<QuestionModel> _questions = new();
    private bool _decided;
    private string? _requestId;
    private int _attempt;

    [Parameter, EditorRequired]
    public PendingApproval Approval { get; set; } = null!;

    [Parameter]
    public EventCallback<AgentApprovalAnswer> OnDecision { get; set; }

    /// <summary>
    /// How many stream attempts this pending decision has spanned. A card that
    /// is first shown on a retried attempt must read as live — same identity,
    /// new attempt, new card state.
    /// </summary>
    [Parameter]
    public int Attempt { get; set; }

    /// <summary>
    /// An empty list never counts as answered, so input without a usable questions array can't be
    /// submitted.
    /// </summary>
    private bool AllAnswered => _questions.Count > 0 && _questions.All(q => q.Answer is not null);

    protected override void OnParametersSet()
    {
        // Card state resets only when the request or the attempt changes, so a parent re-render
        // with the same approval keeps the user's selections and typed text.
        if (Approval.RequestId != _requestId || Attempt != _attempt)
        {
            _requestId = Approval.RequestId;
            _attempt = Attempt;
            _decided = false;
            _questions = ParseQuestions(Approval.Input);
        }
    }

    private static List<QuestionModel> ParseQuestions(JsonElement input)
    {
        var result = new List<QuestionModel>();
        if (input.ValueKind != JsonValueKind.Object
            || !input.TryGetProperty("questions", out var questions)
            || questions.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var question in questions.EnumerateArray())
        {
            if (question.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var options = new List<OptionModel>();
            if (question.TryGetProperty("options", out var rawOptions)
                && rawOptions.ValueKind == JsonValueKind.Array)
            {
                foreach (var option in rawOptions.EnumerateArray())
                {
                    if (option.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // Options without a string label are skipped because the label is the value
                    // the radio group selects and reports.
                    var label = StringProperty(option, "label");
                    if (label is null)
                    {
                        continue;
                    }

                    options.Add(new OptionModel(label, StringProperty(option, "description")));
                }
            }

            // A question missing "question" or "header" still appears, with empty text, so its
            // position among the others is kept.
            result.Add(new QuestionModel(
                StringProperty(question, "question") ?? string.Empty,
                StringProperty(question, "header") ?? string.Empty,
                options));
        }

        return result;
    }

    private static string? StringProperty(JsonElement element, string name)
        => element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;

    private void SelectOption(QuestionModel question, string? value)
    {
        question.Selected = value;
    }

    private void SetOther(QuestionModel question, string? value)
    {
        // Null becomes empty to keep Other non-null, as Answer relies on.
        question.Other = value ?? string.Empty;
    }

    private async Task SubmitAsync()
    {
        if (_decided || !AllAnswered)
        {
            return;
        }

        // Set before the await so a second click during the callback returns early instead of
        // sending a second decision.
        _decided = true;

        // Keyed by the question text itself — several questions can share a
        // header ("Field"), and the question string is what the tool uses too.
        var answers = new Dictionary<string, string>();
        foreach (var question in _questions)
        {
            // TryAdd keeps the first answer when two questions share text; later duplicates,
            // including several questions with no text (all keyed ""), are dropped rather than
            // throwing.
            answers.TryAdd(question.Text, question.Answer!);
        }

        // GetProperty can't throw here: submitting needs at least one parsed question, which only
        // happens when "questions" was an array. The raw array is echoed rather than the parsed
        // models, so skipped entries and unlabelled options still go back.
        var updated = JsonSerializer.SerializeToElement(new
        {
            questions = Approval.Input.GetProperty("questions"),
            answers,
        });

        await OnDecision.InvokeAsync(
            new AgentApprovalAnswer(Approval, new ApprovalDecision(true, updated)));
    }

    /// <summary>
    /// One question, mutable while the user is filling it in. <see cref="Selected"/>
    /// is option label or null until something is picked; <see cref="Other"/> is
    /// freeform text that wins over a selection and arrives empty, never null.
    /// </summary>
    private sealed class QuestionModel
    {
        public QuestionModel(string text, string header, List<OptionModel> options)
        {
            Text = text;
            Header = header;
            Options = options;
            Other = string.Empty;
        }

        public string Text { get; }

        public string Header { get; }

        public List<OptionModel> Options { get; }

        public string? Selected { get; set; }

        public string Other { get; set; }

        /// <summary>
        /// The answer string: the trimmed <see cref="Other"/> text when it is not
        /// blank, otherwise the selected label.
        /// </summary>
        public string? Answer
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Other))
                {
                    // Whitespace-only text falls back to the selection; for example, "  yes "
                    // answers "yes".
                    return Other.Trim();
                }

                return Selected;
            }
        }
    }

    private sealed record OptionModel(string Label, string? Description);
}
