/*
 * Parses the XML that powercfg writes for its battery report and its sleep study into plain
 * records. It then turns those records, with the WMI battery list and other readings passed in
 * through BatteryFacts, into a list of Finding entries and a one-line summary. Both parsers match
 * names by local name, ignoring case and namespace, and try several candidate names for a field,
 * so an absent or differently named field becomes null rather than an error. Build and Summarise
 * each call Merge first: report values take priority and WMI values fill gaps by position. The
 * class is static and holds only constants, and Build takes the current time from its caller.
 */
using System.Xml.Linq;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Hardware;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Technician;

/// <summary>
/// Turns <c>powercfg /batteryreport /xml</c> and a WMI battery reading into the three things it says
/// about a battery: how worn it is, how long it lasts, and what it uses while asleep.
///
/// Pure, like every <c>*Rules</c> in this library.
/// </summary>
public static class BatteryReportRules
{
    /// <summary>
    /// These are the Group values on the findings Build emits. BatteryGroup is also the element
    /// name ParseBatteryReport looks for under Batteries and the first word of each per-battery
    /// label.
    /// </summary>
    public const string BatteryGroup = "Battery";
    public const string HistoryGroup = "Capacity over time";
    public const string UsageGroup = "Recent use";
    public const string SleepGroup = "Sleep";

    /// <summary>
    /// At a drain this high the computer is not really asleep: an app or a device keeps waking it.
    /// </summary>
    public const double HighSleepDrainPercentPerHour = 3.0;

    /// <summary>
    /// The first child with this local name, whatever its XML namespace.
    /// </summary>
    private static XElement? Child(XElement? e, string name)
    {
        // Null in gives null out, so lookups can be chained, as Child(Child(root, ...), ...) is
        // for the runtime estimates, without checking each level.
        if (e is null) return null;
        return e.Elements().FirstOrDefault(x =>
            string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>An attribute or, failing that, a child element without children of its own.</summary>
    private static string? Field(XElement e, params string[] names)
    {
        // Names are tried in the order given, and for each name the attribute comes before the
        // child element, so the first non-blank match wins. For example, Field(h, "LocalEndDate",
        // "EndDate") tries a LocalEndDate attribute, then a LocalEndDate child, and only then
        // EndDate.
        foreach (string name in names)
        {
            var attr = e.Attributes().FirstOrDefault(a =>
                string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            if (attr is not null && !string.IsNullOrWhiteSpace(attr.Value)) return attr.Value.Trim();

            XElement? child = Child(e, name);
            // A child that has children of its own is passed over, because its Value would be the
            // joined text of all its descendants.
            if (child is not null && !child.HasElements && !string.IsNullOrWhiteSpace(child.Value))
                return child.Value.Trim();
        }
        return null;
    }

    /// <summary>
    /// Integer style only, so "1,000" or "12.5" give null rather than a truncated number. The
    /// invariant culture keeps the host's locale out of the result.
    /// </summary>
    private static long? Long(string? s) =>
        long.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long v) ? v : null;

    /// <summary>
    /// Float style accepts a decimal point and an exponent, but not thousands separators.
    /// </summary>
    private static double? Number(string? s) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : null;

    /// <summary>
    /// Parses a timestamp from the report, keeping the kind it was written with.
    /// </summary>
    private static DateTime? When(string? s) => DateTime.TryParse(s,
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AllowWhiteSpaces
            | System.Globalization.DateTimeStyles.RoundtripKind,
        out DateTime v) ? v : null;

    /// <summary>An ISO 8601 duration, "PT776H10M17.5285322S", into a TimeSpan. Null when it is not
    /// one or is not positive.</summary>
    internal static TimeSpan? IsoDuration(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try
        {
            // XmlConvert reads the xs:duration form, so "PT776H10M17.5285322S" becomes 776 hours,
            // 10 minutes and about 17.53 seconds. Zero and negative results map to null, like text
            // that fails to parse.
            TimeSpan t = System.Xml.XmlConvert.ToTimeSpan(s.Trim());
            return t > TimeSpan.Zero ? t : null;
        }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
    }

    /// <summary>Either form: an ISO 8601 duration, or a count of ticks.</summary>
    internal static TimeSpan? AnyDuration(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Text starting with P, or -P, goes to the ISO reader, which turns negatives into null.
        // Anything else is read as a whole count of ticks, at 10,000,000 ticks a second, so
        // "36000000000" is one hour. Zero, negative or non-numeric counts give null.
        if (s.TrimStart().StartsWith('P') || s.TrimStart().StartsWith("-P", StringComparison.Ordinal))
            return IsoDuration(s);
        return Long(s) is > 0 and long ticks ? TimeSpan.FromTicks(ticks) : null;
    }

    /// <summary>
    /// Only "1" and "true" in any case count as set. Null, "0", "yes" and anything else are false.
    /// </summary>
    private static bool Flag(string? s) =>
        s is not null && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase));

