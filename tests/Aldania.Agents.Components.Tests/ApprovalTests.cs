/*
 * Renders the agent approval card and question card with bUnit, clicks their buttons or types into
 * their inputs, and checks what the decision callbacks receive. The approval card is tested for
 * allow, deny, allow-always and a typed alternative. It is also tested for disabling its buttons
 * once answered and enabling them again when Attempt changes, and for when it offers allow-always.
 * The question card is tested for returning a chosen option or a typed answer inside the updated
 * tool input.
 */
using Aldania.Agents.Approvals;
using Aldania.Agents.Components.Approvals;
using Aldania.Agents.Conversations;
using Bunit;

namespace Aldania.Agents.Components.Tests;

public class ApprovalTests : ComponentTest
{
    /// <summary>
    /// Each row gives the button to click, the text typed into the other-answer box (null for none)
    /// and the string the callbacks should build. The last row expects the typed text trimmed and
    /// sent as a deny message. The allow-always row expects "Git" dropped as a case-insensitive
    /// duplicate of "git".
    /// </summary>
    [Theory]
    [InlineData("approval-allow", null, "allow")]
    [InlineData("approval-deny", null, "deny:")]
    [InlineData("approval-allow-always", null, "always:git,ls")]
    [InlineData("approval-other", "  run ls instead ", "deny:run ls instead")]
    public void Approval_card_answers_allow_deny_allow_always_and_typed(string button, string? typed, string expected)
    {
        string? got = null;
        // Both callbacks write one string to got, so each row compares a single value: "allow",
        // "deny:" plus the message, or "always:" plus the comma-joined patterns.
        var cut = Render<AgentApprovalCard>(p => p
            .Add(x => x.Approval, Approval("Bash", """{"command":"git status && ls -la"}""", kind: AgentToolKind.Shell))
            .Add(x => x.AllowAlwaysPatterns, ["git", "Git", "ls"])
            .Add(x => x.OnDecision, a => got = a.Decision.Allow ? "allow" : "deny:" + a.Decision.Message)
            .Add(x => x.OnAllowAlways, a => got = "always:" + string.Join(",", a.Patterns)));

        Assert.Contains("Bash wants to run", cut.Markup);
        Assert.Contains("\"git status && ls -la\"", cut.Find("pre.approval-input").TextContent);
        cut.Find($"button.{button}").Click();
        if (typed is not null)
        {
            // Before anything is typed, the send button for the other answer must be disabled.
            Assert.True(cut.Find("button.approval-other-send").HasAttribute("disabled"));
            cut.Find(".approval-other-input input").Input(typed);
            cut.Find("button.approval-other-send").Click();
        }
        Assert.Equal(expected, got);
        // Once answered, the card disables its buttons, and giving it a new Attempt value enables
        // them again.
        Assert.True(cut.Find("button.approval-allow").HasAttribute("disabled"));

        cut.Render(p => p.Add(x => x.Attempt, 1));
        Assert.False(cut.Find("button.approval-allow").HasAttribute("disabled"));
    }

    [Fact]
    public void Approval_card_offers_allow_always_for_a_shell_line_only_with_patterns()
    {
        var cut = Render<AgentApprovalCard>(p => p
            .Add(x => x.Approval, Approval("Bash", """{"command":"x"}""", kind: AgentToolKind.Shell))
            .Add(x => x.OnAllowAlways, _ => { }));
        // A shell line with no AllowAlwaysPatterns offers no allow-always button, while the Read
        // request rendered next offers one without any patterns.
        Assert.Empty(cut.FindAll("button.approval-allow-always"));
        cut.Render(p => p.Add(x => x.Approval, Approval("Read", """{"path":"a"}""", kind: AgentToolKind.Read)));
        Assert.Single(cut.FindAll("button.approval-allow-always"));
    }

    [Theory]
    [InlineData(null, "Blue")]
    [InlineData(" Green ", "Green")]
    public void Question_card_answers_an_option_or_a_typed_answer(string? typed, string expected)
    {
        ApprovalDecision? got = null;
        var cut = Render<AgentQuestionCard>(p => p
            .Add(x => x.Approval, Approval("AskUserQuestion", """
                {"questions":[{"question":"Which color?","header":"Color","options":[{"label":"Red","description":"warm"},{"label":"Blue"}]}]}
                """, question: true))
            .Add(x => x.OnDecision, a => got = a.Decision));

        Assert.Equal(["Red", "Blue"], cut.FindAll(".question-option-label").Select(e => e.TextContent));
        Assert.True(cut.Find("button.question-submit").HasAttribute("disabled"));
        if (typed is null)
            cut.FindAll(".question-option input").Last().Click();
        else
            cut.Find(".question-other input").Input(typed);
        cut.Find("button.question-submit").Click();

        // The answer goes back as an allow whose UpdatedInput keeps the original questions and
        // adds "answers", keyed by question text, with a typed answer trimmed.
        Assert.True(got!.Allow);
        Assert.Equal(expected, got.UpdatedInput!.Value.GetProperty("answers").GetProperty("Which color?").GetString());
        Assert.Equal("Red", got.UpdatedInput.Value.GetProperty("questions")[0].GetProperty("options")[0].GetProperty("label").GetString());
    }
}
