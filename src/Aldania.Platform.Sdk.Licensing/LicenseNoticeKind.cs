namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Which notice to show the user about their license.
/// </summary>
public enum LicenseNoticeKind
{
  /// <summary>
  /// None is the default value, so an unset notice shows nothing.
  /// </summary>
  None,
  RenewalPending,
  Ended,
  Revoked,
}
