/*
 * Checks the file outbox rules on a fixed fake clock: file naming, the cap on the number of
 * pending files, expiry by age, cleanup of leftover temporary files, and missing-file handling. It
 * also checks how HTTP statuses map to delivery results and how the report root folder is chosen.
 */
using System.Net;
using Aldania.Platform.Sdk.Diagnostics.Outbox;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace Aldania.Platform.Sdk.Diagnostics.Tests;

public sealed class OutboxRuleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("outbox").FullName;
    /// <summary>
    /// A fake clock makes both file names and ages deterministic. It only moves through Advance.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero));
    private ReportOutbox Outbox() => new(_dir, new Lazy<ILogger>(NullLogger.Instance), ReportOutbox.DefaultMaxFiles, ReportOutbox.DefaultMaxAge, _time);
    /// <summary>
    /// Builds a name in the outbox's own format (19-digit zero-padded ticks, a dash, 32 hex digits,
    /// then the extension), used to plant temporary files the outbox treats as its own.
    /// </summary>
    private string OwnName(string extension) => Path.Combine(_dir, $"{_time.GetUtcNow().UtcTicks:D19}-{Guid.NewGuid():N}{extension}");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Add_names_by_ticks_and_renames_into_place()
    {
        Assert.True(Outbox().Add("{}"));
        var name = Path.GetFileName(Assert.Single(Directory.GetFiles(_dir)));
        Assert.Matches($"^{_time.GetUtcNow().UtcTicks:D19}-[0-9a-f]{{32}}\\.json$", name);
    }

    [Fact]
    public void Pending_keeps_newest_within_cap_oldest_first()
    {
        var outbox = Outbox();
        // 103 reports one second apart. With the default cap only the newest 100 (items 3 to 102)
        // remain, returned oldest first, and the three oldest files are deleted.
        for (var i = 0; i < 103; i++)
        {
            outbox.Add($"{i}");
            _time.Advance(TimeSpan.FromSeconds(1));
        }
        Assert.Equal(Enumerable.Range(3, 100).Select(i => $"{i}"), outbox.Pending().Select(outbox.Read));
        Assert.Equal(100, Directory.GetFiles(_dir).Length);
    }

    [Fact]
    public void Pending_drops_what_is_past_a_week_and_ignores_foreign_names()
    {
        var outbox = Outbox();
        outbox.Add("old");
        var staleTemporary = OwnName(".tmp");
        File.WriteAllText(staleTemporary, "");
        // After exactly seven days "old" still counts as pending, so a report expires only once it
        // is strictly older than the maximum age.
        _time.Advance(TimeSpan.FromDays(7));
        outbox.Add("new");
        var youngTemporary = OwnName(".tmp");
        var foreign = Path.Combine(_dir, "notes.json");
        File.WriteAllText(youngTemporary, "");
        File.WriteAllText(foreign, "");
        Assert.Equal(["old", "new"], outbox.Pending().Select(outbox.Read));

        // One tick later "old" is dropped, and the stale temporary file is deleted with it.
        _time.Advance(TimeSpan.FromTicks(1));
        Assert.Equal(["new"], outbox.Pending().Select(outbox.Read));
        Assert.False(File.Exists(staleTemporary));
        // A temporary file that is still young may be mid-write and is kept. A name not in the
        // outbox format is never touched.
        Assert.True(File.Exists(youngTemporary) && File.Exists(foreign));
    }

    [Fact]
    public void Read_of_missing_report_is_null_and_removing_twice_is_harmless()
    {
        var outbox = Outbox();
        outbox.Add("x");
        var path = Assert.Single(outbox.Pending());
        outbox.Remove(path);
        // Removing a file that is already gone does not throw.
        outbox.Remove(path);
        Assert.Null(outbox.Read(path));
        Assert.Empty(outbox.Pending());
    }

    [Theory]
    [InlineData(HttpStatusCode.Accepted, DeliveryResult.Delivered)]
    [InlineData(HttpStatusCode.BadRequest, DeliveryResult.Rejected)]
    [InlineData(HttpStatusCode.RequestTimeout, DeliveryResult.Retry)]
    [InlineData(HttpStatusCode.TooManyRequests, DeliveryResult.Retry)]
    [InlineData(HttpStatusCode.ServiceUnavailable, DeliveryResult.Retry)]
    internal void Status_decides_delivery(HttpStatusCode status, DeliveryResult expected)
        => Assert.Equal(expected, ReportChannel.Classify(status));

    [Theory]
    [InlineData(null, "Aldania")]
    [InlineData("Notes", "Notes")]
    public void Root_is_configured_path_or_default_folder_per_app(string? app, string folder)
    {
        // A configured path that is not blank is used as is.
        Assert.Equal("/data/reports", ReportDirectories.Root("/data/reports"));
        PlatformApp.Name = app;
        try
        {
            // A blank configured path falls back to a PlatformReports folder under the app's name,
            // which is "Aldania" when PlatformApp.Name is null.
            Assert.EndsWith(Path.Combine(folder, "PlatformReports"), ReportDirectories.Root("  "));
        }
        finally
        {
            // Resets the static name so other tests see the default.
            PlatformApp.Name = null;
        }
    }
}
