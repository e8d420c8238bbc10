using System.Runtime.Versioning;
using System.Text.Json;

namespace LanviVan.Core.Progress;

/// <summary>
/// How long each step of each work really took on this PC, remembered so the toolkit
/// can say "this usually takes about N seconds".
///
/// This is extra information only. When a step has never run here, the typical figure is
/// used instead, and a saved file is only believed when an administrator wrote it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DurationHistory
{
    public const string FileName = "durations.json";

    /// <summary>How many recent times are kept for each step; the estimate is their median.</summary>
    public const int Keep = 5;

    internal const double MinSeconds = 1 / 1000d;
    internal const double MaxSeconds = 6 * 3600;
    private const int MaxSteps = 200;

    /// <summary>
    /// Indented so the saved file can be read by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly Logging.ActionLogger? _logger;
    private readonly bool _requireTrusted;
    private readonly object _gate = new();
    private Dictionary<string, List<double>>? _seconds;

    public DurationHistory(Logging.ActionLogger? logger = null, string? path = null, bool requireTrusted = true)
    {
        _logger = logger;
        _requireTrusted = requireTrusted;
        FilePath = path ?? Logging.LogPaths.ForThisPc(FileName);
    }

    public string FilePath { get; }

    /// <summary>
    /// How long this step has usually taken on this PC, or null when it has never been run
    /// here -- which is the signal to show a generic message rather than guess.
    /// </summary>
    public TimeSpan? Expected(string key, int units = 1)
    {
        lock (_gate)
        {
            if (!Load().TryGetValue(key, out var recent) || recent.Count == 0)
            {
                return null;
            }

            // Per-item steps store seconds per unit, so the median is scaled back up: a 0.5 s
            // median for 40 units gives 20 s. Units below 1 count as 1.
            var seconds = Median(recent) * (TypicalDurations.IsPerItem(key) ? Math.Max(1, units) : 1);
            return TimeSpan.FromSeconds(seconds);
        }
    }

    /// <summary>
    /// What to tell the person: this PC's own figure when the work has run here before,
    /// the typical one otherwise. Never a promise.
    /// </summary>
    public TimeSpan? Estimate(string key, int units = 1)
        => Expected(key, units) ?? TypicalDurations.For(key, units);

    public void Record(string key, TimeSpan took, int units = 1)
    {
        var seconds = took.TotalSeconds;
        // The same limits as loading, so nothing written here is later dropped as out of range.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 100
            || !double.IsFinite(seconds) || seconds < MinSeconds || seconds > MaxSeconds)
        {
            return;
        }

        if (TypicalDurations.IsPerItem(key))
        {
            // Stored per unit so runs of different sizes share one median: 30 s for 60 items is
            // kept as 0.5.
            seconds /= Math.Max(1, units);
        }

        lock (_gate)
        {
            // Dropping the cache makes the file be read again before adding, so times saved
            // meanwhile by another instance are kept rather than overwritten.
            _seconds = null;
            var all = Load();
            if (!all.TryGetValue(key, out var recent))
            {
                // A new step is refused once 200 are stored, so the file cannot grow without
                // limit; steps already known keep updating.
                if (all.Count >= MaxSteps)
                {
                    return;
                }

                all[key] = recent = [];
            }

            // Rounded to milliseconds to keep the file short; MinSeconds is one millisecond, so a
            // kept time never rounds to zero.
            recent.Add(Math.Round(seconds, 3));
            // Oldest times sit at the front, so only the newest five stay.
            while (recent.Count > Keep)
            {
                recent.RemoveAt(0);
            }

            Save(all);
        }
    }

    private Dictionary<string, List<double>> Load()
    {
        if (_seconds is not null)
        {
            return _seconds;
        }

        // Keys match case-insensitively, so "Execute:X" and "execute:x" share one history.
        _seconds = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(FilePath))
            {
                return _seconds;
            }

            // An untrusted file is ignored, not deleted; the next Record still overwrites it with
            // this instance's times.
            if (_requireTrusted && !Safety.DataFolderGuard.IsTrustedFile(FilePath))
            {
                _logger?.Warning(
                    "The saved step times were not written by an administrator, so the typical times are used.",
                    "progress", FilePath);
                return _seconds;
            }

            var loaded = JsonSerializer.Deserialize<Dictionary<string, List<double>>>(File.ReadAllText(FilePath), Json);
            if (loaded is null)
            {
                return _seconds;
            }

            // Nothing in the file is taken on trust: only named steps with times in range are kept.
            foreach (var (key, times) in loaded.Take(MaxSteps))
            {
                if (!string.IsNullOrWhiteSpace(key) && key.Length <= 100 && times is not null)
                {
                    var kept = times
                        .Where(v => double.IsFinite(v) && v is >= MinSeconds and <= MaxSeconds)
                        .TakeLast(Keep)
                        .ToList();
                    if (kept.Count > 0)
                    {
                        _seconds[key] = kept;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            _logger?.Debug("Could not read the saved step times: " + ex.Message, "progress");
            // A half-read file is thrown away entirely, so a partly parsed file never mixes with
            // good entries.
            _seconds.Clear();
        }

        return _seconds;
    }

    private void Save(Dictionary<string, List<double>> all)
    {
        // Written quietly: an estimate that cannot be saved is not worth interrupting anyone.
        try
        {
            var folder = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.Debug("Could not save the step times: " + ex.Message, "progress");
        }
    }

    internal static double Median(IReadOnlyList<double> values)
    {
        var ordered = values.OrderBy(v => v).ToList();
        var middle = ordered.Count / 2;
        // Even counts average the two middle values: 2, 4, 6, 8 gives 5. An empty list is never
        // passed, as Expected checks the count first.
        return ordered.Count % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2;
    }
}
