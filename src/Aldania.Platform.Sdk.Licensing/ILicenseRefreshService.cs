using System.Threading;
using System.Threading.Tasks;

namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Renews a stored token through the shared licensing API.
/// </summary>
public interface ILicenseRefreshService
{
  /// <summary>
  /// Sends the whole stored token. PlatformLicenseRefreshService throws on any non-success status.
  /// </summary>
  Task<LicenseRefreshResponse> RefreshAsync(string signedToken, CancellationToken ct = default);
}
