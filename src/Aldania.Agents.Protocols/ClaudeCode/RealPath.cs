namespace Aldania.Agents.Protocols.ClaudeCode;

/// <summary>
/// Turns an arbitrary path into the one the operating system would itself
/// treat as canonical — the same role Node's <c>fs.promises.realpath</c>
/// serves for Claude Code’s own session storage.
///
/// <para>That matters because Claude Code does <i>not</i> store a session's
/// transcript under the working directory the caller asked for: it resolves
/// the path first and encodes the result, so a root symlinked into place
/// (macOS maps <c>/tmp</c> to <c>/private/tmp</c>) lands the transcript in a
/// different directory entirely.</para>
/// </summary>
public static class RealPath
{
    // Well past any legitimate depth, and the guard against two symlinks
    // pointing at one another. An unresolvable link still has a meaningful
    // location, so this stops resolving rather than refusing the request.
    private const int MaxDepth = 40;

    /// <param name="path">The path to resolve. It need not exist.</param>
    /// <returns>
    /// <paramref name="path"/> with every symlink in it resolved. A part
    /// that cannot be examined is taken at face value.
    /// </returns>
    public static string Resolve(string path)
    {
        // Discards the reliability flag; callers that need it use TryResolve.
        TryResolve(path, out var resolved);
        return resolved;
    }

    /// <summary>
    /// As <see cref="Resolve"/>, but says whether every component could be
    /// examined — so a caller can choose how much to trust the result
    /// rather than inferring it from whether the answer <i>looks</i>
    /// resolved.
    ///
    /// <para>Because the POSIX walk rebuilds the result component by
    /// component, comparing the result against an expected path cannot tell
    /// "nothing was symlinked" from "the walk fell over partway", so the
    /// flag has to come from the walk itself.</para>
    /// </summary>
    public static bool TryResolve(string path, out string resolved)
    {
        // Relative paths are made absolute against the process's current directory, and "." and
        // ".." in the input are collapsed lexically before any link is examined.
        var full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            // Windows: resolve component by component, replacing each link
            // with its final target (see ResolveCollapsingTargets).
            resolved = ResolveCollapsingTargets(full, MaxDepth);
            // The Windows walk reports no per-component failures, so it always returns true.
            return true;
        }

        // POSIX: walk the path the way realpath(3) does. Asking the
        // filesystem for the *final* target of the whole path instead
        // fails the entire call the moment *any* component is not a link
        // — which on macOS is the norm, because /var, /tmp and /etc are
        // all symlinks and most things are not.
        var root = Path.GetPathRoot(full) ?? string.Empty;
        // examined turns false once any component couldn't be probed or exceeded the link limit;
        // degraded marks the latter.
        var examined = true;
        var degraded = false;
        resolved = root;

        foreach (var name in full[root.Length..].Split(
            Path.DirectorySeparatorChar,
            StringSplitOptions.RemoveEmptyEntries))
        {
            // After degradation, the remaining names are appended unresolved so the result still
            // covers the whole input.
            if (degraded)
            {
                resolved = Path.Combine(resolved, name);
                continue;
            }

            // Follow consumes this one name plus every component of any link targets it reaches.
            var followed = Follow(root, resolved, name, ref examined);
            if (followed is null)
            {
                degraded = true;
                examined = false;
                resolved = Path.Combine(resolved, name);
            }
            else
            {
                resolved = followed;
            }
        }

        return examined;
    }

    private static string? Follow(string root, string directory, string name, ref bool examined)
    {
        var pending = new Stack<string>();
        pending.Push(name);

        var steps = 0;
        while (pending.TryPop(out var part))
        {
            // Lexical segments are applied to the directory resolved so far.
            if (part is ".")
            {
                continue;
            }
            if (part is "..")
            {
                // ".." at the root stays at the root, because GetDirectoryName returns null there.
                directory = Path.GetDirectoryName(directory) ?? root;
                continue;
            }

            var candidate = Path.Combine(directory, part);
            var link = ReadLink(candidate, ref examined);
            if (link is null)
            {
                directory = candidate;
                continue;
            }

            // steps counts links followed within one component: links 1 to 40 are followed, and
            // reaching a 41st returns null.
            if (steps++ == MaxDepth)
            {
                return null;
            }

            // An absolute target restarts from the root; a relative one is
            // resolved against the link's own directory — which pushing the
            // target's components onto the pending stack gets right,
            // including ".." segments inside the target itself.
            if (Path.IsPathRooted(link))
            {
                directory = root;
            }

            // Components are pushed in reverse so they pop in order; "../b/c" pops "..", then "b",
            // then "c".
            var parts = link.Split(
                Path.DirectorySeparatorChar,
                StringSplitOptions.RemoveEmptyEntries);
            for (var i = parts.Length - 1; i >= 0; i--)
            {
                pending.Push(parts[i]);
            }
        }

        return directory;
    }

    // A target containing replacement characters could not be decoded
    // faithfully; following it would lead to a path that does not exist,
    // so the walk takes the link at face value and reports itself as not
    // fully examined instead.
    internal static bool IsTrustworthyTarget(string target) =>
        !target.Contains('\uFFFD');

    // Returns null for "not a link", which is the answer for all but the
    // last one or two components.
    private static string? ReadLink(string path, ref bool examined)
    {
        try
        {
            if (!File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }

            var target = new FileInfo(path).LinkTarget;
            if (target is not null && IsTrustworthyTarget(target))
            {
                return target;
            }

            // A link whose target is unreadable or untrustworthy is kept as a plain component and
            // flagged.
            examined = false;
            return null;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // The whole tail doesn't exist, so nothing under it can be a
            // link either — it is taken at face value.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // This component could not be examined. Not proof this is
            // the end of the links: realpath keeps going regardless, and
            // so does ours — stopping here would record a *shorter* path
            // than the caller asked for. The flag is what tells the caller
            // the *outcome* is less certain than a full resolution.
            examined = false;
            return null;
        }
    }

    // Windows' engine: walk the components once, replacing each one that
    // is a link with its fully resolved final target. `depth` bounds the
    // recursion through link targets.
    private static string ResolveCollapsingTargets(string path, int depth)
    {
        // depth 0 returns the full path unresolved; each recursion into a target spends one level.
        var full = Path.GetFullPath(path);
        if (depth <= 0)
        {
            return full;
        }

        var root = Path.GetPathRoot(full) ?? string.Empty;
        var resolved = root;
        foreach (var name in full[root.Length..]
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            // The component is appended before probing, so the probe sees the whole prefix
            // resolved so far.
            resolved = Path.Combine(resolved, name);

            FileSystemInfo? target;
            try
            {
                // A component that cannot be probed is taken at face value.
                target = Directory.Exists(resolved)
                    ? new DirectoryInfo(resolved).ResolveLinkTarget(returnFinalTarget: true)
                    : File.Exists(resolved)
                        ? new FileInfo(resolved).ResolveLinkTarget(returnFinalTarget: true)
                        : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                target = null;
            }

            if (target is not null)
            {
                // returnFinalTarget follows this component's link chain; recursing re-walks the
                // target so links among its own parent components are resolved as well.
                resolved = ResolveCollapsingTargets(target.FullName, depth - 1);
            }
        }

        return resolved;
    }
}
