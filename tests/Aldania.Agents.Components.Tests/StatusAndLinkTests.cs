/*
 * Tests the CLI status view and the agent-link interceptor. The status theory feeds four states:
 * checking (null), ready, installed but not logged in, and not found. For each it checks the CSS
 * kind, the leading text with whitespace collapsed, the error line and the recheck button. The
 * link test checks that navigating to agent-link is handed to ILinkOpenService and cancelled,
 * while other navigation goes through.
 */
using Aldania.Agents.Components.Status;
using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Framework.Infrastructure;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Components.Tests;

public class StatusAndLinkTests : ComponentTest
{
    public static TheoryData<ClaudeCliStatus?, string, string> States => new()
    {
        { null, "checking", "Checking the Claude CLI" },
        { new(true, "2.1.0", "/usr/bin/claude", true, "api key", null), "ready", "Claude Code 2.1.0 is ready /usr/bin/claude · logged in with api key" },
        { new(true, "2.1.0", "/usr/bin/claude", false, null, "not logged in"), "warning", "Claude Code 2.1.0 is installed but not logged in" },
        { new(false, null, null, false, null, "claude: not found"), "error", "Claude Code was not found" },
    };

    [Theory]
    [MemberData(nameof(States))]
    public void Claude_cli_status_shows_each_state_and_rechecks(ClaudeCliStatus? status, string kind, string text)
    {
        var rechecks = 0;
        var cut = Render<ClaudeCliStatusView>(p => p.Add(x => x.Status, status).Add(x => x.OnRecheck, () => rechecks++));
        Assert.Contains($"cli-status-{kind}", cut.Find(".cli-status").ClassName);
        // Splitting on spaces and newlines and rejoining with single spaces makes the comparison
        // ignore the markup's indentation and line breaks. StartsWith allows more text after the
        // expected message.
        Assert.StartsWith(text, string.Join(' ', cut.Find(".cli-status-body").TextContent.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries)));
        // The error line appears only for a status that is not ready and carries an error. The
        // checking and ready rows have none.
        Assert.Equal(status is { Ready: false, Error: not null }, cut.FindAll(".cli-status-error-text").Count == 1);
        var recheck = cut.Find("button.cli-status-recheck");
        // Recheck is disabled only while checking (null status), so it is clicked only in the
        // other cases.
        Assert.Equal(status is null, recheck.HasAttribute("disabled"));
        if (status is not null)
        {
            recheck.Click();
            Assert.Equal(1, rechecks);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Link_interceptor_hands_agent_links_to_the_link_service(bool fail)
    {
        Links.Fail = fail;
        Render<AgentLinkInterceptor>();
        var nav = Services.GetRequiredService<NavigationManager>();
        var start = nav.Uri;

        // The target URL is escaped into the query string, and the service must receive it
        // unescaped, with the space intact. The URI stays at start even when the service fails, so
        // the navigation is cancelled and the failure is not thrown out of NavigateTo.
        nav.NavigateTo(nav.BaseUri + "agent-link?url=" + Uri.EscapeDataString("https://example.com/a b"));
        Assert.Equal(["https://example.com/a b"], Links.Opened);
        Assert.Equal(start, nav.Uri);

        // Ordinary navigation passes through: nothing new is opened and the URI changes.
        nav.NavigateTo(nav.BaseUri + "settings");
        Assert.Single(Links.Opened);
        Assert.Equal(nav.BaseUri + "settings", nav.Uri);
    }
}
