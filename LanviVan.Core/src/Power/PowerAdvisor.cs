using System.Globalization;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Power;

/// <summary>What the power page shows: a one-line summary, the findings and the changes it offers.</summary>
public sealed record PowerReport(string Summary, IReadOnlyList<Finding> Findings, IReadOnlyList<PlannedChange> Changes);

/// <summary>
/// Turns <see cref="PowerFacts"/> into the power page. Every offer comes from <see cref="PowerRules"/>, so a change
/// is offered only when the facts support it; this class adds the words and the change records.
/// </summary>
public static class PowerAdvisor
{
    private const string PlanGroup = "Power plan";
    private const string StartGroup = "Starting up";
    private const string HiberGroup = "Hibernation file";

    /// <summary>Where Windows 11 sets the power mode, for the best-performance link.</summary>
    private const string PowerModeLink = "ms-settings:powersleep";

    /// <summary>The page for the facts as read at <paramref name="now"/>.</summary>
    public static PowerReport Build(PowerFacts facts, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var findings = new List<Finding>();
        var changes = new List<PlannedChange>();

        if (facts.Managed)
        {
            findings.Add(new Finding
            {
                Key = "power.managed",
                Group = PlanGroup,
                Label = "Power settings",
                Value = "Managed by your organization",
                Severity = FindingSeverity.Info,
                Note = $"A policy on this PC sets its power plans, so {AppInfo.Name} offers no change here.",
                Detail = facts.ManagedDetail,
            });
        }

        AddPlan(facts, findings, changes);
        AddFastStartup(facts, now, findings, changes);
        AddHiberFile(facts, findings, changes);

        string summary = facts.Managed
            ? "Your organization manages the power settings on this PC, so nothing is offered."
            : changes.Count switch
            {
                0 => $"The {PowerPlans.NameOf(facts.ActiveScheme)} plan is in use and nothing needs changing.",
                1 => $"The {PowerPlans.NameOf(facts.ActiveScheme)} plan is in use. 1 change is offered.",
                _ => $"The {PowerPlans.NameOf(facts.ActiveScheme)} plan is in use. {changes.Count} changes are offered.",
            };

        return new PowerReport(summary, findings, changes);
    }

