/*
 * Exercises agent memory end to end inside a temporary root. It covers the remember and forget MCP
 * tools, the recall text built for prompts, the name and size rules on saves, and how a repository
 * is named to file its memories. The constructor sets small budgets, 300 bytes per scope and 100
 * per memory, so the limit tests need little data. It calls UseAgentMemoryTools once the provider
 * is built, and the first test checks that exactly forget and remember are enabled. The repository
 * temp directory gets a .git folder, so src inside it names the same repository.
 */
using System.Text.Json;
using Aldania.Agents.Memory;
using Aldania.Framework.Infrastructure.Mcp;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Tests;

public sealed class MemoryTests : IDisposable
{
    readonly TempDir _root = new();
    readonly TempDir _repo = new();
    readonly ServiceProvider _services;

    public MemoryTests()
    {
        Directory.CreateDirectory(Path.Combine(_repo.Path, ".git"));
        Directory.CreateDirectory(Path.Combine(_repo.Path, "src"));
        _services = new ServiceCollection().AddLogging()
            .AddSingleton<IShellExecutor, ProcessShellExecutor>()
            .AddSingleton(new AgentMemoryOptions(_root.Path, ScopeBudgetBytes: 300, MemoryBudgetBytes: 100))
            .AddAldaniaAgents().AddAgentMemoryTools().BuildServiceProvider();
        _services.UseAgentMemoryTools();
    }

    public void Dispose() { _services.Dispose(); _root.Dispose(); _repo.Dispose(); }

    /// <summary>
    /// Invokes a tool as an MCP client would, serializing the anonymous object into JSON arguments.
    /// It flattens the reply to its text parts and adds an "error: " prefix when the tool reports
    /// an error, so each assertion compares one string.
    /// </summary>
    async Task<string> Call(string tool, object input)
    {
        var result = await _services.GetRequiredService<McpToolInvoker>().InvokeAsync(tool, JsonSerializer.SerializeToElement(input), default);
        return (result.IsError ? "error: " : "") + string.Join("", result.Content.OfType<McpTextContent>().Select(c => c.Text));
    }

    [Fact]
    public async Task Remember_recall_and_forget_through_the_mcp_tools()
    {
        var tools = _services.GetRequiredService<McpToolRegistry>().GetEnabledTools().ToDictionary(t => t.Name);
        Assert.Equal(["forget", "remember"], tools.Keys.Order());
        // The required list fixes the argument order scope, name, description, content; directory
        // is not required because only repository calls use it.
        Assert.Equal("""["scope","name","description","content"]""", tools["remember"].InputSchema!.Value.GetProperty("required").GetRawText());

        Assert.Equal("Saved small-commits.", await Call("remember", new { scope = "user", name = "small-commits", description = "Commit style", content = "Small commits." }));
        // Capitalized argument names and an upper-case scope value still reach the same user
        // memory, which is replaced rather than saved twice.
        Assert.Equal("Replaced small-commits.", await Call("remember", new { Scope = "USER", Name = "small-commits", Description = "Commit style", Content = "Tiny commits." }));
        var src = Path.Combine(_repo.Path, "src");
        Assert.Equal("Saved build.", await Call("remember", new { scope = "repository", directory = src, name = "build", description = "How to build", content = "Run make." }));
        // Repository memories live under repos in a folder named from the repository root, so a
        // save made from src lands in the root's folder.
        var file = Path.Combine(_root.Path, "repos", MemoryRepositoryName.For(_repo.Path), "build.md");
        // Each memory is a Markdown file: a header between --- lines holding name and description,
        // then the content with a final newline.
        Assert.Equal("---\nname: build\ndescription: How to build\n---\nRun make.\n", File.ReadAllText(file));

        Assert.Equal("error: scope must be \"user\" or \"repository\".", await Call("remember", new { scope = "team", name = "a", description = "d", content = "c" }));
        // Repository scope without a directory, or with a relative one, is refused.
        Assert.StartsWith("error: directory is required", await Call("forget", new { scope = "repository", name = "build" }));
        Assert.StartsWith("error: directory must be the absolute path", await Call("forget", new { scope = "repository", name = "build", directory = "src" }));
        Assert.Equal("error: There is no tool named recall.", await Call("recall", new { }));

        var recall = _services.GetRequiredService<IAgentMemoryRecall>();
        // With CanSave the text also explains the remember tool and fills the {directory}
        // placeholder with the full path of src; user memories come before repository ones.
        var text = await recall.RenderAsync(new AgentMemoryRequest(AgentMemoryScopes.All, src, CanSave: true));
        Assert.StartsWith("## Shared memory\n\n", text);
        Assert.Contains("`remember`", text);
        Assert.Contains(Path.GetFullPath(src), text);
        Assert.DoesNotContain("{directory}", text);
        Assert.EndsWith("### About the person\n\n#### small-commits\n\nTiny commits.\n\n### About this repository\n\n#### build\n\nRun make.", text);
        var readOnly = await recall.RenderAsync(new AgentMemoryRequest(AgentMemoryScopes.User));
        Assert.DoesNotContain("remember", readOnly);
        Assert.Contains("\n\n### About the person", readOnly);
        // A directory with no repository memories gives an empty string, not an empty heading.
        Assert.Equal("", await recall.RenderAsync(new AgentMemoryRequest(AgentMemoryScopes.Repository, _root.Path)));

        Assert.Equal("Forgot build.", await Call("forget", new { scope = "repository", name = "build", directory = _repo.Path }));
        // A second forget of the same name reports it missing instead of succeeding.
        Assert.Equal("error: There is no memory named build.", await Call("forget", new { scope = "repository", name = "build", directory = _repo.Path }));
    }

