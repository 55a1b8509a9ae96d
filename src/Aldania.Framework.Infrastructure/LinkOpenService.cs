using System.Diagnostics;

namespace Aldania.Framework.Infrastructure;

/// <summary>
/// Opens http, https and mailto links with the operating system's handler (the default browser or
/// mail program). Any other target is refused with an exception; the caller logs it.
/// </summary>
public sealed class LinkOpenService : ILinkOpenService
{
    public Task OpenLinkAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
        {
            throw new ArgumentException($"Not an http, https or mailto link: {url}", nameof(url));
        }

        using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
