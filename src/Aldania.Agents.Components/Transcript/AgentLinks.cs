namespace Aldania.Agents.Components.Transcript;

/// <summary>
/// Encodes URLs from the transcript as an app-relative route carrying the
/// full URL in its query string, so a host's router can recognise the
/// navigation and open the target itself.
/// </summary>
public static class AgentLinks
{
    /// <summary>
    /// The route path every host claims in its router.
    /// </summary>
    public const string Path = "agent-link";

    /// <summary>
    /// Encodes "open this URL" as a relative path for a router link.
    /// The URL is escaped as it stands, without any other change.
    /// </summary>
    internal static string ToHref(string url)
        => $"{Path}?url={Uri.EscapeDataString(url)}";

    /// <summary>
    /// The inverse of <see cref="ToHref"/>, for a host's location-changed
    /// handler.  True when <paramref name="baseRelativeLocation"/> is an
    /// AgentLink navigation and carries a target.
    /// </summary>
    public static bool TryGetUrl(string baseRelativeLocation, out string url)
    {
        url = string.Empty;

        var query = baseRelativeLocation.IndexOf('?');
        // Only an exact "agent-link" path before the '?' matches; a leading slash or trailing
        // segment is not recognised.
        if (query < 0 || baseRelativeLocation[..query] != Path)
        {
            return false;
        }

        var parameters = baseRelativeLocation[(query + 1)..];
        // A '#' fragment is dropped before splitting, so it cannot leak into the decoded URL.
        var fragment = parameters.IndexOf('#');
        if (fragment >= 0)
        {
            parameters = parameters[..fragment];
        }

        // The first "url" key decides the result; later duplicates are never read.
        foreach (var parameter in parameters.Split(
                     '&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = parameter.IndexOf('=');
            var key = equals < 0 ? parameter : parameter[..equals];
            if (key != "url")
            {
                continue; // Unknown parameters are ignored, not fatal.
            }

            var raw = equals < 0 ? string.Empty : parameter[(equals + 1)..];
            // "url=" or a bare "url" counts as carrying no target and fails at once, without
            // looking for a later url parameter.
            if (raw.Length == 0)
            {
                return false;
            }

            // Single unescape is the inverse of EscapeDataString in ToHref, e.g.
            // "agent-link?url=a%3Fb" gives "a?b".
            url = Uri.UnescapeDataString(raw);
            return true;
        }

        return false;
    }
}
