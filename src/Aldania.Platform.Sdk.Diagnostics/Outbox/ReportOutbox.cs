using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Aldania.Platform.Sdk.Diagnostics.Outbox;

/// <summary>
/// Keeps reports the platform failed to deliver on disk until they are delivered.
/// </summary>
internal sealed class ReportOutbox
{
    /// <summary>
    /// How long an undelivered report waits before being dropped: a week.
    /// </summary>
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// How many undelivered reports are kept at once.
    /// </summary>
    public const int DefaultMaxFiles = 100;

    /// <summary>
    /// The extension of a report fully written and waiting for delivery.
    /// </summary>
    private const string PendingExtension = ".json";

    /// <summary>
    /// The extension of a report still being written.
    /// </summary>
    private const string WritingExtension = ".tmp";

    /// <summary>
    /// The characters the written instant takes in a report's name: a 100-nanosecond tick count.
    /// Fixed width so ordinal name order is write order.
    /// </summary>
    private const int TicksLength = 19;

    /// <summary>
    /// An entry's whole name: its tick count, a dash, and a GUID without hyphens. Fixed width so
    /// a name can be taken apart by position.
    /// </summary>
    private const int NameLength = 52;

    private readonly string _directory;
    /// <summary>
    /// The logger is only read on failure paths, so it is never resolved while every disk operation
    /// succeeds.
    /// </summary>
    private readonly Lazy<ILogger> _logger;
    private readonly int _maxFiles;
    private readonly TimeSpan _maxAge;
    private readonly TimeProvider _time;

    /// <summary>
    /// Creates an outbox over the given directory, keeping the documented limits.
    /// </summary>
    public ReportOutbox(string directory, Lazy<ILogger> logger)
        : this(directory, logger, DefaultMaxFiles, DefaultMaxAge, TimeProvider.System) { }

    /// <summary>
    /// Creates an outbox over the given directory.
    /// </summary>
    public ReportOutbox(string directory, Lazy<ILogger> logger, int maxFiles, TimeSpan maxAge, TimeProvider time)
    {
        _directory = directory;
        _logger = logger;
        _maxFiles = maxFiles;
        _maxAge = maxAge;
        _time = time;
    }

