using System.Text.Json;
using Aldania.Platform.Sdk.Diagnostics.Models;
using Aldania.Platform.Sdk.Diagnostics.Outbox;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// Collects Error-and-above log entries and sends them to the platform in batches. A batch that
/// cannot be sent waits in the errors outbox.
/// </summary>
internal sealed class ErrorReportingLoggerProvider(
    [FromKeyedServices(ReportDirectories.Errors)] ReportChannel channel,
    DiagnosticsSnapshot snapshot) : ILoggerProvider
{
    /// <summary>
    /// How long entries gather before their batch is sent.
    /// </summary>
    private static readonly TimeSpan BatchDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Set while a batch is being sent, so what is logged by the sending itself is not reported.
    /// </summary>
    private static readonly AsyncLocal<bool> s_sending = new();

    private readonly Lock _lock = new();
    private List<ErrorReport> _queued = [];
    private bool _flushScheduled;

    public ILogger CreateLogger(string categoryName) => new ErrorReportingLogger(this, categoryName);

    /// <summary>
    /// Entries not yet sent are kept in the outbox for a later send.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_queued.Count > 0)
            {
                channel.Outbox.Add(JsonSerializer.Serialize(new ErrorReportBatch(_queued), PlatformEndpoints.Json));
                _queued = [];
            }
        }
    }

    private void Add(LogLevel level, string category, string message, Exception? exception)
    {
        var report = new ErrorReport(message, level, category, exception is null ? null : DiagnosticsSnapshot.Capture(exception),
            snapshot.Platform, DateTimeOffset.UtcNow, DiagnosticsSnapshot.SessionId);
        lock (_lock)
        {
            _queued.Add(report);
            if (_flushScheduled)
            {
                return;
            }
            _flushScheduled = true;
        }
        _ = Task.Run(FlushAsync);
    }

    private async Task FlushAsync()
    {
        s_sending.Value = true;
        try
        {
            await Task.Delay(BatchDelay);
            List<ErrorReport> batch;
            lock (_lock)
            {
                batch = _queued;
                _queued = [];
                _flushScheduled = false;
            }
            if (batch.Count > 0)
            {
                await channel.SendAsync(JsonSerializer.Serialize(new ErrorReportBatch(batch), PlatformEndpoints.Json));
            }
        }
        catch (Exception)
        {
            // Reporting never takes the application down.
        }
    }

    private sealed class ErrorReportingLogger(ErrorReportingLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel is >= LogLevel.Error and < LogLevel.None && !s_sending.Value;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            provider.Add(logLevel, category, formatter(state, exception), exception);
        }
    }
}
