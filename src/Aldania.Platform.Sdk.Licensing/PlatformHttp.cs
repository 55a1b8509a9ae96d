using System.Net.Http;

namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Resolves the host's registered "Platform" HTTP client. Keeping the name in
/// one place means checkout and refresh always use the same client.
/// </summary>
internal static class PlatformHttp
{
  /// <summary>
  /// Must match the name the host configures; an unconfigured name gives a client without
  /// BaseAddress.
  /// </summary>
  private const string ClientName = "Platform";

  internal static HttpClient CreateClient(IHttpClientFactory factory)
  {
    var client = factory.CreateClient(ClientName);

    // Without an address a relative-URI request would fail later with a less
    // helpful error. Failing here says what actually went wrong.
    if (client.BaseAddress is null)
    {
      // The caller never receives this client, so it is disposed here.
      client.Dispose();
      throw new System.InvalidOperationException(
        "The Platform HTTP client has no address. Call AddPlatformDiagnostics " +
        "before AddPlatformLicensing.");
    }

    return client;
  }
}