    /// <summary>Parses <c>powercfg /batteryreport /xml</c>. Null when it cannot be parsed at all.</summary>
    public static BatteryReportData? ParseBatteryReport(string xml)
    {
        XDocument doc;
        // Malformed XML gives null instead of throwing, and so does a well-formed document whose
        // root is not BatteryReport.
        try { doc = XDocument.Parse(xml); } catch (System.Xml.XmlException) { return null; }
        XElement? root = doc.Root;
        if (root is null || !root.Name.LocalName.Equals("BatteryReport", StringComparison.OrdinalIgnoreCase))
            return null;

        // Each Battery element under Batteries becomes one BatteryDetails. A battery without an Id
        // is named by its 1-based position, "Battery 1", "Battery 2". A missing Batteries element
        // falls through to the empty list, never null.
        List<BatteryDetails> batteries = Child(root, "Batteries")?.Elements()
                .Where(e => e.Name.LocalName.Equals(BatteryGroup, StringComparison.OrdinalIgnoreCase))
                .Select((b, i) =>
                {
                    string name = Field(b, "Id") ?? $"Battery {i + 1}";
                    string? manufacturer = Field(b, "Manufacturer");
                    string? chemistry = Field(b, "Chemistry");
                    long? design = Long(Field(b, "DesignCapacity"));
                    long? full = Long(Field(b, "FullChargeCapacity"));
                    long? cycles = Long(Field(b, "CycleCount"));
                    return new BatteryDetails(name, manufacturer, chemistry,
                        design, full, cycles is null ? null : (int)cycles.Value);
                })
                .ToList() ?? [];

        // Each runtime estimate has its own child, one for today's full charge capacity and one
        // for design capacity. Child keeps returning null down the chain when any level is
        // missing.
        XElement? runtime = Child(root, "RuntimeEstimates");
        XElement? atFull = Child(runtime, "FullChargeCapacity");
        XElement? atDesign = Child(runtime, "DesignCapacity");

        // History entries without an end date, or with a capacity that is missing or not positive,
        // are dropped. Cycle counts of zero or less become null. The rest are sorted by end date,
        // so Build can read the first point as the oldest and the last as the newest.
        List<CapacityPoint> history = Child(root, "History")?.Elements()
                .Where(e => e.Name.LocalName.Equals("HistoryEntry", StringComparison.OrdinalIgnoreCase))
                .Select(h => new
                {
                    End = When(Field(h, "LocalEndDate", "EndDate")),
                    Design = Long(Field(h, "DesignCapacity")),
                    Full = Long(Field(h, "FullChargeCapacity")),
                    Cycles = Long(Field(h, "CycleCount")),
                })
                .Where(h => h.End is not null && h.Design > 0 && h.Full > 0)
                .Select(h => new CapacityPoint(h.End!.Value, h.Design!.Value, h.Full!.Value,
                    h.Cycles is > 0 ? (int)h.Cycles.Value : null))
                .OrderBy(h => h.LocalEnd)
                .ToList() ?? [];

        // Usage entries without a readable timestamp are dropped, and the rest keep document
        // order. Duration may be ISO or ticks, EntryType defaults to an empty string so later
        // comparisons never meet null, and a missing Ac flag reads as on battery.
        List<UsagePoint> usage = Child(root, "RecentUsage")?.Elements()
                .Where(e => e.Name.LocalName.Equals("UsageEntry", StringComparison.OrdinalIgnoreCase))
                .Select(u => new { At = When(Field(u, "LocalTimestamp", "Timestamp")), Elem = u })
                .Where(x => x.At is not null)
                .Select(x => new UsagePoint(x.At!.Value,
                    AnyDuration(Field(x.Elem, "Duration")), Field(x.Elem, "EntryType") ?? "",
                    Flag(Field(x.Elem, "Ac")),
                    Long(Field(x.Elem, "ChargeCapacity")), Long(Field(x.Elem, "FullChargeCapacity"))))
                .ToList() ?? [];

        // ConnectedStandby is looked for under SystemInformation, or on the root when that element
        // is absent. It stays null when not found, so "unknown" stays distinct from false.
        string? connectedStandby = Field(Child(root, "SystemInformation") ?? root, "ConnectedStandby");

        // Each runtime is null when its estimate element is missing or its ISO value is absent or
        // not positive. StandbyAtFullCharge comes from the same full-charge estimate as
        // RuntimeAtFullCharge.
        return new BatteryReportData
        {
            Batteries = batteries,
            RuntimeAtFullCharge = atFull is null ? null : IsoDuration(Field(atFull, "ActiveRuntime")),
            RuntimeAtDesignCapacity = atDesign is null ? null : IsoDuration(Field(atDesign, "ActiveRuntime")),
            StandbyAtFullCharge = atFull is null ? null : IsoDuration(Field(atFull, "ConnectedStandbyRuntime")),
            History = history,
            RecentUsage = usage,
            ConnectedStandby = connectedStandby is null ? null : Flag(connectedStandby),
        };
    }

