namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Validates and resolves signed license tokens for one product.
/// </summary>
public interface ILicenseKeyValidator
{
  /// <summary>
  /// Resolves a token to a full result.
  /// </summary>
  LicenseValidationResult Validate(string token);
}
