using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Text.Json;

namespace LanviVan.Core.Modules;

/// <summary>
/// Books the next restart to check the main drive for errors.
///
/// This does not fix anything. Windows checks the volume while it starts, on a
/// screen earlier than Windows itself, and transient faults clear by themselves.
/// The value in running it is getting files off a machine that is starting to
/// fail before that failure happens on its own.
/// </summary>
/// <remarks>
/// Every command and call it depends on is wrapped in a type, because none of
/// it can be exercised anywhere near safely. Tests drive a fake.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class DiskCheckModule : IToolModule
{
    private readonly Func<RestartState> _restartState;
    private readonly IDiskCheckSystem _system;

    private const string SessionManagerKey =
        @"SYSTEM\CurrentControlSet\Control\Session Manager";

    public DiskCheckModule()
        : this(ServicingState.Read)
    {
    }

    internal DiskCheckModule(Func<RestartState> restartState)
        : this(restartState, new WindowsDiskCheckSystem())
    {
    }

    internal DiskCheckModule(Func<RestartState> restartState, IDiskCheckSystem system)
    {
        _restartState = restartState;
        _system = system;
    }

    /// <summary>How a booking was put in place, kept beside its undo so cancelling can match it.</summary>
    internal enum BookingMethod { Chkdsk, Win32Volume, StorageVolume }

    /// <summary>What a booking was measured by, kept beside its undo for the same reason.</summary>
    internal enum BookingEvidence { None, BootExecute, DirtyBit, WindowsSaidSo }

    public string Id => "repair-disk-check";
    public string Name => "Schedule a Disk Check";

    public ToolCategory Category => ToolCategory.Repair;
    public string Description =>
        "Books Windows to check the main drive for errors the next time the computer " +
        "starts. Use it when files go missing or the computer freezes for no clear " +
        "reason. The check happens during a restart and can take a while.";

    public RiskLevel RiskLevel => RiskLevel.High;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => true;

    public bool IsAvailable(out string? unavailableReason)
    {
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Scheduling a disk check needs to run as administrator.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    // -------------------------------------------------------------------------
    //  Registry helpers, internal so the tests can drive them directly
    // -------------------------------------------------------------------------

    /// <summary>
    /// Reads the drive letters excluded from the startup check by the legacy
    /// boot-time setting, which is how a checked "dirty" drive gets skipped by
    /// Windows because something once asked to be.
    /// </summary>
    /// <remarks>
    /// Value shape, written by chkntfs /x:
    /// "autocheck autochk /k:D /k:C *" - tokens separated by spaces, each
    /// exclusion written /k:DRIVE. A drive with no such token is not excluded.
    /// </remarks>
    internal static IReadOnlySet<string> ReadExclusions(IEnumerable<string>? bootExecute)
    {
        // Case is ignored, so "c" and "C" count as one drive. A null value gives an empty set
        // rather than failing.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (bootExecute is null)
            return set;

        foreach (var entry in bootExecute)
        {
            if (string.IsNullOrWhiteSpace(entry))
                continue;

            foreach (var token in entry.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!token.StartsWith("/k:", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Drops the "/k:" prefix and a trailing colon, then keeps one character. Example:
                // "/k:D:" gives "D", "/k:dd" gives "d". A token that is only "/k:" adds nothing.
                var letter = token[3..].Trim().TrimEnd(':');
                if (letter.Length > 0)
                    set.Add(letter[..1]);
            }
        }

        return set;
    }

    /// <summary>
    /// Reads the drive letters a check has been booked for.
    /// </summary>
    internal static IReadOnlySet<string> ReadScheduled(IEnumerable<string>? bootExecute)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (bootExecute is null)
            return set;

        foreach (var entry in bootExecute)
        {
            if (string.IsNullOrWhiteSpace(entry))
                continue;

            foreach (var token in entry.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The NT device prefix is matched case-sensitively, unlike the exclusion prefix.
                // Example: "\??\C:" gives "C". The bare "*" token and "autocheck" never match.
                if (!token.StartsWith(@"\??\", StringComparison.Ordinal))
                    continue;

                var letter = token[4..].Trim().TrimEnd(':');
                if (letter.Length > 0)
                    set.Add(letter[..1]);
            }
        }

        return set;
    }

    /// <summary>
    /// Reads the current BootExecute value, or null when it cannot be read.
    /// </summary>
    internal static string[]? CurrentBootExecute()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(SessionManagerKey);
            // Only a multi-string value is used. A value of any other registry type reads as null,
            // the same as a missing key.
            return key?.GetValue("BootExecute") as string[];
        }
        catch
        {
            return null;
        }
    }

    private IReadOnlySet<string> CurrentExclusions() => ReadExclusions(_system.BootExecute());

    private IReadOnlySet<string> CurrentScheduled() => ReadScheduled(_system.BootExecute());

    // -------------------------------------------------------------------------
    //  Dirty bit, exposed so the tests can cover the parsing too
    // -------------------------------------------------------------------------

    /// <summary>Reads "fsutil dirty query" output, null when it cannot be read.</summary>
    internal static bool? ReadDirtyFlag(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return null;

        // "NOT Dirty" is tested before "is Dirty" on purpose. A line such as "Volume - C: is NOT
        // Dirty" contains both phrases, so testing the other way round would report a clean drive
        // as flagged.
        if (output.Contains("NOT Dirty", StringComparison.OrdinalIgnoreCase))
            return false;

        if (output.Contains("is Dirty", StringComparison.OrdinalIgnoreCase))
            return true;

        // Output that matches neither phrase, such as an error message, gives null. It never gives
        // false.
        return null;
    }

    /// <summary>
    /// The root of the Windows folder with its backslash removed, so the result reads like "C:".
    /// "C:" is the fallback only when no root can be found.
    /// </summary>
    private static string SystemDrive =>
        Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?
            .TrimEnd('\\') ?? "C:";

    private static string Fsutil =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "fsutil.exe");

    internal static string Chkdsk =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "chkdsk.exe");

    internal static string Chkntfs =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "chkntfs.exe");

    private async Task<bool?> IsDirtyAsync(string drive, ModuleContext context, CancellationToken cancellationToken)
    {
        var result = await ProcessRunner.RunAsync(
            Fsutil, $"dirty query {drive}",
            context.Logger, Id, TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);

        return ReadDirtyFlag(result.CombinedOutput);
    }

    /// <summary>
    /// What to say when a tool could not start. The two causes that come up are a
    /// restart that is still pending, which leaves the servicing databases in use
    /// so nothing will start against them, and security software that guards disk
    /// tools, which refuses with access denied (Win32 error 5) while everything
    /// else appears to work.
    /// </summary>
    internal static string DescribeStartFailure(string what, int? win32Error, bool restartPending)
    {
        var head = $"Windows would not let the {what} start, so nothing was changed.";

        if (restartPending)
            return head + " Windows is waiting for a restart to finish updating, which is the likely reason. Restart first, then run this again.";

        if (win32Error == 5)
            return head + " Access was refused. Security software that guards disk tools is a common cause: check whether yours has blocked chkdsk or chkntfs. Restarting and trying again is also worth a go.";

        return head + " The details are in the log.";
    }

    // -------------------------------------------------------------------------
    //  Analyze
    // -------------------------------------------------------------------------

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // The gate runs first so a pending restart blocks the analysis before any process is
        // started or anything is read.
        var blocked = ServicingState.Gate(Id, _restartState());
        if (blocked is not null)
        {
            context.Logger.Info("Windows is waiting for a restart, so a disk check is not offered.", Id);
            return blocked;
        }

        var drive = SystemDrive;
        // Every later check compares the drive by its first character alone, so "C:" is looked up
        // as "C".
        var letter = drive[..1];

        var findings = new List<Finding>();
        var warnings = new List<string>();

        context.Report(Id, $"Looking at drive {drive}", 25);

        DriveInfo info;
        try
        {
            info = new DriveInfo(drive);
        }
        catch (Exception e)
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = "The main drive could not be read.",
                BlockedReason = e.Message
            };
        }

        // A drive that is not ready has no readable format. "Unknown" then fails the NTFS test
        // below, so the analysis stops there.
        var format = info.IsReady ? info.DriveFormat : "Unknown";

        findings.Add(new Finding
        {
            Group = "Main drive",
            Label = "Drive",
            Value = $"{drive} ({format})",
            Severity = FindingSeverity.Info,
            Detail = info.IsReady ? $"{ByteSize.Format(info.AvailableFreeSpace)} free" : "Not ready"
        });

        // The booking methods here work only on NTFS. Any other format ends the analysis with
        // findings but no change to apply.
        if (!format.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = $"Drive {drive} is {format}, and this check only works on NTFS.",
                Findings = findings,
                BlockedReason = $"This tool only schedules a check on an NTFS drive. {drive} is {format}."
            };
        }

        context.Report(Id, "Checking whether one is already booked", 55);

        // The dirty flag can come back null when fsutil output is unreadable. Only a definite true
        // adds the fault finding.
        var dirty = await IsDirtyAsync(drive, context, cancellationToken).ConfigureAwait(false);
        var excluded = CurrentExclusions().Contains(letter);
        var scheduled = CurrentScheduled().Contains(letter);

        findings.Add(new Finding
        {
            Group = "Main drive",
            Label = "Check already booked",
            Value = scheduled ? "Yes" : "No",
            Severity = scheduled ? FindingSeverity.Warning : FindingSeverity.Info,
            Detail = @"BootExecute under SYSTEM\CurrentControlSet\Control\Session Manager"
        });

        // A set dirty flag means Windows will check the drive at the next
        // restart on its own, whether or not a check is booked here.
        if (dirty == true)
        {
            findings.Add(new Finding
            {
                Group = "Main drive",
                Label = "Windows has flagged a fault",
                Value = "Yes",
                Severity = FindingSeverity.Problem,
                Detail = $"fsutil dirty query {drive}. Windows will check this drive at the next restart whether or not one is booked here."
            });
        }

        if (excluded)
        {
            findings.Add(new Finding
            {
                Group = "Main drive",
                Label = "Skipped at startup",
                Value = "Yes",
                Severity = FindingSeverity.Warning,
                Detail = $"BootExecute carries /k:{letter}, so Windows skips this drive at startup"
            });

            warnings.Add(
                $"Drive {drive} is set to be skipped at startup, so a booked check will not actually run. Someone cancelled one before. Run chkntfs /d in an administrator command prompt to put that back to normal.");
        }

        context.Report(Id, "Done", 100);

        // When a check is already booked, no change is offered, so running this a second time
        // cannot book twice.
        if (scheduled)
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = $"A check of {drive} is already booked for the next restart.",
                Findings = findings,
                Warnings = warnings
            };
        }

        var changes = new List<PlannedChange>
        {
            new()
            {
                Kind = ChangeKind.ProcessCommand,
                Description =
                    $"Check drive {drive} for errors the next time this computer starts. " +
                    "The check runs before Windows loads, so the computer is unusable while " +
                    "it works. On a large or slow drive that can be an hour or more. Nothing " +
                    "happens until the next restart, and this can be cancelled.",
                Target =
                    $"chkdsk {drive} /f, scheduled for next boot. If chkdsk cannot start: " +
                    $"Win32_Volume.Chkdsk, then MSFT_Volume.Repair -OfflineScanAndFix, on {drive}",
                BytesReclaimed = 0,
                IsReversible = true,
                Selected = false,
                State = new DiskCheckTarget(drive)
            }
        };

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = $"No check is booked for {drive}.",
            Findings = findings,
            Warnings = warnings,
            Changes = changes
        };
    }

    // -------------------------------------------------------------------------
    //  Execute
    // -------------------------------------------------------------------------

    internal sealed record DiskCheckTarget(string Drive);

    /// <summary>Works out what, if anything, shows that a check got booked.</summary>
    internal static BookingEvidence AssessBooking(
        bool? inBootExecute, bool? dirtyBefore, bool? dirtyAfter, bool methodSaysScheduled)
    {
        // A boot-time entry is the strongest proof, so it wins over every other signal.
        if (inBootExecute == true) return BookingEvidence.BootExecute;

        // The flag going from clear to set shows a booking even where the
        // boot-time entry cannot be seen.
        if (dirtyAfter == true && dirtyBefore == false) return BookingEvidence.DirtyBit;

        // A drive that already carried the flag counts when the method also
        // says the check was booked.
        if (dirtyAfter == true && methodSaysScheduled) return BookingEvidence.DirtyBit;

        // Nothing could be read, so only Windows' own answer is left.
        if (methodSaysScheduled && inBootExecute is null && dirtyAfter is null) return BookingEvidence.WindowsSaidSo;

        // An unknown "before" with a set "after" and no yes from the method gives None. A flag
        // that may have been set before cannot be counted on its own.
        return BookingEvidence.None;
    }

    /// <summary>
    /// What to say when chkdsk could not start and neither WMI route booked a
    /// check either.
    /// </summary>
    internal static string DescribeNothingBooked(
        int? chkdskStartError, bool restartPending, bool alreadyFlagged = false)
    {
        var head = "Windows would not let the disk check start, and the other ways Brightfix tried did not book one either. Nothing was changed.";

        if (alreadyFlagged)
            head += " Windows has already flagged this drive, though, so it will check it at the next restart anyway.";

        if (restartPending)
            return head + " Windows is waiting for a restart to finish updating, which may be why. Restart first, then run this again.";

        return head + (chkdskStartError == 5
            ? " Access was refused. Security software that guards disk tools is a common cause: check whether yours is blocking chkdsk, then try again."
            : " Security software that guards disk tools can cause this. The details are in the log.");
    }

    internal static string DescribeBooked(string drive, BookingMethod method) =>
        method == BookingMethod.Chkdsk
            ? $"Booked a check of drive {drive} for the next restart."
            : $"Booked a check of drive {drive} for the next restart. Windows would not let chkdsk start, so Brightfix booked the same check through Windows' disk management instead.";

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Only a selected change carrying a DiskCheckTarget counts. Anything else is treated as
        // nothing chosen, which still ends in success.
        var target = analysis.Changes
            .FirstOrDefault(c => c.Selected && c.State is DiskCheckTarget)?.State as DiskCheckTarget;

        if (target is null)
            return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was selected, so nothing was changed." };

        // The gate rechecks at execute so a restart that became pending between
        // analyze and here is caught too.
        var blocked = ServicingState.GateExecution(Id, _restartState());
        if (blocked is not null)
        {
            context.Logger.Info("Windows is waiting for a restart, so no disk check was booked.", Id);
            return blocked;
        }

        var warnings = new List<string>();
        var errors = new List<string>();
        // The drive comes from the analysis, so execution books the same drive that was shown to
        // the user.
        var letter = target.Drive[..1];

        context.Report(Id, $"Booking a check of {target.Drive}", 30);

        // chkdsk first. When it cannot start, the check is booked through WMI
        // instead.
        BookingMethod method;
        BookingEvidence evidence;

        var result = await _system.RunChkdskAsync(target.Drive, context, Id, cancellationToken).ConfigureAwait(false);

        // A timeout ends the run with no undo token, because it is unknown whether anything was
        // booked.
        if (result.TimedOut)
        {
            errors.Add("Windows did not answer within ten minutes, so nothing was booked.");
            return Finish(false, null, warnings, errors);
        }

        // Only a failure to start leads to the WMI routes. If chkdsk ran but left no entry, that
        // is reported as a failure and no other route is tried.
        if (result.StartFailed)
        {
            context.Logger.Warning(
                "chkdsk could not be started, so the check will be booked through WMI instead",
                Id, $"Win32 error {result.StartError?.ToString() ?? "unknown"}: {result.StandardError}");

            // The flag is read before any WMI call, because AssessBooking needs the before and
            // after values to spot the flag changing.
            var dirtyBefore = _system.DirtyBit(target.Drive);

            var outcome = await BookWithoutChkdskAsync(
                target.Drive, dirtyBefore, context, cancellationToken).ConfigureAwait(false);

            if (outcome is null)
            {
                errors.Add(DescribeNothingBooked(
                    result.StartError, _restartState().RestartPending, dirtyBefore == true));
                return Finish(false, null, warnings, errors, "Nothing was booked.");
            }

            (method, evidence) = outcome.Value;
        }
        else
        {
            context.Report(Id, "Checking it took", 70);

            // The chkdsk exit code is not trusted. Success is decided by whether the drive's entry
            // now appears in BootExecute.
            if (!CurrentScheduled().Contains(letter))
            {
                errors.Add("Windows did not book the check. Nothing was changed. The full output from chkdsk is in the log.");
                context.Logger.Warning(
                    "chkdsk did not add a boot-time entry", Id,
                    $"exit {result.ExitCode}: {result.CombinedOutput}");
                return Finish(false, null, warnings, errors);
            }

            context.Logger.Action(
                "Booked a disk check for the next restart", Id,
                $"chkdsk {target.Drive} /f", "volume marked", result.ExitCode);

            method = BookingMethod.Chkdsk;
            evidence = BookingEvidence.BootExecute;
        }

        // This is checked after either path. An existing /k: exclusion makes any booking a no-op
        // at boot, but the booking is still reported as made.
        if (CurrentExclusions().Contains(letter))
        {
            warnings.Add(
                $"The check is booked, but drive {target.Drive} is currently set to be skipped at startup, so it will not actually run. " +
                "Run chkntfs /d in an administrator command prompt to clear that, then restart.");
        }

        if (evidence == BookingEvidence.WindowsSaidSo)
            warnings.Add("Windows said the check is booked, but Brightfix could not read the startup settings to confirm it.");

        // Said from what was actually used, not promised up front, and recorded
        // with the method so cancelling can match it.
        var undo = new UndoToken
        {
            ModuleId = Id,
            CreatedUtc = DateTimeOffset.UtcNow,
            Description = $"Cancel the disk check booked for {target.Drive}",
            PayloadJson = JsonSerializer.Serialize(new UndoPayload(
                target.Drive, method.ToString(), evidence.ToString()))
        };

        context.Report(Id, "Done", 100);

        warnings.Add("Nothing happens until you restart. Save your work before you do.");

        return Finish(true, undo, warnings, errors, DescribeBooked(target.Drive, method));
    }

    /// <summary>
    /// Books the check through Win32_Volume.Chkdsk, then through
    /// MSFT_Volume.Repair. Returns how and with what measurement, or null when
    /// nothing was booked.
    /// </summary>
    /// <remarks>
    /// Backs up the Session Manager key first, and a machine whose backup cannot
    /// be taken is not changed at all.
    /// </remarks>
    private async Task<(BookingMethod Method, BookingEvidence Evidence)?> BookWithoutChkdskAsync(
        string drive, bool? dirtyBefore, ModuleContext context, CancellationToken cancellationToken)
    {
        var letter = drive[..1];

        // If the backup fails, both WMI routes are skipped, so BootExecute is never changed
        // without a copy to restore from.
        if (!await _system.BackupSessionManagerAsync(context, Id, cancellationToken).ConfigureAwait(false))
        {
            context.Logger.Warning(
                "The Session Manager key could not be backed up, so no other way of booking was tried", Id);
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Booking it through Windows' disk management", 55);

        var wmi = await Task.Run(
            () => _system.ScheduleChkdskViaWmi(drive), cancellationToken).ConfigureAwait(false);

        // Return value 1 from Win32_Volume.Chkdsk is counted as "scheduled". A call that could not
        // reach WMI gives no evidence at all.
        var checkEvidence = wmi.Reached
            ? AssessBooking(ReadScheduledOrNull(letter), dirtyBefore, _system.DirtyBit(drive), wmi.ReturnValue == 1)
            : BookingEvidence.None;

        LogWmiAttempt(context, "Win32_Volume.Chkdsk",
            $"Win32_Volume.Chkdsk FixErrors OkToRunAtBootUp on {drive}", wmi,
            VolumeCheck.DescribeChkdskReturn(wmi.ReturnValue), checkEvidence);

        if (checkEvidence != BookingEvidence.None)
            return (BookingMethod.Win32Volume, checkEvidence);

        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Trying the storage management interface", 65);

        var alt = await Task.Run(
            () => _system.OfflineScanAndFixViaWmi(drive), cancellationToken).ConfigureAwait(false);

        var altEvidence = alt.Reached
            ? AssessBooking(ReadScheduledOrNull(letter), dirtyBefore, _system.DirtyBit(drive), methodSaysScheduled: false)
            : BookingEvidence.None;

        LogWmiAttempt(context, "MSFT_Volume.Repair",
            $"MSFT_Volume.Repair OfflineScanAndFix on {drive}", alt,
            $"{VolumeCheck.DescribeRepairReturn(alt.ReturnValue)}, output {VolumeCheck.DescribeRepairOutput(alt.Output)}",
            altEvidence);

        return altEvidence == BookingEvidence.None ? null : (BookingMethod.StorageVolume, altEvidence);
    }

    /// <summary>
    /// Whether a check is booked for the drive in BootExecute, read fresh. Null
    /// when the value could not be read.
    /// </summary>
    private bool? ReadScheduledOrNull(string letter)
    {
        var bootExecute = _system.BootExecute();
        // Null means BootExecute could not be read. An empty value gives false, not null, which
        // lets AssessBooking tell "not booked" from "unknown".
        return bootExecute is null ? null : ReadScheduled(bootExecute).Contains(letter);
    }

    private void LogWmiAttempt(
        ModuleContext context, string what, string command, CimCall call, string answer,
        BookingEvidence evidence)
    {
        if (!call.Reached)
        {
            context.Logger.Warning($"{what} could not be called", Id, call.Error);
            return;
        }

        if (evidence == BookingEvidence.None)
        {
            // Says nothing was booked, rather than logging a negative as though it
            // were something that happened.
            context.Logger.Warning($"{what} did not book a check", Id, $"returned {answer}");
            return;
        }

        context.Logger.Action(
            $"Booked a disk check for the next restart through {what}", Id,
            command, $"returned {answer}; booking seen as {evidence}", (int?)call.ReturnValue);
    }

    private ExecutionResult Finish(
        bool succeeded, UndoToken? undo, List<string> warnings, List<string> errors,
        string? summary = null) =>
        new()
        {
            ModuleId = Id,
            Succeeded = succeeded,
            Summary = summary ?? (succeeded ? "Done." : "Nothing was booked."),
            ChangesApplied = succeeded ? 1 : 0,
            ChangesSkipped = succeeded ? 0 : 1,
            Warnings = warnings,
            Errors = errors,
            Undo = undo
        };

    // -------------------------------------------------------------------------
    //  Undo
    // -------------------------------------------------------------------------

    internal sealed record UndoPayload(
        string Drive, string? Method = null, string? Evidence = null);

    /// <summary>
    /// Reads the undo token, falling back to the system drive and a chkdsk
    /// booking when the token does not say otherwise.
    /// </summary>
    internal static (string Drive, BookingMethod Method, BookingEvidence Evidence) ReadUndoPayload(
        string? json, string fallbackDrive)
    {
        // An empty or unreadable token, or one with bad fields, falls back to a chkdsk booking
        // seen in BootExecute on the fallback drive. Each field falls back on its own, so one bad
        // field keeps the others.
        var drive = fallbackDrive;
        var method = BookingMethod.Chkdsk;
        var evidence = BookingEvidence.BootExecute;

        if (string.IsNullOrWhiteSpace(json))
            return (drive, method, evidence);

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The drive is taken only when VolumeCheck.IsDriveLetter accepts it, so the "[..1]"
            // slice on it later works on a value that passed that check.
            if (root.TryGetProperty("Drive", out var d) && d.ValueKind == JsonValueKind.String &&
                VolumeCheck.IsDriveLetter(d.GetString()))
            {
                drive = d.GetString()!;
            }

            if (root.TryGetProperty("Method", out var m) && m.ValueKind == JsonValueKind.String &&
                Enum.TryParse<BookingMethod>(m.GetString(), out var parsed))
            {
                method = parsed;
            }

            if (root.TryGetProperty("Evidence", out var e) && e.ValueKind == JsonValueKind.String &&
                Enum.TryParse<BookingEvidence>(e.GetString(), out var ev))
            {
                evidence = ev;
            }
        }
        catch (JsonException)
        {
        }

        return (drive, method, evidence);
    }

    /// <summary>
    /// Whether the booking will no longer run: the drive is excluded from the
    /// startup check, or a booking seen in BootExecute is gone from it.
    /// </summary>
    internal static bool IsCancelled(
        BookingEvidence evidence, bool excluded, bool stillInBootExecute) =>
        excluded || (evidence == BookingEvidence.BootExecute && !stillInBootExecute);

    public async Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        var (drive, method, evidence) = ReadUndoPayload(token.PayloadJson, SystemDrive);
        var letter = drive[..1];

        context.Report(Id, $"Cancelling the check of {drive}", 40);

        // Cancelling adds an exclusion with chkntfs /x. It does not remove the boot-time entry.
        var result = await _system.RunChkntfsExcludeAsync(drive, context, Id, cancellationToken).ConfigureAwait(false);

        var how = $"chkntfs /x {drive}";
        CimCall? wmi = null;

        // When chkntfs cannot start, the Session Manager key is backed up and
        // the drive is excluded through Win32_Volume instead, keeping any drives
        // already excluded.
        if (result.StartFailed)
        {
            context.Logger.Warning(
                "chkntfs could not be started, so the drive will be excluded through WMI instead",
                Id, $"Win32 error {result.StartError?.ToString() ?? "unknown"}: {result.StandardError}");

            if (await _system.BackupSessionManagerAsync(context, Id, cancellationToken).ConfigureAwait(false))
            {
                // The WMI call replaces the whole exclusion list, so the drives already excluded
                // are read and sent again along with this one. Example: existing D plus target C
                // gives ["D:", "C:"].
                var drives = CurrentExclusions()
                    .Select(l => $"{l.ToUpperInvariant()}:")
                    .Append($"{letter.ToUpperInvariant()}:")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                wmi = await Task.Run(
                    () => _system.ExcludeFromAutoChkViaWmi(drives), cancellationToken).ConfigureAwait(false);

                how = $"Win32_Volume.ExcludeFromAutoChk {string.Join(" ", drives)}";

                if (!wmi.Reached)
                    context.Logger.Warning("Win32_Volume.ExcludeFromAutoChk could not be called", Id, wmi.Error);
            }
            else
            {
                context.Logger.Warning(
                    "The Session Manager key could not be backed up, so WMI was not used to cancel", Id);
            }
        }

        var excluded = CurrentExclusions().Contains(letter);
        var stillScheduled = CurrentScheduled().Contains(letter);

        // Whether the cancellation actually worked is what decides what is said,
        // so it is worked out once and used for both, rather than the log carrying
        // the reasons that the result summary then denies. The log is the record
        // that holds up when somebody goes looking for why a check they cancelled
        // still ran.
        var cancelled = IsCancelled(evidence, excluded, stillScheduled);

        // This counts as accepted but unconfirmed only when WMI returned 0 and BootExecute could
        // not be read at all. A readable value that still shows no exclusion counts as a failure.
        var acceptedUnconfirmed = !cancelled && wmi?.Reached == true && wmi.ReturnValue == 0 &&
                   _system.BootExecute() is null;

        context.Report(Id, "Done", 100);

        if (!cancelled && !acceptedUnconfirmed)
        {
            context.Logger.Warning(
                "The disk check could not be cancelled", Id,
                wmi is null
                    ? $"chkntfs exit {result.ExitCode}: {result.CombinedOutput}"
                    : $"chkntfs could not start; ExcludeFromAutoChk returned {VolumeCheck.DescribeExcludeReturn(wmi.ReturnValue)} {wmi.Error}");

            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = false,
                Summary = $"The check of {drive} could not be cancelled. It will still run at the next restart.",
                ChangesSkipped = 1,
                Errors = new[]
                {
                    result.StartFailed
                        ? DescribeStartFailure("cancellation", result.StartError, _restartState().RestartPending) +
                          " The check itself is safe to let run: it only takes a while."
                        : "Windows did not accept the cancellation. The full output is in the log."
                }
            };
        }

        context.Logger.Action(
            "Cancelled a booked disk check", Id, how,
            acceptedUnconfirmed
                ? "accepted, could not be confirmed"
                : $"{drive} will not be checked at startup",
            (int?)wmi?.ReturnValue ?? result.ExitCode);

        var warnings = new List<string>();

        if (acceptedUnconfirmed)
            warnings.Add("Windows accepted the cancellation, but Brightfix could not read the startup settings to confirm it.");

        // Undone, but the drive will never be checked at startup again until the
        // setting is put back, and that line outlives this tool, so it is stated at
        // the point where the goal has just worked rather than left for someone to
        // stall over days later.
        if (excluded || acceptedUnconfirmed)
        {
            warnings.Add(
                $"To do this, drive {drive} was set to be skipped at startup, and it stays that way. " +
                "No startup check of that drive will run, including one Windows books itself after finding a fault. " +
                "Run chkntfs /d in an administrator command prompt to put it back to normal.");
        }

        // A booking seen through the dirty flag leaves that flag set, and
        // cancelling does not clear it. Only running the check does.
        if (method != BookingMethod.Chkdsk && evidence == BookingEvidence.DirtyBit)
        {
            warnings.Add(
                $"Windows still has drive {drive} marked as needing a check, because only running the " +
                "check clears that mark. It may remind you to scan the drive.");
        }

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = $"The disk check of {drive} will not run.",
            ChangesApplied = 1,
            Warnings = warnings
        };
    }
}
