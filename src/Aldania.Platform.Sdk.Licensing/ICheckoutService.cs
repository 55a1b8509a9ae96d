using System.Threading;
using System.Threading.Tasks;

namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Product-agnostic checkout contract. Every method resolves to the same
/// endpoints in the shared licensing API; only
/// <see cref="LicenseProduct.Slug"/> differs, and it is supplied when the
/// implementation is registered.
/// </summary>
public interface ICheckoutService
{
  /// <summary>
  /// The calls run in order: create, verify, then fulfill. Verify and fulfill take the same session
  /// id.
  /// </summary>
  Task<CreateCheckoutResponse> CreateCheckoutSessionAsync(string email, string billingInterval, CancellationToken ct = default);

  Task<VerifyCheckoutResponse> VerifyCheckoutAsync(string sessionId, CancellationToken ct = default);

  Task<FulfillCheckoutResponse> FulfillCheckoutAsync(string sessionId, CancellationToken ct = default);
}
