using System.Text.RegularExpressions;

namespace LanviVan.Core.DriveOptimize;

/// <summary>
/// Pure decisions behind Drive Optimize. No SDK, no Win32, no file handle:
/// numbers in, a verdict out, and every branch a test can cross.
///
/// This class maps the fixed drive letters to the kind of drive they live
/// on and whether that drive is external. It reads the TRIM lines of
/// fsutil's output and decides whether the box should offer to switch
/// TRIM on. It says whether the scheduled optimization task is overdue,
/// words the task's state, and words the exit codes and the
/// fragmentation reading for the person and for the log.
/// </summary>
public static partial class DriveOptimizeRules
{
    // A last run in or before 1900 is a task that has not run. A last run
    // older than this is long enough ago to say so.
    public static readonly TimeSpan Overdue = TimeSpan.FromDays(30);

    /// <summary>Drive type for a fixed drive.</summary>
    public const int FixedDriveType = 3;

    /// <summary>Bus types 4, 7, 12 and 13, which mark a disk as external.</summary>
    public static bool IsExternalBus(int? busType)
        => busType is 4 or 7 or 12 or 13;

    /// <summary>
    /// Bus types 15 and 16 mark a virtual disk, whose media type is not trusted for the kind.
    /// </summary>
    private static bool IsVirtualBus(int? busType)
        => busType is 15 or 16;

    public static DriveKind KindOf(IReadOnlyCollection<int?> mediaTypes)
    {
        // No partition for the letter gives an empty list here, so the kind is Unknown.
        if (mediaTypes.Count == 0)
            return DriveKind.Unknown;
        // Every disk must report 4 for Ssd or 3 for Hdd. A mix, such as 4 and 3, or any null
        // MediaType, gives Unknown.
        if (mediaTypes.All(m => m == 4))
            return DriveKind.Ssd;
        if (mediaTypes.All(m => m == 3))
            return DriveKind.Hdd;
        return DriveKind.Unknown;
    }

    public static IReadOnlyList<DriveVolume> Map(StorageReading reading)
    {
        var result = new List<DriveVolume>();
        // Only fixed drives with an ASCII letter are kept. A letter reported twice, in either
        // case, keeps its first volume, and the result runs from A to Z.
        foreach (var volume in reading.Volumes
            .Where(v => v.DriveType == FixedDriveType && char.IsAsciiLetter(v.Letter))
            .GroupBy(v => char.ToUpperInvariant(v.Letter))
            .Select(g => g.First())
            .OrderBy(v => char.ToUpperInvariant(v.Letter)))
        {
            var letter = char.ToUpperInvariant(volume.Letter);
            // A letter spread over several disks yields one entry per distinct disk, and each of
            // those disks must agree for the kind to be known.
            var diskNumbers = reading.Partitions
                .Where(p => char.ToUpperInvariant(p.Letter) == letter)
                .Select(p => p.DiskNumber)
                .Distinct()
                .ToList();
            // FirstOrDefault gives null for a disk number missing from Disks. The list keeps the
            // order of diskNumbers, so disks[i] and media[i] below describe the same disk.
            var disks = diskNumbers.Select(n => reading.Disks.FirstOrDefault(d => d.Number == n)).ToList();
            var external = disks.Any(d => d is not null && IsExternalBus(d.BusType));
            var virtualDisk = disks.Any(d => d is not null && IsVirtualBus(d.BusType));
            // PhysicalMedia is keyed by the disk number as an invariant-culture string, so disk 12
            // is looked up as "12".
            var media = diskNumbers
                .Select(n => reading.PhysicalMedia.TryGetValue(n.ToString(System.Globalization.CultureInfo.InvariantCulture), out var m) ? m : (int?)null)
                .ToList();
            // The kind is unknown on a virtual disk, or when a disk the letter
            // lives on could not be found.
            var kind = virtualDisk || disks.Any(d => d is null) ? DriveKind.Unknown : KindOf(media);
            // Each disk shows as, for example, "disk 1, bus type 11, MediaType 4", joined with ";
            // " when there are several.
            var source = diskNumbers.Count == 0
                ? "No partition found for this drive letter"
                : string.Join("; ", diskNumbers.Select((n, i) =>
                    $"disk {n}, bus type {disks[i]?.BusType?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"}, " +
                    $"MediaType {media[i]?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"}"));
            result.Add(new DriveVolume(letter, volume.FileSystem, volume.Label, volume.SizeBytes, kind, external, source));
        }
        return result;
    }

