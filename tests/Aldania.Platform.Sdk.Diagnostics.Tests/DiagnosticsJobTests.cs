/*
 * Checks the platform diagnostics services against an in-process platform server that writes each
 * received report into a folder per kind. Crashes and logged errors first go to an on-disk outbox
 * and are delivered later. The tests point one provider at a closed port to leave reports pending,
 * then start a second provider against the live server and check that the pending files arrive and
 * the outbox empties. Bug reports are sent directly, and their failures reach the caller. Outcomes
 * are judged by counting and reading files in the server and outbox folders.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Aldania.Platform.Sdk.Diagnostics;
using Aldania.Platform.Sdk.Diagnostics.Models;
using Hermes.Contracts.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aldania.Platform.Sdk.Diagnostics.Tests;

public sealed class DiagnosticsJobTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("diag").FullName;
    private WebApplication _server = null!;
    private string Url => _server.Urls.First();
    /// <summary>
    /// Folder where the test server stores reports of the given kind.
    /// </summary>
    private string Received(string kind) => Path.Combine(_dir, "server", kind);
    /// <summary>
    /// The client outbox folder for the given kind, under the same temp directory.
    /// </summary>
    private string Outbox(string kind) => Path.Combine(_dir, "outbox", kind);

    public async Task InitializeAsync() => _server = await PlatformServer.StartAsync(Path.Combine(_dir, "server"));

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each provider gets its own server address but shares one outbox folder, so reports left by
    /// an offline provider are picked up by a later online one.
    /// </summary>
    private ServiceProvider Services(string url) => new ServiceCollection()
        .AddPlatformDiagnostics(o => { o.BaseAddress = new Uri(url); o.OutboxDirectory = Path.Combine(_dir, "outbox"); })
        .BuildServiceProvider();

    private static string[] Files(string dir) => Directory.Exists(dir) ? Directory.GetFiles(dir) : [];

    private static async Task<bool> Eventually(Func<bool> condition)
    {
        // Polls up to 200 times, 50 ms apart (about ten seconds), then returns a final check of
        // the condition.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        return condition();
    }

    private static string ClosedPortUrl()
    {
        // Binding to port 0 gets a free port from the system. Stopping the listener leaves it most
        // likely closed, so requests to it fail to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task Crash_reaches_server_and_waits_in_outbox_while_it_is_down()
    {
        await using (var offline = Services(ClosedPortUrl()))
        {
            offline.GetRequiredService<ICrashReportingService>()
                .ReportCrash(new HermesCrashContext(true, "SIGSEGV", "native boom", ["frame0"], DateTimeOffset.UtcNow));
            Assert.Single(Files(Outbox("crashes")));
            // With the server unreachable, delivery reports failure and the file stays pending.
            Assert.False(await offline.GetRequiredKeyedService<Outbox.ReportChannel>("crashes").DeliverPendingAsync());
        }
        // Disposing the offline provider leaves the pending crash on disk.
        Assert.Single(Files(Outbox("crashes")));

        await using var online = Services(Url);
        var report = new CrashReport(new ExceptionInfo("System.Exception", "managed boom", []),
            new PlatformInfo("P", "1", "Linux", "6", "X64"), DateTimeOffset.UtcNow, CrashSource.UnhandledException);
        online.GetRequiredService<ICrashReportingService>().ReportCrash(report);
        // Reporting a new crash also flushes the earlier pending one: two files arrive and the
        // outbox empties.
        Assert.True(await Eventually(() => Files(Received("crashes")).Length == 2 && Files(Outbox("crashes")).Length == 0));
        var received = Files(Received("crashes")).Select(File.ReadAllText).ToList();
        // The native crash's signal name is sent as exceptionType, and each native frame as a
        // methodName.
        Assert.Contains(received, json => json.Contains("\"exceptionType\":\"SIGSEGV\"") && json.Contains("\"methodName\":\"frame0\""));
        Assert.Contains(received, json => json.Contains("managed boom"));
    }

    [Fact]
    public async Task Bug_with_image_reaches_server_and_failure_reaches_caller()
    {
        await using var services = Services(Url);
        var bug = new BugReport
        {
            Description = "button dead", Severity = BugSeverity.High,
            Images = [new BugReportImage { FileName = "shot.png", ContentType = "image/png", Content = new MemoryStream([1, 2, 3]) }],
        };
        // The awaited call finishes delivery, since the received file is read right after it
        // without polling.
        await services.GetRequiredService<IBugReportingService>().ReportBugAsync(bug);
        var json = File.ReadAllText(Assert.Single(Files(Received("bugs"))));
        Assert.Contains("\"description\":\"button dead\"", json);
        Assert.Contains("\"severity\":\"High\"", json);
        // The image's content stream is sent as base64 text next to its name and content type.
        Assert.Contains("\"fileName\":\"shot.png\",\"contentType\":\"image/png\",\"content\":\"AQID\"", json);

        await using var offline = Services(ClosedPortUrl());
        // Bug reports do not use the outbox. A connection failure is thrown to the caller as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.GetRequiredService<IBugReportingService>().ReportBugAsync(new BugReport()));
    }

    [Fact]
    public async Task Logged_error_reaches_server_as_batch()
    {
        await using var services = Services(Url);
        var logger = services.GetRequiredService<ILogger<DiagnosticsJobTests>>();
        // Warnings are not reported. Only the Error below ends up in the batch.
        logger.LogWarning("not reported");
        logger.LogError(new InvalidOperationException("bad", new TimeoutException()), "Failed {Step}", "save");
        Assert.True(await Eventually(() => Files(Received("errors")).Length == 1));
        var batch = JsonSerializer.Deserialize<ErrorReportBatch>(File.ReadAllText(Files(Received("errors"))[0]), JsonSerializerOptions.Web)!;
        var error = Assert.Single(batch.Reports);
        // The message is the formatted template, with {Step} replaced by its argument.
        Assert.Equal(("Failed save", LogLevel.Error), (error.Message, error.Level));
        // The category is the logger's type name.
        Assert.Equal(typeof(DiagnosticsJobTests).FullName, error.Category);
        Assert.Equal("System.TimeoutException", error.Exception!.InnerException!.ExceptionType);
    }

    [Fact]
    public async Task Logged_error_waits_in_outbox_while_server_is_down_and_host_start_delivers_it()
    {
        await using (var offline = Services(ClosedPortUrl()))
        {
            offline.GetRequiredService<ILogger<DiagnosticsJobTests>>().LogCritical("down");
            // Logged errors are queued in the background, so the outbox file is polled for.
            Assert.True(await Eventually(() => Files(Outbox("errors")).Length == 1));
        }
        await using var online = Services(Url);
        // Exactly one hosted service is registered, and starting it delivers what is pending.
        await Assert.Single(online.GetServices<IHostedService>()).StartAsync(default);
        Assert.True(await Eventually(() => Files(Received("errors")).Length == 1));
        // With nothing left to send, DeliverPendingAsync returns true.
        Assert.True(await online.GetRequiredKeyedService<Outbox.ReportChannel>("errors").DeliverPendingAsync());
        Assert.Contains("\"message\":\"down\"", File.ReadAllText(Assert.Single(Files(Received("errors")))));
    }
}
