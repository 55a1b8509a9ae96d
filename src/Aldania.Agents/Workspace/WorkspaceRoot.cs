/*
 * Gives an agent read, list, search, write and edit tools over a workspace, taking paths relative
 * to the root and reporting expected failures as text messages. Every path goes through FullPath
 * and then IsWithinRoot, which resolves links with RealPath and accepts the result only if it
 * equals or lies under one of the resolved roots built in the constructor. WriteFile and EditFile
 * go through ResolveForChange, which also refuses .git segments before and after link resolution,
 * and refuses dangling links. ListFiles and SearchFiles share EnumerateFiles for a sorted walk
 * that does not follow directory links, and Relative for output paths. Nothing changes after
 * construction.
 */
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.Workspace;

/// <summary>
/// File tools confined to a workspace root and any additional directories.
/// </summary>
/// <remarks>
/// Paths are checked after links are resolved, so a link cannot lead outside
/// the allowed directories. Nothing inside a .git folder is ever changed.
/// </remarks>
internal sealed class WorkspaceRoot
{
    /// <summary>
    /// Containment compares resolved paths case-sensitively, so a candidate path only matches a
    /// root when RealPath returns both in the same form.
    /// </summary>
    private const StringComparison PathComparison = StringComparison.Ordinal;
    /// <summary>
    /// Longer lines are cut in ReadFile output with a note of their real length; a 5000-character
    /// line shows its first 2000 characters.
    /// </summary>
    private const int MaxLineLength = 2000;

    /// <summary>
    /// Writes never add a byte order mark; EditFile keeps one only when the file already started
    /// with it.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Unresolved full root: relative paths are combined with it and results are made relative to
    /// it.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Link-resolved forms of the root and the additional directories, used only by IsWithinRoot.
    /// </summary>
    private readonly IReadOnlyList<string> _realRoots;

    public WorkspaceRoot(string root, IReadOnlyList<string>? additionalDirectories = null)
    {
        // Dropping a trailing separator keeps Path.Combine and GetRelativePath results the same
        // whether or not the caller passed one.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The root comes first; additional directories only widen what IsWithinRoot accepts, since
        // relative paths are still anchored at the root and reaching them needs .. or an absolute
        // path.
        _realRoots =
        [
            .. (additionalDirectories ?? Array.Empty<string>())
                .Prepend(_root)
                .Select(directory => Path.TrimEndingDirectorySeparator(
                    RealPath.Resolve(Path.GetFullPath(directory)))),
        ];
    }

    public string Root => _root;

    [Description("Reads a text file in the workspace and returns its lines prefixed with line numbers.")]
    public string ReadFile(
        [Description("File path, relative to the workspace root.")] string path,
        [Description("First line to read, starting at 1.")] int? offset = null,
        [Description("Number of lines to read, at most 2000.")] int? limit = null)
    {
        // Null means the resolved path is outside every allowed directory or could not be
        // resolved.
        var full = Resolve(path);
        if (full is null)
            return Outside(path);
        if (!File.Exists(full))
            return path + " does not exist or is not a file.";

        try
        {
            // A NUL byte in the first 8192 bytes marks the file as binary.
            return IsBinary(full)
                ? path + " looks like a binary file and cannot be read as text."
                : ReadLines(path, full, offset, limit);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return path + " cannot be read: " + ex.Message;
        }
    }

