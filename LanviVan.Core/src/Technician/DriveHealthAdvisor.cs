/*
 * Builds the Technician's drive-health findings and the one-line tab summary from drive readings
 * that were taken elsewhere. Build walks the drives in order and gives each drive its own group.
 * The verdict from DriveHealthRules.Assess comes first in each group, followed by whichever
 * readings the drive supplied: NVMe log fields, the general counters, or four SMART attributes.
 * After the drives it adds notes about the check itself. Summarise calls Assess again for each
 * drive and counts the verdicts, so it shares no state with Build and can be called on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Technician;

/// <summary>Turns drive readings into the findings the Technician shows.</summary>
/// <remarks>
/// Kept apart from the read so the wording and the layout can be checked without a
/// drive to hand. The verdict sits first in each drive's group, because that is the
/// answer the device is here for; the rest of the group shows how it was reached.
/// </remarks>
public static class DriveHealthAdvisor
{
    /// <summary>The group for notes about the check itself.</summary>
    public const string AboutGroup = "About this check";

    /// <summary>The group a drive's findings are collected under, so each shows as its own list.</summary>
    public static string GroupFor(PhysicalDriveFacts d) => $"Disk {d.DeviceId}: {d.Name}";

    /// <param name="drives">What the read found.</param>
    public static IReadOnlyList<Finding> Build(IReadOnlyList<PhysicalDriveFacts> drives)
    {
        // Findings keep the order in which they are added, and that order is the display order
        // within each group.
        var findings = new List<Finding>();

        foreach (PhysicalDriveFacts d in drives)
        {
            string group = GroupFor(d);
            // Keys are built from the device id, so two drives that report the same id would
            // produce the same keys.
            string prefix = "drive-health." + d.DeviceId;
            DriveAssessment assessment = DriveHealthRules.Assess(d);

            // The verdict is added before any reading so that it always heads the drive's group,
            // even when the drive supplied nothing else.
            findings.Add(new Finding
            {
                Key = prefix + ".verdict",
                Group = group,
                Label = "Verdict",
                Value = DriveHealthRules.VerdictText(assessment.Verdict),
                Severity = DriveHealthRules.Severity(assessment.Verdict),
                Note = DriveHealthRules.Advice(d, assessment),
                Detail = DriveHealthRules.TechnicianDetail(d),
            });

            int? celsius = DriveHealthRules.CurrentTemperature(d);
            // A drive with no current temperature gets no temperature row at all; the lifetime
            // maximum is never shown on its own.
            if (celsius is int c)
            {
                // The threshold depends on the drive type, and reaching it counts as hot. For
                // example, a reading exactly equal to HotSsdC on an SSD is marked Bad.
                bool hot = c >= (d.IsHardDrive ? DriveHealthRules.HotHardDriveC : DriveHealthRules.HotSsdC);
                // The maximum is added only when it is above zero, so a zero maximum shows just
                // the current reading, such as "41 C".
                findings.Add(new Finding
                {
                    Key = prefix + ".temperature",
                    Group = group,
                    Label = "Temperature",
                    Value = d.Counters?.TemperatureMaxC is int hottest and > 0
                        ? $"{c} C now, {hottest} C at most"
                        : $"{c} C",
                    Severity = hot ? FindingSeverity.Bad : FindingSeverity.Good,
                    Note = hot ? "Hot drives slow down and wear faster. Check that the computer's fans and vents are clear." : null,
                });
            }

            if (DriveHealthRules.Wear(d) is int wear)
            {
                // Wear at 79 is Good and at 80 becomes Bad. Values above 100 are passed through
                // unchanged, as the note explains.
                findings.Add(new Finding
                {
                    Key = prefix + ".wear",
                    Group = group,
                    Label = "Rated life used",
                    Value = $"{wear}%",
                    Severity = wear >= 80 ? FindingSeverity.Bad : FindingSeverity.Good,
                    Note = "How much of the writing the maker rates this drive for has been used. It can pass 100% and keep working, but that is the time to replace it.",
                });
            }

            if (d.Nvme is { } nvme)
            {
                // A threshold of zero means the drive set no safe level, so the row is never
                // Critical. With spare 5 and threshold 10 it is Critical; with spare 5 and
                // threshold 0 it is Good.
                findings.Add(new Finding
                {
                    Key = prefix + ".spare",
                    Group = group,
                    Label = "Spare space left",
                    Value = $"{nvme.AvailableSpare}% (safe level {nvme.AvailableSpareThreshold}%)",
                    Severity = nvme.AvailableSpareThreshold > 0 && nvme.AvailableSpare < nvme.AvailableSpareThreshold
                        ? FindingSeverity.Critical : FindingSeverity.Good,
                    Note = "The drive swaps worn-out cells for spares. When the spares run low, it is near the end.",
                });

                if (nvme.BytesWritten is { } written)
                {
                    // The read total goes into Detail only when the write total is also present; a
                    // drive with reads but no writes shows neither.
                    findings.Add(new Finding
                    {
                        Key = prefix + ".written",
                        Group = group,
                        Label = "Data written",
                        Value = ByteSize.Format(written),
                        Detail = nvme.BytesRead is { } read ? $"Data read: {ByteSize.Format(read)}" : null,
                    });
                }

                // The row appears if either counter is above zero. The value names the critical
                // time when there is any and otherwise the warning time.
                if (nvme.CriticalTemperatureMinutes > 0 || nvme.WarningTemperatureMinutes > 0)
                {
                    // Severity looks only at critical minutes, so any amount of warning-only time
                    // stays Good.
                    findings.Add(new Finding
                    {
                        Key = prefix + ".heat",
                        Group = group,
                        Label = "Time spent too hot",
                        Value = nvme.CriticalTemperatureMinutes > 0
                            ? $"{DriveHealthRules.Minutes(nvme.CriticalTemperatureMinutes)} above critical"
                            : $"{DriveHealthRules.Minutes(nvme.WarningTemperatureMinutes)} above warning level",
                        Severity = nvme.CriticalTemperatureMinutes >= DriveHealthRules.CriticalMinutesWorthWatching ? FindingSeverity.Bad : FindingSeverity.Good,
                        Note = "How long the drive has run above the temperatures its maker set as the warning and critical levels, over its whole life. Drives slow themselves down when that hot, and heat shortens their life.",
                        Detail = $"Minutes above warning temperature {nvme.WarningTemperatureMinutes}, above critical {nvme.CriticalTemperatureMinutes} (NVMe health log bytes 192 to 199).",
                    });
                }

                findings.Add(new Finding
                {
                    Key = prefix + ".unsafe",
                    Group = group,
                    Label = "Unsafe shutdowns",
                    Value = nvme.UnsafeShutdowns.ToString("N0", CultureInfo.InvariantCulture),
                    Note = "Times the power went off without Windows shutting down first, such as holding the power button. A count by itself is normal.",
                });

                // This key matches the counters branch further down, but that branch requires Nvme
                // to be null, so a drive never gets two ".errors" rows.
                findings.Add(new Finding
                {
                    Key = prefix + ".errors",
                    Group = group,
                    Label = "Data errors it could not fix",
                    Value = nvme.MediaErrors.ToString("N0", CultureInfo.InvariantCulture),
                    Severity = nvme.MediaErrors > 0 ? FindingSeverity.Bad : FindingSeverity.Neutral,
                });
            }

            // NVMe hours win even when counters or SMART also report hours, and they are capped at
            // long.MaxValue before the cast. Other drives use the counters' hours first and fall
            // back to the SMART value when the counters are missing or carry no hours.
            long? hours = d.Nvme is { } n ? (long)Math.Min(n.PowerOnHours, long.MaxValue)
                : d.Counters?.PowerOnHours ?? DriveHealthRules.SmartPowerOnHours(d.Smart);
            // A null or zero hour count adds no row.
            if (hours is long h && h > 0)
            {
                findings.Add(new Finding
                {
                    Key = prefix + ".hours",
                    Group = group,
                    Label = "Time powered on",
                    Value = DriveHealthRules.PowerOnText(h),
                });
            }

            // When a drive has any SMART attributes, the counters' error fallback below is
            // skipped, even if those counters hold error figures.
            if (d.Smart.Count > 0)
            {
                // The four attributes worth reading on their own.
                foreach (int id in new[] { DriveHealthRules.Reallocated, DriveHealthRules.CurrentPending, DriveHealthRules.OfflineUncorrectable, DriveHealthRules.UdmaCrcErrors })
                {
                    // If an id appears more than once, only the first match is used. The rows
                    // follow the fixed order of the array, not the drive's own order.
                    SmartAttribute? attribute = d.Smart.FirstOrDefault(a => a.Id == id);
                    if (attribute is null)
                    {
                        // An attribute the drive does not report is left out rather than shown as
                        // zero.
                        continue;
                    }

                    // The attribute id is part of the key, so each of the four gets its own stable
                    // key within the drive.
                    findings.Add(new Finding
                    {
                        Key = prefix + ".smart." + id.ToString(CultureInfo.InvariantCulture),
                        Group = group,
                        Label = DriveHealthRules.SmartName(id),
                        Value = attribute.Raw.ToString("N0", CultureInfo.InvariantCulture),
                        Severity = attribute.Raw > 0 ? FindingSeverity.Bad : FindingSeverity.Neutral,
                        // Attribute 199 is cable trouble, and the fix is a cable, not the
                        // drive. Without saying so, "bad" reads as a drive fault.
                        Note = id == DriveHealthRules.UdmaCrcErrors && attribute.Raw > 0
                            ? "Errors on the cable between the drive and the computer, not in the drive itself. Reseat or replace the data cable." : null,
                    });
                }
            }
            else if (d.Counters is { } counters && (counters.ReadErrorsUncorrected.HasValue || counters.WriteErrorsUncorrected.HasValue) && d.Nvme is null)
            {
                // A missing side counts as zero. For example, 3 read errors with no write figure
                // show as 3.
                long errors = (counters.ReadErrorsUncorrected ?? 0) + (counters.WriteErrorsUncorrected ?? 0);
                findings.Add(new Finding
                {
                    Key = prefix + ".errors",
                    Group = group,
                    Label = "Read and write errors it could not fix",
                    Value = errors.ToString("N0", CultureInfo.InvariantCulture),
                    Severity = errors > 0 ? FindingSeverity.Bad : FindingSeverity.Neutral,
                });
            }

            // Start and stop counts are shown only for hard drives; an SSD that reports them gets
            // no row.
            if (d.IsHardDrive && d.Counters?.StartStopCycles is { } starts)
            {
                // The rated maximum is shown only when it is above zero, giving for example
                // "12,000 of a rated 50,000".
                findings.Add(new Finding
                {
                    Key = prefix + ".startstop",
                    Group = group,
                    Label = "Start and stop count",
                    Value = d.Counters.StartStopCyclesMax is { } max and > 0
                        ? $"{starts.ToString("N0", CultureInfo.InvariantCulture)} of a rated {max.ToString("N0", CultureInfo.InvariantCulture)}"
                        : starts.ToString("N0", CultureInfo.InvariantCulture),
                });
            }
        }

        // This note is added after the loop, and only when the loop added nothing.
        if (drives.Count == 0)
        {
            findings.Add(new Finding
            {
                Key = "drive-health.none",
                Group = AboutGroup,
                Label = "Drives",
                Value = "None found",
                Note = "Windows did not list any physical drives. This is unusual and can mean the storage service is not working.",
            });
        }

        // This note is added on every call, after all drive groups and the no-drives note.
        findings.Add(new Finding
        {
            Key = "drive-health.surface",
            Group = AboutGroup,
            Label = "Surface scan",
            Value = "Not in this version",
            Note = "This check reads each drive's own health report and changes nothing. A full read test of every part of a drive comes in a later version.",
        });

        return findings;
    }

    /// <summary>A one-line summary for the tab header.</summary>
    /// <param name="drives">The drives to count.</param>
    public static string Summarise(IReadOnlyList<PhysicalDriveFacts> drives)
    {
        // With no drives, this fixed sentence replaces the whole summary, so no verdicts are
        // counted.
        if (drives.Count == 0)
        {
            return "No drives were found.";
        }

        // Each drive is assessed again here, so the summary agrees with Build only as long as
        // Assess returns the same verdict for the same facts.
        var verdicts = drives.Select(d => DriveHealthRules.Assess(d).Verdict).ToList();
        // A drive is counted here when its verdict is BackUpNow, which is the case the summary
        // words as "Back up now".
        int replace = verdicts.Count(v => v == DriveVerdict.BackUpNow);
        int watch = verdicts.Count(v => v == DriveVerdict.Watch);
        int unknown = verdicts.Count(v => v == DriveVerdict.Unknown);

        // The first part of the summary is always the drive count; the other parts follow in a
        // fixed order of urgency.
        var parts = new List<string> { $"Checked {Words.Count(drives.Count, "drive", "drives")}." };
        if (replace > 0)
        {
            parts.Add($"Back up now: {Words.Count(replace, "drive may fail", "drives may fail")} soon.");
        }

        if (watch > 0)
        {
            parts.Add($"{Words.Count(watch, "drive is", "drives are")} worth watching.");
        }

        if (unknown > 0)
        {
            parts.Add($"{Words.Count(unknown, "drive does", "drives do")} not share health details.");
        }

        // Verdicts other than these three add no sentence of their own. When every drive has such
        // a verdict, the closing sentence says they look good.
        if (replace == 0 && watch == 0 && unknown == 0)
        {
            // A single drive gets "It" and two or more get "They all", because an empty list has
            // already returned above.
            parts.Add(drives.Count == 1 ? "It looks good." : "They all look good.");
        }

        // Parts are joined with single spaces, and each part ends with its own full stop.
        return string.Join(" ", parts);
    }
}
