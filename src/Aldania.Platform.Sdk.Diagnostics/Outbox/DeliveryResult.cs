namespace Aldania.Platform.Sdk.Diagnostics.Outbox;

/// <summary>
/// Result of a single item's delivery attempt.
/// </summary>
internal enum DeliveryResult
{
    Delivered,
    /// <summary>
    /// Retry means send again later; Rejected means the item should not be resent.
    /// </summary>
    Retry,
    Rejected
}
