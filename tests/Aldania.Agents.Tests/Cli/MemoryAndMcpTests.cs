/*
 * Drives real Claude Code and Codex conversations through the shared CLI host to check that saved
 * user memory and configured MCP servers reach each CLI. Claude is checked from outside: through
 * its process command line and the log folders it creates under the home directory. Codex is
 * checked through its session rollout file and the failure entries it adds to the conversation.
 * Each test gets one working directory from NewWork and uses it for both CLIs.
 */
using Aldania.Agents.Conversations;
using Aldania.Agents.Mcp;
using Aldania.Agents.Memory;
using Aldania.Agents.Models;

namespace Aldania.Agents.Tests.Cli;

/// <summary>
/// Tests in the "cli" collection share one CliHost instance and, as with any xUnit collection, do
/// not run in parallel with each other.
/// </summary>
[Collection("cli")]
public sealed class MemoryAndMcpTests(CliHost cli)
{
    [Fact(Timeout = 120_000)]
    public async Task Memory_reaches_the_claude_and_codex_system_prompt()
    {
        await cli.Get<IAgentMemoryStores>().User.SaveAsync("tea", "drink", "The person drinks green tea.");
        var work = cli.NewWork();
        await using (var c = await cli.StartAsync(AgentModels.ClaudeCode.Default, work, memory: AgentMemoryScopes.User))
        {
            await c.SayAsync("hi"); // the process is past its start, so its command line is readable
            // The /proc cmdline file holds the arguments separated by NUL bytes, so the system
            // prompt is the element right after its flag.
            var args = File.ReadAllText($"/proc/{c.Processes[0].ProcessId}/cmdline").Split('\0');
            Assert.Contains("The person drinks green tea.", args[Array.IndexOf(args, "--append-system-prompt") + 1]);
        }
        await using (var c = await cli.StartAsync(AgentModels.Codex.Default, work, memory: AgentMemoryScopes.User))
        {
            await c.SayAsync("hi");
            // The rollout file is searched for in every subfolder of sessions by a name ending in
            // the session id; Single fails if none or several match.
            var rollout = Directory.GetFiles(Path.Combine(cli.CodexHome, "sessions"), $"*{c.SessionId}.jsonl", SearchOption.AllDirectories).Single();
            Assert.Contains("The person drinks green tea.", File.ReadAllText(rollout));
        }
    }

    [Fact(Timeout = 120_000)]
    public async Task Mcp_servers_from_the_options_reach_claude_and_codex()
    {
        var work = cli.NewWork();
        AgentMcpServer[] servers = [new AgentStdioMcpServer("broken", "/nonexistent/mcp-server"), new AgentHttpMcpServer("web", new Uri("http://127.0.0.1:1/mcp"))];
        await using (var c = await cli.StartAsync(AgentModels.ClaudeCode.Default, work, mcp: servers))
        {
            await c.SayAsync("hi");
            string[] Logs() => Directory.Exists(cli.Home + "/.cache") ? Directory.GetDirectories(cli.Home + "/.cache", "mcp-logs-*", SearchOption.AllDirectories) : [];
            // Polls for up to about ten seconds (100 tries, 100 ms apart) until both log folders
            // exist.
            for (var i = 0; i < 100 && Logs().Length < 2; i++) await Task.Delay(100);
            Assert.Equal(["mcp-logs-broken", "mcp-logs-web"], Logs().Select(Path.GetFileName).Order());
        }
        // Strict: a server of codex's own configuration is turned off, only the given ones start.
        var home = Directory.CreateDirectory(Path.Combine(cli.Root, "codex-strict")).FullName;
        File.WriteAllText(home + "/config.toml", File.ReadAllText(cli.CodexHome + "/config.toml") + "\n[mcp_servers.own]\ncommand = \"/nonexistent/own\"\n");
        await using (var c = await cli.Get<IAgentConversationFactory>().StartAsync(new(AgentModels.Codex.Default, work, AgentPermissionMode.Default,
            Environment: new Dictionary<string, string>(cli.Env) { ["CODEX_HOME"] = home }, McpServers: servers, StrictMcpConfig: true)))
        {
            await c.SayAsync("hi");
            // A failure entry reads "The MCP server broken ...", so the fourth word is the server
            // name; a failure for own would change the list and fail the assert below.
            string[] Failed() => c.Entries.Select(e => e.Text).Where(t => t.StartsWith("The MCP server ")).Select(t => t.Split(' ')[3]).Order().ToArray();
            if (Failed().Length < 2) await c.UntilAsync(_ => Failed().Length == 2, 30);
            Assert.Equal(["broken", "web"], Failed());
        }
    }
}
