/*
 * Plain records carry the request and response data for creating, verifying and fulfilling a
 * checkout, as positional string fields with no validation of their own.
 */
namespace Aldania.Platform.Sdk.Licensing;

public record CreateCheckoutRequest(
    string Email,
    string AssemblyName,
    string ProductSlug,
    string BillingInterval);

public record CreateCheckoutResponse(
    string Url,
    string SessionId);

public record VerifyCheckoutResponse(
    string Email,
    string PaymentStatus,
    string SubscriptionId);

public record FulfillCheckoutRequest(
    string SessionId);

public record FulfillCheckoutResponse(
    string Token,
    string Status);
