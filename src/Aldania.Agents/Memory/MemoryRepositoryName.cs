using System.Buffers;

using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.Memory;

/// <summary>
/// Names a repository folder from its working directory: an absolute path
/// the agent is attached to, resolved for the files it holds so a working
/// directory reaching a project through a link keys the repository it
/// reaches, then rendered into a folder name by replacing every character
/// that is not a letter or a digit with <c>-</c>.
/// </summary>
internal static class MemoryRepositoryName
{
    const string GitDirPrefix = "gitdir:";
    const int MaxFileBytes = 4096;

    /// <summary>
    /// The folder name for a working directory.
    /// </summary>
    public static string For(string workingDirectory) =>
        Sanitize(RealPath.Resolve(
            RepositoryRoot(RealPath.Resolve(workingDirectory))));

    /// <summary>
    /// The folder a repository's work lives in: the nearest folder holding
    /// a <c>.git</c> folder, or, for a git worktree, the main clone its
    /// <c>.git</c> file leads to, else the worktree's own folder. With no
    /// repository above it, the folder itself.
    /// </summary>
    internal static string RepositoryRoot(string folder)
    {
        // Trimming the trailing separator makes the fallback return match across inputs like
        // "a/b/" and "a/b".
        var directory = Path.TrimEndingDirectorySeparator(folder);
        for (var current = new DirectoryInfo(directory); current is not null;
            current = current.Parent)
        {
            var walked = Path.Combine(current.FullName, ".git");
            if (Directory.Exists(walked))
            {
                return current.FullName;
            }
            // A .git file marks a worktree or a submodule; when its chain cannot be followed, the
            // folder holding it becomes the repository.
            if (File.Exists(walked))
            {
                return MainClone(current.FullName, walked) ?? current.FullName;
            }
        }
        return directory;
    }

    /// <summary>
    /// The main clone behind a worktree's <c>.git</c> file, found through
    /// the <c>commondir</c> file in the directory it points to. Null when
    /// any step of that chain is missing or unreadable.
    /// </summary>
    static string? MainClone(string folder, string gitFile)
    {
        try
        {
            var line = ReadHead(gitFile).Split('\n', 2)[0].TrimEnd('\r');
            if (!line.StartsWith(GitDirPrefix, StringComparison.Ordinal))
            {
                return null;
            }
            var pointer = line[GitDirPrefix.Length..].Trim();
            if (pointer.Length == 0)
            {
                return null;
            }
            // The gitdir may be relative, so it is resolved against the folder holding the .git
            // file.
            var own = Path.GetFullPath(pointer, folder);

            var commondir = Path.Combine(own, "commondir");
            if (!File.Exists(commondir))
            {
                return null;
            }
            var stated = ReadHead(commondir).Trim();
            if (stated.Length == 0)
            {
                return null;
            }
            // commondir is resolved relative to the worktree's own git directory.
            var common = Path.GetFullPath(stated, own);

            common = Path.TrimEndingDirectorySeparator(common);
            // The main clone's common directory is usually its .git folder, so its parent is the
            // clone. For a bare repository, the common directory itself is used.
            return string.Equals(Path.GetFileName(common), ".git",
                    StringComparison.Ordinal)
                ? Path.GetDirectoryName(common)
                : common;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    static string ReadHead(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var head = new byte[MaxFileBytes];
        // At most 4096 bytes are read; only the first line or a short path is needed, so an
        // oversized file cannot inflate memory use.
        var count = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        return System.Text.Encoding.UTF8.GetString(head, 0, count);
    }

    /// <summary>
    /// Keeps the string's length, so different paths can yield the same name: "a/b" and "a-b" both
    /// give "a-b".
    /// </summary>
    internal static string Sanitize(string path) => string.Create(path.Length, path,
        static (span, source) =>
        {
            // ASCII only, not char.IsLetterOrDigit: that classifies a digit-
            // shaped character from another script as a digit, and this name
            // is a folder on disk.
            for (var index = 0; index < source.Length; index++)
            {
                span[index] = char.IsAsciiLetterOrDigit(source[index])
                    ? source[index]
                    : '-';
            }
        });
}
