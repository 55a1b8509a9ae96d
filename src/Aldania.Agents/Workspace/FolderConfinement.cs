using Aldania.Agents.Protocols.ClaudeCode;

namespace Aldania.Agents.Workspace;

/// <summary>
/// Keeps reads inside a folder once links are resolved.
/// </summary>
internal static class FolderConfinement
{
    /// <summary>The folder with every link resolved and no trailing separator; it need not exist.</summary>
    public static string RealRoot(string folder) =>
        Path.TrimEndingDirectorySeparator(RealPath.Resolve(Path.GetFullPath(folder)));

    /// <summary>The real path of <paramref name="path"/>, or null when it resolves outside <paramref name="realRoot"/>.</summary>
    public static string? RealPathWithin(string realRoot, string path)
    {
        if (!RealPath.TryResolve(path, out var realPath))
        {
            return null;
        }

        var trimmed = Path.TrimEndingDirectorySeparator(realPath);
        // The separator keeps a sibling such as /work2 out of /work.
        return string.Equals(trimmed, realRoot, StringComparison.Ordinal)
            || trimmed.StartsWith(realRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? realPath
            : null;
    }
}
