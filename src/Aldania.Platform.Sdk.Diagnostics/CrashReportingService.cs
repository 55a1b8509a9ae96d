using System.Text.Json;
using Aldania.Platform.Sdk.Diagnostics.Models;
using Aldania.Platform.Sdk.Diagnostics.Outbox;
using Hermes.Contracts.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// Sends crash reports to the platform. Each report is saved to the outbox before it is sent,
/// since a crashing process may end before the request completes; the delivery pass removes it.
/// </summary>
internal sealed class CrashReportingService(
    [FromKeyedServices(ReportDirectories.Crashes)] ReportChannel channel,
    DiagnosticsSnapshot snapshot) : ICrashReportingService
{
    public void ReportCrash(CrashReport report)
    {
        try
        {
            var json = JsonSerializer.Serialize(report, PlatformEndpoints.Json);
            var saved = channel.Outbox.Add(json);
            _ = Task.Run(async () =>
            {
                try
                {
                    if (saved)
                    {
                        await channel.DeliverPendingAsync();
                    }
                    else
                    {
                        await channel.PostAsync(json);
                    }
                }
                catch (Exception)
                {
                    // Reporting never takes the application down.
                }
            });
        }
        catch (Exception)
        {
            // Reporting never takes the application down.
        }
    }

    public void ReportCrash(HermesCrashContext context)
    {
        try
        {
            var source = context.IsWebViewCrash ? CrashSource.WebViewCrash : CrashSource.NativeSignal;
            var frames = context.NativeFrames.Select(frame => new StackFrame(null, frame, null, null, null)).ToList();
            ReportCrash(new CrashReport(
                new ExceptionInfo(context.Signal ?? source.ToString(), context.Message, frames),
                snapshot.Platform, context.OccurredAt, source, DiagnosticsSnapshot.SessionId));
        }
        catch (Exception)
        {
            // Reporting never takes the application down.
        }
    }
}
