/*
 * Posts a stored token, tagged with the registered product's slug, to the shared refresh endpoint
 * and returns the parsed reply, using the same named Platform client as checkout.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Rotates a stored token through the shared endpoint at
/// <c>licensing/license/token/refresh</c>.
/// </summary>
public class PlatformLicenseRefreshService : ILicenseRefreshService
{
  private readonly IHttpClientFactory _httpClientFactory;
  private readonly LicenseProduct _product;

  public PlatformLicenseRefreshService(IHttpClientFactory httpClientFactory, LicenseProduct product)
  {
    _httpClientFactory = httpClientFactory;
    _product = product;
  }

  public async Task<LicenseRefreshResponse> RefreshAsync(string signedToken, CancellationToken ct = default)
  {
    using var client = PlatformHttp.CreateClient(_httpClientFactory);
    var request = new LicenseRefreshRequest(signedToken, _product.Slug);
    var response = await client.PostAsJsonAsync("licensing/license/token/refresh", request, ct);
    // A non-success status throws HttpRequestException before the body is read, so any returned
    // response came from a success status.
    response.EnsureSuccessStatusCode();
    return await response.Content.ReadFromJsonAsync<LicenseRefreshResponse>(ct);
  }
}
