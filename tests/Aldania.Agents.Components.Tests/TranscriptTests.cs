/*
 * Rendering tests for the agent transcript. The first test builds one entry of each kind: user
 * text, assistant reasoning plus markdown, a tool call awaiting approval, its result, and a usage
 * entry with turn count and cost. It checks labels, link rewriting, raw HTML left unrendered,
 * summaries, the typing indicator and the scroll call, and that collapsed rows show their detail
 * only after a header click. The second test checks that the empty text shows only while not
 * working.
 */
using Aldania.Agents.Components.Transcript;
using Aldania.Agents.Conversations;
using Bunit;
using Microsoft.Extensions.AI;
using static Aldania.Agents.Conversations.AgentEntryRole;

namespace Aldania.Agents.Components.Tests;

public class TranscriptTests : ComponentTest
{
    [Fact]
    public void Transcript_renders_user_assistant_markdown_tool_reasoning_and_turn_entries()
    {
        var call = new FunctionCallContent("c1", "Bash", new Dictionary<string, object?> { ["command"] = "git status && ls" });
        // The turn count goes in AdditionalCounts["turns"] and the cost in
        // AdditionalProperties["cost_usd"]. The view is expected to show them as "2 turns" and
        // "$0.25".
        var turn = new UsageContent(new UsageDetails { AdditionalCounts = new() { ["turns"] = 2 } })
        { AdditionalProperties = new() { ["cost_usd"] = 0.25 } };
        var entries = new List<AgentEntry>
        {
            Entry(User, new TextContent("hello there")),
            Entry(Assistant, new TextReasoningContent("pondering"),
                new TextContent("**bold** [site](https://example.com/a?b=1) [bad](javascript:alert(1)) <b>raw</b>")),
            Entry(Assistant, call) with { ApprovalStatus = AgentApprovalStatus.Pending },
            Entry(Tool, new FunctionResultContent("c1", "line one\nline two")),
            Entry(Assistant, turn),
        };
        var cut = Render<AgentTranscript>(p => p.Add(x => x.Entries, entries).Add(x => x.IsWorking, true));

        Assert.Contains("You", cut.Find(".entry-user .entry-label").TextContent);
        Assert.Contains("hello there", cut.Find(".entry-user .entry-bubble").TextContent);
        Assert.Equal("bold", cut.Find(".entry-assistant strong").TextContent);
        var links = cut.FindAll(".agent-markdown a").Select(a => a.GetAttribute("href")).ToList();
        // The http link becomes an agent-link route carrying the escaped URL, so clicks reach the
        // link interceptor. The javascript: link is reduced to "#".
        Assert.Equal(["agent-link?url=" + Uri.EscapeDataString("https://example.com/a?b=1"), "#"], links);
        // The literal <b> tag in the markdown must not become an element.
        Assert.Empty(cut.FindAll(".agent-markdown b"));
        Assert.Contains("waiting", cut.Find(".entry-approval").TextContent);
        // Only the first line of a multi-line tool result is shown as its summary.
        Assert.Equal("line one", cut.Find(".entry-tool-result .entry-row-summary").TextContent);
        Assert.Equal("$0.25", cut.Find(".entry-turn-cost").TextContent);
        Assert.Equal("2 turns", cut.Find(".entry-turn-count").TextContent);
        Assert.NotNull(cut.Find(".agent-typing"));
        // Exactly one scrollToBottom call is expected, and its first argument is a selector that
        // must resolve to the transcript container.
        var scroll = Assert.Single(JSInterop.Invocations, i => i.Identifier == "mudScrollManager.scrollToBottom");
        Assert.Equal("agent-transcript", cut.Find((string)scroll.Arguments[0]!).ClassName);

        // Reasoning text is absent from the markup until its row header is clicked.
        Assert.DoesNotContain("pondering", cut.Markup);
        cut.Find(".entry-reasoning .entry-row-header").Click();
        Assert.Equal("pondering", cut.Find(".entry-reasoning .entry-row-detail").TextContent);
        cut.Find(".entry-tool .entry-row-header").Click();
        // The tool detail shows the call arguments as JSON, hence the quoted command.
        Assert.Contains("\"git status && ls\"", cut.Find(".entry-tool .entry-row-detail").TextContent);
    }

    [Fact]
    public void Transcript_shows_empty_text_only_when_idle()
    {
        var cut = Render<AgentTranscript>(p => p.Add(x => x.Entries, []).Add(x => x.EmptyText, "Nothing yet"));
        Assert.Contains("Nothing yet", cut.Find(".agent-transcript-empty").TextContent);
        // Re-rendering with IsWorking true hides the empty text, even though Entries is still
        // empty.
        cut.Render(p => p.Add(x => x.IsWorking, true));
        Assert.Empty(cut.FindAll(".agent-transcript-empty"));
    }
}
