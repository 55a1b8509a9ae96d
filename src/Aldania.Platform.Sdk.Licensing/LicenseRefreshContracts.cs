namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Body sent to renew a stored token.
/// </summary>
public record LicenseRefreshRequest(
    string Token,
    string ProductSlug);

public record LicenseRefreshResponse(
    string? Token,
    string Status);