    /// <summary>
    /// The (?!\d) stops "=10" from being read as 1; only a lone 0 or 1 after the equals sign
    /// counts.
    /// </summary>
    private static readonly Regex NtfsLine = new(
        @"^\s*NTFS\b[^=\r\n]*=\s*([01])(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    private static readonly Regex RefsLine = new(
        @"^\s*ReFS\b[^=\r\n]*=\s*([01])(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    private static readonly Regex OldStyleLine = new(
        @"^\s*DisableDeleteNotify\s*=\s*([01])(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    public static TrimReading? ParseFsutil(string output, int exitCode)
    {
        // Only an exit code of 0 is a reading.
        if (exitCode != 0 || string.IsNullOrWhiteSpace(output))
            return null;
        var ntfs = Single(NtfsLine, output);
        var refs = Single(RefsLine, output);
        // Older systems print one unnamed line, read as NTFS only when
        // neither named line is there.
        if (ntfs is null && refs is null)
            ntfs = Single(OldStyleLine, output);
        // A ReFS line alone, with no NTFS value, is no reading at all.
        return ntfs is null ? null : new TrimReading(ntfs, refs);
    }

    private static int? Single(Regex pattern, string output)
    {
        // Repeats of one value count once, so a value printed twice still reads, while lines that
        // disagree (one 0, one 1) give null rather than a guess.
        var values = pattern.Matches(output).Select(m => m.Groups[1].Value).Distinct().ToList();
        return values.Count == 1 ? int.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// True when the box should offer to switch TRIM on: NTFS TRIM is off
    /// and there is a solid-state drive that is not external. An unknown
    /// reading changes nothing.
    /// </summary>
    public static bool OfferTrimOn(TrimReading? trim, IEnumerable<DriveVolume> volumes)
    {
        // Ntfs == 1 is DisableDeleteNotify set, so TRIM is off. A null reading or a 0 never offers
        // anything, and external solid-state drives do not count.
        return trim?.Ntfs == 1 && volumes.Any(v => v.Kind == DriveKind.Ssd && !v.External);
    }

    // --- Scheduled tasks ---------------------------------------------------

    /// <summary>
    /// The last-run time of a maintenance task, or null when its year is
    /// 1900 or earlier: a task that has not run, to be shown blank.
    /// </summary>
    public static DateTime? RealDate(DateTime? value)
        => value is { Year: > 1900 } real ? real : null;

    /// <summary>
    /// True when the task exists and is switched off, has never run, or
    /// last ran at least <see cref="Overdue"/> ago. False when the task
    /// is not there.
    /// </summary>
    public static bool ScheduleOverdue(OptimizeSchedule schedule, DateTimeOffset now)
    {
        if (!schedule.Found)
            return false;
        // Only an explicit false means switched off. A null Enabled falls through to the last-run
        // check.
        if (schedule.Enabled == false)
            return true;
        var last = RealDate(schedule.LastRun);
        if (last is not { } real)
            return true;
        // LastRun is taken as local time. A run exactly 30 days ago already counts as overdue,
        // because the test is >=.
        return now - new DateTimeOffset(DateTime.SpecifyKind(real, DateTimeKind.Local)) >= Overdue;
    }

    /// <summary>The words for the task's state code.</summary>
    public static string StateName(int? state) => state switch
    {
        null => "not read",
        0 => "unknown",
        1 => "disabled",
        2 => "queued",
        3 => "ready",
        4 => "running",
        _ => state.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    // --- Advisor answers ----------------------------------------------------

    /// <summary>The words for an exit code, for the person.</summary>
    public static string Describe(uint? code) => code switch
    {
        null => "Windows did not answer.",
        0 => "Done.",
        1 => "Windows says this drive does not support it.",
        2 => "Windows ran into a problem it did not name.",
        3 => "Windows did not finish in time.",
        4 => "Windows could not finish it.",
        5 => "Windows did not accept the request.",
        7 => "This needs the 64-bit version of Alberio.",
        _ => $"Windows answered with code {code}.",
    };

    /// <summary>The two readings of each code, for the log.</summary>
    public static string DescribeForLog(uint? code) => code switch
    {
        0 => "0, Success",
        1 => "1, Not Supported",
        2 => "2, Unspecified Error",
        3 => "3, Timeout",
        4 => "4, Failed",
        5 => "5, Invalid Parameter",
        7 => "7, not supported on x86 running in x64",
        _ => code is null ? "no answer" : $"{code}, not documented",
    };

    /// <summary>
    /// A defrag is suggested only when the analysis both succeeded and recommended it. A null
    /// outcome gives false.
    /// </summary>
    public static bool SuggestDefrag(FragmentationOutcome? analysis)
        => analysis is { Succeeded: true, Recommended: true };

    /// <summary>
    /// How many in every 100 files on the drive are stored in pieces, in
    /// plain words, or null when there is no reading or it is over 100.
    /// </summary>
    public static string? FragmentationWords(uint? filesFragmented)
        => filesFragmented switch
        {
            > 100 => null,
            0 => "No files on this drive are stored in pieces.",
            { } n => $"About {n.ToString(System.Globalization.CultureInfo.InvariantCulture)} in every 100 files on this drive are stored in pieces.",
            null => null,
        };

    /// <summary>
    /// The plan itself is built by DriveOptimizeAdvisor. This only passes the input on.
    /// </summary>
    public static DrivePlan Plan(DriveOptimizeInput input) => DriveOptimizeAdvisor.Build(input);
}
