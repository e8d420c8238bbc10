/*
 * Builds a drive plan from a DriveOptimizeInput whose values were all read beforehand, producing
 * findings plus planned changes. Build runs three sections in a fixed order: Windows' scheduled
 * optimization task, the machine-wide NTFS TRIM setting, then each volume. All sections append to
 * the same findings and changes lists. Build computes overdue and trimOff once and hands them to
 * the per-volume step. Every planned change starts with Selected = false. The summary line is
 * derived only after all sections have run.
 */
namespace LanviVan.Core.DriveOptimize;

using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

/// <summary>
/// Turns what Windows already knows about the drives into findings
/// and into planned changes. Nothing here touches a drive.
/// </summary>
public static class DriveOptimizeAdvisor
{
    /// <summary>
    /// Builds the whole plan. The Core never reads the clock, it
    /// arrives on the input.
    /// </summary>
    /// <remarks>
    /// Everything this reads arrives already read. The Core never
    /// queries a drive and never reads a value, which is why it is
    /// testable without a disk.
    /// </remarks>
    public static DrivePlan Build(DriveOptimizeInput input)
    {
        var findings = new List<Finding>();
        var changes = new List<PlannedChange>();
        var warnings = new List<string>();

        // Computed once so that the schedule finding's wording and each SSD retrim's Suggested
        // flag rest on the same verdict.
        var overdue = DriveOptimizeRules.ScheduleOverdue(input.Schedule, input.Now);
        // Substituting an empty array lets the loop below and the SSD check in AddTrim run without
        // null checks; the original null is still tested through input.Volumes.
        var volumes = input.Volumes ?? Array.Empty<DriveVolume>();
        // True only when a TRIM reading exists and its NTFS value is exactly 1; a null Trim gives
        // false.
        var trimOff = input.Trim?.Ntfs == 1;

        // The call order here is the order in which findings and changes appear in the plan:
        // schedule, then TRIM, then drives.
        AddSchedule(input, overdue, findings, changes);
        AddTrim(input, volumes, findings, changes);

        // This tests input.Volumes rather than volumes, because volumes has already been replaced
        // by an empty array.
        if (input.Volumes is null)
        {
            findings.Add(new Finding
            {
                Group = "Your drives",
                Label = "Drives",
                Value = "Could not check",
                Note = "Windows did not answer when Brightfix asked for the list of drives.",
                Detail = "Query of MSFT_Volume, MSFT_Partition, MSFT_Disk and MSFT_PhysicalDisk in root\\Microsoft\\Windows\\Storage failed. See the log.",
            });
        }

        foreach (var volume in volumes)
        {
            AddVolume(input, volume, overdue, trimOff, findings, changes);
        }

        // Only suggested changes count here. Two defrag or retrim changes that are both
        // unsuggested give 0, so the summary takes the middle branch.
        var suggested = changes.Count(c => c.Suggested);
        var summary = suggested > 0
            ? $"{Words.Count(suggested, "thing", "things")} worth doing for your drives."
            : changes.Count > 0
            ? "Windows is looking after your drives. You can still optimize one now."
            : "Nothing to do for your drives.";
        // When the drive list is missing, volumes is empty, so AddTrim finds no SSD and plans no
        // TRIM change. An empty changes list then means the schedule was not found disabled
        // either.
        if (input.Volumes is null && changes.Count is 0)
        {
            summary = "Brightfix could not read the list of drives.";
        }

        return new DrivePlan(summary, findings, changes, warnings);
    }

