namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// One named string for "this install has no stored license token yet",
/// instead of repeating the same literal in several places.
/// </summary>
public static class LicenseRefreshStatus
{
  /// <summary>
  /// Matched by value, so its exact spelling matters wherever it is compared.
  /// </summary>
  public const string NoToken = "no_token";
}
