/*
 * Tests command-line building and executable lookup for the two agent CLIs, without starting any
 * process. The argument tests compare whole strings, so any change to flag order or quoting shows
 * up here. Fixed stream flags come first, optional flags follow in a set order, and extra
 * arguments go last. The locator theories pass a file-exists predicate built from a "|"-separated
 * list and check which path is chosen, or that a problem is reported with no command.
 */
using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Agents.Protocols.Codex;
using Aldania.Agents.Protocols.Mcp;

namespace Aldania.Agents.Protocols.Tests;

public sealed class ArgumentsAndLocatorTests
{
    [Fact]
    public void Claude_session_arguments()
    {
        // Default options produce only the fixed stream-json flags and the permission mode.
        Assert.Equal("-p --input-format stream-json --output-format stream-json --verbose --permission-prompt-tool stdio --permission-mode default",
            ClaudeCliProcessFactory.BuildArguments(new ClaudeCliOptions("/w", ClaudePermissionMode.Default)));

        var options = new ClaudeCliOptions("/w", ClaudePermissionMode.Plan, "opus", "s-1", ["--x"], SystemPromptAppendix: "be \"brief\"",
            McpServers: [new HttpMcpServerDefinition("h", new Uri("http://127.0.0.1:1/"))], Effort: "high", MaxBudgetUsd: 0.5,
            AdditionalDirectories: ["/a b"], StrictMcpConfig: true);
        // Values containing spaces or quotes are wrapped in double quotes, with inner quotes
        // backslash-escaped. The MCP config is passed inline as a JSON string, and the extra
        // argument "--x" comes after every generated flag.
        Assert.Equal("-p --input-format stream-json --output-format stream-json --verbose --permission-prompt-tool stdio --permission-mode plan --model opus --resume s-1"
            + " --append-system-prompt \"be \\\"brief\\\"\" --mcp-config \"{\\\"mcpServers\\\":{\\\"h\\\":{\\\"type\\\":\\\"http\\\",\\\"url\\\":\\\"http://127.0.0.1:1/\\\"}}}\""
            + " --strict-mcp-config --effort high --max-budget-usd 0.5 --add-dir \"/a b\" --x",
            ClaudeCliProcessFactory.BuildArguments(options));

        // A stdio server with environment variables is not passed inline. Without a config file
        // path BuildArguments throws, and with one it passes that path to --mcp-config.
        var secret = options with { McpServers = [new StdioMcpServerDefinition("s", "node", null, new Dictionary<string, string> { ["K"] = "v" })] };
        Assert.Throws<InvalidOperationException>(() => ClaudeCliProcessFactory.BuildArguments(secret));
        Assert.Contains("--mcp-config /tmp/c.json", ClaudeCliProcessFactory.BuildArguments(secret, "/tmp/c.json"));
        // The four enum values, in declaration order, map to these flag spellings.
        Assert.Equal(["default", "acceptEdits", "plan", "auto"], Enum.GetValues<ClaudePermissionMode>().Select(m => m.ToCliFlag()));
    }

    [Fact]
    public void Claude_one_shot_arguments()
    {
        // An empty tool list becomes --tools "", while leaving Tools unset omits the flag
        // entirely. The budget of 2 is printed without decimals.
        Assert.Equal("""-p "say hi" --output-format json --no-session-persistence --strict-mcp-config --model m --system-prompt sys --tools "" --restricted --json-schema "{\"type\":\"object\"}" --effort low --max-budget-usd 2""",
            ClaudeCliRunner.BuildPrintArguments(new ClaudeCliPrintOptions("/w", "say hi", "m", "sys", [], true, "{\"type\":\"object\"}", "low", 2)));
        Assert.Contains("--tools Read,Grep,Glob", ClaudeCliRunner.BuildPrintArguments(new ClaudeCliPrintOptions("/w", "p", Tools: ["Read", "Grep", "Glob"])));
        Assert.DoesNotContain("--tools", ClaudeCliRunner.BuildPrintArguments(new ClaudeCliPrintOptions("/w", "p")));
        // The plain runner uses --print with the quoted prompt, followed by --resume.
        Assert.Equal("--print \"a b\" --resume r", ClaudeCliRunner.BuildArguments(new ClaudeCliRunOptions("/w", "a b", "r")));
    }

