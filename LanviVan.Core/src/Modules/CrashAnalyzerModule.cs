/*
 * Builds a look-only report of recent crashes. AnalyzeAsync runs five System-log queries over the
 * last 90 days. It also reads the CrashControl registry settings, the crash file headers and
 * Windows Update history. CrashEvidence then groups all of these records into incidents and marks
 * those whose crash file was not written and those that followed an update. A fixed series of
 * builders turns the incidents into findings, appending them to one shared list in order: summary,
 * each crash, by day, advice, updates and crash files. Read failures become warnings or debug log
 * lines rather than ending the scan.
 */
using System.Security;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Diagnostics;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using Microsoft.Win32;

namespace LanviVan.Core.Modules;

/// <summary>
/// Looks back at recent blue screens, freezes and unexpected restarts and says, in plain
/// words, what happened and what might be behind it.
/// </summary>
/// <remarks>
/// <para>
/// A freeze or restart is logged in several places at once: the 41 Kernel-Power event the
/// new start leaves behind, the 6008 EventLog record that says the previous shutdown was
/// unexpected, and for an actual blue screen a 1001 WER-SystemErrorReporting record with
/// the stop code. The module reads them all and groups the records of one crash, so each
/// crash counts once.
/// </para>
/// <para>
/// It also reads the headers of the crash files themselves (<c>%SystemRoot%\Minidump\*.dmp</c>
/// and the full memory dump): the bug check code, the machine and the dump type.
/// </para>
/// <para>
/// Finally the module compares each crash with Windows Update's history: a crash within a
/// week after a successful install, with none in the two weeks before, is reported as one
/// that came right after that update.
/// </para>
/// <para>
/// This module only looks. It never opens a crash file in a debugger or changes one.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CrashAnalyzerModule : IToolModule, IReadOnlyTool
{
    /// <summary>
    /// Length of the look-back window in days. It sets the start of the event and dump scans and
    /// the "Last N days" summary label, and the update-history start is this plus 14 days.
    /// </summary>
    internal const int Days = 90;
    /// <summary>
    /// Caps both the per-crash list and the per-day timeline, each at this many findings.
    /// </summary>
    private const int MaxListed = 30;
    /// <summary>
    /// Caps only the minidump files taken from the folder; the full memory dump is added on top, so
    /// up to 26 headers may be read.
    /// </summary>
    private const int MaxDumps = 25;

    /// <summary>
    /// Each XPath filter is run separately against the System log; its description is used only in
    /// the warning text when that query cannot be read.
    /// </summary>
    internal static readonly (string Path, string Description)[] Queries =
    {
        ("Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41", "unexpected restarts"),
        ("Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001", "blue screen reports"),
        ("Provider[@Name='EventLog'] and EventID=6008", "unexpected shutdowns"),
        ("Provider[@Name='volmgr'] and (EventID=46 or EventID=161)", "crash file problems"),
        ("Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (EventID=1 or EventID=18)", "hardware errors"),
    };

    /// <summary>
    /// Relative to HKEY_LOCAL_MACHINE; it also appears in the crash-file Detail text with an HKLM
    /// prefix.
    /// </summary>
    private const string CrashControlKey = @"SYSTEM\CurrentControlSet\Control\CrashControl";

    private const string SummaryGroup = "Summary";
    private const string CrashGroup = "Each crash";
    private const string DayGroup = "By day";
    private const string AdviceGroup = "What to try";
    private const string UpdateGroup = "Windows updates";
    private const string FilesGroup = "Crash details";

    /// <summary>
    /// Suggested first step when a restart left no fault behind. A sleep failure really can
    /// present this way.
    /// </summary>
    internal const string UnexplainedStopAdvice =
        "Check the power cable, power strip or battery first. If the computer froze before it was switched off, or it happens when going to sleep or waking, "
        + "update the chipset and graphics drivers and the BIOS from the maker's website.";

    /// <inheritdoc/>
    public string Id => "crash-analyzer";

    /// <inheritdoc/>
    public string Name => "Crash and Blue Screen Check";

    /// <inheritdoc/>
    public ToolCategory Category => ToolCategory.Diagnostics;

    /// <inheritdoc/>
    public string Description =>
        "Looks back over the last 90 days for blue screens, freezes and unexpected restarts, explains each one in "
        + "plain words, and says whether they started after a Windows update. It only looks.";

    /// <inheritdoc/>
    public RiskLevel RiskLevel => RiskLevel.Low;

    /// <inheritdoc/>
    public bool IncludeInTuneUp => false;

    /// <inheritdoc/>
    public bool SupportsUndo => false;

    /// <inheritdoc/>
    public bool IsAvailable(out string? unavailableReason)
    {
        // Always available: nothing here depends on the machine, and read failures are handled
        // inside AnalyzeAsync.
        unavailableReason = null;
        return true;
    }

    /// <inheritdoc/>
    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var findings = new List<Finding>();
        var warnings = new List<string>();
        var nowUtc = DateTime.UtcNow;
        // The window is computed once so the event queries, the dump filter and the update
        // matching all share the same start point.
        var sinceUtc = nowUtc.AddDays(-Days);

        context.Report(Id, "Reading the System log", 10);
        var records = new List<LoggedEvent>();
        // The scans run one after another on the thread pool, so the records and warnings lists
        // are only touched by one thread at a time.
        await Task.Run(() =>
        {
            foreach (var (path, description) in Queries)
            {
                // Checked between queries, so cancellation takes effect before the next log read
                // starts, not only inside it.
                cancellationToken.ThrowIfCancellationRequested();
                var scan = EventLogScan.Read(
                    "System", path, sinceUtc, context.Logger, Id,
                    maxDetailed: EventLogScan.MaxDetailedEvents, maxTotal: 2000, cancellationToken: cancellationToken);
                // A null scan means that query failed; the other queries still run, and only a
                // warning is recorded.
                if (scan is null)
                {
                    warnings.Add($"Could not read {description} from the System log.");
                    continue;
                }

                records.AddRange(scan.Events);
            }
        }, cancellationToken).ConfigureAwait(false);

        context.Report(Id, "Reading crash files", 45);
        // Runs before ReadDumps because the folder and full-dump path it returns tell ReadDumps
        // where to look.
        var settings = ReadCrashSettings(context.Logger);
        var dumps = await Task.Run(() => ReadDumps(settings, sinceUtc, context.Logger), cancellationToken).ConfigureAwait(false);

        context.Report(Id, "Reading Windows Update history", 65);
        // Starts 104 days back, which is the 90-day window plus 14 days, so the two weeks before
        // the earliest possible crash are covered by the after-update rule. This uses local time,
        // while entry times are converted to UTC below.
        var history = await Task.Run(
            () => UpdateHistory.Read(DateTime.Now.AddDays(-104), context.Logger, Id),
            cancellationToken).ConfigureAwait(false);
        // Null history does not stop the report; AddUpdates is told the history was not read and
        // adds nothing.
        if (history is null)
            warnings.Add("Could not read Windows Update history, so crashes were not compared with updates.");

        context.Report(Id, "Putting it together", 85);
        // Event records that CrashEvidence.FromEvent does not turn into a CrashEvent are dropped
        // by OfType. Dumps are trimmed here to the exact window, because the file listing kept a
        // day of slack.
        var all = records.Select(CrashEvidence.FromEvent).OfType<CrashEvent>()
            .Concat(dumps.Where(d => d.BestTimeUtc >= sinceUtc).Select(CrashEvidence.FromDump))
            .ToList();

        // Grouping joins the several records one crash leaves, for example a 41, a 6008 and a 1001
        // at the same restart, into a single incident.
        var incidents = CrashEvidence.Group(all);
        // These records are kept for the crash-files findings. Only the volmgr 161 times are
        // passed on to be matched against incidents, while volmgr 46 is only counted.
        var dumpFailures = records.Where(CrashEvidence.IsDumpFailure).ToList();
        CrashEvidence.MarkDumpFailures(
            incidents,
            dumpFailures.Where(e => e.EventId == 161).Select(e => e.TimeUtc));

        // Only successful installs count, including those that succeeded with errors; failed
        // installs, other operations and definition updates are left out. Times are converted to
        // UTC to match the crash times.
        var installs = (history ?? Array.Empty<UpdateHistoryEntry>())
            .Where(e => e.Operation == UpdateOperation.Installation
                        && e.Result is UpdateResult.Succeeded or UpdateResult.SucceededWithErrors
                        && !e.IsDefinitionUpdate)
            .Select(e => new InstalledUpdate(e.When.ToUniversalTime(), e.Title, e.Kb))
            .ToList();
        CrashEvidence.MarkAfterUpdates(incidents, installs, sinceUtc);

        // The same summary string becomes both the result's Summary and the Note of the summary
        // finding.
        var summary = CrashEvidence.Summarize(incidents, Days);
        var afterUpdate = incidents.Where(i => i.AfterUpdate is not null).ToList();
        if (afterUpdate.Count > 0)
            summary += " Some started after a Windows update.";
        // The order of these calls sets the order of groups in the findings list the caller
        // receives.
        AddSummary(findings, incidents, summary);
        AddCrashes(findings, incidents, nowUtc);
        AddTimeline(findings, incidents);
        AddAdvice(findings, incidents);
        AddUpdates(findings, afterUpdate, history is not null, incidents.Count);
        AddCrashFiles(findings, settings, dumps, dumpFailures, incidents);

        context.Logger.Info($"Crash check: {incidents.Count} crashes from {all.Count} records and {dumps.Count} crash files", Id);
        context.Report(Id, "Done", 100);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = summary,
            Findings = findings,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// A blue screen or a hardware error makes an incident a Problem; any other unexpected stop is
    /// only a Warning.
    /// </summary>
    private static FindingSeverity SeverityOf(CrashIncident i) =>
        i.IsBlueScreen || i.HardwareError ? FindingSeverity.Problem : FindingSeverity.Warning;

    /// <summary>
    /// Example: no incidents gives Good; one blue screen gives Problem; two plain stops give
    /// Warning; a third plain stop raises it to Problem.
    /// </summary>
    internal static FindingSeverity OverallSeverity(IReadOnlyCollection<CrashIncident> incidents)
    {
        if (incidents.Count == 0)
            return FindingSeverity.Good;
        if (incidents.Any(i => i.IsBlueScreen || i.HardwareError))
            return FindingSeverity.Problem;
        return incidents.Count >= 3 ? FindingSeverity.Problem : FindingSeverity.Warning;
    }

    private static void AddSummary(List<Finding> findings, IReadOnlyList<CrashIncident> incidents, string summary)
    {
        // The wording changes with the counts, for example 4 incidents with 1 blue screen read "4
        // crashes, 1 blue screen", and 2 with none read "2 unexpected stops".
        var blueScreens = incidents.Count(i => i.IsBlueScreen);
        findings.Add(new Finding
        {
            Group = SummaryGroup,
            Label = $"Last {Days} days",
            Value = incidents.Count == 0
                ? "No crashes"
                : blueScreens == 0
                    ? Words.Count(incidents.Count, "unexpected stop", "unexpected stops")
                    : $"{Words.Count(incidents.Count, "crash", "crashes")}, {Words.Count(blueScreens, "blue screen", "blue screens")}",
            Severity = OverallSeverity(incidents),
            Note = summary,
            Detail = $"Kernel-Power 41, WER-SystemErrorReporting 1001, EventLog 6008, WHEA-Logger 1 and 18 and crash file headers, grouped so the records one crash leaves at the next start count once.",
        });
    }

    /// <summary>
    /// The first MaxListed incidents are taken in the order CrashEvidence.Group returns them. The
    /// label shows the crash time relative to the moment the scan started.
    /// </summary>
    private static void AddCrashes(List<Finding> findings, IReadOnlyList<CrashIncident> incidents, DateTime nowUtc)
    {
        var now = new DateTimeOffset(nowUtc, TimeSpan.Zero);
        foreach (var incident in incidents.Take(MaxListed))
        {
            findings.Add(new Finding
            {
                Group = CrashGroup,
                Label = Words.When(new DateTimeOffset(incident.WhenUtc, TimeSpan.Zero), now),
                Value = incident.Headline,
                Severity = SeverityOf(incident),
                Note = incident.Explanation,
                Detail = incident.TechnicianDetail,
            });
        }

        // Example: with 34 incidents, 30 are listed and one extra finding reads "4 more".
        if (incidents.Count > MaxListed)
        {
            findings.Add(new Finding
            {
                Group = CrashGroup,
                Label = "Older crashes",
                Value = $"{incidents.Count - MaxListed} more",
                Note = "Only the newest are listed. The days below count them all.",
            });
        }
    }

    private static void AddTimeline(List<Finding> findings, IReadOnlyList<CrashIncident> incidents)
    {
        // Each day has one finding; a day with several stops shows the count, for example "Blue
        // screen (3 times)".
        foreach (var day in CrashEvidence.Timeline(incidents).Take(MaxListed))
        {
            findings.Add(new Finding
            {
                Group = DayGroup,
                Label = day.Day.ToString("ddd, MMM d", System.Globalization.CultureInfo.CurrentCulture),
                Value = day.Count == 1 ? day.What : $"{day.What} ({day.Count} times)",
            });
        }
    }

    /// <summary>
    /// Only blue screens and hardware errors are grouped by area, largest group first, so the most
    /// frequent kind of fault comes first.
    /// </summary>
    internal static IReadOnlyList<Finding> Advice(IReadOnlyList<CrashIncident> incidents)
    {
        var list = new List<Finding>();
        foreach (var area in incidents.Where(i => i.IsBlueScreen || i.HardwareError).GroupBy(i => i.Area)
                     .OrderByDescending(g => g.Count()))
        {
            // A null or zero stop code gives no label; the rest are turned into labels and
            // duplicates removed, so an area with three identical stop codes lists that code once.
            var codes = area.Where(i => i.StopCode is not null && i.StopCode != 0)
                .Select(i => StopCodes.Label(i.StopCode!.Value)).Distinct().ToList();
            list.Add(new Finding
            {
                Group = AdviceGroup,
                Label = StopCodes.AreaWord(area.Key) + " problems",
                Value = Words.Count(area.Count(), "crash", "crashes"),
                Severity = FindingSeverity.Warning,
                Note = StopCodes.NextStep(area.Key),
                Detail = codes.Count > 0 ? "Stop codes: " + string.Join(", ", codes) : null,
                Link = "https://learn.microsoft.com/windows-hardware/drivers/debugger/bug-check-code-reference2",
                LinkText = "Microsoft's list of stop codes",
            });
        }

        // Every incident that is neither a blue screen nor a hardware error counts here, so each
        // incident adds to exactly one piece of advice.
        var unexplained = incidents.Count(i => !i.IsBlueScreen && !i.HardwareError);
        if (unexplained > 0)
        {
            list.Add(new Finding
            {
                Group = AdviceGroup,
                Label = "Stops with no blue screen",
                Value = Words.Count(unexplained, "time", "times"),
                Severity = FindingSeverity.Warning,
                Note = UnexplainedStopAdvice,
                Detail = "Kernel-Power 41 with BugcheckCode 0 means no bug check was recorded: power loss, a hard hang, a forced power off, or a failure during sleep, hibernate or resume.",
            });
        }

        return list;
    }

    private static void AddAdvice(List<Finding> findings, IReadOnlyList<CrashIncident> incidents) =>
        findings.AddRange(Advice(incidents));

    private static void AddUpdates(
        List<Finding> findings, IReadOnlyList<CrashIncident> afterUpdate, bool historyRead, int total)
    {
        // With no history or no incidents, the update group is left out entirely, so "None found"
        // means the history was read, there were crashes, and none matched.
        if (!historyRead || total == 0)
            return;

        // Incidents are grouped by the update they were linked to, using that value's equality, so
        // each update gets one finding with its crash count.
        foreach (var group in afterUpdate.GroupBy(i => i.AfterUpdate))
        {
            var update = group.Key!;
            // The value shows the KB number when there is one; otherwise it shows the title,
            // sentence-cased with its trailing period removed.
            findings.Add(new Finding
            {
                Group = UpdateGroup,
                Label = "Crashes started after an update",
                Value = update.Kb ?? Words.Sentence(update.Title).TrimEnd('.'),
                Severity = FindingSeverity.Warning,
                Note = $"{Words.Count(group.Count(), "crash", "crashes")} came within a week of this update, with none in the two weeks before it. Update Doctor can check the update and remove it if it is the cause.",
                Detail = $"{update.Title}, installed {update.WhenUtc:yyyy-MM-dd HH:mm} UTC. Rule: a crash within 7 days after a successful "
                         + "install, and no crash in the 14 days before it.",
            });
        }

        if (afterUpdate.Count == 0)
        {
            findings.Add(new Finding
            {
                Group = UpdateGroup, Label = "Link to a Windows update", Value = "None found",
                Severity = FindingSeverity.Info, Note = "These crashes did not start right after a Windows update.",
            });
        }
    }

    /// <summary>
    /// Null means the registry value was missing, unreadable or not a DWORD. An unlisted number is
    /// shown raw, for example 5 gives "Setting 5".
    /// </summary>
    internal static string DumpSettingText(int? value) => value switch
    {
        0 => "Off",
        1 => "Complete memory dump",
        2 => "Kernel memory dump",
        3 => "Small memory dump",
        7 => "Automatic memory dump",
        null => "Not reported",
        _ => $"Setting {value}",
    };

    private CrashSettings ReadCrashSettings(ActionLogger logger)
    {
        // Defaults are the Minidump folder and MEMORY.DMP under the Windows folder. They are kept
        // whenever the key, a value or access is missing.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        int? enabled = null;
        var minidump = Path.Combine(windows, "Minidump");
        var memoryDump = Path.Combine(windows, "MEMORY.DMP");
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CrashControlKey);
            if (key is not null)
            {
                // Only a DWORD value is accepted; any other value type leaves the setting as null.
                if (key.GetValue("CrashDumpEnabled") is int value)
                    enabled = value;
                // The raw string is read without expansion and then expanded here. An empty string
                // keeps the default rather than producing an empty path.
                if (key.GetValue("MinidumpDir", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string folder
                    && folder.Length > 0)
                    minidump = Environment.ExpandEnvironmentVariables(folder);
                if (key.GetValue("DumpFile", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string file
                    && file.Length > 0)
                    memoryDump = Environment.ExpandEnvironmentVariables(file);
            }
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Access or IO failures are only logged at debug level, and the default paths are
            // still returned.
            logger.Debug($"Could not read CrashControl: {e.Message}", Id);
        }

        return new CrashSettings(enabled, minidump, memoryDump);
    }

    private List<CrashDumpInfo> ReadDumps(CrashSettings settings, DateTime sinceUtc, ActionLogger logger)
    {
        var paths = new List<string>();
        try
        {
            if (Directory.Exists(settings.MinidumpFolder))
            {
                // The listing keeps files written up to one day before the window start, newest
                // first, and stops at MaxDumps. AnalyzeAsync later filters them by their own crash
                // time.
                paths.AddRange(new DirectoryInfo(settings.MinidumpFolder)
                    .EnumerateFiles("*.dmp", SearchOption.TopDirectoryOnly)
                    .Where(f => f.LastWriteTimeUtc >= sinceUtc.AddDays(-1))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Take(MaxDumps)
                    .Select(f => f.FullName));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            // A listing failure leaves the list empty but still lets the full memory dump be
            // checked below.
            logger.Debug($"Could not list {settings.MinidumpFolder}: {e.Message}", Id);
        }

        // The full dump is only added when its configured path ends in .dmp and the file exists.
        if (settings.MemoryDump.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase) && File.Exists(settings.MemoryDump))
            paths.Add(settings.MemoryDump);

        // Headers that CrashDumpHeader.Read does not return as CrashDumpInfo are dropped, so
        // unreadable files simply do not appear.
        return paths.Select(p => CrashDumpHeader.Read(p, logger, Id)).OfType<CrashDumpInfo>().ToList();
    }

    private static void AddCrashFiles(
        List<Finding> findings, CrashSettings settings, IReadOnlyList<CrashDumpInfo> dumps,
        IReadOnlyList<LoggedEvent> dumpFailures, IReadOnlyList<CrashIncident> incidents)
    {
        // Only a value of exactly 0 gives a warning; a null or unknown setting is reported as
        // information.
        findings.Add(new Finding
        {
            Group = FilesGroup,
            Label = "Saving crash details",
            Value = DumpSettingText(settings.DumpEnabled),
            Severity = settings.DumpEnabled == 0 ? FindingSeverity.Warning : FindingSeverity.Info,
            Note = settings.DumpEnabled == 0
                ? "Windows is set not to save anything when it crashes, so the cause of a blue screen cannot be looked up later. To turn it back on, open System Properties, Advanced, Startup and Recovery, and choose Automatic memory dump."
                : "What Windows saves when it has a blue screen.",
            Detail = $"HKLM\\{CrashControlKey}: CrashDumpEnabled={settings.DumpEnabled?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "missing"}, "
                     + $"MinidumpDir={settings.MinidumpFolder}, DumpFile={settings.MemoryDump}",
        });

        // A dump counts as small whenever its path differs from the configured full dump path,
        // compared without regard to case. Example: three minidumps plus MEMORY.DMP give "3 small
        // crash files and a full memory dump".
        var smallDumps = dumps.Count(d => !string.Equals(d.Path, settings.MemoryDump, StringComparison.OrdinalIgnoreCase));
        var full = dumps.Any(d => string.Equals(d.Path, settings.MemoryDump, StringComparison.OrdinalIgnoreCase));
        // The power-cut explanation is used only when there were incidents and none of them was a
        // blue screen; otherwise the neutral note is shown.
        var noDumpReason = incidents.Count > 0 && incidents.All(i => !i.IsBlueScreen)
            ? "No crash files were saved. That fits a power cut or a freeze rather than a blue screen."
            : "Crash files are read, never opened in a debugger or changed.";
        findings.Add(new Finding
        {
            Group = FilesGroup,
            Label = "Crash files",
            Value = dumps.Count == 0 ? "None" : $"{Words.Count(smallDumps, "small crash file", "small crash files")}{(full ? " and a full memory dump" : "")}",
            Severity = FindingSeverity.Info,
            Note = dumps.Count == 0 ? noDumpReason : "Each one's stop code is listed with its crash above.",
            Detail = dumps.Count == 0
                ? $"Looked in {settings.MinidumpFolder} and {settings.MemoryDump}."
                : string.Join(Environment.NewLine, dumps.Select(d =>
                    $"{d.Path}: {StopCodes.Label(d.BugCheckCode)}, {d.MachineWord}, {d.DumpTypeWord}, crash time "
                    + $"{(d.CrashTimeUtc is { } t ? t.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " UTC" : "not in header")}")),
        });

        // Both failure kinds are reported together, while the Detail text gives each count
        // separately.
        var writeFailures = dumpFailures.Count(e => e.EventId == 46);
        var nothingWritten = dumpFailures.Count(e => e.EventId == 161);
        if (writeFailures + nothingWritten > 0)
        {
            findings.Add(new Finding
            {
                Group = FilesGroup, Label = "Windows could not save crash details",
                Value = Words.Count(writeFailures + nothingWritten, "time", "times"),
                Severity = FindingSeverity.Warning,
                Note = "This usually means the page file is too small or turned off, or the drive it is on was not ready. Memory and Devices checks the page file.",
                Detail = $"volmgr 46 (dump initialisation failed): {writeFailures}; volmgr 161 (dump file creation failed): {nothingWritten}.",
            });
        }
    }

    /// <inheritdoc/>
    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken) =>
        Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "Crash and Blue Screen Check only looks, so there was nothing to run.",
        });

    /// <inheritdoc/>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionResult.Blocked(Id, "Crash and Blue Screen Check only looks, so there is nothing to undo."));

    /// <summary>
    /// Values read from the CrashControl key, or their defaults; DumpEnabled is null when the
    /// setting could not be read.
    /// </summary>
    internal sealed record CrashSettings(int? DumpEnabled, string MinidumpFolder, string MemoryDump);
}
