using Aldania.Platform.Sdk.Diagnostics.Outbox;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// Delivers the reports a previous run left in the outbox once, when the host starts.
/// </summary>
internal sealed class PendingReportsDelivery(
    [FromKeyedServices(ReportDirectories.Crashes)] ReportChannel crashes,
    [FromKeyedServices(ReportDirectories.Errors)] ReportChannel errors) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await crashes.DeliverPendingAsync();
                await errors.DeliverPendingAsync();
            }
            catch (Exception)
            {
                // Reporting never takes the application down; a later send tries again.
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