    [Fact]
    public void Codex_app_server_arguments()
    {
        var options = new CodexAppServerOptions(McpServers: [
            new StdioMcpServerDefinition("zed", "node", ["a b", "c"], new Dictionary<string, string> { ["TOKEN"] = "t" }),
            new HttpMcpServerDefinition("alpha", new Uri("http://127.0.0.1:9/mcp"))],
            Environment: new Dictionary<string, string> { ["ALDANIA_AGENT_TAG"] = "x" });
        // Servers are emitted sorted by name (alpha before zed), each field as its own -c
        // key=value override with quoted strings and bracketed arrays. env_vars lists variable
        // names only, merging the options' Environment keys with the server's and sorting them.
        // Names in the second argument are switched off with enabled=false.
        Assert.Equal("""app-server -c "mcp_servers.alpha.url=\"http://127.0.0.1:9/mcp\"" -c "mcp_servers.zed.command=\"node\"" -c "mcp_servers.zed.args=[\"a b\",\"c\"]" -c "mcp_servers.zed.env_vars=[\"ALDANIA_AGENT_TAG\",\"TOKEN\"]" -c mcp_servers.old.enabled=false""",
            CodexAppServerFactory.BuildArguments(options, ["old"]));
        // The variable values go through the process environment instead, merged from Environment
        // and the stdio servers.
        Assert.Equal(new Dictionary<string, string> { ["ALDANIA_AGENT_TAG"] = "x", ["TOKEN"] = "t" }, CodexAppServerFactory.BuildEnvironment(options));
        // A server name containing a dot is rejected with ArgumentException; names become
        // dot-separated key segments in the overrides above.
        Assert.Throws<ArgumentException>(() => CodexAppServerFactory.BuildArguments(new CodexAppServerOptions(McpServers: [new HttpMcpServerDefinition("a.b", new Uri("http://127.0.0.1/"))])));
        // ForStatus(null) gives no CLI path, the temp directory as working directory, and a
        // non-strict MCP config.
        Assert.Equal((null, Path.GetTempPath(), false), (CodexAppServerOptions.ForStatus(null).CliPath, CodexAppServerOptions.ForStatus(null).WorkingDirectory, CodexAppServerOptions.ForStatus(null).StrictMcpConfig));
    }

    /// <summary>
    /// Off Windows, the bare name or the trimmed given path is returned without a file check. On
    /// Windows, a .exe on PATH beats a .cmd shim, a .cmd whose package holds claude.exe resolves to
    /// that exe, and the home .local\bin install is found. An explicit .cmd path with no files
    /// present, or no file at all, yields a problem and no command.
    /// </summary>
    [Theory]
    [InlineData(false, null, "", "claude")]
    [InlineData(false, " /opt/claude ", "", "/opt/claude")]
    [InlineData(true, null, @"C:\a\claude.cmd|C:\b\claude.exe", @"C:\b\claude.exe")]
    [InlineData(true, null, @"C:\a\claude.cmd|C:\a\node_modules\@anthropic-ai\claude-code\bin\claude.exe", @"C:\a\node_modules\@anthropic-ai\claude-code\bin\claude.exe")]
    [InlineData(true, null, @"C:\Users\u\.local\bin\claude.exe", @"C:\Users\u\.local\bin\claude.exe")]
    [InlineData(true, @"D:\x\claude.cmd", "", null)]
    [InlineData(true, null, "", null)]
    public void Claude_locator(bool windows, string? cliPath, string files, string? expected)
    {
        var existing = files.Split('|', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        // The PATH value has two entries, one with a trailing backslash, and the home directory
        // supplies the .local\bin candidate.
        var found = new ClaudeCliLocator(windows, @"C:\a;C:\b\", @"C:\Users\u", existing.Contains).Resolve(cliPath);
        Assert.Equal(expected, found.Command);
        Assert.Equal(expected is null, found.Problem is not null);
    }

    /// <summary>
    /// Same pattern for Codex. On Windows a .exe on PATH beats a .cmd, a .cmd resolves to the
    /// native exe in its package's vendor folder, and a lone .cmd without that exe yields a
    /// problem.
    /// </summary>
    [Theory]
    [InlineData(false, null, "", "codex")]
    [InlineData(false, "/opt/codex", "", "/opt/codex")]
    [InlineData(true, null, @"C:\a\codex.cmd|C:\b\codex.exe", @"C:\b\codex.exe")]
    [InlineData(true, null, @"C:\a\codex.cmd|C:\a\node_modules\@openai\codex\node_modules\@openai\codex-win32-x64\vendor\x86_64-pc-windows-msvc\bin\codex.exe", @"C:\a\node_modules\@openai\codex\node_modules\@openai\codex-win32-x64\vendor\x86_64-pc-windows-msvc\bin\codex.exe")]
    [InlineData(true, null, @"C:\a\codex.cmd", null)]
    public async Task Codex_locator(bool windows, string? cliPath, string files, string? expected)
    {
        var existing = files.Split('|', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        // Unlike the Claude locator, this one resolves asynchronously and takes no home directory.
        var found = await new CodexCliLocator(windows, @"C:\a;C:\b\", existing.Contains).ResolveAsync(cliPath, default);
        Assert.Equal(expected, found.Command);
        Assert.Equal(expected is null, found.Problem is not null);
    }
}