    /// <summary>
    /// Names must be lower-case words joined by single hyphens, with no leading hyphen. The last
    /// case has 51 copies of é at two UTF-8 bytes each, which makes 102 bytes against the 100-byte
    /// memory budget.
    /// </summary>
    [Theory]
    [InlineData("Foo", "d", "c", "is not a memory name")]
    [InlineData("a--b", "d", "c", "is not a memory name")]
    [InlineData("-a", "d", "c", "is not a memory name")]
    [InlineData("ok", " ", "c", "The description is empty")]
    [InlineData("ok", "two\nlines", "c", "The description must be one line.")]
    [InlineData("ok", "d", " ", "The memory is empty.")]
    [InlineData("ok", "d", "ééééééééééééééééééééééééééééééééééééééééééééééééééé", "The memory is 102 bytes; the most is 100.")]
    public async Task Saves_are_refused_by_the_name_and_size_rules(string name, string description, string content, string reason)
    {
        var result = await _services.GetRequiredService<IAgentMemoryStores>().User.SaveAsync(name, description, content);
        Assert.Equal(AgentMemorySaveOutcome.Refused, result.Outcome);
        Assert.Contains(reason, result.Reason);
    }

    [Fact]
    public async Task Scope_budget_refuses_with_the_list_and_reads_stay_capped_and_confined()
    {
        var store = _services.GetRequiredService<IAgentMemoryStores>().User;
        for (var i = 0; i < 3; i++)
            Assert.Equal(AgentMemorySaveOutcome.Saved, (await store.SaveAsync($"m{i}", $"about {i}", new string('x', 90))).Outcome);
        // Another 40 bytes would bring the scope to 310, so the save is refused and the reason
        // lists the stored memories with their sizes and descriptions.
        var full = await store.SaveAsync("m3", "one more", new string('y', 40));
        Assert.Equal(AgentMemorySaveOutcome.Refused, full.Outcome);
        Assert.Contains("- m0 (90 bytes): about 0", full.Reason);
        // Replacing m1's 90 bytes with one byte leaves the scope at 181 bytes, so the replacement
        // goes through.
        Assert.Equal(AgentMemorySaveOutcome.Replaced, (await store.SaveAsync("m1", "shorter", "z")).Outcome);

        var folder = Path.Combine(_root.Path, "user");
        // Files written straight into the folder are read too. The quoted description comes back
        // without its quotes, and the 500-byte body is cut at the 100-byte memory budget with a
        // notice.
        File.WriteAllText(Path.Combine(folder, "long.md"), "---\nname: long\ndescription: \"big\"\n---\n" + new string('q', 500));
        // A write time an hour ahead makes long the newest file, and the list is expected to put
        // it first.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "long.md"), DateTime.UtcNow.AddHours(1));
        var outside = _repo.File("secret.md", "---\ndescription: s\n---\nsecret");
        // A symbolic link in the scope folder that points at a file outside it must be left out of
        // the list.
        File.CreateSymbolicLink(Path.Combine(folder, "linked.md"), outside);
        var memories = await store.ListAsync();
        Assert.Equal("long", memories[0].Name);
        Assert.Equal("big", memories[0].Description);
        Assert.Equal(new string('q', 100) + "\n\n[Cut at 100 bytes; the file holds more.]", memories[0].Content);
        Assert.DoesNotContain(memories, m => m.Name == "linked");
    }

    [Fact]
    public void Repository_names_use_the_main_clone_of_a_worktree()
    {
        var main = Path.Combine(_repo.Path, "main");
        var worktree = Path.Combine(_repo.Path, "wt");
        // Builds a git worktree by hand. The .git file in wt points at main/.git/worktrees/wt,
        // whose commondir of ../.. leads back to main/.git.
        Directory.CreateDirectory(Path.Combine(main, ".git", "worktrees", "wt"));
        File.WriteAllText(Path.Combine(main, ".git", "worktrees", "wt", "commondir"), "../..\n");
        Directory.CreateDirectory(Path.Combine(worktree, "deep"));
        File.WriteAllText(Path.Combine(worktree, ".git"), $"gitdir: {main}/.git/worktrees/wt\n");
        // A folder deep inside the worktree therefore names the same repository as the main clone.
        Assert.Equal(MemoryRepositoryName.For(main), MemoryRepositoryName.For(Path.Combine(worktree, "deep")));
        Assert.Equal(MemoryRepositoryName.For(_repo.Path), MemoryRepositoryName.For(Path.Combine(_repo.Path, "src")));
        // Slash, dot, space and é each become a hyphen while letters and digits stay, so /tmp/a.b
        // C1é gives -tmp-a-b-C1-.
        Assert.Equal("-tmp-a-b-C1-", MemoryRepositoryName.Sanitize("/tmp/a.b C1é"));
    }
}
