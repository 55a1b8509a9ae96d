namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// The state a commercial license has moved into once a real account, a
/// grace window, or a permanent fallback is involved.
/// </summary>
public enum LicenseStanding
{
  /// <summary>Per-version tokens, which have no standing at all.</summary>
  None,

  /// <summary>Account-paid, not past its own expiry.</summary>
  Active,

  /// <summary>Account-paid, past expiry but inside the grace window.</summary>
  Grace,

  /// <summary>
  /// Past grace, with a version still unlocked by the fallback. It still
  /// reports <see cref="LicenseStatus.Valid"/>; this is how that read is kept
  /// distinguishable from a full commercial license for the UI.
  /// </summary>
  Fallback,
}
