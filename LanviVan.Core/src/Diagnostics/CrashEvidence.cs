using System.Buffers.Binary;
using System.Text.RegularExpressions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Diagnostics;

/// <summary>
/// Turns system-log events and crash dumps into crash evidence, groups it into incidents, and sums it up.
/// </summary>
public static class CrashEvidence
{
    public const string KernelPowerProvider = "Microsoft-Windows-Kernel-Power";
    public const string BugCheckProvider = "Microsoft-Windows-WER-SystemErrorReporting";
    public const string EventLogProvider = "EventLog";
    public const string VolmgrProvider = "volmgr";
    public const string WheaProvider = "Microsoft-Windows-WHEA-Logger";

    /// <summary>Failures that time together are taken to be one crash.</summary>
    internal static readonly TimeSpan SameCrashWindow = TimeSpan.FromMinutes(30);

    /// <summary><c>0x0000007e (0xffffffffc0000005, 0xfffff8004f90c781, 0xfffffe000c5e8c30, 0xfffffe000c5e8430)</c></summary>
    private static readonly Regex BugCheckText = new(
        @"0x(?<code>[0-9a-fA-F]{1,16})\s*\((?<params>[^)]*)\)", RegexOptions.CultureInvariant);

    // --- Kernel-Power 41 ------------------------------------------------------------------------------

    /// <summary>
    /// Event 41, the "rebooted without cleanly shutting down" record, from its event data.
    /// </summary>
    public static CrashEvent FromKernelPower41(LoggedEvent e)
    {
        // A missing field gives a null code, which stays null below, while a recorded zero means
        // no bugcheck.
        ulong? code = EventXml.ParseNumber(e.Get("BugcheckCode"));
        // Missing parameters read as zero so that there are always exactly four, in order.
        var parameters = Enumerable.Range(1, 4).Select(i => EventXml.ParseNumber(e.Get($"BugcheckParameter{i}")) ?? 0).ToList();

        bool duringSleep = EventXml.ParseNumber(e.Get("SleepInProgress")) is > 0 || IsTrue(e.Get("ConnectedStandbyInProgress"));
        bool power = EventXml.ParseNumber(e.Get("PowerButtonTimestamp")) is > 0 || IsTrue(e.Get("LongPowerButtonPressDetected"));

        // Whichever of these fields were recorded.
        var detail = new[]
        {
            "BugcheckCode", "SleepInProgress", "PowerButtonTimestamp",
            "LongPowerButtonPressDetected", "ConnectedStandbyInProgress",
            "LidState", "BugcheckInfoFromEFI", "WHEABootErrorCount"
        }
        .Where(n => e.Get(n) != null)
        .Select(n => $"{n}={e.Get(n)}");

        return new CrashEvent(CrashSource.KernelPower41, e.TimeUtc, e.TimeUtc)
        {
            StopCode = code is not null ? (uint)code.Value : null,
            // When the code is zero there was no bugcheck at all, so there are no parameters either.
            Parameters = code is > 0 ? parameters : [],
            DuringSleep = duringSleep,
            PowerButton = power,
            Detail = "Kernel-Power 41: " + string.Join(", ", detail),
        };
    }

    // --- the rest -------------------------------------------------------------------------------------

    /// <summary>
    /// Event 1001, Windows Error Reporting's bugcheck report.
    /// </summary>
    public static CrashEvent FromBugCheck1001(LoggedEvent e)
    {
        // The named field is tried first and the first positional value second; with neither, the
        // empty text simply fails the match.
        string text = e.Get("param1") ?? e.At(0) ?? "";

        Match match = BugCheckText.Match(text);
        uint? code = null;
        var parameters = new List<ulong>();
        if (match.Success)
        {
            // Parsing can fail on a code longer than the parser takes, and then the code becomes
            // zero rather than null; the cast keeps only the low 32 bits.
            code = (uint)(EventXml.ParseNumber("0x" + match.Groups["code"].Value) ?? 0);
            parameters.AddRange(match.Groups["params"].Value
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => EventXml.ParseNumber(p) ?? 0));
        }

        string? path = e.Get("param2") ?? e.At(1);

