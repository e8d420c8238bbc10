/*
 * Checks whether Windows is keeping drives optimized and can switch the schedule and TRIM back on
 * or optimize a drive now. Analysis reads the storage volumes, the ScheduledDefrag task and the
 * fsutil TRIM setting, and runs a fragmentation analysis on internal NTFS hard drives. All of
 * these readings go to DriveOptimizeRules.Plan, which builds the findings and selectable changes.
 * Execution applies the selected DriveChange states in a fixed order and re-reads drives before
 * optimizing them. An UndoPayload serialized into the undo token records which settings this run
 * turned on, and UndoAsync reads it back to switch off only those.
 */
using System.Runtime.Versioning;
using System.Text.Json;

using LanviVan.Core.Abstractions;
using LanviVan.Core.DriveOptimize;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Drive Optimization: the weekly optimization schedule, TRIM, retrimming SSDs and
/// defragmenting hard drives.
///
/// Windows already schedules drive optimization in ScheduledDefrag, so on a healthy
/// computer the honest answer is usually <c>nothing to do</c>. The module exists
/// because that schedule and TRIM do get switched off, and because retrimming a hard
/// drive or defragmenting an SSD is the wrong thing to do: every drive is checked to
/// be the expected kind, internal and NTFS before Windows is asked to optimize it.
///
/// Schedule and TRIM changes are re-read before they are logged as done, and undo
/// only turns off what this module turned on. Retrimming and defragmenting have
/// nothing to undo.
///
/// All Windows access goes through <see cref="IDriveOptimizeSystem"/> so the rules
/// and the raw readings can be tested apart.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DriveOptimizeModule : IToolModule, IHasCarefulTick
{
    /// <summary>
    /// The same fsutil arguments are used to query TRIM and to build detail text. In the set
    /// commands, DisableDeleteNotify 0 means TRIM is on and 1 means it is off, matching the Ntfs
    /// values checked after each re-query.
    /// </summary>
    internal const string QueryTrim = "behavior query DisableDeleteNotify";
    internal const string TrimOnArgs = "behavior set disabledeletenotify 0";
    internal const string TrimOffArgs = "behavior set disabledeletenotify 1";

    /// <summary>
    /// Every reading and every change goes through this one seam: storage, the schedule, fsutil,
    /// registry backup and the WMI optimize calls.
    /// </summary>
    private readonly IDriveOptimizeSystem _system;
    /// <summary>
    /// The injected clock is used only for the plan's input. The undo token's CreatedUtc takes
    /// DateTimeOffset.UtcNow directly.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Production wiring uses the real Windows system and the local clock.
    /// </summary>
    public DriveOptimizeModule()
        : this(new WindowsDriveOptimizeSystem(), () => DateTimeOffset.Now)
    {
    }

    /// <summary>
    /// Lets tests supply a fake system and a fixed time.
    /// </summary>
    internal DriveOptimizeModule(IDriveOptimizeSystem system, Func<DateTimeOffset> now)
    {
        _system = system;
        _now = now;
    }

    public string Id => "drive-optimize";

    public string Name => "Drive Optimization";

    public ToolCategory Category => ToolCategory.Performance;

    public string Description =>
        "Checks that Windows is looking after your drives: its weekly optimization is on, SSDs get TRIM, and hard drives are not left in pieces. It can put Windows' own settings back and ask Windows to optimize a drive now.";

    public RiskLevel RiskLevel => RiskLevel.Low;

    public bool IncludeInTuneUp => false;
    /// <summary>
    /// Undo is offered, but only runs that turn the schedule or TRIM on produce an undo token.
    /// </summary>
    public bool SupportsUndo => true;

    /// <summary>The careful part is defragmenting, which can take hours.</summary>
    public string? TickTextFor(IReadOnlyCollection<PlannedChange> ticked)
    {
        // Only a ticked Defrag change needs the careful question. A selection of only retrims or
        // settings returns null, so no question is asked.
        if (!ticked.Any(c => c.State is DriveChange { Action: DriveAction.Defrag }))
        {
            return null;
        }

        return "I understand defragmenting can take hours and may remove older restore points.";
    }

    public bool IsAvailable(out string? unavailableReason)
    {
        // Without elevation the module reports itself unavailable instead of failing later when it
        // tries to change settings.
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Drive Optimization needs to run as administrator.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        context.Report(Id, "Looking at your drives", 5);

        // The WMI read runs on the thread pool. A null reading leaves volumes null, so no hard
        // drive is analyzed and the plan receives null for the volume list.
        StorageReading? storage = await Task.Run(() => _system.ReadStorage(context.Logger, Id), cancellationToken).ConfigureAwait(false);
        IReadOnlyList<DriveVolume>? volumes = storage is null ? null : DriveOptimizeRules.Map(storage);
        if (storage is null)
        {
            context.Logger.Warning("The Storage WMI classes could not be read", Id);
        }

        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Looking at Windows' optimization schedule", 15);

        // A schedule read error is only logged. The reading is still passed to the plan, which
        // decides what an unread schedule means.
        OptimizeSchedule schedule = await Task.Run(_system.ReadSchedule, cancellationToken).ConfigureAwait(false);
        if (schedule.Error is not null)
        {
            context.Logger.Warning("ScheduledDefrag could not be read", Id, schedule.Error);
        }

        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Checking TRIM", 25);

        (TrimReading? trim, string trimDetail) = await QueryTrimAsync(context, cancellationToken).ConfigureAwait(false);
        // The TRIM registry value is read only as a fallback when fsutil gave no parsed reading.
        // Otherwise null is passed.
        int? registry = trim is not null ? null : _system.ReadTrimRegistryValue();

        var analysis = new Dictionary<char, FragmentationOutcome>();
        // Fragmentation analysis is limited to internal NTFS hard drives, so SSDs and external
        // drives are never analyzed here.
        List<DriveVolume> hardDrives = (volumes ?? []).Where(v => v.Kind == DriveKind.Hdd && !v.External && v.IsNtfs).ToList();
        for (int i = 0; i < hardDrives.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            DriveVolume drive = hardDrives[i];

            // Progress runs from 30 towards 95 across the hard drives. For example, with two
            // drives the values are 30 and 62.5. The loop does not run when the list is empty, so
            // the division never sees zero.
            context.Report(Id, $"Checking how hard drive {drive.Drive} is laid out. This can take a while.", 30 + (65.0 * i / hardDrives.Count), drive.Drive);

            // The outcome is stored under the drive letter even when WMI could not be reached, so
            // the plan can tell analyzed drives from failed ones.
            FragmentationOutcome outcome = await _system.AnalyzeFragmentationAsync(drive.Letter, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            analysis[drive.Letter] = outcome;
            LogAnalysis(context, drive.Drive, outcome);
        }

        context.Report(Id, "Done", 100);

        // The plan is built only after every reading, including null ones, is gathered. It decides
        // all findings and changes; this method only collects inputs.
        DrivePlan plan = DriveOptimizeRules.Plan(new DriveOptimizeInput(
            volumes, analysis, schedule, trim, trimDetail, registry, _now()));

        // A null TRIM reading falls through to the discard arm and logs "not read". A null volume
        // list logs "no fixed drives".
        context.Logger.Info(
            $"Drive Optimization: {volumes?.Count.ToString() ?? "no"} fixed drives, " +
            $"schedule {(schedule.Found ? (schedule.Enabled == true ? "on" : "off") : "not read")}, " +
            $"TRIM {trim?.Ntfs switch { 0 => "on", 1 => "off", _ => "not read" }}, " +
            $"{plan.Changes.Count} possible changes.", Id);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = plan.Summary,
            Findings = plan.Findings,
            Changes = plan.Changes,
            Warnings = plan.Warnings,
        };
    }

    /// <summary>
    /// Returns a null reading with an explanatory detail when fsutil could not start or timed out,
    /// without parsing. Otherwise ParseFsutil decides from stdout and the exit code, and its result
    /// may still be null. The detail text always records what happened, for the plan and the log.
    /// </summary>
    private async Task<(TrimReading? Reading, string Detail)> QueryTrimAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        ProcessResult result = await _system
            .RunFsutilAsync(QueryTrim, context, Id, cancellationToken)
            .ConfigureAwait(false);

        if (result.StartFailed)
        {
            return (null, $"fsutil {QueryTrim} could not start " +
                $"(Win32 error {result.StartError?.ToString() ?? "unknown"}).");
        }

        if (result.TimedOut)
        {
            return (null, "fsutil behavior query DisableDeleteNotify did not answer in time.");
        }

        TrimReading? reading = DriveOptimizeRules.ParseFsutil(result.StandardOutput, result.ExitCode);
        // Splitting on newline and trimming each entry drops carriage returns and blank lines. For
        // example, "a\r\n\r\nb" becomes "a | b".
        string output = string.Join(" | ", result.CombinedOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        return (reading, $"fsutil {QueryTrim}, exit {result.ExitCode}: {output}.");
    }

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Only selected changes whose state is a DriveChange count. Distinct removes repeats by
        // DriveChange equality, and the sort runs actions in DriveAction's declared order, then by
        // drive letter.
        List<DriveChange> selected = analysis.Changes
            .Where(c => c.Selected && c.State is DriveChange)
            .Select(c => (DriveChange)c.State!)
            .Distinct()
            .OrderBy(c => c.Action)
            .ThenBy(c => c.Letter)
            .ToList();

        // An empty selection is a success with no undo token, and nothing is read from the system.
        if (selected.Count == 0)
        {
            return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was selected, so nothing was changed." };
        }

        var errors = new List<string>();
        var warnings = new List<string>();
        var done = new List<string>();
        List<string> backups = [];
        // applied counts only confirmed changes. ChangesSkipped is therefore the selected count
        // minus applied, which includes failures, settings that were already on, and changes never
        // reached after cancelling.
        int applied = 0;
        bool cancelled = false;
        bool stoppedWaiting = false;
        bool scheduleOn = false;
        bool trimOn = false;
        // Volumes are read lazily, only when the first retrim or defrag is reached, and the
        // reading is shared by later drive changes.
        IReadOnlyList<DriveVolume>? volumes = null;

        for (int i = 0; i < selected.Count; i++)
        {
            // Cancellation is checked only between changes. A change already under way runs until
            // its call returns.
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            DriveChange change = selected[i];
            // Progress spreads over 5 to 95. For example, with four changes the starts are 5,
            // 27.5, 50 and 72.5.
            double percent = 5 + 90.0 * i / selected.Count;

            switch (change.Action)
            {
                case DriveAction.EnableSchedule:
                {
                    context.Report(Id, "Turning Windows' scheduled optimization back on", percent);
                    // EnableSchedule also returns false when the schedule was already on.
                    // scheduleOn then stays false, so undo never turns off a schedule this run did
                    // not turn on.
                    if (EnableSchedule(context, errors, warnings))
                    {
                        scheduleOn = true;
                        applied++;
                        done.Add("turned Windows' scheduled optimization back on");
                    }
                    break;
                }

                case DriveAction.TrimOn:
                {
                    context.Report(Id, "Turning TRIM back on", percent);
                    (bool turned, string? backup) = await TrimOnAsync(context, errors, warnings, cancellationToken).ConfigureAwait(false);
                    // The backup path is kept only when TRIM was confirmed on, so the token lists
                    // just the backups that belong to an undoable change.
                    if (turned)
                    {
                        trimOn = true;
                        applied++;
                        done.Add("turned TRIM back on");
                        if (backup is not null)
                        {
                            backups.Add(backup);
                        }
                    }
                    break;
                }

                case DriveAction.Retrim:
                case DriveAction.Defrag:
                {
                    // The ??= assignment reads storage once per run. If the read returns null,
                    // volumes stays null and the next retrim or defrag entry tries the read again.
                    volumes ??= await Task.Run(() =>
                    {
                        StorageReading? reading = _system.ReadStorage(context.Logger, Id);
                        return reading is null ? null : DriveOptimizeRules.Map(reading);
                    }, cancellationToken).ConfigureAwait(false);

                    // A change without a letter becomes '\0'. That matches no volume, so the drive
                    // is skipped as unconfirmed.
                    char letter = change.Letter.GetValueOrDefault();
                    string drive = $"{letter}:";
                    // The requested letter is upper-cased before matching, so a lower-case letter
                    // in the change still finds its volume.
                    DriveVolume? volume = volumes?.FirstOrDefault(v => v.Letter == char.ToUpperInvariant(letter));
                    DriveKind want = change.Action == DriveAction.Retrim ? DriveKind.Ssd : DriveKind.Hdd;

                    // The fresh reading must confirm that the drive is the expected kind, internal
                    // and NTFS. A drive that changed or vanished since analysis is skipped, and
                    // the skip counts as an error.
                    if (volume is null || volume.Kind != want || volume.External || !volume.IsNtfs)
                    {
                        string note = $"Drive {drive} was left alone, because Brightfix could not confirm it is " +
                            (want == DriveKind.Ssd ? "an SSD." : "a hard drive.");
                        errors.Add(note);
                        context.Logger.Warning($"Skipped {change.Action} on {drive}: drive kind not confirmed", Id,
                            volume is null ? "not found" : $"{volume.Kind}, external {volume.External}, {volume.FileSystem}");
                        break;
                    }

                    OptimizeMode mode = change.Action == DriveAction.Retrim ? OptimizeMode.ParallelRetrim : OptimizeMode.Defrag;
                    // Retrims go ahead without the confirmation, but a defrag needs the careful
                    // question answered in this context.
                    if (mode == OptimizeMode.Defrag && !ModuleOptions.IsCarefulConfirmed(context))
                    {
                        errors.Add($"Drive {drive} was left alone, because defragmenting needs its careful question answered first.");
                        context.Logger.Warning($"Skipped Defrag on {drive}: careful question not confirmed", Id);
                        break;
                    }

                    context.Report(Id,
                        mode == OptimizeMode.ParallelRetrim
                            ? $"Retrimming drive {drive}"
                            : $"Defragmenting hard drive {drive}. This can take an hour or more.",
                        percent, drive);

                    // The letter passed comes from the re-read volume, not from the change.
                    OptimizeOutcome outcome = await _system.OptimizeAsync(volume.Letter, mode, cancellationToken).ConfigureAwait(false);
                    LogOptimize(context, mode == OptimizeMode.ParallelRetrim ? "Retrimmed" : "Defragmented", drive, mode, outcome);

                    // Stopping the wait sets both flags, so the drive-specific warning replaces
                    // the generic "stopped" warning added after the loop.
                    if (outcome.StoppedWaiting)
                    {
                        cancelled = true;
                        stoppedWaiting = true;
                        warnings.Add(mode == OptimizeMode.Defrag
                            ? $"Brightfix stopped waiting for drive {drive}. Windows may finish defragmenting it in the background, which is safe."
                            : $"Brightfix stopped waiting for drive {drive}. Windows may finish the retrim in the background, which is safe.");
                        break;
                    }

                    if (outcome.Succeeded)
                    {
                        applied++;
                        done.Add(mode == OptimizeMode.ParallelRetrim ? $"retrimmed {drive}" : $"defragmented {drive}");
                    }
                    else
                    {
                        // Reached separates two cases: Windows answered with a return value, which
                        // is described, or the call itself failed, which is logged.
                        errors.Add($"Drive {drive}: {(outcome.Reached ? DriveOptimizeRules.Describe(outcome.ReturnValue) : "Windows could not be asked. The details are in the log.")}");
                    }
                    break;
                }
            }
        }

        context.Report(Id, "Done", 100);

        // The generic warning appears only for a cancellation between changes, never alongside a
        // stopped-waiting warning.
        if (cancelled && !stoppedWaiting)
        {
            warnings.Add("Stopped before the rest. What finished stays done.");
        }

        // A token exists only when the schedule or TRIM was turned on. For example, flags (false,
        // true) produce a payload with ScheduleTurnedOn false and TrimTurnedOn true, and a
        // description naming only TRIM.
        UndoToken? undo = scheduleOn || trimOn
            ? new UndoToken
            {
                ModuleId = Id,
                CreatedUtc = DateTimeOffset.UtcNow,
                Description = $"Put back {Words.List([.. (scheduleOn ? ["scheduled optimization off"] : Array.Empty<string>()), .. (trimOn ? ["TRIM off"] : Array.Empty<string>())], 3)}",
                BackupPaths = backups,
                PayloadJson = JsonSerializer.Serialize(new UndoPayload(scheduleOn, trimOn)),
            }
            : null;

        // Warnings, such as a setting that was already on, do not fail the run. Only entries in
        // errors do.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = done.Count == 0
                ? "Nothing was changed."
                : Words.Sentence("Brightfix " + Words.List(done, 6)),
            ChangesApplied = applied,
            ChangesSkipped = selected.Count - applied,
            Warnings = warnings,
            Errors = errors,
            Undo = undo,
            WasCancelled = cancelled,
        };
    }

    /// <summary>
    /// Turns the schedule on. A re-read follows, and the change is not logged as done
    /// until the reading agrees, so the log says what the computer now reports.
    /// </summary>
    private bool EnableSchedule(ModuleContext context, List<string> errors, List<string> warnings)
    {
        // The first read refuses when the task is missing and skips when it is already on. An
        // unknown Enabled value of null still goes on to the set call.
        OptimizeSchedule before = _system.ReadSchedule();
        if (!before.Found)
        {
            errors.Add("Windows' optimization task could not be found, so nothing was changed.");
            return false;
        }

        // Returning false here, with a warning instead of an error, keeps the run successful but
        // creates no undo for this setting.
        if (before.Enabled == true)
        {
            warnings.Add("Windows' scheduled optimization was already on.");
            return false;
        }

        string? error = _system.SetScheduleEnabled(true);
        OptimizeSchedule after = _system.ReadSchedule();
        // Success needs both no error from the set call and a re-read that reports Enabled true.
        bool agreed = error is null && after.Enabled == true;

        // The log's result code is 0 when the re-read agrees and 1 otherwise.
        context.Logger.Action(
            "Turned Windows' scheduled optimization back on", Id,
            @"Task Scheduler \Microsoft\Windows\Defrag\ScheduledDefrag Enabled = true",
            agreed ? "enabled" : "not enabled: " + (error ?? "still reads off"),
            agreed ? 0 : 1);

        if (!agreed)
        {
            errors.Add("Windows did not turn the scheduled optimization back on. The details are in the log.");
        }

        return agreed;
    }

    /// <summary>
    /// Turns TRIM back on: backs up HKLM\SYSTEM\CurrentControlSet\Control\FileSystem
    /// first (fsutil is about to write a value in it), runs fsutil, re-reads.
    /// Nothing is logged as done until the reading confirms it.
    /// </summary>
    private async Task<(bool Done, string? BackupPath)> TrimOnAsync(
        ModuleContext context, List<string> errors, List<string> warnings, CancellationToken cancellationToken)
    {
        (TrimReading? before, string detail) = await QueryTrimAsync(context, cancellationToken).ConfigureAwait(false);

        // Ntfs 0 means TRIM is already on, so there is nothing to do and nothing to undo.
        if (before is { Ntfs: 0 })
        {
            warnings.Add("TRIM was already on.");
            return (false, null);
        }

        // Any reading other than Ntfs 1, including no reading at all, stops the change, since the
        // current state is not known.
        if (before is not { Ntfs: 1 })
        {
            errors.Add("Brightfix could not read the TRIM setting just now, so it changed nothing.");
            context.Logger.Warning("TRIM not changed: setting could not be read", Id, detail);
            return (false, null);
        }

        // A missing restore point is only logged. The change still proceeds, protected by the
        // registry backup below.
        if (!context.RestorePointCreated)
        {
            context.Logger.Warning("No restore point was made for this run before turning TRIM on", Id);
        }

        // A failed backup blocks the change completely, and fsutil is never run.
        RegistryBackupResult backup = await _system.BackupFileSystemKeyAsync(context, Id, cancellationToken).ConfigureAwait(false);
        if (!backup.Succeeded)
        {
            errors.Add("TRIM was not changed, because Windows' file system settings could not be backed up first.");
            context.Logger.Warning("TRIM not changed: FileSystem key backup failed", Id, backup.Error);
            return (false, null);
        }

        context.Logger.Info(@"Backed up HKLM\SYSTEM\CurrentControlSet\Control\FileSystem to " + backup.BackupPath, Id);

        // The fsutil exit code is not judged on its own. Agreement rests on the fresh query
        // reporting Ntfs 0.
        ProcessResult result = await _system.RunFsutilAsync(TrimOnArgs, context, Id, cancellationToken).ConfigureAwait(false);
        (TrimReading? after, _) = await QueryTrimAsync(context, cancellationToken).ConfigureAwait(false);
        bool agreed = !result.StartFailed && after?.Ntfs == 0;

        // The logged code is the Win32 start error when fsutil could not start, and otherwise its
        // exit code.
        context.Logger.Action(
            "Turned TRIM back on for NTFS", Id,
            $"{WindowsDriveOptimizeSystem.Fsutil} behavior set disabledeletenotify 0",
            agreed ? "NTFS DisableDeleteNotify = 0" : "not confirmed: " + Flatten(result),
            result.StartFailed ? result.StartError : result.ExitCode);

        if (!agreed)
        {
            errors.Add("Windows did not turn TRIM back on. The details are in the log.");
        }

        // The backup path is returned even when the re-read disagrees. The caller keeps it only
        // when Done is true.
        return (agreed, backup.BackupPath);
    }

    /// <summary>
    /// Blank or malformed JSON gives null instead of throwing. A JSON null literal also
    /// deserializes to null.
    /// </summary>
    internal static UndoPayload? ReadPayload(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<UndoPayload>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        UndoPayload? payload = ReadPayload(token.PayloadJson);
        // A token whose payload is missing, unreadable, or has both flags false is blocked,
        // because it names nothing to turn off.
        if (payload is not { } || (!payload.ScheduleTurnedOn && !payload.TrimTurnedOn))
        {
            return ExecutionResult.Blocked(Id,
                "This undo record does not say what to put back. Retrimming and defragmenting have nothing to undo.");
        }

        var errors = new List<string>();
        var done = new List<string>();

        // TRIM is undone before the schedule. fsutil sets the value to 1 without first checking
        // the current state.
        if (payload.TrimTurnedOn)
        {
            cancellationToken.ThrowIfCancellationRequested();
            context.Report(Id, "Turning TRIM off again", 30);

            // The file system key is backed up again, because fsutil is about to
            // write a value in it.
            RegistryBackupResult backup = await _system.BackupFileSystemKeyAsync(context, Id, cancellationToken).ConfigureAwait(false);
            // A failed backup leaves TRIM on and records an error, but the schedule undo below
            // still runs.
            if (!backup.Succeeded)
            {
                errors.Add("TRIM was left on, because Windows' file system settings could not be backed up first.");
                context.Logger.Warning("TRIM undo not done: FileSystem key backup failed", Id, backup.Error);
            }
            else
            {
                ProcessResult result = await _system.RunFsutilAsync(TrimOffArgs, context, Id, cancellationToken).ConfigureAwait(false);
                (TrimReading? after, _) = await QueryTrimAsync(context, cancellationToken).ConfigureAwait(false);
                // The undo counts only when fsutil started and the re-query reports Ntfs 1.
                bool agreed = !result.StartFailed && after?.Ntfs == 1;

                context.Logger.Action(
                    "Turned TRIM off again (undo)", Id,
                    $"{WindowsDriveOptimizeSystem.Fsutil} behavior set disabledeletenotify 1",
                    agreed ? "NTFS DisableDeleteNotify = 1" : "not confirmed: " + Flatten(result),
                    result.StartFailed ? result.StartError : result.ExitCode);

                if (agreed)
                {
                    done.Add("TRIM is off again");
                }
                else
                {
                    errors.Add("Windows did not turn TRIM off again. The details are in the log.");
                }
            }
        }

        // The schedule is set off without a prior read. Success needs no error and a re-read of
        // Enabled false.
        if (payload.ScheduleTurnedOn)
        {
            cancellationToken.ThrowIfCancellationRequested();
            context.Report(Id, "Turning the scheduled optimization off again", 70);

            string? error = _system.SetScheduleEnabled(false);
            OptimizeSchedule after = _system.ReadSchedule();
            bool agreed = error is null && after.Enabled == false;

            context.Logger.Action(
                "Turned Windows' scheduled optimization off again (undo)", Id,
                @"Task Scheduler \Microsoft\Windows\Defrag\ScheduledDefrag Enabled = false",
                agreed ? "disabled" : "not disabled: " + (error ?? "still reads on"),
                agreed ? 0 : 1);

            if (agreed)
            {
                done.Add("scheduled optimization is off again");
            }
            else
            {
                errors.Add("Windows did not turn the scheduled optimization off again. The details are in the log.");
            }
        }

        context.Report(Id, "Done", 100);

        // ChangesApplied counts the settings confirmed off. The result carries no new undo token.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = done.Count == 0
                ? "Nothing was put back."
                : Words.Sentence("Put back the way it was: " + Words.List(done, 3)),
            ChangesApplied = done.Count,
            Errors = errors,
        };
    }

    /// <summary>
    /// An unreached analysis logs a warning with the error. Otherwise the action records the
    /// description, the recommendation and the fragmentation percentage, writing "not given" for
    /// null values.
    /// </summary>
    private void LogAnalysis(ModuleContext context, string drive, FragmentationOutcome outcome)
    {
        string operation = $"Win32_Volume.DefragAnalysis on {drive}";
        if (!outcome.Reached)
        {
            context.Logger.Warning($"{operation} could not be called", Id, outcome.Error);
            return;
        }

        context.Logger.Action(
            $"Analyzed drive {drive}", Id, operation,
            $"{DriveOptimizeRules.DescribeAnalysisForLog(outcome.ReturnValue)}; " +
            $"DefragRecommended {outcome.Recommended?.ToString() ?? "not given"}; " +
            $"FilePercentFragmentation {outcome.FilesFragmented?.ToString() ?? "not given"}",
            outcome.ReturnValue is { } ? (int)outcome.ReturnValue.Value : null);
    }

    private void LogOptimize(
        ModuleContext context, string verb, string drive, OptimizeMode mode, OptimizeOutcome outcome)
    {
        // The mode's enum name forms the switch in the logged operation, for example "-Defrag" or
        // "-ParallelRetrim".
        string operation = $"MSFT_Volume.Optimize -{mode} on {drive}";
        // Stopped waiting is checked before Reached, so a stop the person chose is logged as an
        // action, not as a warning about an unreached call.
        if (outcome.StoppedWaiting)
        {
            context.Logger.Action($"Stopped waiting for {operation}", Id, operation,
                "stopped by the person; Windows may finish the drive in the background");
            return;
        }

        if (!outcome.Reached)
        {
            context.Logger.Warning($"{operation} could not be called", Id, outcome.Error);
            return;
        }

        context.Logger.Action(
            $"{verb} drive {drive}", Id, operation,
            DriveOptimizeRules.DescribeForLog(outcome.ReturnValue) +
                (string.IsNullOrWhiteSpace(outcome.ExtendedStatus) ? string.Empty : "; ExtendedStatus: " + outcome.ExtendedStatus),
            outcome.ReturnValue is { } ? (int)outcome.ReturnValue.Value : null);
    }

    /// <summary>
    /// Produces the log text for a failed or disputed fsutil run. For example, exit 1 with output
    /// lines "x" and "y" becomes "exit 1, x | y".
    /// </summary>
    private static string Flatten(ProcessResult result)
    {
        return result.StartFailed
            ? $"could not start, Win32 error {result.StartError?.ToString() ?? "unknown"}"
            : $"exit {result.ExitCode}, " + string.Join(" | ", result.CombinedOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Saved with the undo token: which of the two settings this run turned on,
    /// so undo turns off only those.
    /// </summary>
    internal sealed record UndoPayload(bool ScheduleTurnedOn, bool TrimTurnedOn);
}