    private static void AddPlan(PowerFacts f, List<Finding> findings, List<PlannedChange> changes)
    {
        bool saver = f.ActiveScheme == PowerPlans.PowerSaver;
        findings.Add(new Finding
        {
            Key = "power.plan",
            Group = PlanGroup,
            Label = "Power plan",
            Value = f.ActiveScheme is null ? "Could not be read" : PowerPlans.NameOf(f.ActiveScheme),
            Severity = saver && PowerRules.OfferBalanced(f) ? FindingSeverity.Warning : FindingSeverity.Info,
            Note = saver ? "Power saver slows the PC down to save energy, even when it is plugged in." : null,
            Detail = f.ActiveScheme is { } scheme ? scheme.ToString("D") : null,
        });

        if (PowerRules.OfferBalanced(f))
        {
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.RegistryWrite,
                Description = "Switch the power plan to Balanced. Power saver holds the PC back even when it is plugged in.",
                Target = $"PowerSetActiveScheme {PowerPlans.Balanced:D} (now {PowerPlans.NameOf(f.ActiveScheme)})",
                Group = PlanGroup,
                IsReversible = true,
                Risk = RiskLevel.Low,
                Suggested = true,
                Selected = false,
                State = new PowerChange(PowerChangeKind.UseBalanced, f.ActiveScheme),
            });
        }

        if (f.ProcessorMaxAc is { } ac)
        {
            bool offer = PowerRules.OfferFullProcessor(f);
            findings.Add(new Finding
            {
                Key = "power.processor",
                Group = PlanGroup,
                Label = "Processor speed when plugged in",
                Value = ac >= PowerRules.FullProcessor ? "Full speed" : $"Held to {ac.ToString(CultureInfo.InvariantCulture)}% of full speed",
                Severity = offer ? FindingSeverity.Warning : FindingSeverity.Good,
                Note = offer ? "The power plan stops the processor from running at full speed, so the PC is slower than it can be." : null,
                Detail = f.ProcessorMaxDc is { } dc ? $"On battery: {dc.ToString(CultureInfo.InvariantCulture)}%" : null,
            });

            if (offer)
            {
                changes.Add(new PlannedChange
                {
                    Kind = ChangeKind.RegistryWrite,
                    Description = $"Let the processor run at full speed when plugged in. It is held to {ac.ToString(CultureInfo.InvariantCulture)}% now.",
                    Target = $"PowerWriteACValueIndex {f.ActiveScheme:D} {PowerPlans.ProcessorSubgroup:D} {PowerPlans.ProcessorMax:D} = 100",
                    Group = PlanGroup,
                    IsReversible = true,
                    Risk = RiskLevel.Low,
                    Suggested = true,
                    Selected = false,
                    State = new PowerChange(PowerChangeKind.FullProcessor, f.ActiveScheme),
                });
            }
        }

        if (PowerRules.OfferBestPerformanceLink(f))
        {
            findings.Add(new Finding
            {
                Key = "power.mode",
                Group = PlanGroup,
                Label = "Power mode",
                Value = f.EffectiveMode == EffectivePowerMode.BatterySaver ? "Battery saver" : "Best power efficiency",
                Severity = FindingSeverity.Warning,
                Note = "Windows is set to favour the battery over speed while plugged in. Set the power mode to Best performance in Settings if the PC feels slow.",
                Link = PowerModeLink,
                LinkText = "Open power mode settings",
            });
        }
    }

    private static void AddFastStartup(PowerFacts f, DateTimeOffset now, List<Finding> findings, List<PlannedChange> changes)
    {
        RestartHistory history = PowerRules.History(f.Boots);
        if (f.BootsProblem is not null)
        {
            findings.Add(new Finding
            {
                Key = "power.restart",
                Group = StartGroup,
                Label = "Last full restart",
                Value = "Could not be read",
                Severity = FindingSeverity.Info,
                Detail = f.BootsProblem,
            });
        }
        else if (history.AnyRecorded)
        {
            // With no full restart logged, the oldest logged start is the most that can be said.
            int days = PowerRules.DaysBetween((history.LastFull ?? history.OldestSeen)!.Value, now);
            string ago = days == 0 ? "today" : days == 1 ? "1 day ago" : $"{days.ToString(CultureInfo.InvariantCulture)} days ago";
            findings.Add(new Finding
            {
                Key = "power.restart",
                Group = StartGroup,
                Label = "Last full restart",
                Value = history.LastFull is null ? $"None in the log, which starts {ago}" : ago,
                Severity = FindingSeverity.Info,
                Detail = history.FastStartsSinceFull > 0
                    ? $"{Words.Count(history.FastStartsSinceFull, "fast start", "fast starts")} since then"
                    : null,
            });
        }

        if (f.FastStartupOn is { } on && !f.Managed)
        {
            findings.Add(new Finding
            {
                Key = "power.faststartup",
                Group = StartGroup,
                Label = "Fast Startup",
                Value = f.FastStartupByPolicy ? (on ? "On, set by your organization" : "Off, set by your organization")
                    : on && f.FastStartupAvailable ? "On" : on ? "On, but hibernation is off so it is not used" : "Off",
                Severity = FindingSeverity.Info,
                Note = on && f.FastStartupAvailable
                    ? "Shut down saves Windows to disk instead of closing it, so only Restart starts Windows fresh."
                    : null,
            });
        }

        FastStartupEvidence evidence = PowerRules.FastStartup(f, now);
        if (evidence == FastStartupEvidence.None)
        {
            return;
        }

        string why = evidence == FastStartupEvidence.RestartWaiting
            ? $"Windows has waited at least {PowerRules.RestartPendingDays} days for a restart, and with Fast Startup on, Shut down does not give it one."
            : $"This PC has not had a full restart for at least {PowerRules.NoFullRestartDays} days: with Fast Startup on, Shut down and starting again does not count as one.";
        findings.Add(new Finding
        {
            Key = "power.faststartup.evidence",
            Group = StartGroup,
            Label = evidence == FastStartupEvidence.RestartWaiting ? "Restart waiting" : "No full restart",
            Value = evidence == FastStartupEvidence.RestartWaiting ? "Waiting for days" : "For weeks",
            Severity = FindingSeverity.Warning,
            Note = why + " Use Restart now, or turn Fast Startup off so Shut down starts Windows fresh each time.",
        });

        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.RegistryWrite,
            Description = "Turn off Fast Startup, so Shut down starts Windows fresh. Starting up may take a few seconds longer.",
            Target = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Power\HiberbootEnabled = 0",
            Group = StartGroup,
            IsReversible = true,
            Risk = RiskLevel.Low,
            Suggested = true,
            Selected = false,
            State = new PowerChange(PowerChangeKind.FastStartupOff),
        });
    }

    private static void AddHiberFile(PowerFacts f, List<Finding> findings, List<PlannedChange> changes)
    {
        if (!f.HiberFilePresent)
        {
            return;
        }

        FreeSpaceLevel? level = PowerRules.SystemDriveLevel(f);
        findings.Add(new Finding
        {
            Key = "power.hiberfile",
            Group = HiberGroup,
            Label = "Hibernation file",
            Value = (f.HiberFile switch
            {
                HiberFileKind.Full => "Full size",
                HiberFileKind.Reduced => "Reduced, for Fast Startup only",
                _ => "Size kind unknown",
            }) + (f.HiberFileBytes is { } bytes ? ", " + ByteSize.Format(bytes) : string.Empty),
            Severity = FindingSeverity.Info,
            Detail = level is { } l && f.SystemDriveFreeBytes is { } free
                ? $"Windows drive free space: {ByteSize.Format(free)} ({l})"
                : null,
        });

        if (!PowerRules.OfferSmallerHiberFile(f))
        {
            return;
        }

        long? saving = PowerRules.ReducedSaving(f);
        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Description = "Make the hibernation file smaller. The Windows drive is low on space; Fast Startup keeps working, "
                          + "but Hibernate is no longer offered." + (saving is { } s ? $" Frees about {ByteSize.Format(s)}." : string.Empty),
            Target = "powercfg /hibernate /type reduced",
            Group = HiberGroup,
            BytesReclaimed = saving ?? 0,
            IsReversible = true,
            Risk = RiskLevel.Low,
            Suggested = true,
            Selected = false,
            State = new PowerChange(PowerChangeKind.SmallerHiberFile),
        });
    }
}