        return new CrashEvent(CrashSource.BugCheck1001, e.TimeUtc, e.TimeUtc)
        {
            StopCode = code,
            Parameters = parameters,
            DumpPath = path is not null && path.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase) ? path : null,
            Detail = "WER-SystemErrorReporting 1001: " + Shorten(text, 160),
        };
    }

    /// <summary>
    /// Event 6008, and the date the system says it went down.
    /// </summary>
    /// <remarks>
    /// The time is the second 16-byte block of the event's binary data (little-endian 16-bit words: year,
    /// month, day-of-week, day, hour, minute, second, millisecond).
    /// </remarks>
    public static CrashEvent FromDirtyShutdown6008(LoggedEvent e)
    {
        // At least 32 bytes are needed because the time is the second 16-byte block; anything
        // shorter leaves only the logged time.
        DateTime? went = e.Binary is { Length: >= 32 } b ? DecodeSystemTime(b, 16) : null;
        // The best time falls back to the logged time, so the event still groups when the binary
        // data cannot be read.
        return new CrashEvent(CrashSource.EventLog6008, e.TimeUtc, went ?? e.TimeUtc)
        {
            Detail = went is { } d
                ? $"EventLog 6008: went down at {d:yyyy-MM-dd HH:mm:ss.fff} UTC (from the event's binary data)"
                : "EventLog 6008: shutdown time not readable",
        };
    }

    public static CrashEvent FromWhea(LoggedEvent e)
    {
        IEnumerable<string> detail = new[] { "ErrorSource", "ErrorType", "ApicId", "MCABank", "PrimaryDeviceName" }
            .Where(n => e.Get(n) != null)
            .Select(n => $"{n}={e.Get(n)}");
        return new CrashEvent(CrashSource.WheaFatal, e.TimeUtc, e.TimeUtc)
        {
            Detail = $"WHEA-Logger {e.EventId}: " + string.Join(", ", detail),
        };
    }

    public static CrashEvent FromDump(CrashDumpInfo d) => new(CrashSource.Dump, d.FileTimeUtc, d.BestTimeUtc)
    {
        StopCode = d.BugCheckCode,
        Parameters = d.Parameters,
        DumpPath = d.Path,
        Detail = $"Dump header: {d.MachineWord}, {d.DumpTypeWord}, {d.FileSize:N0} bytes, code {StopCodes.Hex(d.BugCheckCode)}",
    };

    /// <summary>One event in the system log, boiled down to whatever crash evidence it carries.</summary>
    public static CrashEvent? FromEvent(LoggedEvent e)
    {
        if (Is(e, KernelPowerProvider, 41)) return FromKernelPower41(e);
        if (Is(e, BugCheckProvider, 1001)) return FromBugCheck1001(e);
        if (Is(e, EventLogProvider, 6008)) return FromDirtyShutdown6008(e);
        // WHEA-Logger 1 and 18 are fatal hardware errors.
        if (Is(e, WheaProvider, 1) || Is(e, WheaProvider, 18)) return FromWhea(e);
        return null;
    }

    /// <summary>
    /// Whether the event says that a crash dump could not be written.
    /// </summary>
    public static bool IsDumpFailure(LoggedEvent e) =>
        Is(e, VolmgrProvider, 46) || Is(e, VolmgrProvider, 161);

    private static bool Is(LoggedEvent e, string provider, int id) =>
        e.EventId == id && string.Equals(e.Provider, provider, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the 16-byte Win32 <c>SYSTEMTIME</c> that Event 6008 carries, or null if it is not one.</summary>
    public static DateTime? DecodeSystemTime(ReadOnlySpan<byte> bytes, int offset)
    {
        // The offset is checked against the span before slicing, so short or bad data gives null
        // instead of an exception.
        if (offset < 0 || bytes.Length < offset + 16) return null;

        ReadOnlySpan<byte> s = bytes.Slice(offset, 16);

        // Word 2, the day of the week, is skipped because DateTime works it out from the date.
        int year = Word(s, 0), month = Word(s, 1), day = Word(s, 3), hour = Word(s, 4), minute = Word(s, 5), second = Word(s, 6), ms = Word(s, 7);
        // Years before 2000 are taken as garbage; the remaining range checks reject most bad data
        // without an exception.
        if (year < 2000 || month is < 1 or > 12 || day is < 1 or > 31 || hour > 23 || minute > 59 || second > 59 || ms > 999)
            return null;
        // Checks per field let through dates such as 31 April or 29 February in a non-leap year,
        // which the constructor rejects.
        try
        {
            return new DateTime(year, month, day, hour, minute, second, ms, DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static int Word(ReadOnlySpan<byte> s, int index) => BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(index * 2, 2));

    // --- grouping, and what a crash means measured against where it lands -----------------------------

    /// <summary>
    /// Bundles crash events that were logged close together into incidents, newest first.
    /// </summary>
    public static IReadOnlyList<CrashIncident> Group(IEnumerable<CrashEvent> events)
    {
        var incidents = new List<CrashIncident>();
        CrashIncident? current = null;

        // Sorting by logged time first lets each event be tested only against the incident just
        // before it; unsorted input would split one crash into several incidents.
        foreach (CrashEvent e in events.OrderBy(e => e.LoggedUtc))
        {
            // An event of a kind the incident already holds starts a new one, except a machine check,
            // which always joins.
            bool cause = e.Source == CrashSource.WheaFatal;
            // The window is measured from the incident's logged time, not from its latest event,
            // so a chain of events each a few minutes apart still breaks after 30 minutes from the
            // first.
            if (current is null || (e.LoggedUtc - current.LoggedUtc) > SameCrashWindow || (!cause && current.Has(e.Source)))
            {
                current = new CrashIncident();
                incidents.Add(current);
            }
            current.Add(e);
        }

        // The order is by the incident's best time, which can be the 6008 shutdown time rather
        // than when the event was logged; logged time only breaks ties.
        return incidents.OrderByDescending(i => i.WhenUtc).ThenByDescending(i => i.LoggedUtc).ToList();
    }

    /// <summary>
    /// Marks the incidents that lie within the crash window of a failed crash dump.
    /// </summary>
    public static void MarkDumpFailures(IReadOnlyList<CrashIncident> incidents, IEnumerable<DateTime> failuresUtc)
    {
        List<DateTime> failures = failuresUtc.ToList();
        foreach (CrashIncident incident in incidents)
            foreach (DateTime t in failures)
                if ((t - incident.LoggedUtc).Duration() <= SameCrashWindow)
                {
                    incident.DumpFailed = true;
                    // One match is enough, so the remaining failure times are not checked.
                    break;
                }
    }

    /// <summary>
    /// Attributes the crashes that follow an update within <paramref name="after"/> to it, when no crash
    /// came in the <paramref name="quietBefore"/> spell before it.
    /// </summary>
    public static void MarkAfterUpdates(IReadOnlyList<CrashIncident> incidents, IEnumerable<InstalledUpdate> updates, DateTime windowStartUtc,
        TimeSpan? after = null, TimeSpan? quietBefore = null)
    {
        TimeSpan afterSpan = after ?? TimeSpan.FromDays(7);
        TimeSpan quiet = quietBefore ?? TimeSpan.FromDays(14);

        // Updates are taken oldest first, so when two updates cover the same crash the later one
        // is the one that stays on it.
        foreach (InstalledUpdate update in updates.OrderBy(u => u.WhenUtc))
        {
            // Skip an update whose quiet spell reaches back before the window: crashes from before the
            // window are unknown.
            if (update.WhenUtc - quiet < windowStartUtc) continue;
            // A crash at or before the update within the quiet spell means the machine was already
            // failing, so nothing after this update is put down to it.
            if (incidents.Any(i => i.WhenUtc <= update.WhenUtc && i.WhenUtc >= update.WhenUtc - quiet)) continue;

            // A crash at the exact moment of the update is not counted as after it; one exactly
            // seven days later is.
            foreach (CrashIncident r in incidents.Where(i => i.WhenUtc > update.WhenUtc && i.WhenUtc <= update.WhenUtc + afterSpan))
                r.AfterUpdate = update;
        }
    }

    /// <summary>How many crashes of each kind fell on each day, in local time, newest day first.</summary>
    public static IReadOnlyList<DayLine> Timeline(IEnumerable<CrashIncident> incidents) => incidents
        .GroupBy(i => new { Day = i.WhenUtc.ToLocalTime().Date, i.Headline })
        .Select(g => new DayLine(g.Key.Day, g.Key.Headline, g.Count()))
        .OrderByDescending(l => l.Day).ThenByDescending(l => l.Count)
        .ToList();

    /// <summary>
    /// The one-line result for a report: how many blue screens and other unexpected stops there were.
    /// </summary>
    public static string Summarize(IReadOnlyCollection<CrashIncident> incidents, int days)
    {
        if (incidents.Count == 0) return $"No crashes or unexpected restarts in the last {days} days.";

        int bluescreens = incidents.Count(i => i.IsBlueScreen);
        int other = incidents.Count - bluescreens;

        if (bluescreens == 0)
            return $"{Words.Count(other, "unexpected stop", "unexpected stops")} in the last {days} days. None were blue screens.";
        return other == 0
            ? $"{Words.Count(bluescreens, "blue screen", "blue screens")} in the last {days} days."
            : $"{Words.Count(bluescreens, "blue screen", "blue screens")} and {Words.Count(other, "other unexpected stop", "other unexpected stops")} in the last {days} days.";
    }

    // --- small ----------------------------------------------------------------------------------------
    internal static bool IsTrue(string? value) => value is not null &&
        (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1");

    /// <summary>
    /// For the default of 160 characters, a longer text keeps 157 characters plus "...", so the
    /// result is exactly 160 long. A max below 3 would throw.
    /// </summary>
    internal static string Shorten(string text, int max) => text.Length <= max ? text : text[..(max - 3)] + "...";

    public sealed record DayLine(DateTime Day, string What, int Count);
}
