namespace Aldania.Agents.Workspace;

/// <summary>
/// Reads files an agent's stores keep, never following a link out of their folders.
/// </summary>
internal static class AgentShellEnvironment
{
    /// <summary>
    /// At most <paramref name="maxBytes"/> of the file as UTF-8 and whether it was cut; null when it is missing or
    /// its real path is outside <paramref name="realRoot"/> and <paramref name="additionalRealRoots"/>. IO and
    /// permission faults are thrown.
    /// </summary>
    public static async Task<(string Text, bool Cut)?> ReadTextIfExistsAsync(
        string realRoot, string path, IReadOnlyList<string>? additionalRealRoots, int maxBytes, CancellationToken ct)
    {
        var realPath = (additionalRealRoots ?? []).Prepend(realRoot)
            .Select(root => FolderConfinement.RealPathWithin(root, path))
            .FirstOrDefault(found => found is not null);
        return realPath is null ? null : await Utf8Text.ReadHeadOrThrowAsync(realPath, maxBytes, ct);
    }
}
