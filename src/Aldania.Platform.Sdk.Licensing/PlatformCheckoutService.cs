/*
 * Sends the three checkout calls to the shared licensing API through the named Platform client,
 * and keeps no state besides the injected factory and product. Each method opens its own client,
 * sends the request, throws HttpRequestException on a non-success status, and only then reads the
 * JSON body into its response type.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Speaks the shared checkout endpoints under <c>licensing/license/</c>.
/// Nothing in the URL or the DTOs is product-specific; the product is
/// identified by <see cref="LicenseProduct.Slug"/>.
/// </summary>
public class PlatformCheckoutService : ICheckoutService
{
  private readonly IHttpClientFactory _httpClientFactory;
  private readonly LicenseProduct _product;

  public PlatformCheckoutService(IHttpClientFactory httpClientFactory, LicenseProduct product)
  {
    _httpClientFactory = httpClientFactory;
    _product = product;
  }

  public async Task<CreateCheckoutResponse> CreateCheckoutSessionAsync(
    string email,
    string billingInterval,
    CancellationToken ct = default)
  {
    using var client = PlatformHttp.CreateClient(_httpClientFactory);
    // The product's assembly name and slug come from the registered LicenseProduct; only the email
    // and the billing interval change from call to call.
    var request = new CreateCheckoutRequest(email, _product.AssemblyName, _product.Slug, billingInterval);
    var response = await client.PostAsJsonAsync("licensing/license/create-checkout-session", request, ct);
    response.EnsureSuccessStatusCode();
    return await response.Content.ReadFromJsonAsync<CreateCheckoutResponse>(ct);
  }

  public async Task<VerifyCheckoutResponse> VerifyCheckoutAsync(string sessionId, CancellationToken ct = default)
  {
    using var client = PlatformHttp.CreateClient(_httpClientFactory);
    // The session id goes into the path, so this is the one call here with no request body.
    var response = await client.GetAsync($"licensing/license/verify-checkout/{sessionId}", ct);
    response.EnsureSuccessStatusCode();
    return await response.Content.ReadFromJsonAsync<VerifyCheckoutResponse>(ct);
  }

  public async Task<FulfillCheckoutResponse> FulfillCheckoutAsync(string sessionId, CancellationToken ct = default)
  {
    using var client = PlatformHttp.CreateClient(_httpClientFactory);
    var request = new FulfillCheckoutRequest(sessionId);
    // Here the same session id is sent in a JSON body rather than in the path.
    var response = await client.PostAsJsonAsync("licensing/license/fulfill-checkout", request, ct);
    response.EnsureSuccessStatusCode();
    return await response.Content.ReadFromJsonAsync<FulfillCheckoutResponse>(ct);
  }
}