    private static string ReadLines(string path, string full, int? offset, int? limit)
    {
        var first = Math.Max(1, offset ?? 1);
        var count = Math.Clamp(limit ?? AgentWorkspaceTools.MaxReadLines, 1, AgentWorkspaceTools.MaxReadLines);
        var builder = new StringBuilder();
        var lineNumber = 0;
        var read = 0;
        var bytes = 0;
        var cut = false;

        // Lines are streamed, so those before the offset are counted and skipped without being
        // kept.
        foreach (var line in File.ReadLines(full))
        {
            lineNumber++;
            if (lineNumber < first)
                continue;

            var entry = line.Length <= MaxLineLength
                ? $"{lineNumber}\t{line}\n"
                : $"{lineNumber}\t{line.Substring(0, MaxLineLength)} [line shortened from {line.Length} characters]\n";
            // The byte budget counts the whole entry in UTF-8, number prefix and newline included.
            var size = Encoding.UTF8.GetByteCount(entry);
            if (read == count || bytes + size > AgentWorkspaceTools.MaxReadBytes)
            {
                cut = true;
                break;
            }

            builder.Append(entry);
            bytes += size;
            read++;
        }

        // No lines read and no cut means the offset is past the end, e.g. offset 10 on a 3-line
        // file reports it has only 3 lines.
        if (cut)
            builder.Append($"[Cut at line {first + read - 1}; call read_file with offset {first + read} to read on.]");
        else if (read == 0)
            return lineNumber != 0 ? $"{path} has only {lineNumber} lines." : path + " is empty.";

        return builder.ToString();
    }

    [Description("Lists files in the workspace as paths relative to the root. Skips .git.")]
    public string ListFiles(
        [Description("Directory to list, relative to the workspace root. Defaults to the root.")] string? path = null,
        [Description("Glob over paths relative to the root, such as src/**/*.cs.")] string? pattern = null)
    {
        var full = Resolve(path);
        if (full is null)
            return Outside(path);
        if (!Directory.Exists(full))
            return path + " does not exist or is not a directory.";

        var glob = pattern is null ? null : WorkspaceGlob.ToRegex(pattern);
        var entries = new List<string>();
        foreach (var file in EnumerateFiles(full))
        {
            var relative = Relative(file);
            if (glob is not null && !glob.IsMatch(relative))
                continue;

            // Checking before adding caps the list at MaxListEntries paths plus one note line.
            if (entries.Count == AgentWorkspaceTools.MaxListEntries)
            {
                entries.Add("[Stopped at 500 entries; narrow the path or pattern.]");
                break;
            }
            entries.Add(relative);
        }

        return entries.Count != 0 ? string.Join('\n', entries) : "No files match.";
    }

