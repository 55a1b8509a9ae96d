/*
 * Tests the agent workspace tools end to end on real temporary folders: a main root with a few
 * text files, a second allowed root, and an outside folder that a symlink in the main root points
 * into. Each test calls a tool by name through Call and checks only the returned text and the
 * bytes left on disk. Together they pin the tools' path confinement, the refusal to write under
 * any .git folder, line-numbered paging in read_file, glob and regex filtering, and edits that
 * preserve a file's BOM and CRLF line endings.
 */
using Aldania.Agents.Workspace;
using Microsoft.Extensions.AI;

namespace Aldania.Agents.Tests;

public sealed class WorkspaceToolsTests : IDisposable
{
    /// <summary>
    /// Main workspace root. The constructor fills it with files for the read, list and search
    /// tests.
    /// </summary>
    readonly TempDir _dir = new();
    /// <summary>
    /// Second allowed root, passed as an extra root so that writes there are accepted.
    /// </summary>
    readonly TempDir _extra = new();
    /// <summary>
    /// Lies outside both roots. It holds a file whose text also matches "needle", so any leak
    /// through the symlink would show up in results.
    /// </summary>
    readonly TempDir _outside = new();
    readonly IReadOnlyList<AIFunction> _tools;

    public WorkspaceToolsTests()
    {
        _dir.File("a.txt", "alpha\nneedle here\ngamma\n");
        _dir.File("src/b.cs", "class B {}\n");
        _dir.File("src/x/c.cs", "class C { // needle\n}\n");
        _dir.File(".git/config", "needle\n");
        _outside.File("secret.txt", "needle secret\n");
        // link.txt sits inside the root but points outside it, so a path check made before links
        // are resolved would let it through.
        File.CreateSymbolicLink(Path.Combine(_dir.Path, "link.txt"), Path.Combine(_outside.Path, "secret.txt"));
        _tools = AgentWorkspaceTools.Create(_dir.Path, [_extra.Path]);
    }

    public void Dispose() { _dir.Dispose(); _extra.Dispose(); _outside.Dispose(); }

    /// <summary>
    /// Builds AIFunctionArguments from key/value pairs, picks the single tool with the given name
    /// (a missing or duplicated name throws), and turns a null result into an empty string.
    /// </summary>
    async Task<string> Call(string name, params (string Key, object? Value)[] args)
    {
        var arguments = new AIFunctionArguments();
        foreach (var (key, value) in args) arguments[key] = value;
        return (await _tools.Single(t => t.Name == name).InvokeAsync(arguments))?.ToString() ?? "";
    }

    [Fact]
    public async Task Paths_stay_inside_the_roots_after_links_are_resolved()
    {
        Assert.EndsWith("is outside the workspace.", await Call("read_file", ("path", "../x.txt")));
        // The path text is inside the root, but it resolves through the symlink to the outside
        // file, so it must be refused.
        Assert.EndsWith("is outside the workspace.", await Call("read_file", ("path", "link.txt")));
        Assert.EndsWith("is outside the workspace.", await Call("write_file", ("path", Path.Combine(_outside.Path, "n.txt")), ("content", "x")));
        Assert.EndsWith("is outside the workspace.", await Call("list_files", ("path", _outside.Path)));
        // search_files does not report secret.txt through link.txt, even though that file's text
        // matches.
        Assert.Equal("No matches.", await Call("search_files", ("regex", "secret")));
        Assert.StartsWith("Created", await Call("write_file", ("path", Path.Combine(_extra.Path, "e.txt")), ("content", "x")));
        // The .git check ignores case and applies at any depth, not just at the root.
        foreach (var path in new[] { ".git/config", ".GIT/new", "src/.git/x" })
            Assert.EndsWith("inside a .git folder, which this tool does not change.", await Call("write_file", ("path", path), ("content", "x")));
        // The refused write left the existing .git/config unchanged.
        Assert.Equal("needle\n", File.ReadAllText(Path.Combine(_dir.Path, ".git/config")));
    }

