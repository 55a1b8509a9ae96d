using Aldania.Platform.Sdk.Diagnostics.Outbox;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// The single place to wire Diagnostics into a host. Call it before AddPlatformLicensing: it owns
/// the "Platform" HTTP client both use.
/// </summary>
public static class DiagnosticsRegistrationExtensions
{
    public static IServiceCollection AddPlatformDiagnostics(this IServiceCollection services, Action<PlatformDiagnosticsOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var options = new PlatformDiagnosticsOptions();
        configure(options);
        if (options.BaseAddress is not { IsAbsoluteUri: true } address)
        {
            throw new ArgumentException("The platform needs an absolute BaseAddress.", nameof(configure));
        }
        // Request paths are relative, so without a closing slash the address's last segment would
        // be replaced.
        if (!address.AbsoluteUri.EndsWith('/'))
        {
            address = new Uri(address.AbsoluteUri + "/");
        }
        PlatformApp.Name = options.AppName;

        services.AddHttpClient(PlatformEndpoints.ClientName, client => client.BaseAddress = address);
        services.AddSingleton(options);
        services.AddSingleton<DiagnosticsSnapshot>();
        services.AddKeyedSingleton(ReportDirectories.Crashes, (provider, _) =>
            new ReportChannel(provider, ReportDirectories.Root(options.OutboxDirectory ?? ""), ReportDirectories.Crashes, PlatformEndpoints.Crashes));
        services.AddKeyedSingleton(ReportDirectories.Errors, (provider, _) =>
            new ReportChannel(provider, ReportDirectories.Root(options.OutboxDirectory ?? ""), ReportDirectories.Errors, PlatformEndpoints.Errors));
        services.AddSingleton<ICrashReportingService, CrashReportingService>();
        services.AddSingleton<IBugReportingService, BugReportingService>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, ErrorReportingLoggerProvider>());
        services.AddHostedService<PendingReportsDelivery>();
        return services;
    }
}
