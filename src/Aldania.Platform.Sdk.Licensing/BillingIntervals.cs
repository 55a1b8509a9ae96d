namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// The billing intervals the platform API accepts.
/// </summary>
public static class BillingIntervals
{
  /// <summary>
  /// Sent verbatim as billingInterval, so the lowercase spelling must match what the API accepts.
  /// </summary>
  public const string Monthly = "monthly";
  public const string Yearly = "yearly";
}
