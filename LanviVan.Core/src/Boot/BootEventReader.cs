using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using System.Xml;
using System.Xml.Linq;
using LanviVan.Core.Logging;
using LanviVan.Core.Power;

namespace LanviVan.Core.Boot;

/// <summary>
/// Reads the boot times Windows recorded in the "Diagnostics-Performance/Operational" log.
///
/// Event 100 - how long a startup took, and how much of it the user could wait for
/// Events 101-110 - which programs or drivers slowed startup, and by how much
/// </summary>
[SupportedOSPlatform("windows")]
public static class BootEventReader
{
    public const string LogName = "Microsoft-Windows-Diagnostics-Performance/Operational";

    public const string PowerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";

    /// <summary>
    /// Shown when the log is missing or holds nothing, which is what the Diagnostic
    /// Policy Service being stopped looks like (it stops recording boot times).
    /// </summary>
    public const string NotRecorded =
        "Windows did not record startup times on this PC. The Diagnostic Policy Service may be turned off.";

    public const string NeedsAdmin = "Brightfix needs to run as administrator to read Windows' startup times.";

    private const int MaxEvents = 5000;

    /// <summary>
    /// Reads the recorded startups, optionally only those logged since a given time,
    /// together with the firmware time and the fast startup setting.
    /// </summary>
    public static BootTimes Read(
        DateTimeOffset? since = null,
        ActionLogger? logger = null,
        string moduleId = "boot-check",
        CancellationToken cancellationToken = default)
    {
        var boots = new List<(DateTimeOffset Logged, BootRecord Boot)>();
        var slow = new List<(DateTimeOffset Logged, BootSlowItem Item)>();
        string? problem = null;
        var unusable = 0;

        try
        {
            var query = "*[System[(EventID>=100 and EventID<=110)";
            if (since is { } from)
            {
                // timediff in an event query counts milliseconds back from now, so the window is
                // expressed as an age; a future "since" clamps to 0 rather than going negative.
                var ago = Math.Max(0L, (long)(DateTimeOffset.Now - from).TotalMilliseconds);
                query += $" and TimeCreated[timediff(@SystemTime) <= {ago}]";
            }
            query += "]]";

            using var reader = new EventLogReader(new EventLogQuery(LogName, PathType.LogName, query));
            var count = 0;
            // Caps the scan at 5000 events; once that count is reached, later matching events are
            // left unread without any notice.
            for (var record = reader.ReadEvent(); record is not null && count < MaxEvents; record = reader.ReadEvent(), count++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (record)
                {
                    // An event without a timestamp cannot be placed against a boot, so it is
                    // dropped without counting as unusable.
                    if (record.TimeCreated is not { } created) continue;

                    var logged = new DateTimeOffset(created);
                    var xml = record.ToXml();

                    if (record.Id == 100)
                    {
                        var boot = ParseBoot(xml, logged);
                        if (boot is not null) boots.Add((logged, boot));
                        else unusable++;
                    }
                    else
                    {
                        // Slow-item events are not counted as unusable when they fail to parse;
                        // only startup records are.
                        var item = ParseSlowItem(record.Id, xml);
                        if (item is not null) slow.Add((logged, item));
                    }
                }
            }
        }
        catch (EventLogNotFoundException)
        {
            problem = NotRecorded;
        }
        catch (UnauthorizedAccessException)
        {
            problem = NeedsAdmin;
        }
        catch (EventLogException ex)
        {
            logger?.Debug("Could not read " + LogName + ": " + ex.Message, moduleId);
            problem = NotRecorded;
        }

        if (unusable > 0)
            logger?.Debug($"{unusable} startup records had no usable times and were skipped.", moduleId);

        // Power settings are read even when the log failed, so firmware time and fast startup
        // still reach the caller.
        var (firmware, fastStartup) = ReadPower(logger, moduleId);
        var grouped = BootTimeRules.Group(boots, slow);

        // An empty result with no time window means nothing was ever recorded, but with a window
        // it may only mean no startups happened since then, so no problem is reported.
        if (problem is null && grouped.Count == 0 && since is null) problem = NotRecorded;

        return new BootTimes(grouped, firmware, fastStartup, problem);
    }

