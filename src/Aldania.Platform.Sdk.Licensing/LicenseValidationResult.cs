namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// What a token resolved to. <see cref="Standing"/> is <see cref="LicenseStanding.None"/> unless the
/// token is valid; <see cref="SubscriptionEnd"/> is set for account-paid tokens.
/// </summary>
public sealed record LicenseValidationResult(
    LicenseStatus Status,
    LicenseStanding Standing = LicenseStanding.None,
    DateTime? SubscriptionEnd = null);
