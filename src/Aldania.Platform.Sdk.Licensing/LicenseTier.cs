namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// The license tiers a token can carry.
/// </summary>
public enum LicenseTier
{
  /// <summary>Community; unlocks nothing.</summary>
  Free = 0,

  /// <summary>
  /// Explicit values; Free is zero, so a default tier unlocks nothing.
  /// </summary>
  CommercialIndividual = 1,
}