    [Fact]
    public async Task Read_file_numbers_lines_pages_and_refuses_binary()
    {
        // Lines are numbered from 1, with a tab before each line's text.
        Assert.Equal("1\talpha\n2\tneedle here\n3\tgamma\n", await Call("read_file", ("path", "a.txt")));
        Assert.Equal("2\tneedle here\n[Cut at line 2; call read_file with offset 3 to read on.]",
            await Call("read_file", ("path", "a.txt"), ("offset", 2), ("limit", 1)));
        // An offset past the last line gets a message that states the line count, not empty
        // output.
        Assert.Equal("a.txt has only 3 lines.", await Call("read_file", ("path", "a.txt"), ("offset", 9)));
        // The NUL bytes in this content lead read_file to treat it as binary.
        File.WriteAllBytes(Path.Combine(_dir.Path, "bin.dat"), [1, 0, 2, 0]);
        Assert.EndsWith("looks like a binary file and cannot be read as text.", await Call("read_file", ("path", "bin.dat")));
    }

    [Fact]
    public async Task List_and_search_skip_git_and_filter_by_glob()
    {
        // Results are sorted and use forward slashes. The .git folder and the link to the outside
        // file are both left out.
        Assert.Equal("a.txt\nsrc/b.cs\nsrc/x/c.cs", await Call("list_files"));
        // "**" also matches zero folders, so src/b.cs matches alongside the nested src/x/c.cs.
        Assert.Equal("src/b.cs\nsrc/x/c.cs", await Call("list_files", ("pattern", "src/**/*.cs")));
        // "*" matches a single path segment and "?" a single character, so the deeper src/x/c.cs
        // is excluded.
        Assert.Equal("src/b.cs", await Call("list_files", ("pattern", "*/?.cs")));
        // A malformed glob gives the ordinary no-match reply rather than an error.
        Assert.Equal("No files match.", await Call("list_files", ("pattern", "[(")));
        // Each hit is printed as path:line: text. The match in .git/config is skipped, as is the
        // outside file.
        Assert.Equal("a.txt:2: needle here\nsrc/x/c.cs:1: class C { // needle", await Call("search_files", ("regex", "needle")));
        Assert.Equal("src/x/c.cs:1: class C { // needle", await Call("search_files", ("regex", "needle"), ("pattern", "**/*.cs")));
        Assert.StartsWith("Invalid regex:", await Call("search_files", ("regex", "(")));
    }

    [Fact]
    public async Task Write_and_edit_change_files_exactly()
    {
        // Missing parent folders are created. "one\ntwo" counts as 2 lines.
        Assert.Equal("Created new/dir/n.txt (2 lines).", await Call("write_file", ("path", "new/dir/n.txt"), ("content", "one\ntwo")));
        // A trailing newline does not add a line, so "x x\n" is reported as 1 line.
        Assert.Equal("Replaced new/dir/n.txt (1 line).", await Call("write_file", ("path", "new/dir/n.txt"), ("content", "x x\n")));
        // Without replaceAll, an oldString that occurs more than once is refused and the file is
        // left as it was.
        Assert.Equal("oldString appears 2 times in new/dir/n.txt. Add surrounding lines to make it unique, or set replaceAll.",
            await Call("edit_file", ("path", "new/dir/n.txt"), ("oldString", "x"), ("newString", "y")));
        Assert.Equal("Edited new/dir/n.txt: 2 replacements.",
            await Call("edit_file", ("path", "new/dir/n.txt"), ("oldString", "x"), ("newString", "y"), ("replaceAll", true)));
        Assert.StartsWith("oldString was not found", await Call("edit_file", ("path", "new/dir/n.txt"), ("oldString", "zz"), ("newString", "y")));

        // The file starts with a UTF-8 BOM and uses CRLF endings.
        File.WriteAllBytes(Path.Combine(_dir.Path, "crlf.txt"), [0xEF, 0xBB, 0xBF, .. "a\r\nb\r\n"u8]);
        // An oldString written with \n matches the file's \r\n line breaks.
        Assert.Equal("Edited crlf.txt: 1 replacement.", await Call("edit_file", ("path", "crlf.txt"), ("oldString", "a\nb"), ("newString", "c\nd")));
        // The edit keeps the BOM and writes CRLF endings back.
        Assert.Equal([0xEF, 0xBB, 0xBF, .. "c\r\nd\r\n"u8], File.ReadAllBytes(Path.Combine(_dir.Path, "crlf.txt")));
    }
}