    /// <summary>Parses <c>powercfg /sleepstudy /xml</c>, totalled over its standby sessions on battery.
    /// Null when the XML cannot be parsed or holds no such session.</summary>
    public static SleepDrain? ParseSleepStudy(string xml)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); } catch (System.Xml.XmlException) { return null; }

        // The session count and asleep total cover every counted session. pctSum and pctTime cover
        // only sessions with both a drain figure and a positive full charge capacity, so the rate
        // is averaged over just the time it could be measured for.
        int sessions = 0;
        TimeSpan asleep = TimeSpan.Zero;
        long drained = 0;
        bool anyDrained = false;
        double pctSum = 0;
        TimeSpan pctTime = TimeSpan.Zero;

        // Anything like "System Standby", off AC, a measurable duration.
        foreach (XElement s in doc.Descendants().Where(e =>
            e.Name.LocalName.Equals("ScenarioInstance", StringComparison.OrdinalIgnoreCase)))
        {
            // A session counts as standby when its type is blank, a plain integer, or contains
            // "standby" or "sleep" in any case. Only a named type such as "Active" is skipped.
            string kind = Field(s, "Type", "ScenarioType") ?? "";
            bool standby = kind.Length == 0
                || long.TryParse(kind, out _)
                || kind.Contains("standby", StringComparison.OrdinalIgnoreCase)
                || kind.Contains("sleep", StringComparison.OrdinalIgnoreCase);
            if (!standby) continue;
            // Sessions flagged as on AC under any of these names are skipped. A missing flag
            // counts as on battery.
            if (Flag(Field(s, "OnAc", "Ac", "IsAc", "AcOnline"))) continue;

            DateTime? start = When(Field(s, "LocalStartTime", "StartTime",
                "LocalStartDate", "StartTimestamp"));
            DateTime? end = When(Field(s, "LocalEndTime", "EndTime", "LocalEndDate", "EndTimestamp"));
            // Start and end times win when both parse and the end is later. Otherwise the Duration
            // field, ISO or ticks, is used. A session with no positive length is skipped and not
            // counted.
            TimeSpan? length = start is not null && end is not null && end > start
                ? end - start
                : AnyDuration(Field(s, "Duration"));
            if (length is not { } len || len <= TimeSpan.Zero) continue;

            // Drain comes from the first direct field found. Failing that, EnergyChange is used
            // with its sign flipped, and a rise counts as zero drain: -1500 becomes 1500, and +200
            // becomes 0.
            long? drain = Long(Field(s, "EnergyDrain", "Discharge", "EnergyDischarged"));
            if (drain is null && Long(Field(s, "EnergyChange")) is { } delta)
                drain = delta < 0 ? -delta : 0; // the change is negative on a discharge

            long? full = Long(Field(s, "FullChargeCapacity", "FullChargeCapacityMwh"));

            // A session is counted once it has a length, even when it has no drain figure.
            sessions++;
            asleep += len;
            // A negative value from the direct drain fields is kept out of both the mWh total and
            // the rate.
            if (drain is { } d and >= 0)
            {
                drained += d;
                anyDrained = true;
                if (full is > 0 && len.TotalHours > 0)
                {
                    // Each session adds its drain as a percentage of its own full charge. For
                    // example, 1,500 mWh of 50,000 mWh adds 3.0; over 2 hours of pctTime that
                    // gives 1.5% an hour.
                    pctSum += d * 100.0 / full.Value;
                    pctTime += len;
                }
            }
        }

        if (sessions == 0) return null;

        // The drained total is null when no session had a drain figure. The rate is given only
        // when the measured time exceeds 0.1 hour (six minutes), so a few seconds of sleep cannot
        // yield an outsized hourly rate.
        return new SleepDrain(sessions, asleep,
            anyDrained ? drained : null,
            pctTime.TotalHours > 0.1 ? Math.Round(pctSum / pctTime.TotalHours, 1) : null);
    }

    /// <summary>
    /// A chemistry the report gives as a number: its four bytes, low byte first, read as letters.
    /// </summary>
    public static string? ChemistryFromCode(long? code)
    {
        // Null and zero give null. The value is cut to its low 32 bits, and its bytes are taken in
        // machine order, low byte first on little-endian hosts. Bytes outside printable ASCII are
        // dropped before the letters go to ChemistryName.
        if (code is null or 0) return null;
        byte[] bytes = BitConverter.GetBytes((uint)code.Value);
        string letters = new(bytes.Where(b => b is >= 32 and < 127).Select(b => (char)b).ToArray());
        return ChemistryName(letters.Trim());
    }

    /// <summary>
    /// "LION" to "Lithium ion". Whatever else is there is returned as it was.
    /// </summary>
    public static string? ChemistryName(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Matching ignores case, surrounding spaces and hyphens, so "Li-ion" and " lion " both
        // give Lithium ion. Unmatched text comes back trimmed, with its original case and hyphens.
        return text.Trim().ToUpperInvariant().Replace("-", "", StringComparison.Ordinal) switch
        {
            "LION" or "LIION" or "LI" => "Lithium ion",
            "LIPO" or "LIP" or "LIPOLY" => "Lithium polymer",
            "NIMH" => "Nickel metal hydride",
            "NICD" => "Nickel cadmium",
            "NIZN" => "Nickel zinc",
            "PBAC" => "Lead acid",
            "RAM" => "Rechargeable alkaline",
            _ => text.Trim(),
        };
    }

    /// <summary>"under a minute", "20 minutes", "38 hours 5 minutes".</summary>
    public static string Duration(TimeSpan t)
    {
        // Hours come from TotalHours, so they are not capped at a day, and seconds are dropped.
        // For example, 38 h 5 min 40 s gives hours then minutes joined by a space, while exactly 2
        // hours gives the hours alone.
        if (t.TotalMinutes < 1) return "under a minute";
        int hours = (int)t.TotalHours;
        int minutes = t.Minutes;
        if (hours == 0) return Words.Count(minutes, "minute", "minutes");
        return minutes == 0 ? Words.Count(hours, "hour", "hours")
            : $"{Words.Count(hours, "hour", "hours")} {Words.Count(minutes, "minute", "minutes")}";
    }

    /// <summary>
    /// The report's batteries, with the chemistry spelled out and any gap filled from the WMI reading
    /// at the same position. The WMI reading as it is when the report names no battery.
    /// </summary>
    public static IReadOnlyList<BatteryDetails> Merge(IReadOnlyList<BatteryDetails> wmi,
        BatteryReportData? report)
    {
        // With no report or no report batteries, the WMI list itself is returned. With no WMI
        // entries, the report's batteries are returned with only their chemistry spelled out.
        if (report is null || report.Batteries.Count == 0) return wmi;
        if (wmi.Count == 0)
            return report.Batteries.Select(r => r with { Chemistry = ChemistryName(r.Chemistry) }).ToList();
        return report.Batteries.Select((r, i) =>
        {
            // Pairing is by index alone, so report battery i is filled from WMI battery i. Report
            // batteries past the WMI count keep their gaps, and extra WMI entries are dropped.
            // Capacities and cycles of zero or less count as gaps, but manufacturer falls back
            // only when null. A WMI chemistry is used as given.
            BatteryDetails? w = i < wmi.Count ? wmi[i] : null;
            return new BatteryDetails(
                r.Name,
                r.Manufacturer ?? w?.Manufacturer,
                ChemistryName(r.Chemistry) ?? w?.Chemistry,
                r.DesignCapacity is > 0 ? r.DesignCapacity : w?.DesignCapacity,
                r.FullChargeCapacity is > 0 ? r.FullChargeCapacity : w?.FullChargeCapacity,
                r.CycleCount is > 0 ? r.CycleCount : w?.CycleCount);
        }).ToList();
    }

    public static IReadOnlyList<Finding> Build(BatteryFacts facts, DateTime now)
    {
        var findings = new List<Finding>();
        IReadOnlyList<BatteryDetails> batteries = Merge(facts.Batteries, facts.Report);

        for (int i = 0; i < batteries.Count; i++)
        {
            BatteryDetails b = batteries[i];
            // The number suffix appears only with more than one battery, so a lone battery is
            // labelled "Battery health". Keys always carry the 1-based index.
            string suffix = batteries.Count == 1 ? "" : $" {i + 1}";

            // Below 60 is a Warning, 60 to 79 is Info with a wear note, and 80 and up is Good. For
            // example, 72 gives Info and the detail "wear 28%". Unknown health still adds a
            // finding, valued "Not reported".
            int? health = DeviceRules.BatteryHealthPercent(b.DesignCapacity, b.FullChargeCapacity);
            findings.Add(new Finding
            {
                Key = $"battery-report.health.{i + 1}", Group = BatteryGroup,
                Label = $"{BatteryGroup}{suffix} health",
                Value = health is { } h ? $"Holds {h}% of its original charge" : "Not reported",
                Severity = health switch
                {
                    null => FindingSeverity.Info,
                    < 60 => FindingSeverity.Warning,
                    < 80 => FindingSeverity.Info,
                    _    => FindingSeverity.Good,
                },
                Note = health switch
                {
                    null => null,
                    < 60 => "The battery has worn down a lot. A replacement from the computer's "
                            + "maker brings back the running time.",
                    < 80 => "Some wear, which is normal after a few hundred charges.",
                    _ => null,
                },
                Detail = "Design capacity " + Mwh(b.DesignCapacity) + ", full charge capacity "
                         + Mwh(b.FullChargeCapacity) + (health is { } hp ? $", wear {100 - hp}%" : ""),
            });

            // Cycle counts that are zero or unknown produce no finding.
            if (b.CycleCount is > 0)
            {
                findings.Add(new Finding
                {
                    Key = $"battery-report.cycles.{i + 1}", Group = BatteryGroup,
                    Label = $"{BatteryGroup}{suffix} charge cycles",
                    Value = b.CycleCount.Value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                    Note = "One cycle is a full battery's worth of use, in one go or spread out. "
                           + "Most laptop batteries are rated for 300 to 1,000.",
                });
            }

            // The type value joins whichever parts exist, so a battery with only a manufacturer
            // shows just "made by" and the name.
            if (b.Chemistry is not null || b.Manufacturer is not null)
            {
                findings.Add(new Finding
                {
                    Key = $"battery-report.type.{i + 1}", Group = BatteryGroup,
                    Label = $"{BatteryGroup}{suffix} type",
                    Value = string.Join(", ", new[]
                        { b.Chemistry, b.Manufacturer is null ? null : $"made by {b.Manufacturer}" }
                        .Where(x => x is not null)),
                });
            }
        }

        if (facts.ChargePercent is { } pct)
        {
            findings.Add(new Finding
            {
                Key = "battery-report.charge", Group = BatteryGroup, Label = "Charge right now",
                Value = $"{pct}%",
            });
        }

        BatteryReportData? report = facts.Report;
        // This finding is added only when the report had a positive full-charge runtime. The
        // design-capacity runtime goes into Detail when present.
        if (report?.RuntimeAtFullCharge is { } full)
        {
            findings.Add(new Finding
            {
                Key = "battery-report.runtime", Group = BatteryGroup,
                Label = "Running time on a full charge",
                Value = "About " + Duration(full),
                Note = "Windows' estimate from how this computer has been used lately.",
                Detail = report.RuntimeAtDesignCapacity is { } design
                    ? "When new: about " + Duration(design)
                    : null,
            });
        }

        // At least two points are needed to show a change. The value compares the oldest point
        // with the newest, and the detail lists at most the last 12 entries, one per line.
        if (report is not null && report.History.Count >= 2)
        {
            CapacityPoint first = report.History[0];
            CapacityPoint last = report.History[^1];
            IEnumerable<string> lines = report.History.TakeLast(12).Select(h =>
                $"{h.LocalEnd.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}: "
                + $"{Mwh(h.FullChargeCapacity)} of {Mwh(h.DesignCapacity)}"
                + (h.CycleCount is { } c ? $", {c} cycles" : ""));
            findings.Add(new Finding
            {
                Key = "battery-report.history", Group = HistoryGroup,
                Label = "Full charge capacity",
                Value = $"{Mwh(first.FullChargeCapacity)} in "
                        + $"{first.LocalEnd.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}, "
                        + $"{Mwh(last.FullChargeCapacity)} now",
                Detail = string.Join(Environment.NewLine, lines),
            });
        }

        if (report is not null && report.RecentUsage.Count > 0)
        {
            // The three-day window counts back from the now passed in and is compared with each
            // entry's LocalStart. Only Active entries off AC count, and an entry without a
            // duration adds nothing.
            DateTime since = now.AddDays(-3);
            TimeSpan onBattery = report.RecentUsage
                .Where(u => !u.OnAc && u.LocalStart >= since
                            && u.EntryType.Equals("Active", StringComparison.OrdinalIgnoreCase))
                .Aggregate(TimeSpan.Zero, (sum, u) => sum + (u.Duration ?? TimeSpan.Zero));
            findings.Add(new Finding
            {
                Key = "battery-report.usage", Group = UsageGroup,
                Label = "In use on battery, last 3 days",
                Value = onBattery > TimeSpan.Zero ? Duration(onBattery) : "None",
                Detail = $"{report.RecentUsage.Count} entries in the battery report's recent usage.",
            });
        }

        // A reading that failed says so, rather than leaving the Battery group looking as if the
        // device has none.
        if (facts.ReportProblem is not null)
        {
            // This is added alongside any battery findings, not in place of them.
            findings.Add(new Finding
            {
                Key = "battery-report.report", Group = BatteryGroup, Label = "Battery report",
                Value = "Not available", Note = facts.ReportProblem,
            });
        }

        if (facts.Sleep is { } sleep)
        {
            // A rate of exactly 3.0% an hour already counts as high. Without a rate, the value
            // falls back to mWh over the time asleep, then to the time alone, and severity stays
            // Info.
            bool high = sleep.PercentPerHour is >= HighSleepDrainPercentPerHour;
            findings.Add(new Finding
            {
                Key = "battery-report.sleep", Group = SleepGroup,
                Label = "Battery used while asleep",
                Value = sleep.PercentPerHour is { } pph
                    ? pph.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "% an hour"
                    : sleep.DrainedMwh is { } mwh
                        ? Mwh(mwh) + " over " + Duration(sleep.Asleep)
                        : Duration(sleep.Asleep) + " asleep",
                Severity = high ? FindingSeverity.Warning
                    : sleep.PercentPerHour is not null ? FindingSeverity.Good
                    : FindingSeverity.Info,
                Note = high
                    ? "The battery runs down quickly while the computer sleeps, which usually means an "
                      + "app or device keeps waking it. The full sleep study (powercfg /sleepstudy) "
                      + "shows what."
                    : null,
                Detail = Words.Count(sleep.Sessions, "standby session", "standby sessions")
                         + " on battery, " + Duration(sleep.Asleep) + " in all"
                         + (sleep.DrainedMwh is { } drained ? ", " + Mwh(drained) + " used" : "")
                         + " (powercfg /sleepstudy).",
            });
        }
        else if (facts.SleepProblem is not null)
        {
            // A sleep problem is shown only when there is no sleep reading; a reading always takes
            // precedence.
            findings.Add(new Finding
            {
                Key = "battery-report.sleep", Group = SleepGroup,
                Label = "Battery used while asleep",
                Value = "Not shown", Note = facts.SleepProblem,
            });
        }

        return findings;
    }

    /// <summary>One line for the summary card: health, plus the sleep problem if that is worth saying.</summary>
    public static string Summarise(BatteryFacts facts)
    {
        // Merging the same way as Build keeps the two in agreement. Batteries without a health
        // figure are left out, and the lowest health is quoted: healths 91 and 68 with two
        // batteries give "The most worn battery holds 68%".
        IReadOnlyList<BatteryDetails> batteries = Merge(facts.Batteries, facts.Report);
        var healths = batteries
            .Select(b => DeviceRules.BatteryHealthPercent(b.DesignCapacity, b.FullChargeCapacity))
            .Where(h => h is not null).ToList();
        if (healths.Count == 0) return "The battery did not report its capacity.";

        // healths is non-empty and holds no nulls here, so Min has a value.
        int worst = healths.Min()!.Value;
        string lead = batteries.Count == 1
            ? $"The battery holds {worst}% of its original charge."
            : $"The most worn battery holds {worst}% of its original charge.";
        return facts.Sleep?.PercentPerHour is >= HighSleepDrainPercentPerHour
            ? lead + " It also runs down quickly while asleep."
            : lead;
    }

    /// <summary>
    /// Null, zero and negative capacities read "not reported". A positive value is grouped in the
    /// invariant culture, so 48210 becomes "48,210 mWh".
    /// </summary>
    private static string Mwh(long? value) => value is > 0
        ? value.Value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " mWh"
        : "not reported";
}