    /// <summary>
    /// Writes a report to wait for delivery, returning whether the disk took it.
    /// </summary>
    /// <remarks>
    /// Written to a temporary file and renamed into place, so a pass reading the directory never
    /// sees a report half written. Failing to write one must not fail the caller: reporting never
    /// takes the application down, and the report is lost rather than the application.
    /// </remarks>
    public bool Add(string json)
    {
        // D19 pads the tick count to 19 digits, so 638000000000000000 becomes 0638000000000000000.
        // Any DateTimeOffset tick count fits in 19 digits. 19 digits, a dash and a 32-character
        // GUID make 52 characters, which matches NameLength. The GUID keeps two reports written in
        // the same tick apart.
        var name = $"{_time.GetUtcNow().UtcTicks.ToString("D19", CultureInfo.InvariantCulture)}-{Guid.NewGuid():N}";
        var temporary = Path.Combine(_directory, name + WritingExtension);
        try
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(temporary, json);
            // The rename comes last, so a report only appears with the pending extension once its
            // content is fully on disk.
            File.Move(temporary, Path.Combine(_directory, name + PendingExtension));
            return true;
        }
        catch (Exception exception)
        {
            _logger.Value.LogWarning(exception, "Could not save a report for later delivery");
            // Removes a partly written temporary file. A temporary file left by an interrupted run
            // is still cleared later, once it passes the age limit.
            Delete(temporary);
            return false;
        }
    }

    /// <summary>
    /// The pending reports to deliver, oldest first, dropping what is past its validity or past
    /// the cap on the way.
    /// </summary>
    /// <remarks>
    /// Janitorial work hangs off the report pass so nothing else needs scheduling. An empty
    /// result, on any failure, means this pass has nothing to do and a later one may.
    /// </remarks>
    public IReadOnlyList<string> Pending()
    {
        try
        {
            if (!Directory.Exists(_directory))
            {
                return [];
            }

            var files = OwnFiles();

            // Measured from when an entry was written; entries past the age limit are dropped.
            var cutoff = _time.GetUtcNow().UtcTicks - _maxAge.Ticks;
            // Stale entries include leftover temporary files. Younger temporary files are neither
            // dropped nor listed, since they may still be being written.
            var stale = files.Where(file => file.WrittenAt < cutoff).ToList();
            // Every path shares the directory prefix and has a fixed-width tick name, so ordinal
            // path order is write order. Reports written in the same tick fall back to GUID order.
            var reports = files.Where(file => file.WrittenAt >= cutoff && file.Path.EndsWith(PendingExtension, StringComparison.Ordinal))
                .OrderBy(file => file.Path, StringComparer.Ordinal)
                .ToList();
            // With 103 fresh reports and a cap of 100, the three oldest are dropped and 100 are
            // returned.
            var overflow = Math.Max(0, reports.Count - _maxFiles);

            // The stale and fresh sets are disjoint, so no file is deleted twice.
            foreach (var file in stale.Concat(reports.Take(overflow)))
            {
                Delete(file.Path);
            }

            if (stale.Count + overflow > 0)
            {
                _logger.Value.LogWarning(
                    "Dropped {Count} undelivered reports past the {MaxAgeDays} day or {MaxFiles} report limit",
                    stale.Count + overflow, _maxAge.TotalDays, _maxFiles);
            }

            // Skips exactly the entries just deleted, so only surviving reports are returned.
            return reports.Skip(overflow).Select(file => file.Path).ToList();
        }
        catch (Exception exception)
        {
            _logger.Value.LogWarning(exception, "Could not list the reports waiting for delivery");
            return [];
        }
    }

    /// <summary>
    /// Applies the age and count limits without delivering anything.
    /// </summary>
    public void Prune()
    {
        // The list is discarded; only the deletions it makes matter here.
        Pending();
    }

    /// <summary>
    /// Reads a report's content back, or <see langword="null"/> when it is not there to read.
    /// </summary>
    /// <remarks>
    /// An entry listed as pending may be gone by the time it is read, for example dropped by
    /// another pass: not an error, and absence is returned rather than thrown.
    /// </remarks>
    public string? Read(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (FileNotFoundException)
        {
            // A report that has already vanished is returned as absent without a warning. Other
            // read failures are logged.
            return null;
        }
        catch (Exception exception)
        {
            _logger.Value.LogWarning(exception, "Could not read a saved report");
            return null;
        }
    }

    /// <summary>
    /// Removes a report once delivered or abandoned. Missing files are already gone.
    /// </summary>
    public void Remove(string path)
    {
        Delete(path);
    }

    /// <summary>
    /// Every file this SDK wrote here, with the instant each was written. Files whose names this
    /// SDK does not write are left out.
    /// </summary>
    private List<(string Path, long WrittenAt)> OwnFiles()
    {
        var files = new List<(string Path, long WrittenAt)>();
        foreach (var path in Directory.EnumerateFiles(_directory))
        {
            // Only what answers to this SDK's naming scheme, validated whole, is taken.
            if (WrittenAt(path) is { } writtenAt)
            {
                files.Add((path, writtenAt));
            }
        }
        return files;
    }

    /// <summary>
    /// The instant named for a report file, or <see langword="null"/> when the name is not one
    /// this SDK writes. Taken by position from the name.
    /// </summary>
    private static long? WrittenAt(string path)
    {
        var extension = Path.GetExtension(path);
        if (extension is not PendingExtension and not WritingExtension)
        {
            return null;
        }

        var name = Path.GetFileNameWithoutExtension(path);
        // The GUID is checked on the last 32 characters, after the dash at position 19.
        if (name.Length != NameLength || name[TicksLength] != '-' || !Guid.TryParseExact(name.AsSpan(NameLength - 32), "N", out _))
        {
            return null;
        }

        // Parsed without allowing a sign or whitespace ahead of the tick count.
        return long.TryParse(name.AsSpan(0, TicksLength), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks) ? ticks : null;
    }

    private void Delete(string path)
    {
        try
        {
            // A path that is already gone is a no-op, so removing the same report twice is
            // harmless.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            _logger.Value.LogWarning(exception, "Could not delete a saved report");
        }
    }
}