    [Description("Searches text files in the workspace with a .NET regular expression and returns file:line: text for each matching line.")]
    public string SearchFiles(
        [Description(".NET regular expression to match against each line.")] string regex,
        [Description("File or directory to search, relative to the workspace root. Defaults to the root.")] string? path = null,
        [Description("Glob over paths relative to the root, such as **/*.cs.")] string? pattern = null)
    {
        Regex search;
        try
        {
            // The timeout bounds each IsMatch call; a timeout ends the whole search and returns
            // the matches found so far with a note.
            search = new Regex(regex, RegexOptions.CultureInvariant, AgentWorkspaceTools.RegexTimeout);
        }
        catch (ArgumentException ex)
        {
            return "Invalid regex: " + ex.Message;
        }

        var full = Resolve(path);
        if (full is null)
            return Outside(path);

        // The path may name a single file or a directory; the glob still applies to a single file.
        IEnumerable<string>? files = File.Exists(full)
            ? new[] { full }
            : Directory.Exists(full) ? EnumerateFiles(full) : null;
        if (files is null)
            return path + " does not exist.";

        var glob = pattern is null ? null : WorkspaceGlob.ToRegex(pattern);
        var results = new List<string>();
        foreach (var file in files)
        {
            var relative = Relative(file);
            if (glob is not null && !glob.IsMatch(relative))
                continue;

            IEnumerable<string> lines;
            try
            {
                // Files over MaxSearchFileBytes, binary files and unreadable files are skipped
                // without a message.
                lines = IsSearchable(file) ? File.ReadAllLines(file) : Array.Empty<string>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            var lineNumber = 0;
            foreach (var line in lines)
            {
                lineNumber++;
                try
                {
                    if (!search.IsMatch(line))
                        continue;
                }
                catch (RegexMatchTimeoutException)
                {
                    results.Add("[The regex timed out on " + relative + "; simplify it.]");
                    return string.Join('\n', results);
                }

                // Checking before adding caps results at MaxMatches lines plus one note.
                if (results.Count == AgentWorkspaceTools.MaxMatches)
                {
                    results.Add("[Stopped at 200 matches; narrow the regex, path or pattern.]");
                    return string.Join('\n', results);
                }
                // Each match line is trimmed and cut to 300 characters with an ellipsis.
                results.Add($"{relative}:{lineNumber}: {Shorten(line.Trim())}");
            }
        }

        return results.Count != 0 ? string.Join('\n', results) : "No matches.";
    }

    [Description("Creates a file or replaces its whole content. Parent folders are created. Use edit_file to change part of an existing file.")]
    public string WriteFile(
        [Description("File path, relative to the working directory.")] string path,
        [Description("The full new content of the file.")] string content)
    {
        var full = ResolveForChange(path, out var refusal);
        if (full is null)
            return refusal;
        if (Directory.Exists(full))
            return path + " is a directory.";

        // A null content creates or empties the file.
        content ??= string.Empty;
        // The limit is measured in the UTF-8 bytes that are actually written.
        if (Utf8NoBom.GetByteCount(content) > AgentWorkspaceTools.MaxWriteBytes)
            return $"{path} was not written: the content is larger than 1024 KB.";

        try
        {
            var existed = File.Exists(full);
            // Missing parent folders are created first; existing ones are left as they are.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content, Utf8NoBom);
            // A last line without a newline still counts: "a\nb" and "a\nb\n" both give 2 lines,
            // "" gives 0.
            var lines = CountLines(content);
            return $"{(existed ? "Replaced" : "Created")} {path} ({lines} line{(lines == 1 ? string.Empty : "s")}).";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return path + " cannot be written: " + ex.Message;
        }
    }

    [Description("Replaces an exact string in a file. Fails when oldString is missing, or appears more than once unless replaceAll is true.")]
    public string EditFile(
        [Description("File path, relative to the working directory.")] string path,
        [Description("The exact text to replace, including whitespace and indentation.")] string oldString,
        [Description("The text to put in its place.")] string newString,
        [Description("Replace every occurrence instead of exactly one.")] bool replaceAll = false)
    {
        var full = ResolveForChange(path, out var refusal);
        if (full is null)
            return refusal;
        if (!File.Exists(full))
            return path + " does not exist or is not a file.";
        // An empty oldString would match at every position, so it is refused.
        if (string.IsNullOrEmpty(oldString))
            return "oldString is empty; use write_file to create a file or replace all of one.";

        newString ??= string.Empty;
        if (oldString == newString)
            return "oldString and newString are the same, so nothing would change.";

        try
        {
            // Size is checked on disk before the whole file is read into memory.
            if (new FileInfo(full).Length > 1048576L)
                return $"{path} is larger than 1024 KB and cannot be edited with this tool.";
            if (IsBinary(full))
                return path + " looks like a binary file and cannot be edited as text.";

            var bytes = File.ReadAllBytes(full);
            // A UTF-8 byte order mark is set aside and written back unchanged, so editing neither
            // adds nor drops it.
            var preambleLength = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble)
                ? Encoding.UTF8.Preamble.Length
                : 0;
            var text = Encoding.UTF8.GetString(bytes, preambleLength, bytes.Length - preambleLength);

            // Text written with LF line endings still matches a file that uses CRLF.
            var (find, replace) =
                text.Contains(oldString, StringComparison.Ordinal) || !text.Contains("\r\n", StringComparison.Ordinal)
                    ? (oldString, newString)
                    : (ToCrLf(oldString), ToCrLf(newString));

            // Counts use the possibly converted strings: in a CRLF file, an oldString "a\nb" that
            // is not found literally is searched as "a\r\nb".
            var count = CountOccurrences(text, find);
            if (count == 0)
                return "oldString was not found in " + path + ". Read the file again and copy the text exactly.";
            // Several matches without replaceAll change nothing, so an ambiguous edit never lands
            // in the wrong place.
            if (count > 1 && !replaceAll)
                return $"oldString appears {count} times in {path}. Add surrounding lines to make it unique, or set replaceAll.";

            var updated = replaceAll
                ? text.Replace(find, replace, StringComparison.Ordinal)
                : ReplaceFirst(text, find, replace);
            // The new file is the original preamble bytes followed by the edited text encoded
            // without a BOM.
            byte[] updatedBytes = [.. bytes.AsSpan(0, preambleLength), .. Utf8NoBom.GetBytes(updated)];
            File.WriteAllBytes(full, updatedBytes);
            return $"Edited {path}: {count} replacement{(count == 1 ? string.Empty : "s")}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return path + " cannot be edited: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs the same checks as WriteFile and EditFile without touching any file; path errors raised
    /// while resolving give false.
    /// </summary>
    public bool CanChange(string path)
    {
        try
        {
            return ResolveForChange(path, out _) is not null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private string? ResolveForChange(string? path, out string refusal)
    {
        refusal = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            refusal = "A file path is required.";
            return null;
        }

        // Checking the unresolved path first refuses a .git segment written in the path even when
        // a link would lead elsewhere.
        if (HasGitSegment(FullPath(path)))
        {
            refusal = InsideGit(path);
            return null;
        }

        var full = Resolve(path, out var realPath);
        if (full is null)
        {
            refusal = Outside(path);
            return null;
        }

        // Checking the resolved path as well refuses a link that leads into a .git folder.
        if (HasGitSegment(realPath))
        {
            refusal = InsideGit(path);
            return null;
        }

        try
        {
            var info = new FileInfo(full);
            // The link is followed to its final target; a link whose target is missing is refused.
            if (info.LinkTarget is not null)
            {
                var target = info.ResolveLinkTarget(true);
                if (target is null || !target.Exists)
                {
                    refusal = path + " is a link to something that does not exist.";
                    return null;
                }
            }
        }
        catch (IOException)
        {
            refusal = path + " is a link that cannot be followed.";
            return null;
        }

        return full;
    }

    private static bool HasGitSegment(string full) =>
        full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(segment => IsGitFolderName(segment, OperatingSystem.IsWindows()));

    /// <summary>
    /// Names are compared ignoring case on every platform.
    /// </summary>
    internal static bool IsGitFolderName(string segment, bool windows)
    {
        if (!windows)
            return segment.Equals(".git", StringComparison.OrdinalIgnoreCase);

        // Windows ignores trailing dots and spaces, reads a stream name after
        // a colon, and may give .git a short name.
        var colon = segment.IndexOf(':');
        // Example: ".git. " and ".git:stream" both reduce to ".git", and "GIT~1" matches the
        // short-name form.
        var name = (colon < 0 ? segment : segment.Substring(0, colon)).TrimEnd(' ', '.');
        return name.Equals(".git", StringComparison.OrdinalIgnoreCase)
            || name.Equals("git~1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Existing CRLF pairs are collapsed first, so "a\r\nb\nc" becomes "a\r\nb\r\nc" without
    /// doubling any \r.
    /// </summary>
    private static string ToCrLf(string value) =>
        value.Replace("\r\n", "\n").Replace("\n", "\r\n");

    private static int CountLines(string content) =>
        content.Length == 0
            ? 0
            : content.Count(character => character == '\n') + (content.EndsWith('\n') ? 0 : 1);

    /// <summary>
    /// Matches do not overlap: "aa" occurs once in "aaa", which agrees with how Replace and
    /// ReplaceFirst act.
    /// </summary>
    private static int CountOccurrences(string text, string value)
    {
        var count = 0;
        for (var index = text.IndexOf(value, StringComparison.Ordinal);
             index >= 0;
             index = text.IndexOf(value, index + value.Length, StringComparison.Ordinal))
            count++;
        return count;
    }

    /// <summary>
    /// Called only after at least one occurrence was counted, so the index is never -1.
    /// </summary>
    private static string ReplaceFirst(string text, string find, string replace)
    {
        var index = text.IndexOf(find, StringComparison.Ordinal);
        return string.Concat(text.AsSpan(0, index), replace.AsSpan(), text.AsSpan(index + find.Length));
    }

    private string? Resolve(string? path) => Resolve(path, out _);

    private string? Resolve(string? path, out string realPath)
    {
        var full = FullPath(path);
        return IsWithinRoot(full, out realPath) ? full : null;
    }

    /// <summary>
    /// A blank path means the root; Path.Combine returns an absolute path unchanged, which then
    /// still has to pass the root check.
    /// </summary>
    private string FullPath(string? path) =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? _root : Path.Combine(_root, path));

    /// <summary>
    /// A path that RealPath cannot resolve counts as outside; a root matches only exactly or as a
    /// prefix followed by a separator, so /work/app-old is not under /work/app.
    /// </summary>
    private bool IsWithinRoot(string path, out string realPath)
    {
        if (!RealPath.TryResolve(path, out realPath))
            return false;

        var trimmed = Path.TrimEndingDirectorySeparator(realPath);
        return _realRoots.Any(root =>
            string.Equals(trimmed, root, PathComparison)
            || trimmed.StartsWith(root + Path.DirectorySeparatorChar, PathComparison));
    }

    private IEnumerable<string> EnumerateFiles(string directory)
    {
        // An explicit stack walks the tree without recursion; the final list is sorted ordinally
        // by full path, so output order does not depend on walk order.
        var pending = new Stack<string>();
        pending.Push(directory);
        var files = new List<string>();

        while (pending.TryPop(out var current))
        {
            List<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(current).Order(StringComparer.Ordinal).ToList();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                continue;
            }

            foreach (var entry in entries)
            {
                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(entry);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    continue;
                }

                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    // Only directories named exactly .git are skipped here, and directory links
                    // are never entered.
                    if (Path.GetFileName(entry) != ".git" && !IsLink(entry, attributes))
                        pending.Push(entry);
                }
                else if (IsWithinRoot(entry, out _))
                {
                    files.Add(entry);
                }
            }
        }

        return files.Order(StringComparer.Ordinal);
    }

    /// <summary>
    /// On Windows a directory counts as a link only when it has a link target; elsewhere any
    /// reparse point counts.
    /// </summary>
    private static bool IsLink(string directory, FileAttributes attributes) =>
        OperatingSystem.IsWindows()
            ? new DirectoryInfo(directory).LinkTarget is not null
            : attributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// Files outside the root, as from additional directories, keep their full path; backslashes
    /// become forward slashes so globs match on Windows too.
    /// </summary>
    private string Relative(string full)
    {
        var relative = Path.GetRelativePath(_root, full);
        var outside = relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        return (outside ? full : relative).Replace('\\', '/');
    }

    private static bool IsSearchable(string file) =>
        new FileInfo(file).Length <= AgentWorkspaceTools.MaxSearchFileBytes && !IsBinary(file);

    /// <summary>
    /// Only the first 8192 bytes are read; an empty file is not binary.
    /// </summary>
    private static bool IsBinary(string file)
    {
        Span<byte> buffer = stackalloc byte[8192];
        using var stream = File.OpenRead(file);
        var read = stream.Read(buffer);
        return buffer.Slice(0, read).Contains((byte)0);
    }

    private static string Shorten(string line) =>
        line.Length > 300 ? line.Substring(0, 300) + "..." : line;

    private static string Outside(string? path) => path + " is outside the workspace.";

    private static string InsideGit(string path) =>
        path + " is inside a .git folder, which this tool does not change.";
}
