using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Repairs Windows' own protected files with DISM, then runs SFC to confirm.
///
/// This is the difference between "tidy up" and "fix the computer". Every other module here works on your
/// files and your settings, which Windows does not worry about. Damage in Windows' own files is what stops
/// updates installing, features switching on and, in the end, the whole thing refusing to start.
///
/// It is still medium risk, because it replaces files Windows depends on and it can take thirty minutes.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SystemFileRepairModule : IToolModule
{
    internal enum StoreHealth
    {
        Unknown,
        Healthy,
        Repairable,
        Unrepairable,
    }

    /// <summary>What sfc /scannow decided, kept apart from how it is worded so the wording can change and the logic cannot.</summary>
    internal enum SfcOutcome
    {
        /// <summary>Found nothing wrong at all.</summary>
        NoViolations,

        /// <summary>Found protected files that were wrong and put them right.</summary>
        Repaired,

        /// <summary>Found damage and could not fix all of it. Restart, then go again.</summary>
        PartlyRepaired,

        /// <summary>Windows has an earlier repair or update waiting to finish, so the check was refused rather than run.</summary>
        RestartPending,

        /// <summary>Windows would not let the check run at all, and sfc's answer says so.</summary>
        CouldNotRun,

        /// <summary>The check ended without a result.</summary>
        Incomplete,

        /// <summary>It ran and finished, but its answer matched nothing we know, so we cannot say what it found.</summary>
        Unrecognised,
    }

    internal sealed record SfcReport(string Summary, string? Error, bool RestartWanted)
    {
        /// <summary>True only when sfc actually reported a result rather than stopping.</summary>
        public bool Confirmed => Error is null;
    }

    /// <summary>
    /// Read each time it is needed rather than once, because a restart can become pending partway
    /// through a run.
    /// </summary>
    private readonly Func<RestartState> _restartState;

    public SystemFileRepairModule() : this(ServicingState.Read)
    {
    }

    /// <summary>
    /// Lets the restart state be supplied from outside, so the gating paths can be driven without a
    /// real pending restart.
    /// </summary>
    internal SystemFileRepairModule(Func<RestartState> restartState)
    {
        _restartState = restartState;
    }

    public string Id => "repair-system-files";
    public string Name => "System File Repair";
    public ToolCategory Category => ToolCategory.Repair;

    public string Description =>
        "Checks Windows' own files for damage and repairs anything it finds. " +
        "Your files and settings are not touched. This one takes a while, often half an hour, so start it when you can leave the computer alone.";

    public RiskLevel RiskLevel => RiskLevel.Medium;
    /// <summary>
    /// Left out of tune-ups because it is slow, cannot be undone and replaces files Windows depends
    /// on.
    /// </summary>
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "System File Repair needs to run as administrator.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    /// <summary>
    /// Built from the system folder rather than left to the search path, so the copy of the tool
    /// that runs is the one in that folder.
    /// </summary>
    private static string Dism => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Dism.exe");
    private static string Sfc => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sfc.exe");

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // A non-null gate is a finished result in itself and is returned as it stands, so no DISM
        // command runs while a restart is pending.
        var gate = ServicingState.Gate(Id, _restartState());
        if (gate is not null)
        {
            // While Windows waits for a restart the repair must not be offered either.
            context.Logger.Info("Windows is waiting for a restart, so System File Repair is not offered.", Id);
            return gate;
        }

        var findings = new List<Finding>();
        var warnings = new List<string>();

        context.Report(Id, "Asking Windows whether it has already noticed any damage", 30);

        // /CheckHealth reads the flag Windows keeps for itself. It does not scan anything, so it is fast and it
        // misses damage nobody has tried to read yet, which is why the repair below is still offered when this
        // says healthy.
        var health = await ProcessRunner.RunAsync(Dism, "/Online /Cleanup-Image /CheckHealth /English",
            context.Logger, Id, TimeSpan.FromMinutes(5), cancellationToken).ConfigureAwait(false);

        // The store is only read when CheckHealth succeeded; a failed run shows as "Could not
        // check" with Info severity rather than as healthy.
        var store = health.Succeeded ? ReadStoreHealth(health.CombinedOutput) : StoreHealth.Unknown;
        if (!health.Succeeded)
        {
            warnings.Add("Windows would not report on its own files, so this check is incomplete.");
            context.Logger.Warning("CheckHealth failed", Id, $"exit {health.ExitCode}: {health.CombinedOutput}");
        }

        findings.Add(new Finding
        {
            Group = "Windows system files",
            Label = "Already reported damage",
            Value = store switch
            {
                StoreHealth.Healthy => "None so far",
                StoreHealth.Repairable => "Yes, and it can be repaired",
                StoreHealth.Unrepairable => "Yes, and a previous repair did not fix it",
                _ => "Could not check",
            },
            Detail = store == StoreHealth.Healthy
                ? "This is a quick check of what Windows has noticed before now. It is not a full scan, so it cannot rule damage out. The repair below does the full scan."
                : "Dism.exe /Online /Cleanup-Image /CheckHealth",
            Severity = store switch
            {
                StoreHealth.Healthy => FindingSeverity.Good,
                StoreHealth.Repairable => FindingSeverity.Warning,
                StoreHealth.Unrepairable => FindingSeverity.Problem,
                _ => FindingSeverity.Info,
            },
        });

        // An Unrepairable store still gets the repair offered, and this warning says what to do if
        // that fails as well.
        if (store == StoreHealth.Unrepairable)
        {
            warnings.Add("Windows has already tried and failed to repair itself once. The repair below is still worth running, but if it fails too, this computer needs a repair install.");
        }

        // Always offered. The result above is what tells the user which it was, and on most computers the quick
        // check finds nothing while the damage is still there simply because nothing has needed those files yet.
        var recommended = store is StoreHealth.Repairable or StoreHealth.Unrepairable;
        var changes = new List<PlannedChange>
        {
            new()
            {
                Kind = ChangeKind.ProcessCommand,
                Description = $"Check Windows' own files and repair anything damaged. "
                              + (recommended
                                  ? "Windows has already flagged damage, so this is worth running."
                                  : "Nothing has been flagged yet, so this may well find nothing.")
                              + " Expect twenty to forty minutes. Your files and settings are not touched.",
                Target = "Dism /ScanHealth, then /RestoreHealth if needed, then sfc /scannow",
                BytesReclaimed = 0,
                IsReversible = false,
                Selected = recommended,
                State = new RepairTarget(KnownDamaged: recommended),
            },
        };

        context.Report(Id, "Done", 100);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = store switch
            {
                StoreHealth.Repairable => "Windows has damage it knows about and can repair.",
                StoreHealth.Unrepairable => "Windows has damage a previous repair could not fix.",
                StoreHealth.Healthy => "Nothing reported so far. A full check is available below.",
                _ => "Could not check, a full check is available below.",
            },
            Changes = changes,
            Findings = findings,
            Warnings = warnings,
        };
    }

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Only changes carrying a RepairTarget count, so a selected change from any other source
        // is ignored rather than run.
        var selected = analysis.Changes.Where(c => c.Selected && c.State is RepairTarget).ToList();
        var warnings = new List<string>();
        var errors = new List<string>();
        var stages = new List<string>();
        var rebootWanted = false;

        // An empty selection reports success, not failure, because nothing was asked for.
        if (selected.Count == 0)
        {
            return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was selected, so nothing was changed." };
        }

        // Checked here and again before sfc, because /RestoreHealth can itself leave work waiting for a restart,
        // and sfc run while a restart is pending changes nothing.
        var gate = ServicingState.GateExecution(Id, _restartState());
        if (gate is not null)
        {
            context.Logger.Info("Windows is waiting for a restart, so System File Repair did not start.", Id);
            return gate;
        }

        context.Report(Id, "Checking Windows' own files. This part can take fifteen minutes.", 1);

        // Asked in English so the answers below can be recognised whatever language Windows is set to.
        var scan = await RunDismAsync(
            "/Online /Cleanup-Image /ScanHealth /English", TimeSpan.FromMinutes(40), context, cancellationToken,
            "Checking Windows' own files. This part can take fifteen minutes.", 1, 40).ConfigureAwait(false);

        // Checked before StartFailed and Succeeded, so a timed-out scan gets its own message and
        // the run stops with no repair and no sfc.
        if (scan.TimedOut)
        {
            errors.Add("The check was still running after forty minutes and was stopped. Nothing was left half repaired, the check only reads.");
            return Finish(succeeded: false, stages, warnings, errors, rebootWanted);
        }

        if (scan.StartFailed)
        {
            errors.Add("Windows would not let the check of its own files start, so nothing was checked or repaired. The details are in the log.");
            return Finish(succeeded: false, stages, warnings, errors, rebootWanted);
        }

        // A scan that ran but failed is treated as Unknown, which skips /RestoreHealth and goes
        // straight to sfc.
        var health = scan.Succeeded ? ReadStoreHealth(scan.CombinedOutput) : StoreHealth.Unknown;
        if (!scan.Succeeded)
        {
            warnings.Add("The first check did not complete, so the repair below may be working from a damaged copy of Windows' spare files.");
            context.Logger.Warning("ScanHealth failed", Id, $"exit {scan.ExitCode}: {scan.CombinedOutput}");
        }

        var restoreAttempted = false;
        if (health is StoreHealth.Repairable or StoreHealth.Unrepairable)
        {
            context.Report(Id, "Repairing Windows' own files. This is the long part.", 40);
            // Set before the repair runs, whatever its outcome. It only decides where sfc's
            // progress starts.
            restoreAttempted = true;

            var restore = await RunDismAsync(
                "/Online /Cleanup-Image /RestoreHealth /English", TimeSpan.FromMinutes(90), context, cancellationToken,
                "Repairing Windows' own files. This is the long part.", 40, 70).ConfigureAwait(false);

            rebootWanted |= restore.ExitCode == 3010;

            var found = health == StoreHealth.Unrepairable
                ? "Found damage in Windows' store of spare files that an earlier repair could not fix"
                : "Found damage in Windows' store of spare files";

            // Only 0 and 3010 count as a finished repair; any other exit code, a failed start or a
            // timeout records the damage as found but not repaired.
            if (restore.StartFailed || restore.TimedOut || restore.ExitCode is not (0 or 3010))
            {
                stages.Add(found + " and could not repair it.");
                if (restore.StartFailed)
                {
                    errors.Add("Windows would not let the repair start. The details are in the log.");
                }
                else if (restore.TimedOut)
                {
                    errors.Add("The repair was still running after ninety minutes and was stopped.");
                }
                else if (restore.CombinedOutput.Contains("0x800f081f", StringComparison.OrdinalIgnoreCase))
                {
                    // The code itself would mean nothing to anyone, so say what it means and what to do about it.
                    errors.Add("Windows could not download the replacement files it needs. This usually means Windows Update is blocked or offline. Fix that first, then run this again.");
                }
                else
                {
                    errors.Add($"The repair did not finish (code {restore.ExitCode}).");
                }
            }
            else
            {
                stages.Add(found + " and repaired it.");
            }
        }
        else
        {
            // The first check said the store was sound, or could not tell, so /RestoreHealth is not run.
            stages.Add(health == StoreHealth.Healthy
                ? "Windows' own store of spare files is undamaged."
                : "Could not read Windows' store of spare files.");
        }

        // The store and the protected files are separate things, and a computer can pass one check and fail the
        // other, so sfc runs either way unless a restart is now pending.
        SfcReport report;
        // Read again here rather than reusing the earlier gate, because /RestoreHealth in this run
        // can have left a restart pending.
        if (_restartState().RestartPending)
        {
            // A standing restart does not block /RestoreHealth, so the repair can have finished in this same run
            // having left this computer in a state where the check that follows it is refused.
            context.Logger.Info("Windows is now waiting for a restart, so sfc was not run.", Id);
            report = DescribeSfc(SfcOutcome.RestartPending);
        }
        else
        {
            // The sfc progress bar starts at 70 when /RestoreHealth ran in the 40 to 70 band, and
            // at 40 when it was skipped, so progress never moves backwards.
            report = await RunSfcAsync(context, start: restoreAttempted ? 70d : 40d, cancellationToken).ConfigureAwait(false);
        }

        stages.Add(report.Summary);
        if (report.Error is not null)
        {
            errors.Add(report.Error);
        }

        rebootWanted |= report.RestartWanted;

        context.Report(Id, "Done", 100);
        return Finish(succeeded: errors.Count == 0, stages, warnings, errors, rebootWanted);
    }

    private async Task<SfcReport> RunSfcAsync(ModuleContext context, double start, CancellationToken cancellationToken)
    {
        context.Report(Id, "Checking the rest of the Windows files.", start);

        // An hour and a half, because a full verification can run well past forty minutes.
        var result = await ProcessRunner.RunAsync(
            Sfc, "/scannow", context.Logger, Id, TimeSpan.FromMinutes(90), cancellationToken,
            new InlineProgress<string>(line =>
            {
                if (OutputProgress.TryParseSfc(line, out var percent))
                {
                    context.Report(Id, "Checking the rest of the Windows files.", OutputProgress.Within(start, 99, percent));
                }
            }),
            // sfc writes UTF-16, so it is read as UTF-16.
            Encoding.Unicode).ConfigureAwait(false);

        if (result.StartFailed)
        {
            return new SfcReport("The system file check did not run.", "Windows would not let the system file check start. The details are in the log.", RestartWanted: false);
        }

        if (result.TimedOut)
        {
            return new SfcReport(
                "The system file check was stopped before it finished.",
                "The system file check was still running after ninety minutes and was stopped. Run this again when the computer can be left alone for longer.",
                RestartWanted: false);
        }

        var outcome = ReadSfcOutcome(result.CombinedOutput);
        if (outcome is SfcOutcome.Incomplete or SfcOutcome.Unrecognised)
        {
            // Logged for both, because neither says what sfc actually found.
            context.Logger.Warning(
                outcome == SfcOutcome.Incomplete ? "sfc stopped without a result" : "Unrecognised sfc result",
                Id, $"exit {result.ExitCode}: {Truncate(Normalise(result.CombinedOutput), 2_000)}");
        }

        return DescribeSfc(outcome);
    }

    /// <summary>
    /// The whole repair is one planned change, so it is counted as one applied on success and one
    /// skipped on any error. The restart warning is added here so every early return carries it
    /// too.
    /// </summary>
    private ExecutionResult Finish(bool succeeded, List<string> stages, List<string> warnings, List<string> errors, bool rebootWanted)
    {
        if (rebootWanted)
        {
            warnings.Add("Restart the computer to finish. Some of these repairs only take effect then.");
        }

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = succeeded,
            Summary = stages.Count == 0 ? "The repair did not get far enough to report anything." : string.Join(" ", stages),
            ChangesApplied = succeeded ? 1 : 0,
            ChangesSkipped = succeeded ? 0 : 1,
            Warnings = warnings,
            Errors = errors,
        };
    }

    /// <summary>
    /// Runs one DISM operation, surfacing its percentage and forwarding the whole output to the log. Separate
    /// from <see cref="RunSfcAsync"/> because sfc's answer is UTF-16 and has to be decoded as such.
    /// </summary>
    private async Task<ProcessResult> RunDismAsync(
        string arguments, TimeSpan timeout, ModuleContext context, CancellationToken cancellationToken,
        string message, double start, double end)
    {
        return await ProcessRunner.RunAsync(
            Dism, arguments, context.Logger, Id, timeout, cancellationToken,
            new InlineProgress<string>(line =>
            {
                if (OutputProgress.TryParseDism(line, out var percent))
                {
                    context.Report(Id, message, OutputProgress.Within(start, end, percent));
                }
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The tool's own one-line answer about the store flag, read from its English output rather than from
    /// the exit code.
    /// </summary>
    internal static StoreHealth ReadStoreHealth(string output)
    {
        // Order matters: "repaired" is tested before the unrepairable phrases, so output saying
        // corruption was repaired reads as Healthy even if it also mentions earlier corruption.
        // Anything matching none of these, including empty output, is Unknown.
        if (output.Contains("No component store corruption detected", StringComparison.OrdinalIgnoreCase))
        {
            return StoreHealth.Healthy;
        }

        if (output.Contains("store corruption was repaired", StringComparison.OrdinalIgnoreCase))
        {
            return StoreHealth.Healthy;
        }

        if (output.Contains("component store is repairable", StringComparison.OrdinalIgnoreCase))
        {
            return StoreHealth.Repairable;
        }

        // Two wordings both mean the store is damaged beyond this repair, and either one is
        // enough.
        if (output.Contains("corruption was not repaired", StringComparison.OrdinalIgnoreCase)
            || output.Contains("store cannot be repaired", StringComparison.OrdinalIgnoreCase))
        {
            return StoreHealth.Unrepairable;
        }

        return StoreHealth.Unknown;
    }

    /// <summary>
    /// Tests run in a fixed order and the first match wins, so output that says both "unable to fix
    /// some of them" and "successfully repaired them" reads as PartlyRepaired, not Repaired.
    /// </summary>
    internal static SfcOutcome ReadSfcOutcome(string output)
    {
        // Flattened first so a phrase broken across lines, or split by the zero characters UTF-16
        // can leave, still matches as one string.
        var text = Flatten(output);

        // Case-insensitive, so a change of capitals cannot quietly turn a known result into an unrecognised one.
        bool Says(string words) => text.Contains(words, StringComparison.OrdinalIgnoreCase);

        // Checked before all of them: a machine waiting to restart refuses /scannow.
        if (Says("system repair pending"))
        {
            return SfcOutcome.RestartPending;
        }

        // The clean answer has to be recognised, or it would be reported as a result that could not be read.
        if (Says("did not find any integrity violations"))
        {
            return SfcOutcome.NoViolations;
        }

        // Checked before "successfully repaired them", since a partial repair's answer can contain
        // both.
        if (Says("unable to fix some of them"))
        {
            return SfcOutcome.PartlyRepaired;
        }

        if (Says("successfully repaired them"))
        {
            return SfcOutcome.Repaired;
        }

        if (Says("could not perform the requested operation")
            || Says("could not start the repair service")
            || Says("must be an administrator"))
        {
            return SfcOutcome.CouldNotRun;
        }

        // Empty output, or only sfc's own progress narration with no result after it, means it stopped before
        // it reported.
        if (text.Length == 0 || Says("Beginning system scan") || Says("Beginning verification phase") || Says("Verification"))
        {
            return SfcOutcome.Incomplete;
        }

        return SfcOutcome.Unrecognised;
    }

    /// <summary>
    /// RestartWanted is true for every outcome where restarting is part of the advice, and false
    /// where it would not help, such as an early stop or an unread answer.
    /// </summary>
    internal static SfcReport DescribeSfc(SfcOutcome outcome) => outcome switch
    {
        SfcOutcome.NoViolations => new SfcReport("Checked every protected Windows file and found nothing wrong.", null, RestartWanted: false),

        SfcOutcome.Repaired => new SfcReport("Found damaged Windows files and repaired them.", null, RestartWanted: true),

        SfcOutcome.PartlyRepaired => new SfcReport(
            "Found damaged Windows files and could not repair all of them.",
            "Some Windows files could not be repaired. Restart the computer and run this once more. "
            + "If it says the same thing again, this computer needs a repair install of Windows. The details are in CBS.log under Windows\\Logs\\CBS.",
            RestartWanted: true),

        SfcOutcome.RestartPending => new SfcReport(
            "The check of the other Windows files did not run, because Windows is waiting for a restart to finish an earlier repair or update.",
            "Restart the computer, then run this again to check the rest of the Windows files.",
            RestartWanted: true),

        SfcOutcome.CouldNotRun => new SfcReport(
            "Windows would not run the check of the other Windows files.",
            "Windows would not run the file check right now. Restart the computer, then try again.",
            RestartWanted: true),

        SfcOutcome.Incomplete => new SfcReport(
            "The check of the other Windows files stopped before it gave a result, so it is not known whether any are damaged.",
            "The file check stopped early. Run this again. If it stops early again, the details are in the log.",
            RestartWanted: false),

        _ => new SfcReport(
            "Could not confirm the result of the check of the other Windows files.",
            "The file check finished, but Brightfix could not read its result, so it cannot say whether anything was repaired. This happens on Windows set to a language other than English. The full result is in the log.",
            RestartWanted: false),
    };

    /// <summary>
    /// Undoing a repair is neither possible nor sensible. The damaged copies are gone, replaced, and the
    /// correct ones are what Windows shipped. There is nothing to restore.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        return Task.FromResult(ExecutionResult.Blocked(Id, "System File Repair cannot be undone. It replaces damaged copies of Windows' own files with correct ones, and there is nothing worth putting back."));
    }

    /// <summary>
    /// Zero characters are removed before the text is searched or logged. Turning \r into \n keeps
    /// progress lines that sfc rewrites in place on separate lines.
    /// </summary>
    internal static string Normalise(string output)
    {
        // Stray zero characters are dropped and carriage returns become line breaks.
        return output.Replace("\0", "").Replace('\r', '\n');
    }

    /// <summary>
    /// Every run of whitespace becomes one space, then the ends are trimmed, so "found\r\n  any"
    /// becomes "found any" and output that is only whitespace becomes empty.
    /// </summary>
    internal static string Flatten(string output) => Regex.Replace(Normalise(output), @"\s+", " ").Trim();

    /// <summary>
    /// Cuts at max characters with no marker, so 2,500 characters of output keep only the first
    /// 2,000.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>
    /// Carried as the change's State so ExecuteAsync can pick out its own change. KnownDamaged
    /// records whether the quick check had already flagged damage.
    /// </summary>
    private sealed record RepairTarget(bool KnownDamaged);
}
