using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Aldania.Platform.Sdk.Diagnostics.Outbox;

/// <summary>
/// Sends one kind of report to its platform path, keeping what could not be sent in its outbox.
/// </summary>
/// <remarks>
/// The HTTP client factory is resolved on first send, not at construction, because the error
/// logger provider holds a channel and the factory itself depends on logging.
/// </remarks>
internal sealed class ReportChannel
{
    private readonly IServiceProvider _services;
    private readonly string _path;
    /// <summary>
    /// One delivery pass at a time, so no pending report is sent twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ReportChannel(IServiceProvider services, string root, string directory, string path)
    {
        _services = services;
        _path = path;
        Outbox = new ReportOutbox(Path.Combine(root, directory),
            new Lazy<ILogger>(() => services.GetRequiredService<ILoggerFactory>().CreateLogger<ReportOutbox>()));
    }

    public ReportOutbox Outbox { get; }

    /// <summary>
    /// Delivers what waits in the outbox, oldest first, stopping at the first report to retry.
    /// Returns whether nothing is left to retry.
    /// </summary>
    public async Task<bool> DeliverPendingAsync()
    {
        await _gate.WaitAsync();
        try
        {
            return await DeliverPendingCoreAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Delivers what is pending, then the report; a report to retry goes to the outbox.
    /// </summary>
    public async Task SendAsync(string json)
    {
        await _gate.WaitAsync();
        try
        {
            if (!await DeliverPendingCoreAsync() || await PostAsync(json) is DeliveryResult.Retry)
            {
                Outbox.Add(json);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DeliveryResult> PostAsync(string json)
    {
        try
        {
            using var client = _services.GetRequiredService<IHttpClientFactory>().CreateClient(PlatformEndpoints.ClientName);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(_path, content);
            return Classify(response.StatusCode);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return DeliveryResult.Retry;
        }
    }

    /// <summary>
    /// 2xx is delivered; a client error is rejected for good, except a timeout (408) or throttling
    /// (429); anything else is retried later.
    /// </summary>
    internal static DeliveryResult Classify(HttpStatusCode status) => (int)status switch
    {
        >= 200 and < 300 => DeliveryResult.Delivered,
        408 or 429 => DeliveryResult.Retry,
        >= 400 and < 500 => DeliveryResult.Rejected,
        _ => DeliveryResult.Retry,
    };

    private async Task<bool> DeliverPendingCoreAsync()
    {
        foreach (var file in Outbox.Pending())
        {
            if (Outbox.Read(file) is not { } json)
            {
                continue;
            }
            if (await PostAsync(json) is DeliveryResult.Retry)
            {
                return false;
            }
            Outbox.Remove(file);
        }
        return true;
    }
}
