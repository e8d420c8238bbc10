using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Watchdog;

/// <summary>
/// What the watchdog believes about this PC between runs, and why it will not nag about a problem that is already known.
/// </summary>
/// <remarks>
/// Two jobs, which are easy to tell apart: the <b>alert ledger</b> remembers which problems have
/// been reported and how often, so a known slow boot item does not arrive as a notification every
/// day; and the <b>snapshots</b> remember what was there last time, so a change can be reported
/// as a change rather than as another problem. Everything in here is the watchdog's own
/// bookkeeping and nothing it protects, which is why deleting the file must always be safe.
/// </remarks>
internal sealed class WatchdogBaseline
{
    public const int CurrentSchema = 1;

    /// <summary>The layout version of this file, so a newer one is not overwritten by an older release.</summary>
    public int SchemaVersion { get; set; } = CurrentSchema;

    public DateTime CreatedUtc { get; set; }

    public DateTime UpdatedUtc { get; set; }

    /// <summary>One entry per problem ever reported, keyed by its <see cref="WatchdogAlert.DedupeKey" />.</summary>
    public Dictionary<string, AlertState> Alerts { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Startup programmes as last seen, for spotting one that has appeared since. Null when that has never been read.</summary>
    public Dictionary<string, Dictionary<string, string>>? Startup { get; set; }

    /// <summary>Browser extensions as last seen, for spotting one that has appeared since. Null before the first read.</summary>
    public Dictionary<string, Dictionary<string, string>>? Browser { get; set; }

    /// <summary>Remote access tools as last seen.</summary>
    public Dictionary<string, RemoteBaseline>? RemoteAccess { get; set; }

    /// <summary>Drives as last seen.</summary>
    public Dictionary<string, DriveBaseline>? Drives { get; set; }

    public SpaceBaseline? Space { get; set; }

    public CrashBaseline? Crashes { get; set; }

    /// <summary>A copy that can be changed without changing the one already on disk, for deciding what to save.</summary>
    public WatchdogBaseline Clone()
        => WatchdogBaselineStore.Deserialize(WatchdogBaselineStore.Serialize(this))!;
}

internal sealed class RemoteBaseline
{
    public bool Running { get; set; }

    public bool StartsWithWindows { get; set; }
}

internal sealed class DriveBaseline
{
    public DriveVerdict Verdict { get; set; }

    public int? Wear { get; set; }

    /// <summary>
    /// Counts kept as long so a large drive counter does not overflow.
    /// </summary>
    public long Uncorrected { get; set; }

    public long CriticalMinutes { get; set; }
}

internal sealed class SpaceBaseline
{
    public FreeSpaceLevel Level { get; set; }
}

internal sealed class CrashBaseline
{
    public DateTime? LastCrashUtc { get; set; }

    /// <summary>Updates as last seen, for finding one that has failed since.</summary>
    public Dictionary<string, int> Updates { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>The memory of one reported problem.</summary>
internal sealed class AlertState
{
    public string Kind { get; set; } = string.Empty;

    /// <summary>What the alert looked like the last time it was reported, for noticing that it has changed.</summary>
    public string Fingerprint { get; set; } = string.Empty;

    public WatchdogSeverity Severity { get; set; }

    public DateTime FirstAlertedUtc { get; set; }

    public DateTime LastAlertedUtc { get; set; }

    /// <summary>Whether this is reminded about for as long as it lasts.</summary>
    public bool Repeats { get; set; }

    /// <summary>Whether someone has seen it, which lets the repeat go quiet until the problem changes.</summary>
    public bool Acknowledged { get; set; }
}

/// <summary>
/// Reads and writes the watchdog's memory.
/// </summary>
/// <remarks>
/// A file that cannot be read is treated as a first run rather than as an error: the watchdog is
/// advisory, and a damaged memory must not stop it reporting a problem. A newer schema is the one
/// case kept apart, because overwriting it would discard bookkeeping the watchdog could not even read.
/// </remarks>
internal static class WatchdogBaselineStore
{
    public const string FolderName = "Watchdog";
    /// <summary>
    /// Both this and the background check use the same file name but different folders, so they are
    /// separate files.
    /// </summary>
    public const string FileName = "watchdog.json";

    /// <summary>The default path, under this PC's log folder.</summary>
    public static string DefaultPath => Path.Combine(LogPaths.ForThisPc(FolderName), FileName);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    internal static string Serialize(WatchdogBaseline baseline)
        => JsonSerializer.Serialize(baseline, Json);

    internal static WatchdogBaseline? Deserialize(string text)
        => JsonSerializer.Deserialize<WatchdogBaseline>(text, Json);

    /// <summary>Reads the memory, reporting how it was read so a caller can tell a fresh install from a damaged file.</summary>
    public static (WatchdogBaseline? Baseline, BaselineLoad Load) Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return (null, BaselineLoad.Missing);
            }

            var text = File.ReadAllText(path);
            // The text is parsed twice: once as a document to check its shape and schema, then
            // bound to the class.
            using (var document = JsonDocument.Parse(text))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return (null, BaselineLoad.Unreadable);
                }

                // Inspected before binding, because the binder skips members it does not recognise.
                if (document.RootElement.TryGetProperty(nameof(WatchdogBaseline.SchemaVersion), out var schema)
                    && schema.ValueKind == JsonValueKind.Number
                    && schema.TryGetInt32(out var written)
                    && written > WatchdogBaseline.CurrentSchema)
                {
                    return (null, BaselineLoad.Newer);
                }
            }

            var baseline = Deserialize(text);
            // A missing SchemaVersion binds to the default of 1, so only an explicit zero or
            // negative value is rejected here.
            if (baseline == null || baseline.SchemaVersion < 1)
            {
                return (null, BaselineLoad.Unreadable);
            }

            // A file holding "Alerts": null would otherwise bind the dictionary as null.
            baseline.Alerts ??= new Dictionary<string, AlertState>(StringComparer.Ordinal);
            return (baseline, BaselineLoad.Loaded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return (null, BaselineLoad.Unreadable);
        }
    }

    /// <summary>
    /// Writes the memory through a temporary file, so a crash never leaves half a file that
    /// every later run falls back to a first run from.
    /// </summary>
    public static void Save(string path, WatchdogBaseline baseline)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // One fixed temporary name, so two writers at once would collide; callers are expected to
        // hold the lock from TryLock.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, Serialize(baseline));
        // Moving with overwrite replaces the file in one step, so a reader sees either the old
        // file or the new one.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Holds the memory against another run for as long as the returned object is alive, or
    /// returns null when it cannot be held, setting <paramref name="busy" /> when another run
    /// holds it. The file's parent directory is created if it is missing, because a caller may
    /// point the context at a folder of its own choosing.
    /// </summary>
    public static IDisposable? TryLock(string path, out bool busy)
    {
        busy = false;
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Exclusive sharing is the lock itself, and DeleteOnClose removes the lock file when
            // the holder disposes it or its process ends.
            return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (IOException) when (File.Exists(path + ".lock"))
        {
            // Held by another run rather than impossible to take.
            busy = true;
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
