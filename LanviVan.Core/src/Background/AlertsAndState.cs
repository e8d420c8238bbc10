using System.Text.Json.Serialization;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Background;

/// <summary>What the last app updates run did on this PC.</summary>
public sealed record AppUpdatesRunRecord
{
    public DateTimeOffset When { get; init; }
    public int Updated { get; init; }
    public int Skipped { get; init; }
    public int Failed { get; init; }
    public string Summary { get; init; } = string.Empty;
}

public sealed record WatchdogRunRecord
{
    public DateTimeOffset When { get; init; }

    /// <summary>How many worth-a-look findings the run had.</summary>
    public int Alerts { get; init; }

    public string Summary { get; init; } = string.Empty;
}

/// <summary>
/// One alert shown on the Watchdog screen, built from what a background run found.
/// </summary>
/// <param name="Kind">What sort of alert it is.</param>
/// <param name="Title">What it says.</param>
/// <param name="Key">The acknowledge key, so it can be hidden for good.</param>
/// <param name="When">When it was last seen.</param>
public sealed record RecentAlert(string Kind, string Title, string Key, DateTimeOffset When);

/// <summary>How the alert list is built and trimmed.</summary>
public static class RecentAlertList
{
    /// <summary>How many alerts are kept.</summary>
    public const int Max = 10;

    /// <summary>
    /// The alerts worth showing after a run: whatever the run found, put in front of what was already there,
    /// dropping the ones that don't have a key (those aren't acknowledgeable, so there's nothing the list could
    /// let the technician do with them), and keeping the first <see cref="Max"/>. Matching is on the key.
    /// </summary>
    public static IReadOnlyList<RecentAlert> Merge(IReadOnlyList<RecentAlert> current, IEnumerable<BackgroundAlert> alerts, DateTimeOffset when)
    {
        // Run alerts come before the existing ones, so DistinctBy keeps the fresh copy of a
        // repeated key and its new time. Take runs last, so an alert pushed past the tenth place
        // by newer ones is dropped. An alert whose key is null, empty or whitespace never enters
        // the list.
        return [.. alerts.Where(a => !string.IsNullOrWhiteSpace(a.AcknowledgeKey))
            .Select(a => new RecentAlert(a.Kind, a.Title, a.AcknowledgeKey!, when))
            .Concat(current ?? Array.Empty<RecentAlert>())
            .DistinctBy(a => a.Key, StringComparer.Ordinal)
            .Take(Max)];
    }

    /// <summary>The alerts with this one taken out (used when one is hidden).</summary>
    public static IReadOnlyList<RecentAlert> Without(IReadOnlyList<RecentAlert> current, string key)
    {
        // Only an exact ordinal key match is removed, so a key differing only in case stays. An
        // unknown key returns the list unchanged, as a new copy.
        return [.. (current ?? Array.Empty<RecentAlert>()).Where(a => !string.Equals(a.Key, key, StringComparison.Ordinal))];
    }
}

public sealed record BackgroundState
{
    /// <summary>
    /// The alerts the background tasks have found and the technician hasn't hidden from the Watchdog screen,
    /// newest first, capped at <see cref="RecentAlertList.Max"/>.
    /// </summary>
    public IReadOnlyList<RecentAlert> RecentAlerts { get; init; } = Array.Empty<RecentAlert>();

    public AutopilotRunRecord? LastAutopilot { get; init; }

    /// <summary>When a background run was skipped.</summary>
    public DateTimeOffset? LastSkippedAt { get; init; }

    public string? LastSkippedReason { get; init; }

    public WatchdogRunRecord? LastWatchdog { get; init; }

    /// <summary>
    /// Apps that have at some point shown a notification. A state file written before this field existed
    /// simply starts with an empty list.
    /// </summary>
    public IReadOnlyList<KnownApp> KnownApps { get; init; } = Array.Empty<KnownApp>();

    public AppUpdatesRunRecord? LastAppUpdates { get; init; }

    /// <summary>When the last notification was shown (used for the cooldown).</summary>
    public DateTimeOffset? LastNotifiedAt { get; init; }

    /// <summary>
    /// Notifications that couldn't be shown at the time and are waiting for a later background run.
    /// </summary>
    public IReadOnlyList<PendingNotice> HeldNotices { get; init; } = Array.Empty<PendingNotice>();

    /// <summary>
    /// One shared instance; records are immutable, so handing it out repeatedly is harmless.
    /// </summary>
    public static BackgroundState Empty { get; } = new BackgroundState();
}

/// <summary>
/// Where the background tasks write down what they've found - this PC's, in a fixed place the task's
/// account can write to.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class BackgroundStateStore
{
    public const string FileName = "background-state.json";
    private readonly ActionLogger? _logger;

    public BackgroundStateStore(ActionLogger? logger = null, string? path = null)
    {
        _logger = logger;
        FilePath = path ?? LogPaths.ForThisPc(FileName);
    }

    public string FilePath { get; }

    public BackgroundState Load()
    {
        try
        {
            // With no file yet, every list is empty and every last-run record is null.
            if (!File.Exists(FilePath)) return BackgroundState.Empty;
            // A file holding the JSON literal null deserializes to null, which is treated like a
            // missing file.
            return System.Text.Json.JsonSerializer.Deserialize<BackgroundState>(File.ReadAllText(FilePath), PlusSettingsStore.Json)
                ?? BackgroundState.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _logger?.Debug("Could not read the background run record: " + ex.Message, "plus");
            return BackgroundState.Empty;
        }
    }

    /// <summary>
    /// Saves the state. The folder is created first, so the background task can write its findings even
    /// before anyone has used the program here.
    /// </summary>
    public void Save(BackgroundState state)
    {
        try
        {
            // The shared per-PC folder is set up only when saving to the default path; a custom
            // path just gets its own directory created on the next line.
            if (FilePath == LogPaths.ForThisPc(FileName)) LogPaths.EnsureCreated();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            var temp = FilePath + ".new";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(state, PlusSettingsStore.Json));
            // The file is written to a ".new" file first and then moved over the real one, so a
            // crash mid-write leaves the old record whole rather than a truncated JSON file.
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.Warning("Could not save the background run record.", "plus", ex.Message);
        }
    }

    /// <summary>Read-modify-write convenience (single writer, so no locking needed).</summary>
    public void Update(Func<BackgroundState, BackgroundState> change) => Save(change(Load()));
}