    /// <summary>
    /// Reads one startup from event 100.
    ///
    /// 100 carries the boot's own start time (BootStartTime). Only fall back to
    /// working the start out from 100's timestamp for a log that doesn't carry times.
    /// </summary>
    internal static BootRecord? ParseBoot(string xml, DateTimeOffset logged)
    {
        var data = Data(xml);
        if (data is null) return null;

        var total = Long(data, "BootTime");
        // A missing, unparsable, zero or negative total makes the record unusable, since every
        // other time is a part of it.
        if (total is null or <= 0) return null;

        // Years up to 2000 are treated as unset; the start is then derived, e.g. logged 08:01:30
        // minus a 90000 ms BootTime gives 08:00:00.
        var started = data.TryGetValue("BootStartTime", out var raw)
                   && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                   && at.Year > 2000
            ? at.ToLocalTime()
            : logged.Subtract(TimeSpan.FromMilliseconds(total.Value));

        return new BootRecord
        {
            Started          = started,
            TotalMs          = total.Value,
            MainPathMs       = Math.Max(0, Long(data, "MainPathBootTime") ?? 0),
            PostBootMs       = Math.Max(0, Long(data, "BootPostBootTime") ?? 0),
            WindowsSaidSlower = data.TryGetValue("IsDegradation", out var degr)
                && (string.Equals(degr, "true", StringComparison.OrdinalIgnoreCase) || degr == "1"),
        };
    }

    /// <summary>101-110 name what held a startup up.</summary>
    internal static BootSlowItem? ParseSlowItem(int eventId, string xml)
    {
        if (eventId < 101 || eventId > 110) return null;

        var data = Data(xml);
        if (data is null) return null;

        var name = First(data, "FriendlyName", "Name")
                ?? (data.TryGetValue("Path", out var path) && !string.IsNullOrWhiteSpace(path) ? FileName(path) : null);
        if (string.IsNullOrWhiteSpace(name)) return null;

        // Names arrive either way: a driver by its name, a program sometimes as a full path
        if (name.Contains('\\', StringComparison.Ordinal)) name = FileName(name);
        // Names are cut to 120 characters before trimming, so the result can be shorter still.
        if (name.Length > 120) name = name[..120];

        return new BootSlowItem(
            Enum.IsDefined(typeof(BootSlowKind), eventId) ? (BootSlowKind)eventId : default,
            name.Trim(),
            Math.Max(0, Long(data, "DegradationTime") ?? 0));
    }

    /// <summary>The firmware start-up time and whether fast startup is on.</summary>
    private static (long? Firmware, bool? FastStartup) ReadPower(ActionLogger? logger, string? moduleId)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PowerKey);
            if (key is null) return (null, null);

            // Only a positive DWORD counts; any other value type or zero reads as unknown.
            var firmware = key.GetValue("FwPOSTTime") is int ms && ms > 0 ? ms : (long?)null;
            var fast = key.GetValue("HiberbootEnabled") is int hiberboot
                ? hiberboot != 0 && (WindowsPowerPlatform.FastStartupUsable() ?? true)
                : (bool?)null;

            return (firmware, fast);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            logger?.Debug("Could not read the power settings: " + ex.Message, moduleId);
            return (null, null);
        }
    }

    /// <summary>An event's own name/value data, keyed by name rather than by position.</summary>
    private static Dictionary<string, string>? Data(string xml)
    {
        try
        {
            var root = XDocument.Parse(xml).Root;
            // Duplicate names keep the first value, and lookups ignore case in both the grouping
            // and the dictionary.
            return root?.Descendants()
                .Where(e => e.Name.LocalName == "Data" && e.Attribute("Name") is not null)
                .GroupBy(e => (string)e.Attribute("Name")!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);
        }
        catch (XmlException)
        {
            // Unparsable XML yields null, which makes both parsers skip the event.
            return null;
        }
    }

    private static long? Long(IReadOnlyDictionary<string, string> data, string name)
        => data.TryGetValue(name, out var v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n : null;

    private static string? First(IReadOnlyDictionary<string, string> data, params string[] names)
    {
        foreach (var n in names)
            if (data.TryGetValue(n, out var v) && !string.IsNullOrWhiteSpace(v)) return v.Trim();
        return null;
    }

    /// <summary>The file name at the end of a path.</summary>
    private static string FileName(string path)
    {
        var trimmed = path.Trim().Trim('"');
        var slash = trimmed.LastIndexOfAny(['\\', '/']);
        // A path ending in a separator is returned whole, since there is no file name after it.
        return slash < 0 || slash == trimmed.Length - 1 ? trimmed : trimmed[(slash + 1)..];
    }
}
