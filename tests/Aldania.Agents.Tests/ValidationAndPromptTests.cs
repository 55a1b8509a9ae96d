/*
 * Checks that starting a conversation rejects bad MCP server lists and environment variable names,
 * and checks the name rules on server lists. It also checks the prompt composer with two
 * registered context providers, and the chat agent prompt built from the base prompt, the
 * environment, instruction files and memory. The constructor builds the service provider for each
 * test; the context providers' sections appear in the order they were registered.
 */
using Aldania.Agents.ChatClients;
using Aldania.Agents.Context;
using Aldania.Agents.Conversations;
using Aldania.Agents.Mcp;
using Aldania.Agents.Models;
using Aldania.Agents.Prompts;
using Aldania.Agents.Protocols.Mcp;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests;

public sealed class ValidationAndPromptTests : IDisposable
{
    readonly TempDir _dir = new();
    readonly ServiceProvider _services;

    sealed class Context(string title, string markdown) : IAgentContextProvider
    {
        public Task<AgentContext> GetContextAsync(CancellationToken ct = default) => Task.FromResult(new AgentContext([new(title, markdown)]));
    }

    public ValidationAndPromptTests() => _services = new ServiceCollection().AddLogging()
        .AddSingleton<IShellExecutor, ProcessShellExecutor>()
        .AddSingleton<IAgentContextProvider>(new Context("Open files", "  a.cs  \n"))
        .AddSingleton<IAgentContextProvider>(new Context("Selection", "line 3"))
        .AddAldaniaAgents().BuildServiceProvider();

    public void Dispose() { _services.Dispose(); _dir.Dispose(); }

    static readonly Uri Endpoint = new("http://127.0.0.1:9/mcp");

    /// <summary>
    /// Each row gives a case label, the servers and an environment variable name. The rejected
    /// cases are a name with a space, a double underscore or no characters, a name repeated across
    /// server kinds, a server environment holding aldania_agent_tag, and variable names that start
    /// with a digit or contain a hyphen.
    /// </summary>
    public static TheoryData<string, AgentMcpServer[], string?> BadServers => new()
    {
        { "bad name", [new AgentHttpMcpServer("a b", Endpoint)], null },
        { "double underscore", [new AgentHttpMcpServer("a__b", Endpoint)], null },
        { "empty", [new AgentHttpMcpServer("", Endpoint)], null },
        { "repeat", [new AgentHttpMcpServer("a", Endpoint), new AgentStdioMcpServer("a", "x")], null },
        { "tag", [new AgentStdioMcpServer("s", "x", null, new Dictionary<string, string> { ["aldania_agent_tag"] = "1" })], null },
        { "env name", [], "1BAD" },
        { "env name", [], "A-B" },
    };

    [Theory]
    [MemberData(nameof(BadServers))]
    public async Task Conversations_refuse_bad_mcp_servers_and_environment(string _, AgentMcpServer[] servers, string? variable)
    {
        var options = new AgentConversationOptions(AgentModels.OpenAI.Gpt6Sol, _dir.Path, AgentPermissionMode.Default, McpServers: servers,
            Environment: variable is null ? null : new Dictionary<string, string> { [variable] = "v" });
        await Assert.ThrowsAsync<ArgumentException>(() => _services.GetRequiredService<IAgentConversationFactory>().StartAsync(options));
    }

    [Fact]
    public void Server_lists_check_the_host_server_and_map_to_definitions()
    {
        AgentMcpServer[] servers = [new AgentHttpMcpServer("host", Endpoint), new AgentStdioMcpServer("tool-1", "node", ["a.js"], new Dictionary<string, string> { ["K"] = "v" })];
        // Validate refuses a server that takes the host's name, while ValidateHosted requires that
        // name to be present.
        Assert.Throws<ArgumentException>(() => AgentMcpServers.Validate(servers, "host"));
        AgentMcpServers.Validate(servers, "other");
        AgentMcpServers.ValidateHosted(servers, "host");
        Assert.Throws<ArgumentException>(() => AgentMcpServers.ValidateHosted(servers, "missing"));
        // Definitions keep the input order and carry the endpoint and arguments over unchanged.
        var definitions = AgentMcpServers.ToDefinitions(servers);
        Assert.Equal(new HttpMcpServerDefinition("host", Endpoint), definitions[0]);
        Assert.Equal(["a.js"], ((StdioMcpServerDefinition)definitions[1]).Arguments);
    }

