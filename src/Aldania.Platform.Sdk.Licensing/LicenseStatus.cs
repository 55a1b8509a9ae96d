namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// Why a key did, or did not, unlock commercial features. The states are
/// deliberately distinct rather than a single "invalid" so the UI can tell a
/// user exactly why their key is not working.
/// </summary>
public enum LicenseStatus
{
  /// <summary>
  /// Values are explicit so reordering members never changes the numbers; zero, the default, is
  /// Valid.
  /// </summary>
  Valid = 0,

  NoKey = 1,

  InvalidFormat = 2,

  InvalidSignature = 3,

  AssemblyMismatch = 4,

  ProductMismatch = 5,

  /// <summary>The key is genuine but does not cover the running version.</summary>
  VersionNotCovered = 6,

  /// <summary>The key signed correctly but declares no permission to unlock.</summary>
  NotCommercial = 7,
}
