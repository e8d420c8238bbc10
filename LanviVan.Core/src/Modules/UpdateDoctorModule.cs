using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Repair module: says whether something Windows installed recently got along with
/// crashes or a failed install, reads Windows' own update history in plain words, and can
/// remove the most recent update when one is to blame.
///
/// It reads the Windows Update Agent history, the event logs and the list of installed
/// packages, and also looks at common causes of failed updates: a full boot partition, a
/// turned-off recovery environment and a pending restart.
///
/// It deliberately does not turn updates off. Removing an update is offered instead,
/// because a removed update comes back the next time Windows checks.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UpdateDoctorModule : IToolModule, IHasApplyNotice
{
    public string Id => "update-doctor";
    public string Name => "Update Doctor";
    public ToolCategory Category => ToolCategory.Repair;
    public string Description => "Checks whether a recent Windows update is behind crashes or failed installs, " +
        "explains any update errors in plain words, and can remove the last update if it is causing trouble. " +
        "It never turns updates off.";
    public string ApplyNotice =>
        "Removing this update takes Windows back to the version before it. It can take ten to twenty minutes " +
        "and needs a restart to finish. The security fixes in it are removed too, and Windows Update will " +
        "offer the update again later. To wait before it comes back, open Settings, Windows Update, and " +
        "choose Pause updates.";
    public RiskLevel RiskLevel => RiskLevel.High;
    public bool IncludeInTuneUp => false;
    // Removing an update cannot be put back from here. Windows Update reinstalls a removed
    // update at its scheduled check, and the user can pause updating or install it again from
    // Check for updates; offering an undo that cannot deliver on its promise would be wrong.
    public bool SupportsUndo => false;

    /// <summary>
    /// One length is used for the before window, the cap on the after window and the event read
    /// start.
    /// </summary>
    internal const int CompareDays = 14;

    // Below 15 MB free on the boot partition, updates fail to install.
    internal const long BootPartitionMinimumFree = 15 * 1024 * 1024;

    // Groups the findings are shown under.
    private const string ProblemsGroup = "Since the last update";
    private const string FailuresGroup = "Updates that failed";
    private const string CausesGroup = "Common causes";
    private const string UpdateGroup = "Last update";

    // DISM lists the installed packages and removes the one named.
    private static string Dism => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Dism.exe");

    private static string ReAgentC => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ReAgentc.exe");

    /// <summary>
    /// Recognises a cumulative-update (Package_for_RollupFix) package name.
    /// </summary>
    private static readonly Regex RollupFixName = new(
        @"^Package_for_RollupFix~[0-9a-f]{16}~[a-z0-9]+~[a-z\-]*~[0-9]+(\.[0-9]+){1,3}$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public bool IsAvailable(out string? unavailableReason)
    {
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Update Doctor needs to run as administrator.";
            return false;
        }
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var findings = new List<Finding>();
        var warnings = new List<string>();
        var changes = new List<PlannedChange>();

        // One timestamp is used for reading history, the comparison window and the day-age text,
        // so they all agree.
        DateTime now = DateTime.Now;

        context.Report(Id, "Reading Windows Update's history", 5);
        IReadOnlyList<UpdateHistoryEntry>? history =
            await Task.Run(() => UpdateHistory.Read(now.AddDays(-90), context.Logger, Id), cancellationToken)
                .ConfigureAwait(false);
        if (history is null)
        {
            warnings.Add("Windows Update's history could not be read, so failed installs are not listed.");
        }
        // A null history becomes empty so the grouping below still runs. Only the null check above
        // distinguishes "unread" from "none".
        var all = history ?? Array.Empty<UpdateHistoryEntry>();

        List<(UpdateHistoryEntry First, int Attempts)> failed = FailedUpdates(all);
        List<(UpdateHistoryEntry First, int Attempts)> failing = StillFailing(all);
        var installed = all.Where(Installed).ToList();

        // Shows at most six still-failing updates. Failure counts are per grouped update, not per
        // entry.
        foreach ((UpdateHistoryEntry entry, int attempts) in failing.Take(6))
        {
            UpdateErrorAdvice advice = UpdateErrors.Explain(entry.HResult);
            findings.Add(new Finding
            {
                Group = FailuresGroup,
                Label = entry.Kb is null ? Shorten(entry.Title) : entry.Kb + " did not install",
                Value = attempts > 1 ? $"Failed {attempts} times, last on {entry.When:d}" : $"Failed on {entry.When:d}",
                Severity = FindingSeverity.Warning,
                Note = advice.NextStep is null ? advice.Meaning : advice.Meaning + " " + advice.NextStep,
                Detail = $"{entry.Title}. Error {advice.Code}. Result {entry.Result}.",
                Link = "ms-settings:windowsupdate-history",
                LinkText = "See update history in Settings",
            });
        }

        // Only when the history was read at all. An empty list is a statement, not a gap.
        if (history is not null && failing.Count == 0)
        {
            findings.Add(new Finding
            {
                Group = FailuresGroup,
                Label = "Failed installs in the last 90 days",
                Value = failed.Count == 0 ? "None" : "None still failing",
                Severity = FindingSeverity.Good,
                Detail = failed.Count == 0
                    ? "Windows Update Agent history, Defender definition updates left out."
                    : $"{failed.Count} failed at first and installed later.",
            });
        }

        context.Report(Id, "Finding the last cumulative update", 20);
        (int Major, int Revision)? build = ServicingPackages.CurrentBuild();
        RemovablePackage? last = null;
        var canList = false;
        ProcessResult listing = await ProcessRunner.RunAsync(Dism, "/Online /Get-Packages /English", context.Logger,
            Id, TimeSpan.FromMinutes(5), cancellationToken).ConfigureAwait(false);
        // Both are needed. Finding the last cumulative package matches on the current build's
        // revision, so without a build the listing is treated as unusable.
        if (listing.Succeeded && build.HasValue)
        {
            canList = true;
            last = ServicingPackages.FindLatestCumulative(
                ServicingPackages.Parse(listing.StandardOutput), build.Value.Revision);
        }
        else
        {
            warnings.Add("Windows would not list its installed updates, so removing the last one is not offered.");
            context.Logger.Warning("DISM /Get-Packages failed", Id,
                $"exit {listing.ExitCode}: {Shorten(listing.CombinedOutput, 600)}");
        }

        // The package's own install time, or failing that the latest Windows cumulative update
        // in the history.
        DateTime? installedAt = last is null
            ? null
            : ServicingPackages.InstallTime(last.Package.Identity)
              ?? installed.Where(IsWindowsCumulative).Select(s => (DateTime?)s.When).FirstOrDefault();

        findings.Add(new Finding
        {
            Group = UpdateGroup,
            Label = "Last cumulative update",
            Value = installedAt is { } d ? $"Installed {d:d} ({DaysAgo(now, d)})" : "Could not tell",
            Severity = FindingSeverity.Info,
            Note = build is { } b ? $"Windows build {b.Major}.{b.Revision}." : null,
            Detail = last?.Package.Identity,
        });

        context.Report(Id, "Comparing crashes before and after the last update", 45);
        // Without an install date there is no anchor for either window, so the event logs are not
        // read at all.
        if (installedAt is { } installedOn)
        {
            IReadOnlyDictionary<ProblemKind, IReadOnlyList<DateTime>> events = await Task.Run(() =>
                ProblemEvents.Read(installedOn.AddDays(-CompareDays), context.Logger, Id), cancellationToken)
                .ConfigureAwait(false);
            AddComparison(findings, warnings, events, installedOn, now);
        }
        else
        {
            warnings.Add("The date of the last update is unknown, so crashes cannot be compared with it.");
        }

        context.Report(Id, "Checking the boot partition and recovery environment", 70);
        AddBootPartition(findings, context);
        await AddRecoveryEnvironmentAsync(findings, context, cancellationToken).ConfigureAwait(false);

        bool restart = RestartPending();
        findings.Add(new Finding
        {
            Group = CausesGroup,
            Label = "Waiting for a restart",
            Value = restart ? "Yes" : "No",
            Severity = restart ? FindingSeverity.Warning : FindingSeverity.Info,
            Note = restart ? "Windows has update work waiting for a restart. Restart first: half finished updates cause many of these problems." : null,
            Link = restart ? "ms-settings:windowsupdate" : null,
            LinkText = "Open Windows Update settings",
            Detail = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired, HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
        });

        // Microsoft's release health page for this version of Windows.
        if (build is { } known)
        {
            findings.Add(new Finding
            {
                Group = "Known problems",
                Label = "Microsoft's known issues",
                Value = ReleaseName(known.Major),
                Severity = FindingSeverity.Info,
                Note = "Microsoft lists the problems it already knows about for each update, with workarounds.",
                Detail = ReleaseHealthUrl(known.Major),
                Link = ReleaseHealthUrl(known.Major),
                LinkText = "Open Microsoft's list",
            });
        }

        // Removal is offered only when the revision before the last update is still in the
        // component store, and not while a restart is pending.
        if (last?.PreviousRevision is not null && restart)
        {
            findings.Add(new Finding
            {
                Group = UpdateGroup,
                Label = "Removing the last update",
                Value = "Restart first",
                Severity = FindingSeverity.Info,
                Note = "Windows is waiting for a restart to finish other update work. Removing an update now would fail, so restart and check again.",
                Link = "ms-settings:windowsupdate",
                LinkText = "Open Windows Update settings",
            });
        }
        else if (last?.PreviousRevision is int step && build is { } c)
        {
            // last is non-null here because the pattern above matched its PreviousRevision.
            var p = last;
            var before = $"build {c.Major}.{step} (now {c.Major}.{p.CurrentRevision})";
            var when = installedAt is { } at ? $"the update installed on {at:d}" : "the last update";
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Description = $"Remove {when}. Windows goes back to the version before it, {before}. " +
                              "Takes ten to twenty minutes and needs a restart to finish. " +
                              "Windows Update will offer it again later.",
                Target = $"Dism.exe /Online /Remove-Package /PackageName:{p.Package.Identity} /NoRestart",
                IsReversible = false,
                Selected = false,
                State = new RemovalTarget(p.Package.Identity, p.CurrentRevision, step),
            });
        }
        else if (last is { PreviousRevision: null })
        {
            findings.Add(new Finding
            {
                Group = UpdateGroup,
                Label = "Removing the last update",
                Value = "Not possible here",
                Severity = FindingSeverity.Info,
                Note = "Windows has already cleared away the version before it, often after a cleanup of its update files, so there is nothing to go back to.",
                Detail = "No superseded Package_for_RollupFix is left in the component store.",
            });
        }
        else if (canList && last is null)
        {
            findings.Add(new Finding
            {
                Group = UpdateGroup,
                Label = "Removing the last update",
                Value = "Not offered",
                Severity = FindingSeverity.Info,
                Note = "The update that brought Windows to this build could not be matched, so nothing is offered rather than guessing.",
                Detail = build is { } currentBuild ? $"No installed Package_for_RollupFix with revision {currentBuild.Revision}." : null,
            });
        }

        context.Report(Id, "Done", 100);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = Summarise(findings, failing.Count, restart),
            Findings = findings,
            Changes = changes,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Succeeded-with-errors counts as installed, both for the history fallback date and for
    /// clearing earlier failures.
    /// </summary>
    private static bool Installed(UpdateHistoryEntry e) =>
        e.Operation == UpdateOperation.Installation &&
        e.Result is UpdateResult.Succeeded or UpdateResult.SucceededWithErrors;

    /// <summary>
    /// Whether a history entry is the cumulative update for Windows itself rather than the
    /// one for .NET Framework.
    /// </summary>
    internal static bool IsWindowsCumulative(UpdateHistoryEntry e) =>
        e.Title.Contains("Cumulative Update for Windows", StringComparison.OrdinalIgnoreCase) &&
        !e.Title.Contains(".NET", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each update that failed to install, once, with how many times it failed.
    ///
    /// Grouped on the KB number where the history has one and on the title where it does not.
    /// Windows tries a failed update again at its next scheduled check, so the same update
    /// can fail a dozen times across a couple of months, and listing it a dozen times is what
    /// makes this look alarming when it is one problem.
    /// </summary>
    internal static List<(UpdateHistoryEntry First, int Attempts)> FailedUpdates(
        IReadOnlyList<UpdateHistoryEntry> history) =>
        history
            .Where(e => e.Operation == UpdateOperation.Installation && e.Failed && !e.IsDefinitionUpdate)
            .OrderByDescending(e => e.When)
            .GroupBy(e => e.Kb ?? e.Title, StringComparer.OrdinalIgnoreCase)
            .Select(g => (First: g.First(), Attempts: g.Count()))
            .ToList();

    internal static List<(UpdateHistoryEntry First, int Attempts)> StillFailing(
        IReadOnlyList<UpdateHistoryEntry> history)
    {
        var installed = history.Where(Installed).ToList();
        // A failure counts as resolved when a later successful install is the same update (same
        // KB, or same title where either side lacks a KB). Any later Windows cumulative update
        // also resolves an earlier failed Windows cumulative, because each one carries the fixes
        // of the one before. Example: a cumulative update fails on the 3rd and a different one
        // installs on the 20th, so the first is no longer listed.
        return FailedUpdates(history).Where(f => !installed.Any(s =>
            s.When > f.First.When &&
            (SameUpdate(s, f.First) || (IsWindowsCumulative(s) && IsWindowsCumulative(f.First))))).ToList();
    }

    /// <summary>
    /// KBs are compared only when both entries have one. Otherwise titles are compared, so an entry
    /// with a KB and one without match only by identical title.
    /// </summary>
    private static bool SameUpdate(UpdateHistoryEntry a, UpdateHistoryEntry b) =>
        a.Kb is not null && b.Kb is not null
            ? a.Kb.Equals(b.Kb, StringComparison.OrdinalIgnoreCase)
            : a.Title.Equals(b.Title, StringComparison.OrdinalIgnoreCase);

    private static string Summarise(List<Finding> findings, int stillFailing, bool restartPending)
    {
        // Precedence: problems after the update, then still-failing updates, then a pending
        // restart, then any cause rated Warning or worse.
        var worse = findings.Where(f => f.Group == ProblemsGroup && f.Severity == FindingSeverity.Warning).ToList();
        if (worse.Count > 0)
        {
            return "Problems went up after the last update. " +
                   (stillFailing > 0 ? "Some updates are also failing." : "Details below.");
        }
        if (stillFailing > 0)
        {
            return stillFailing == 1
                ? "One update keeps failing to install."
                : $"{stillFailing} updates keep failing to install.";
        }
        if (restartPending)
        {
            return "Windows is waiting for a restart to finish updating.";
        }
        if (findings.Any(f => f.Group == CausesGroup && f.Severity >= FindingSeverity.Warning))
        {
            return "Something here could stop the next update from installing.";
        }
        return "No sign that recent updates are causing trouble.";
    }

    // ---- Before and after the update ------------------------------------------------------

    /// <summary>
    /// The four things a bad update shows up as, with the words used to name them.
    /// </summary>
    private static readonly (ProblemKind kind, string Singular, string Plural)[] Kinds =
    [
        (ProblemKind.BlueScreen, "blue screen", "blue screens"),
        (ProblemKind.UnexpectedShutdown, "unexpected restart", "unexpected restarts"),
        (ProblemKind.AppCrash, "program crash", "program crashes"),
        (ProblemKind.AppHang, "program that stopped responding", "programs that stopped responding"),
    ];

    private static void AddComparison(
        List<Finding> findings,
        List<string> warnings,
        IReadOnlyDictionary<ProblemKind, IReadOnlyList<DateTime>> events,
        DateTime installed,
        DateTime now)
    {
        // The time since the update, at most the comparison period.
        double afterDays = Math.Min(CompareDays, (now - installed).TotalDays);
        if (afterDays < 1)
        {
            findings.Add(new Finding
            {
                Group = ProblemsGroup,
                Label = "Crashes since the update",
                Value = "Too soon to compare",
                Severity = FindingSeverity.Info,
                Note = "The update is less than a day old. Check again in a few days.",
            });
            return;
        }

        var read = false;
        foreach ((ProblemKind kind, string singular, string plural) in Kinds)
        {
            // A missing kind means that log was not read, not that it had no events. Only kinds
            // that were read set the flag that decides the warning below.
            if (!events.TryGetValue(kind, out IReadOnlyList<DateTime>? times))
            {
                continue;
            }
            read = true;
            (int before, int after) = CountAround(times, installed);
            // Evaluated before the zero-zero skip. When both counts are zero, LooksWorse returns
            // false anyway.
            var worse = LooksWorse(before, CompareDays, after, afterDays);
            if (before == 0 && after == 0)
            {
                continue;
            }
            findings.Add(new Finding
            {
                Group = ProblemsGroup,
                Label = char.ToUpper(plural[0], System.Globalization.CultureInfo.InvariantCulture) + plural[1..],
                Value = $"{after} since the update, {before} in the {CompareDays} days before",
                Severity = worse ? FindingSeverity.Warning : FindingSeverity.Good,
                Note = worse
                    ? $"{Words.Count(after, singular, plural)} in the {Words.Count((long)Math.Ceiling(afterDays), "day", "days")} since the update, " +
                      $"against {before} in the {CompareDays} days before. That is timing, not proof, but it is worth a look."
                    : null,
                Detail = kind switch
                {
                    ProblemKind.BlueScreen => "System log, WER-SystemErrorReporting event 1001",
                    ProblemKind.UnexpectedShutdown => "System log, Kernel-Power event 41 (includes restarts after a blue screen)",
                    ProblemKind.AppCrash => "Application log, Application Error event 1000",
                    _ => "Application log, Application Hang event 1002",
                },
            });
        }
        if (!read)
        {
            warnings.Add("The event logs could not be read, so crashes before and after the update are not compared.");
        }
        else if (!findings.Any(f => f.Group == ProblemsGroup))
        {
            findings.Add(new Finding
            {
                Group = ProblemsGroup,
                Label = "Crashes and unexpected restarts",
                Value = "None before or after the update",
                Severity = FindingSeverity.Good,
            });
        }
    }

    /// <summary>Counts events in the fortnight before the update and the time since it.</summary>
    internal static (int Before, int After) CountAround(IEnumerable<DateTime> times, DateTime installed)
    {
        var before = 0;
        var after = 0;
        foreach (DateTime t in times)
        {
            // Before covers [installed − 14 days, installed) and after covers [installed,
            // installed + 14 days). An event exactly at the install time counts as after, and
            // events outside both windows are ignored.
            if (t >= installed.AddDays(-CompareDays) && t < installed)
            {
                before++;
            }
            else if (t >= installed && t < installed.AddDays(CompareDays))
            {
                after++;
            }
        }
        return (before, after);
    }

    /// <summary>
    /// Whether the period after the update saw more of a problem than the same length of time
    /// before it, per day so a shorter post-update window is not unfairly diminished.
    /// Three of something after is the smallest number that is not just noise.
    /// </summary>
    internal static bool LooksWorse(int before, double beforeDays, int after, double afterDays)
    {
        // Fewer than 3 events after, or less than a day since the update, never counts as worse,
        // however empty the before window is.
        if (afterDays < 1 || after < 3)
        {
            return false;
        }
        // With nothing before, three or more after is always treated as worse. There is no rate to
        // compare against.
        if (before == 0)
        {
            return true;
        }
        // Rates are per day. Example: 7 before over 14 days is 0.5 a day, and 3 after in 2 days is
        // 1.5 a day. Since 1.5 is at least 2 × 0.5, this looks worse. The Max guard stops a
        // zero-length before window from dividing by zero.
        double beforeRate = before / Math.Max(1.0, beforeDays);
        double afterRate = after / afterDays;
        return afterRate >= beforeRate * 2;
    }

    // ---- Boot partition and recovery ------------------------------------------------------

    private void AddBootPartition(List<Finding> findings, ModuleContext context)
    {
        var boot = CimQuery.QueryFirst(
            "SELECT Capacity, FreeSpace, FileSystem FROM Win32_Volume WHERE SystemVolume = TRUE",
            context.Logger, Id);
        long? free = boot is null ? null : CimQuery.GetInt64(boot, "FreeSpace");
        long? size = boot is null ? null : CimQuery.GetInt64(boot, "Capacity");
        if (free is null || size is null)
        {
            findings.Add(new Finding { Group = CausesGroup, Label = "Space on the boot partition", Value = "Could not check", Severity = FindingSeverity.Info });
            return;
        }
        var tooFull = BootPartitionTooFull(free.Value);
        findings.Add(new Finding
        {
            Group = CausesGroup,
            Label = "Space on the boot partition",
            Value = ByteSize.Format(free.Value) + " free of " + ByteSize.Format(size.Value),
            Severity = tooFull ? FindingSeverity.Warning : FindingSeverity.Info,
            Note = tooFull
                ? "The small hidden partition Windows starts from is nearly full. Updates then fail with error 0x800F0922. Clearing it safely means removing old fonts or files a program left there, which is a job for a technician, not an automatic tool."
                : null,
            Detail = "Win32_Volume SystemVolume=TRUE, " + CimQuery.GetString(boot, "FileSystem"),
        });
    }

    /// <summary>
    /// Whether the boot partition has less free space than an update needs.
    /// </summary>
    internal static bool BootPartitionTooFull(long freeBytes) => freeBytes < BootPartitionMinimumFree;

    private async Task AddRecoveryEnvironmentAsync(
        List<Finding> findings,
        ModuleContext context,
        CancellationToken cancellationToken)
    {
        ProcessResult r = await ProcessRunner.RunAsync(ReAgentC, "/info", context.Logger, Id,
            TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
        (bool enabled, int? disk, int? partition)? state = r.Succeeded ? ReadRecoveryStatus(r.StandardOutput) : null;
        if (state is null)
        {
            findings.Add(new Finding { Group = CausesGroup, Label = "Recovery environment", Value = "Could not check", Severity = FindingSeverity.Info, Detail = "reagentc /info" });
            return;
        }
        string? where = null;
        // Space is looked up only when the environment is on and both the disk and partition
        // numbers were read.
        if (state.Value.enabled && state.Value.disk is int disk && state.Value.partition is int partition)
        {
            where = RecoveryPartitionSpace(disk, partition, context);
        }
        findings.Add(new Finding
        {
            Group = CausesGroup,
            Label = "Recovery environment",
            Value = state.Value.enabled ? "Turned on" : "Turned off",
            Severity = state.Value.enabled ? FindingSeverity.Info : FindingSeverity.Warning,
            Note = state.Value.enabled
                ? where
                : "The recovery tools Windows uses to repair itself at startup are turned off. Some updates to them then fail. A technician can turn them back on with reagentc /enable.",
            Detail = "reagentc /info" +
                     (state.Value.disk is int number ? $", disk {number} partition {state.Value.partition}" : ""),
        });
    }

    /// <summary>
    /// Reads the output of reagentc /info: whether the recovery environment is turned on,
    /// and the disk and partition it lives on.
    /// </summary>
    internal static (bool Enabled, int? Disk, int? Partition)? ReadRecoveryStatus(string output)
        => RecoveryFeatures.ReadReAgentInfo(output);

    /// <summary>
    /// Free space on the recovery partition, read through WMI.
    /// </summary>
    private string? RecoveryPartitionSpace(int disk, int partition, ModuleContext context)
    {
        try
        {
            // WMI text predicates are single-quoted, so backslashes and quotes in an access
            // path are escaped before it goes into the volume query.
            var paths = CimQuery.QueryFirst(
                $"SELECT AccessPaths FROM MSFT_Partition WHERE DiskNumber = {disk} AND PartitionNumber = {partition}",
                context.Logger, Id, @"root\Microsoft\Windows\Storage")?["AccessPaths"] as string[];
            if (paths is null)
            {
                return null;
            }
            foreach (var path in paths)
            {
                // Backslashes are doubled and single quotes escaped. Example: \\?\Volume{x}\
                // becomes \\\\?\\Volume{x}\\ inside the quoted predicate.
                var volumePath = path.Replace(@"\", @"\\").Replace("'", @"\'");
                var v = CimQuery.QueryFirst(
                    "SELECT Capacity, FreeSpace FROM Win32_Volume WHERE DeviceID = '" + volumePath + "'",
                    context.Logger, Id);
                long? freeBytes = v is null ? null : CimQuery.GetInt64(v, "FreeSpace");
                // v is non-null here because freeBytes can only have a value when v was found.
                if (freeBytes is long free && CimQuery.GetInt64(v!, "Capacity") is long capacity)
                {
                    return $"Its partition has {ByteSize.Format(free)} free of {ByteSize.Format(capacity)}.";
                }
            }
        }
        catch (System.Management.ManagementException ex)
        {
            context.Logger.Debug("Could not read the recovery partition: " + ex.Message, Id);
        }
        return null;
    }

    // ---- Reading WindowsUpdate's own reboot flags -----------------------------------------

    private static bool RestartPending() => ServicingState.RestartPending();

    // ---- Microsoft's release notes --------------------------------------------------------

    /// <summary>
    /// Release-health pages Microsoft keeps for each version of Windows. A build nothing
    /// matches points at the overview page.
    /// </summary>
    internal static string ReleaseName(int build) => build switch
    {
        19045 => "Windows 10, version 22H2",
        22621 => "Windows 11, version 22H2",
        22631 => "Windows 11, version 23H2",
        26100 => "Windows 11, version 24H2",
        26200 => "Windows 11, version 25H2",
        _ => $"Windows build {build}",
    };

    internal static string ReleaseHealthUrl(int build) => build switch
    {
        19045 => "https://learn.microsoft.com/windows/release-health/status-windows-10-22h2",
        22621 => "https://learn.microsoft.com/windows/release-health/status-windows-11-22h2",
        22631 => "https://learn.microsoft.com/windows/release-health/status-windows-11-23h2",
        26100 => "https://learn.microsoft.com/windows/release-health/status-windows-11-24h2",
        26200 => "https://learn.microsoft.com/windows/release-health/status-windows-11-25h2",
        _ => "https://learn.microsoft.com/windows/release-health/",
    };

    // ---- Removing the update --------------------------------------------------------------

    /// <summary>The update the user was shown, as read at check time.</summary>
    private sealed record RemovalTarget(string PackageIdentity, int Revision, int PreviousRevision);

    /// <summary>
    /// Whether a package name is a Windows cumulative update package.
    /// </summary>
    /// <remarks>
    /// DISM removes whatever its /PackageName argument names, including packages that make
    /// up the running system, so this is checked again here rather than trusted from the
    /// token. Exposed internally so the tests can show what it refuses.
    /// </remarks>
    internal static bool IsRollupFixName(string identity) => RollupFixName.IsMatch(identity);

    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context,
        AnalysisResult analysis,
        CancellationToken cancellationToken)
    {
        // Only the first selected RemovalTarget is used. Any other selected state types are
        // ignored here.
        RemovalTarget? target = analysis.Changes
            .Where(c => c.Selected)
            .Select(c => c.State)
            .OfType<RemovalTarget>()
            .FirstOrDefault();

        if (target is null)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was selected, so nothing was changed.",
            };
        }
        // This runs before any build check or process start. The identity comes from the change's
        // state object, and DISM would remove whatever name it is handed, so a name that fails the
        // pattern never reaches the command line.
        if (!IsRollupFixName(target.PackageIdentity))
        {
            context.Logger.Warning("Refused an update name that is not a cumulative update", Id, target.PackageIdentity);
            return ExecutionResult.Blocked(Id, "Nothing was changed. The update's name did not look like a Windows cumulative update.");
        }

        // Re-read the build. If Windows has installed something since the check, the "last
        // update" being offered is not the latest one any more, and removing the version it
        // says is current could take out work the user never saw listed.
        (int Major, int Revision)? build = ServicingPackages.CurrentBuild();
        // Compares the live revision with the one recorded at check time. A mismatch means the
        // identity in the token may no longer be the package that produced the running build, so
        // removal is refused and nothing is changed.
        if (build is null || build.Value.Revision != target.Revision)
        {
            return ExecutionResult.Blocked(Id,
                "Nothing was changed. Windows has updated since the check, so check again first.");
        }

        context.Report(Id, "Removing the update. This can take ten to twenty minutes and cannot be stopped part way.", 1);

        // /NoRestart so the computer is not restarted unannounced; the user restarts to finish.
        var arguments = "/Online /Remove-Package /PackageName:" + target.PackageIdentity + " /NoRestart /English";
        // The passed token is ignored on purpose. Once DISM starts a removal it runs to the end or
        // to the one-hour timeout, so a user cancel cannot leave servicing half done from this
        // side.
        ProcessResult result = await ProcessRunner.RunAsync(Dism, arguments, context.Logger, Id,
            // A removal normally takes ten to twenty minutes; an hour leaves room for a slow one.
            // It is not cancelled part way.
            TimeSpan.FromMinutes(60), CancellationToken.None,
            new InlineProgress<string>(line =>
            {
                if (OutputProgress.TryParseDism(line, out double percent))
                {
                    context.Report(Id, "Removing the update. This can take ten to twenty minutes and cannot be stopped part way.",
                        OutputProgress.Within(1, 99, percent));
                }
            })).ConfigureAwait(false);

        // Logged only. Outcome reports the timeout as skipped, not failed.
        if (result.TimedOut)
        {
            // Stopping DISM here does not undo a removal already started. Servicing finishes or
            // rolls it back itself at the next startup.
            context.Logger.Action("Update removal did not finish within an hour", Id, Dism + " " + arguments,
                "timed out, DISM stopped", result.ExitCode);
        }

        context.Report(Id, "Done", 100);
        return Outcome(result, target);
    }

    private ExecutionResult Outcome(ProcessResult result, RemovalTarget target)
    {
        // Windows only goes back to the earlier version after the next start.
        const string NeedRestart = "Restart the computer to finish. Until then Windows is still on the newer version.";

        if (result.TimedOut)
        {
            // Stopping the tool does not stop servicing, which settles the removal at the next
            // startup, finishing or backing it out.
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = false,
                ChangesSkipped = 1,
                Summary = "The removal was still running after an hour, so Brightfix stopped waiting.",
                Errors =
                [
                    "Restart the computer. Windows finishes or rolls back the removal on its own at startup. " +
                    "Check again afterwards to see which it did.",
                ],
            };
        }

        switch (result.ExitCode)
        {
            case 0:
            // 3010 is success with a restart required. Both codes are treated as removed, and the
            // restart is still needed either way.
            case 3010:
                return new ExecutionResult
                {
                    ModuleId = Id,
                    Succeeded = true,
                    ChangesApplied = 1,
                    Summary = "Removed the last update. After a restart Windows goes back to the version before it.",
                    Warnings = [NeedRestart, "To wait before Windows installs it again, open Settings, Windows Update, and choose Pause updates."],
                };
            default:
                return new ExecutionResult
                {
                    ModuleId = Id,
                    Succeeded = false,
                    ChangesSkipped = 1,
                    Summary = "The update was not removed.",
                    Errors = [ExplainRemovalFailure(result.CombinedOutput, result.ExitCode)],
                };
        }
    }

    /// <summary>
    /// Explains the failures <paramref name="output"/> reports most often: an update marked
    /// permanent, one that is no longer installed, and other update work waiting for a
    /// restart. Anything else is reported with DISM's exit code.
    /// </summary>
    internal static string ExplainRemovalFailure(string output, int exitCode)
    {
        // Checked in order, so output that mentions "permanent" and also "pending" is reported as
        // permanent. "pending" is a plain substring match on any part of the output.
        if (output.Contains("0x800f0825", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("permanent", StringComparison.OrdinalIgnoreCase))
        {
            return "Windows marks this update as permanent, so it cannot be removed. Nothing was changed.";
        }
        if (output.Contains("0x800f080c", StringComparison.OrdinalIgnoreCase))
        {
            return "The update is no longer installed, so there was nothing to remove. Check again.";
        }
        if (output.Contains("0x800f0906", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("0x80070020", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("pending", StringComparison.OrdinalIgnoreCase))
        {
            return "Windows is in the middle of other update work. Restart the computer, then try again. Nothing was changed.";
        }
        return "DISM stopped with code " + UpdateErrors.Format(exitCode) + ". The full output is in the log.";
    }

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        // The update is removed, not switched off, so there is nothing to switch back on.
        // Windows Update reinstalls it at its next scheduled check.
        return Task.FromResult(ExecutionResult.Blocked(Id,
            "Removing an update cannot be undone from here. Windows Update installs it again the next time it checks, " +
            "or right away from Settings, Windows Update, Check for updates."));
    }

    // ---- small helpers --------------------------------------------------------------------

    private static string DaysAgo(DateTime now, DateTime then)
    {
        int days = (now.Date - then.Date).Days;
        // Zero or negative day differences, such as a clock set back, read as "today".
        return days <= 0 ? "today" : days == 1 ? "yesterday" : $"{days} days ago";
    }

    /// <summary>
    /// Keeps max − 3 characters plus "..." so the result is exactly max long. Example: 90 gives 87
    /// characters and the dots. Requires max ≥ 3.
    /// </summary>
    private static string Shorten(string text, int max = 90) =>
        text.Length <= max ? text : text[..(max - 3)] + "...";
}
