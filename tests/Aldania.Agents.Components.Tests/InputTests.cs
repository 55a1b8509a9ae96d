/*
 * Tests the message composer and how the conversation view enables it. The send test sets up the
 * composer's JS module so its attach and reset calls can be verified. It then drives input through
 * the textarea, the send button and the SubmitFromJsAsync path, collecting whatever OnSend
 * receives.
 */
using Aldania.Agents.Components.Input;
using Aldania.Agents.Conversations;
using Bunit;

namespace Aldania.Agents.Components.Tests;

public class InputTests : ComponentTest
{
    private const string Module = "./_content/Aldania.Agents.Components/agentMessageInput.js";

    [Fact]
    public void Input_bar_sends_trimmed_text_on_click_and_on_enter()
    {
        // Setting up the module lets the test verify the attach and reset invocations made on it.
        var module = JSInterop.SetupModule(Module);
        var sent = new List<string>();
        var cut = Render<AgentInputBar>(p => p.Add(x => x.OnSend, t => sent.Add(t)));
        module.VerifyInvoke("attach");

        // An empty box keeps the send button disabled.
        Assert.True(cut.Find("button.agent-send").HasAttribute("disabled"));
        cut.Find("textarea").Input("  hi \n");
        cut.Find("button.agent-send").Click();
        // The input "  hi \n" reaches OnSend as "hi", and the box is emptied after sending.
        Assert.Equal("", cut.Find("textarea").GetAttribute("value"));

        cut.Find("textarea").Input("second");
        var input = cut.FindComponent<AgentMessageInput>();
        // Submitting twice with "second" in the box still records only one send. So the first
        // submit must clear the box, and a submit of an empty box sends nothing.
        cut.InvokeAsync(() => input.Instance.SubmitFromJsAsync()).Wait();
        cut.InvokeAsync(() => input.Instance.SubmitFromJsAsync()).Wait();
        Assert.Equal(["hi", "second"], sent);
        Assert.True(module.Invocations["reset"].Count > 0);
    }

    [Fact]
    public void Input_bar_offers_stop_while_working()
    {
        var stopped = 0;
        var cut = Render<AgentInputBar>(p => p.Add(x => x.IsWorking, true).Add(x => x.OnInterrupt, () => stopped++));
        // While working, the send button is replaced by a stop button and the textarea is
        // disabled.
        Assert.Empty(cut.FindAll("button.agent-send"));
        Assert.True(cut.Find("textarea").HasAttribute("disabled"));
        Assert.Equal("Stop", cut.Find("button.agent-stop").GetAttribute("aria-label"));
        cut.Find("button.agent-stop").Click();
        Assert.Equal(1, stopped);
    }

    [Theory]
    [InlineData(AgentConversationStatus.Idle, true, false)]
    [InlineData(AgentConversationStatus.WaitingForApproval, true, true)]
    [InlineData(AgentConversationStatus.Errored, false, false)]
    public void Conversation_view_enables_the_composer_when_idle_or_waiting(AgentConversationStatus status, bool enabled, bool card)
    {
        // Errored keeps the composer disabled. WaitingForApproval enables it and shows exactly one
        // approval card when a pending approval is passed.
        var cut = Render<AgentConversationView>(p => p
            .Add(x => x.Entries, [])
            .Add(x => x.Status, status)
            .Add(x => x.PendingApproval, card ? Approval("Read", """{"path":"a.txt"}""") : null));
        Assert.Equal(!enabled, cut.Find("textarea").HasAttribute("disabled"));
        Assert.Equal(card, cut.FindAll(".approval-card").Count == 1);
    }
}