    /// <summary>
    /// Whether Windows' own optimization task is running, and whether
    /// Windows already looks after the drives unattended.
    /// </summary>
    private static void AddSchedule(
        DriveOptimizeInput input,
        bool overdue,
        List<Finding> findings,
        List<PlannedChange> changes)
    {
        var schedule = input.Schedule;
        // A missing task and a failed lookup are told apart by schedule.Error. Both return early,
        // so no schedule change is ever planned without a task.
        if (!schedule.Found)
        {
            findings.Add(new Finding
            {
                Group = "Windows' scheduled optimization",
                Label = "Scheduled optimization",
                Value = schedule.Error is null ? "Not on this PC" : "Could not check",
                Note = schedule.Error is null
                    ? "Windows' optimization task is not on this PC, so Brightfix leaves it alone."
                    : "Task Scheduler did not answer.",
                Detail = "\\Microsoft\\Windows\\Defrag\\ScheduledDefrag"
                    + (schedule.Error is null ? " not found" : $": {schedule.Error}"),
            });
            return;
        }

        // A null from RealDate prints as "never" or "none" in the detail text, and for lastRun it
        // also leaves days null.
        var lastRun = DriveOptimizeRules.RealDate(schedule.LastRun);
        var nextRun = DriveOptimizeRules.RealDate(schedule.NextRun);
        // One detail string serves both findings below. An unread Enabled prints "not read", and a
        // null LastResult prints as 0x00000000.
        var detail = $"\\Microsoft\\Windows\\Defrag\\ScheduledDefrag. Enabled {(schedule.Enabled is { } on ? on.ToString() : "not read")}, "
            + $"state {DriveOptimizeRules.StateName(schedule.State)}, last run "
            + $"{(lastRun is { } run ? run.ToString("yyyy-MM-dd HH:mm") : "never")}, "
            + $"last result 0x{schedule.LastResult ?? 0:X8}, next run "
            + $"{(nextRun is { } next ? next.ToString("yyyy-MM-dd HH:mm") : "none")}.";

        // Only an explicit false plans a re-enable. A null Enabled falls through and is reported
        // as on.
        if (schedule.Enabled is false)
        {
            findings.Add(new Finding
            {
                Group = "Windows' scheduled optimization",
                Label = "Scheduled optimization",
                Value = "Off",
                Severity = FindingSeverity.Warning,
                Note = "Something turned off Windows' own drive care, often an old tune up program.",
                Detail = detail,
            });
            // This change is suggested but left unselected, so it is applied only if the user
            // picks it; it is marked reversible.
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ServiceChange,
                Group = "Windows' scheduled optimization",
                Subject = "Scheduled optimization",
                Description = "Turn Windows' scheduled drive optimization back on. Windows then looks after your drives by itself, usually once a week. You can undo this.",
                Target = "Task Scheduler: \\Microsoft\\Windows\\Defrag\\ScheduledDefrag, Enabled = true",
                IsReversible = true,
                Suggested = true,
                Selected = false,
                State = new DriveChange(DriveAction.EnableSchedule),
            });
            return;
        }

        // The last run is taken as local time and the gap is floored to whole days. For example,
        // 10 days and 5 hours before Now gives 10.
        var days = lastRun is { } last
            ? (int?)Math.Floor((input.Now - new DateTimeOffset(DateTime.SpecifyKind(last, DateTimeKind.Local))).TotalDays)
            : null;
        // When the task is not overdue this reads "On" with Good severity. When overdue it shows
        // the days gap, or "has not run yet" if there is no last run, at Info severity.
        findings.Add(new Finding
        {
            Group = "Windows' scheduled optimization",
            Label = "Scheduled optimization",
            Value = !overdue ? "On"
                : days is { } ago ? $"On, last ran {Words.Count(ago, "day", "days")} ago"
                : "On, has not run yet",
            Severity = overdue ? FindingSeverity.Info : FindingSeverity.Good,
            Note = overdue ? "Windows runs it when the PC is idle, so a PC that is often busy or asleep can miss it." : null,
            Detail = detail,
        });
    }

    /// <summary>
    /// The whole-PC TRIM setting, which is a fact about NTFS, about
    /// every volume, not about one drive.
    /// </summary>
    private static void AddTrim(
        DriveOptimizeInput input,
        IReadOnlyList<DriveVolume> volumes,
        List<Finding> findings,
        List<PlannedChange> changes)
    {
        // External SSDs are ignored here, matching AddVolume, which skips external drives
        // entirely.
        var anySsd = volumes.Any(v => v.Kind is DriveKind.Ssd && !v.External);
        var detail = input.TrimDetail ?? "fsutil behavior query DisableDeleteNotify";
        // The ReFS reading is only appended to the detail; nothing below acts on it.
        if (input.Trim?.Refs is { } refs)
        {
            detail += " ReFS DisableDeleteNotify = "
                + refs.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". Brightfix never changes ReFS: newer ReFS has TRIM off by design.";
        }
        // The registry reading is added only as a fallback clue when the fsutil answer is missing.
        if (input.Trim is null && input.TrimRegistryValue is { } reading)
        {
            detail += " Registry value DisableDeleteNotification under HKLM\\SYSTEM\\CurrentControlSet\\Control\\FileSystem reads "
                + reading.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " (not documented, read only).";
        }

        // Without a reading no change is planned, whatever the registry says.
        if (input.Trim is null)
        {
            findings.Add(new Finding
            {
                Group = "TRIM for SSDs",
                Label = "TRIM",
                Value = "Could not check",
                Note = "Windows' answer could not be read, so Brightfix did not guess and changes nothing here.",
                Detail = detail,
            });
            return;
        }

        // Any NTFS value other than 0 reaches the branches below.
        if (input.Trim.Ntfs is 0)
        {
            findings.Add(new Finding
            {
                Group = "TRIM for SSDs",
                Label = "TRIM",
                Value = "On",
                Severity = FindingSeverity.Good,
                Detail = detail + " NTFS DisableDeleteNotify = 0, so TRIM is on.",
            });
            return;
        }

        // TRIM being off is reported without severity and with no change when no internal SSD is
        // present.
        if (!anySsd)
        {
            findings.Add(new Finding
            {
                Group = "TRIM for SSDs",
                Label = "TRIM",
                Value = "Off",
                Note = "This PC has no SSD that Brightfix can see, so it makes no difference here.",
                Detail = detail + " NTFS DisableDeleteNotify = 1.",
            });
            return;
        }

        findings.Add(new Finding
        {
            Group = "TRIM for SSDs",
            Label = "TRIM",
            Value = "Off",
            Severity = FindingSeverity.Warning,
            Note = "Windows has TRIM on unless something turned it off, often an old SSD tweak program.",
            Detail = detail + " NTFS DisableDeleteNotify = 1.",
        });
        // Unlike the per-drive actions, this change is reversible, and it carries Medium risk.
        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Group = "TRIM for SSDs",
            Subject = "TRIM",
            Description = "Turn TRIM back on for NTFS drives. TRIM lets Windows tell your SSD which space is free, which helps it stay in good shape over time. Windows has it on unless a program turned it off. You can undo this.",
            Target = "System32\\fsutil.exe behavior set disabledeletenotify 0 "
                + "(writes HKLM\\SYSTEM\\CurrentControlSet\\Control\\FileSystem, backed up first)",
            IsReversible = true,
            Suggested = true,
            Selected = false,
            Risk = RiskLevel.Medium,
            State = new DriveChange(DriveAction.TrimOn),
        });
    }

    /// <summary>
    /// The verdict Windows reported for one drive.
    /// </summary>
    private static string? HardDriveNote(FragmentationOutcome? analysis, bool supported)
    {
        // Non-NTFS drives get this fixed text whatever the analysis says.
        if (!supported)
        {
            return "Brightfix leaves this drive's settings to Windows.";
        }
        // A drive that was never analysed gets no note at all.
        if (analysis is null)
        {
            return null;
        }

        // Reached separates a provider call that returned a code, which is described, from one
        // that could not be made, which points to the log.
        if (!analysis.Succeeded)
        {
            return "Windows could not check this drive. " + (analysis.Reached
                ? DriveOptimizeRules.DescribeAnalysis(analysis.ReturnValue)
                : "The details are in the log.");
        }

        var percent = DriveOptimizeRules.FragmentationWords(analysis.FilesFragmented);
        // Recommended has three states: true, false, or not given. Each state gets its own
        // sentence.
        var verdict = analysis.Recommended is true
            ? "Windows recommends defragmenting this drive."
            : analysis.Recommended is false
            ? "Windows does not recommend defragmenting it now."
            : "Windows checked it but gave no recommendation.";
        // Fragmentation words are appended only when FragmentationWords produced some.
        return percent is null ? verdict : $"{verdict} {percent}";
    }

    private static void AddVolume(
        DriveOptimizeInput input,
        DriveVolume volume,
        bool overdue,
        bool trimOff,
        List<Finding> findings,
        List<PlannedChange> changes)
    {
        // Falls back to the bare drive when the label is empty or whitespace, for example "Drive
        // C:".
        var where = string.IsNullOrWhiteSpace(volume.Label)
            ? $"Drive {volume.Drive}"
            : $"Drive {volume.Drive} ({volume.Label})";
        // The size part, including its trailing comma, is dropped entirely when the size is
        // unknown.
        var size = volume.SizeBytes is { } bytes ? $"{ByteSize.Format(bytes)}, " : "";
        var detail = $"{size}{volume.FileSystem ?? "unknown file system"}; {volume.KindDetail}";

        // External drives get a finding only: no analysis lookup and no change.
        if (volume.External)
        {
            findings.Add(new Finding
            {
                Group = "Your drives",
                Label = where,
                Value = "External drive",
                Note = "Brightfix leaves drives that plug in from outside alone.",
                Detail = detail,
            });
            return;
        }

        // MSFT_Volume has no fragmentation figure, so the only
        // authoritative reading is the provider method.
        input.Analysis.TryGetValue(volume.Letter, out var analysis);
        // analysis stays null when no entry exists for this letter, and then the detail is left
        // unchanged.
        if (analysis is not null)
        {
            detail += analysis.Reached
                ? $". Win32_Volume.DefragAnalysis returned {DriveOptimizeRules.DescribeAnalysisForLog(analysis.ReturnValue)}; "
                    + $"DefragRecommended {analysis.Recommended?.ToString() ?? "not given"}; "
                    + $"files fragmented {(analysis.FilesFragmented is { } percent ? $"{percent} in 100" : "not given")}"
                : $". Win32_Volume.DefragAnalysis could not be called: {analysis.Error}";
        }

        // Only NTFS volumes receive a planned change; other file systems get a finding alone.
        var ntfs = volume.IsNtfs;
        switch (volume.Kind)
        {
            case DriveKind.Hdd:
                // Hard drives always get a finding, with the note built from the analysis, if any.
                findings.Add(new Finding
                {
                    Group = "Your drives",
                    Label = where,
                    Value = DriveOptimizeWording.KindName(volume.Kind),
                    Note = HardDriveNote(analysis, ntfs),
                    Detail = detail,
                });
                if (!ntfs)
                {
                    break;
                }
                // Defrag cannot be undone, so it asks for a second confirmation; whether it is
                // suggested depends on the analysis alone.
                changes.Add(new PlannedChange
                {
                    Kind = ChangeKind.ProcessCommand,
                    Group = "Your drives",
                    Subject = where,
                    Description = DriveOptimizeWording.DefragText(volume.Drive),
                    Target = $"MSFT_Volume.Optimize -Defrag on {volume.Drive}",
                    IsReversible = false,
                    Suggested = DriveOptimizeRules.SuggestDefrag(analysis),
                    SecondConfirmation = DriveOptimizeWording.DefragConfirmation(volume.Drive),
                    Selected = false,
                    State = new DriveChange(DriveAction.Defrag, volume.Letter),
                });
                break;

            case DriveKind.Ssd:
                // The note wording depends on NTFS, but SSDs are never given a defrag change.
                findings.Add(new Finding
                {
                    Group = "Your drives",
                    Label = where,
                    Value = DriveOptimizeWording.KindName(volume.Kind),
                    Note = ntfs
                        ? "SSDs are never defragmented by Brightfix. Windows retrims them on its schedule."
                        : "Brightfix leaves this drive's settings to Windows.",
                    Detail = detail,
                });
                if (!ntfs)
                {
                    break;
                }
                // A retrim is suggested only when Windows' schedule is overdue. trimOff changes
                // only the description text.
                changes.Add(new PlannedChange
                {
                    Kind = ChangeKind.ProcessCommand,
                    Group = "Your drives",
                    Subject = where,
                    Description = DriveOptimizeWording.RetrimText(volume.Drive, trimOff),
                    Target = $"MSFT_Volume.Optimize -ReTrim on {volume.Drive}",
                    IsReversible = false,
                    Suggested = overdue,
                    Selected = false,
                    State = new DriveChange(DriveAction.Retrim, volume.Letter),
                });
                break;

            default:
                // Drives of any other kind are reported and never changed.
                findings.Add(new Finding
                {
                    Group = "Your drives",
                    Label = where,
                    Value = DriveOptimizeWording.KindName(volume.Kind),
                    Note = "So Brightfix only looks at this drive and changes nothing on it.",
                    Detail = detail,
                });
                break;
        }
    }
}
