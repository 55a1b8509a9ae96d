using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Aldania.Platform.Sdk.Licensing;

/// <summary>
/// The single place to wire Licensing into a host. The platform's Diagnostics
/// must be registered first, because it owns the shared HTTP client this
/// instance talks through.
/// </summary>
public static class LicensingRegistrationExtensions
{
  /// <summary>
  /// Registers the validator, checkout service and refresh service for
  /// <paramref name="product"/>. Each product supplies its own
  /// <see cref="LicenseProduct"/>, which is why nothing here is read from
  /// configuration or baked in.
  /// </summary>
  public static IServiceCollection AddPlatformLicensing(this IServiceCollection services, LicenseProduct product)
  {
    // Each required field fails startup on its own, and the exception names the field, such as
    // product.Slug.
    ArgumentNullException.ThrowIfNull(product);
    ArgumentException.ThrowIfNullOrWhiteSpace(product.Slug);
    ArgumentException.ThrowIfNullOrWhiteSpace(product.TokenPrefix);
    ArgumentException.ThrowIfNullOrWhiteSpace(product.AssemblyName);
    ArgumentException.ThrowIfNullOrWhiteSpace(product.DisplayName);
    ArgumentException.ThrowIfNullOrWhiteSpace(product.CommunityTerms);

    // Fail at startup, not at the first call to Validate(), with a message
    // that points at the problem rather than at a DateTime we can't parse.
    if (product.ReleaseDate == default)
    {
      throw new ArgumentException(
        "The product has no release date. Without one every ended annual " +
        "license would stay licensed.",
        nameof(product));
    }

    // The shared API surface. AddHttpClient is idempotent, so this is safe to
    // run even if the host has already registered it.
    services.AddHttpClient();

    // Registered as a singleton so the checkout and refresh services receive this same instance by
    // constructor injection.
    services.AddSingleton(product);

    // A host is still allowed to supply its own clock.
    services.TryAddSingleton(TimeProvider.System);

    // A factory is needed because the validator takes the product and a clock; the clock is
    // resolved from the container, so a host-supplied one is used.
    services.AddSingleton<ILicenseKeyValidator>(provider =>
      new LicenseKeyValidator(product, provider.GetRequiredService<TimeProvider>()));

    // These singletons hold only the client factory, so each call still gets a fresh client.
    services.AddSingleton<ICheckoutService, PlatformCheckoutService>();
    services.AddSingleton<ILicenseRefreshService, PlatformLicenseRefreshService>();

    return services;
  }
}