    [Fact]
    public async Task Composer_appends_each_provider_section_to_the_embedded_prompt()
    {
        var composed = await _services.GetRequiredService<PromptComposer>().ComposeAsync(EmbeddedPromptSource.AssistantBase);
        var prompts = _services.GetRequiredService<IPromptSource>();
        // Each section is a level-two heading after a blank line with the provider's markdown
        // trimmed, so the padded a.cs entry appears as plain a.cs.
        Assert.Equal(await prompts.GetAsync("assistant-base") + "\n\n## Open files\n\na.cs\n\n## Selection\n\nline 3", composed);
        // Prompt names are case-sensitive.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => prompts.GetAsync("Assistant-Base"));

        var memory = await prompts.GetAsync(EmbeddedPromptSource.MemoryInstructions);
        // The text before the first blank line must mention neither the placeholder nor the
        // remember tool, while the rest contains both the placeholder and the forget tool.
        var firstParagraph = memory[..memory.IndexOf("\n\n")];
        Assert.DoesNotContain("{directory}", firstParagraph);
        Assert.DoesNotContain("remember", firstParagraph);
        Assert.Contains("{directory}", memory);
        Assert.Contains("`forget`", memory);
        Assert.Contains("write_file", await prompts.GetAsync(EmbeddedPromptSource.CodingAgentBase));
    }

    [Fact]
    public async Task Chat_prompt_adds_environment_and_confined_instruction_files()
    {
        _dir.File("AGENTS.md", "Use tabs.\n");
        _dir.File("CLAUDE.md", "Use tabs.\n");
        var outside = new TempDir();
        try
        {
            // 70 KB of text in an extra instruction file, given by absolute path and outside the
            // working directory.
            var pinned = outside.File("pinned.md", new string('p', 70 * 1024));
            var prompt = await ChatAgentPrompt.BuildAsync(_services.GetRequiredService<IPromptSource>(), _dir.Path, ["/extra"], [pinned, "relative.md"],
                " memory ", null, TimeProvider.System, default);
            Assert.StartsWith(await _services.GetRequiredService<IPromptSource>().GetAsync("coding-agent-base"), prompt);
            // The environment block lists the working and extra directories and the platform,
            // which is expected to be Linux; the date follows and is not compared.
            Assert.Contains($"- Working directory: {_dir.Path}\n- Additional directories: /extra\n- Platform: Linux\n- Date: ", prompt);
            // The pinned file comes first and is cut at 64 KB with a notice.
            Assert.Contains($"## Instructions\n\n### {pinned}\n\n{new string('p', 64 * 1024)}\n\n[Cut at 64 KB; read the file for the rest.]", prompt);
            // CLAUDE.md is left out and only AGENTS.md from the working directory is included, and
            // the memory text comes last with its spaces trimmed.
            Assert.EndsWith($"### {Path.Combine(_dir.Path, "AGENTS.md")}\n\nUse tabs.\n\nmemory", prompt);
            Assert.DoesNotContain("CLAUDE.md", prompt);

            File.Delete(Path.Combine(_dir.Path, "AGENTS.md"));
            // An AGENTS.md that links to a file outside the working directory is not read, and
            // with no instruction files left the whole Instructions section is omitted.
            File.CreateSymbolicLink(Path.Combine(_dir.Path, "AGENTS.md"), pinned);
            File.Delete(Path.Combine(_dir.Path, "CLAUDE.md"));
            Assert.DoesNotContain("## Instructions", await ChatAgentPrompt.BuildAsync(_services.GetRequiredService<IPromptSource>(), _dir.Path, null, null, null, null, TimeProvider.System, default));
        }
        finally { outside.Dispose(); }
    }
}
