/*
 * Lists the drivers and firmware that Windows Update offers this PC, installs only the ones the
 * user ticked, and rolls drivers back on undo. AnalyzeAsync reads the update policy, searches,
 * then matches each update to a device and turns it into an unticked planned change or a "Not
 * offered now" finding. ExecuteAsync takes the ticked changes from that analysis, applies the
 * firmware rules, and installs them one at a time. It then serializes rollback entries into an
 * undo token, which UndoAsync reads back. All three calls share one platform object, created
 * lazily from the first context's logger.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Drivers;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Drivers and firmware from Windows Update.
///
/// Windows Update is asked which drivers and firmware this machine needs, and only
/// the ones that were ticked are installed. Nothing is chosen up front, nothing runs
/// by itself, and the PC is never restarted.
///
/// Everything needs Windows Update itself to be working.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DriverUpdateModule : IToolModule, IHasApplyNotice, IHasRiskNote,
                                         IRequiresRestorePoint, INeverUnattended, IHasCarefulTick
{
    public const string ModuleId = "driver-updates";

    /// <summary>The groups listing order: problems first, then drivers, then firmware.</summary>
    public const string DevicesGroup = "Devices with a problem";
    public const string DriversGroup = "Driver updates";
    public const string FirmwareGroup = "Firmware updates";

    /// <summary>
    /// Builds the platform from a logger. Platform calls it at most once per module instance.
    /// </summary>
    private readonly Func<ActionLogger, IDriverPlatform> _platformFor;
    /// <summary>
    /// Null until the first Platform call, then reused for every later analysis, install and undo
    /// on this instance.
    /// </summary>
    private IDriverPlatform? _platform;

    /// <summary>
    /// The public path always uses the real Windows platform.
    /// </summary>
    public DriverUpdateModule() : this(logger => new WindowsDriverPlatform(logger)) { }

    /// <summary>
    /// Lets another platform be supplied in place of the Windows one. The factory is stored without
    /// a null check.
    /// </summary>
    internal DriverUpdateModule(Func<ActionLogger, IDriverPlatform> platformFor)
    {
        _platformFor = platformFor;
    }

    public string Id => ModuleId;
    public string Name => "Driver and firmware updates";
    public ToolCategory Category => ToolCategory.Security;

    public string Description =>
        "Looks in Windows Update for drivers and firmware made for this PC's devices, " +
        "and installs only the ones you tick. Nothing is ticked for you, nothing " +
        "installs by itself, and the PC is never restarted for you.";

    public RiskLevel RiskLevel => RiskLevel.Medium;

    /// <summary>
    /// Never part of a tune-up: driver and firmware updates are always chosen by hand.
    /// </summary>
    public bool IncludeInTuneUp => false;

    public bool SupportsUndo => true;

    public string RiskNote =>
        "Reversible: most drivers can be rolled back with Undo. Firmware cannot be " +
        "undone, so it asks again and needs the PC plugged in.";

    public string ApplyNotice =>
        "Only the updates you ticked are installed, one at a time, from Windows " +
        "Update. A restore point is made first, and the PC is never restarted for you.";

    /// <summary>
    /// The standing notice, plus a paragraph about the ticked drivers that cannot be
    /// rolled back, if any. With none it is the standing notice alone.
    /// </summary>
    public string ApplyNoticeFor(IReadOnlyCollection<PlannedChange> ticked)
    {
        // Counts ticked drivers that are not firmware and cannot be rolled back. Changes whose
        // State is not a DriverChangeState are dropped by OfType. Example: two such drivers plus
        // one firmware update gives 2, so the no-rollback paragraph is appended for 2.
        var irreversible = ticked.Select(c => c.State).OfType<DriverChangeState>()
            .Count(s => !s.IsFirmware && !s.CanRollBack);
        if (irreversible == 0) return ApplyNotice;

        return $"{ApplyNotice} {DriverWording.NoRollbackParagraph(irreversible)}";
    }

    /// <summary>
    /// The sentence to tick when a firmware update is ticked, or null when none is.
    /// It names the BitLocker recovery key when BitLocker is on.
    /// </summary>
    public string? TickTextFor(IReadOnlyCollection<PlannedChange> ticked)
    {
        // Materialised so the empty case can return null before the BitLocker check.
        var firmware = ticked.Select(c => c.State).OfType<DriverChangeState>()
            .Where(s => s.IsFirmware).ToList();
        if (firmware.Count == 0) return null;

        // One firmware update with BitLocker on is enough to pick the recovery-key sentence.
        // Analysis stamps the same BitLocker flag on every state, so in practice they all agree.
        return firmware.Any(s => s.BitLockerOn)
            ? "My BitLocker recovery key is saved, and I understand firmware cannot be undone."
            : "I understand firmware cannot be undone and the PC must stay plugged in.";
    }

    public bool IsAvailable(out string? unavailableReason)
    {
        // Checked before anything else, so a non-elevated process is turned away with a reason
        // rather than failing later in the platform.
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Driver and firmware updates need Brightfix to run as administrator.";
            return false;
        }
        unavailableReason = null;
        return true;
    }

    /// <summary>
    /// The context's logger is used only on the first call. Later contexts reuse the cached
    /// platform and its original logger.
    /// </summary>
    private IDriverPlatform Platform(ModuleContext context)
        => _platform ??= _platformFor(context.Logger);

    /// <summary>
    /// One planned change for every driver or firmware update Windows Update offers
    /// this PC, none of them selected. Updates that cannot be offered now and devices
    /// with a problem are listed as findings. Management is settled before the search
    /// starts.
    /// </summary>
    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var platform = Platform(context);

        context.Report(Id, "Checking whether this PC's driver updates are managed", 5);

        // Someone else runs this PC's updates, so Brightfix does not offer to
        // change which drivers it gets.
        var managed = DriverRules.ManagedReason(platform.ReadPolicy());
        // A non-null reason returns early with one Info finding and no changes, so Windows Update
        // is never searched on a managed PC.
        if (managed is not null)
        {
            context.Logger.Info("Driver updates are managed by a policy on this PC, so none are offered.", Id);

            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = $"{managed}.",
                Findings = new[]
                {
                    new Finding
                    {
                        Key = "drivers.managed",
                        Label = DriversGroup,
                        Value = managed,
                        Severity = FindingSeverity.Info,
                        Note = "A policy on this PC (Group Policy, Intune or WSUS) decides which " +
                               "drivers it gets, so Brightfix offers none and changes no Windows " +
                               "Update setting. Ask your IT team if a device needs a driver.",
                    },
                },
            };
        }

        context.Report(Id, "Asking Windows Update for drivers and firmware. This can take a few minutes.", 15);
        // The search is the long step, so progress jumps from 15 to 70 only after it returns.
        var search = await platform.SearchAsync(cancellationToken).ConfigureAwait(false);

        if (!search.Succeeded)
        {
            // The HRESULT is logged in hex only when the search reported one.
            context.Logger.Warning("Windows Update could not be searched for drivers.", Id,
                search.HResult.HasValue ? DriverRules.Hex(search.HResult.Value) : null);

            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = "Could not check Windows Update for drivers.",
                BlockedReason = search.Problem,
            };
        }

        context.Report(Id, "Matching updates to this PC's devices", 70);

        var devices = platform.Devices();
        var conditions = platform.Conditions();
        // An unknown BitLocker state (null) is treated as off, which picks the shorter firmware
        // question and tick sentence.
        var bitLocker = conditions.OsVolumeBitLocker ?? false;

        var changes = new List<PlannedChange>();
        var findings = new List<Finding>();
        // Counts updates that were seen but skipped, either for an unaccepted licence or for
        // blocked firmware. It feeds the summary and log.
        int seenButWaiting = 0;
        // Instance IDs of devices with a problem that received an offered update. Compared
        // ignoring case, so the device loop below finds them whatever the casing.
        var broken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var update in search.Updates)
        {
            // Only the first matching device is used. With no match there is no installed driver
            // and no device ID, so no undo entry can be recorded for it later.
            var match = DriverRules.DevicesFor(update, devices).FirstOrDefault();
            var installed = match is null ? null : platform.InstalledDriverFor(match.InstanceId);
            var firmware = DriverRules.IsFirmware(update.DriverClass);

            // The display name falls back from the device name to the driver model to the update
            // title.
            var state = new DriverChangeState(update, match?.InstanceId,
                match?.Name ?? update.DriverModel ?? update.Title, installed, firmware,
                DriverRules.CanRollBack(firmware, installed), bitLocker);
            var line = DriverWording.UpdateLine(state);

            // A driver that needs its licence accepted inside Windows Update cannot be
            // installed from here.
            if (!update.EulaAccepted)
            {
                seenButWaiting++;
                findings.Add(new Finding
                {
                    Group = DriversGroup,
                    Label = state.DeviceName,
                    Value = "Not offered now",
                    Note = "Its license has to be accepted in Windows Update first, so Brightfix leaves it there.",
                    Detail = DriverWording.TargetLine(state),
                });
                continue;
            }

            // Firmware that cannot be installed under the current conditions is listed,
            // not offered, with the reason as its note.
            if (firmware && DriverRules.FirmwareBlock(conditions) is { } blocked)
            {
                // FirmwareBlock is evaluated against the same conditions for each firmware update,
                // so if one is blocked, all of them are.
                seenButWaiting++;
                findings.Add(new Finding
                {
                    Group = FirmwareGroup,
                    Label = line,
                    Value = "Not offered now",
                    Severity = FindingSeverity.Info,
                    Note = blocked,
                    Detail = DriverWording.TargetLine(state),
                });
                continue;
            }

            // Reached only after both skip checks. A problem device whose only update was skipped
            // stays out of the set and is reported below as "No driver in Windows Update".
            bool broke = match is not null && match.ProblemCode != 0;
            if (broke) broken.Add(match!.InstanceId);

            // Group precedence is firmware, then device with a problem, then ordinary driver. A
            // firmware update for a problem device still goes to the firmware group, with no
            // Subject.
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Description = line,
                Target = DriverWording.TargetLine(state),
                Group = firmware ? FirmwareGroup : broke ? DevicesGroup : DriversGroup,
                // A device with a problem is named as the change's subject.
                Subject = broke ? match!.Name : null,
                IsReversible = state.CanRollBack,
                Risk = firmware ? RiskLevel.High : RiskLevel.Medium,
                // Firmware cannot be undone, so it asks again.
                SecondConfirmation = firmware ? FirmwareQuestion(bitLocker) : null,
                Selected = false,
                State = state,
            });
        }

        // Every device with a problem is listed, saying whether Windows Update has a
        // driver for it.
        foreach (var device in devices.Where(d => d.ProblemCode != 0))
        {
            // Also covers problem devices with no matching update at all, which get Info severity
            // instead of Warning.
            bool offered = broken.Contains(device.InstanceId);
            findings.Add(new Finding
            {
                Key = $"drivers.device.{device.InstanceId}",
                Group = DevicesGroup,
                Label = device.Name,
                Value = offered ? "Windows Update has a driver for this device" : "No driver in Windows Update",
                Severity = offered ? FindingSeverity.Warning : FindingSeverity.Info,
                Note = offered
                    ? "It is in the list below. Tick it and press Apply to install it."
                    : "Windows Update has no driver for this device right now. The company that made it may have one.",
                Detail = $"{device.InstanceId}{Environment.NewLine}Device Manager code {device.ProblemCode}",
            });
        }

        // Firmware is counted by its High risk, since only firmware changes are given High here.
        // Example: three drivers and one firmware update give driverCount 3 and firmwareCount 1.
        int driverCount = changes.Count(c => c.Risk != RiskLevel.High);
        int firmwareCount = changes.Count - driverCount;

        var warnings = new List<string>();
        if (firmwareCount > 0)
        {
            warnings.Add("Only one firmware update can run at a time. Tick one, " +
                         "run it, and restart before the next.");
        }

        context.Logger.Info(
            $"Windows Update offers {driverCount} driver and {firmwareCount} firmware update(s); {seenButWaiting} not offered now.", Id);
        context.Report(Id, "Done", 100);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = DriverWording.Summary(driverCount, firmwareCount, seenButWaiting),
            Changes = changes,
            Findings = findings,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// The double check for a firmware update. The plugged-in sentence applies with
    /// nothing else, the recovery-key sentence is added when BitLocker is on.
    /// </summary>
    private static string FirmwareQuestion(bool bitLocker)
    {
        const string common =
            "This updates your PC's firmware, the software that starts the PC. It cannot " +
            "be undone. If power is lost during the update, the PC may not start. Keep it " +
            "plugged in and do not turn it off during the restart.";
        // Without BitLocker, the question is the common paragraph alone.
        if (!bitLocker) return common;

        return common + " Your Windows drive is protected by BitLocker. Windows Update " +
               "looks after BitLocker for its own updates, so Brightfix does not turn it " +
               "off. Even so, a firmware update can make the PC ask for the BitLocker " +
               "recovery key when it restarts. Make sure you can find the key first: in " +
               "your Microsoft account online, on a printout or USB drive you saved, or " +
               "with your organization's IT team.";
    }

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Changes from the analysis that were unticked, or that carry another kind of state, are
        // ignored.
        var selected = analysis.Changes
            .Where(c => c.Selected && c.State is DriverChangeState)
            .ToList();

        if (selected.Count == 0)
        {
            // ChangesSkipped reports every change in the analysis, ticked or not.
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was ticked, so nothing was installed.",
                ChangesSkipped = analysis.Changes.Count,
            };
        }

        var platform = Platform(context);

        // More than one ticked firmware update refuses the whole run before any driver is
        // installed, even the ordinary drivers.
        var firmware = DriverRules.TickedFirmware(selected);
        if (firmware.Count > 1)
        {
            context.Logger.Warning("Refused: more than one firmware update was ticked.", Id);

            return ExecutionResult.Blocked(Id,
                "Only one firmware update can run at a time. Tick one, run it, and restart before the next.");
        }

        if (firmware.Count == 1)
        {
            // A firmware update needs its careful tick, and the firmware conditions are
            // checked again just before installing.
            if (!ModuleOptions.IsCarefulConfirmed(context))
            {
                context.Logger.Warning("Refused: a firmware update was ticked without its careful question answered.", Id);

                return ExecutionResult.Blocked(Id,
                    "A firmware update needs its careful question answered first, so nothing was installed.");
            }

            // Conditions are read fresh here, not from the analysis, so a change since the scan
            // (such as the PC being unplugged) blocks the install.
            var reason = DriverRules.FirmwareBlock(platform.Conditions());
            if (reason is not null)
            {
                context.Logger.Warning($"Refused a firmware update: {reason}", Id);
                return ExecutionResult.Blocked(Id, reason);
            }
        }

        var undo = new List<DriverUndoEntry>();
        var warnings = new List<string>();
        var errors = new List<string>();
        int applied = 0, skipped = 0;
        bool rebootNeeded = false;
        bool cancelled = false;
        int done = 0;

        foreach (var change in selected)
        {
            // Cancellation is checked only between installs. Example: with five ticked and
            // cancellation seen before the third, done is 2, so 3 are added to skipped.
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                skipped += selected.Count - done;
                break;
            }

            var state = (DriverChangeState)change.State!;
            var line = DriverWording.UpdateLine(state);

            // Progress is the share finished before this install. The second of four reports 25.
            context.Report(Id, $"Installing {state.DeviceName}",
                100.0 * done / selected.Count, state.Update.Title);

            // Not cancelled midway: a driver install interrupted half way leaves the
            // old and the new driver fighting, which is worse than finishing it.
            DriverInstallOutcome outcome;
            try
            {
                outcome = await platform.InstallAsync(state.Update.UpdateId, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A thrown install counts as skipped and the loop moves on, so one failure does
                // not stop the rest.
                skipped++;
                errors.Add($"{state.DeviceName}: {ex.Message}");
                context.Logger.Error($"Installing {state.Update.UpdateId} failed.", Id, ex);
                done++;
                continue;
            }

            context.Logger.Action(
                $"Windows Update {(state.IsFirmware ? "firmware" : "driver")}: {state.Update.Title}", Id,
                $"IUpdateDownloader.Download and IUpdateInstaller.Install for UpdateID {state.Update.UpdateId} ({outcome.Step})",
                $"ResultCode {outcome.ResultCode}, HResult {DriverRules.Hex(outcome.HResult)}, RebootRequired {outcome.RebootRequired}",
                outcome.HResult);

            if (outcome.Succeeded)
            {
                applied++;
                // Firmware always counts as needing a restart, whatever Windows Update reports.
                rebootNeeded |= outcome.RebootRequired || state.IsFirmware;

                // Installed, but Windows Update reported errors along the way.
                if (outcome.ResultCode == 3)
                    warnings.Add($"{state.DeviceName}: {DriverRules.ResultWords(3)}");

                // Only reversible drivers tied to a known device get an undo entry. The previous
                // driver's details are null when nothing was installed before.
                if (state.CanRollBack && state.DeviceInstanceId is not null)
                {
                    undo.Add(new DriverUndoEntry(state.DeviceInstanceId, state.DeviceName,
                        state.Previous?.Inf, state.Previous?.Version, state.Previous?.Date,
                        state.Previous?.Provider, state.Update.Title));
                }
            }
            else
            {
                // The error gives the result in words and the HRESULT.
                skipped++;
                // The failure message gives the result code in words and the HRESULT in hex.
                errors.Add($"{state.DeviceName}: {DriverRules.ResultWords(outcome.ResultCode)}" +
                           $" ({DriverRules.Hex(outcome.HResult)})");
            }

            done++;
        }

        if (rebootNeeded) warnings.Add("Restart needed to finish. Brightfix never restarts the PC by itself: restart when you are ready.");
        context.Report(Id, "Done", 100);

        // After cancellation the summary counts only what was installed, not what was skipped.
        string summary = cancelled
            ? $"Stopped after installing {applied} update(s)."
            : applied switch
            {
                0 => "No updates were installed.",
                1 => "Installed 1 update.",
                _ => $"Installed {applied} updates.",
            };
        if (rebootNeeded) summary += " Restart needed to finish.";

        // Succeeded is false when any install failed, even if others went in. The undo token is
        // omitted when no entry was recorded.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = summary,
            ChangesApplied = applied,
            ChangesSkipped = skipped,
            Warnings = warnings,
            Errors = errors,
            WasCancelled = cancelled,
            Undo = undo.Count == 0 ? null : new UndoToken
            {
                ModuleId = Id,
                CreatedUtc = DateTimeOffset.UtcNow,
                Description = undo.Count == 1
                    ? $"Roll back the driver for {undo[0].DeviceName}"
                    : $"Roll back {undo.Count} drivers",
                PayloadJson = JsonSerializer.Serialize(undo),
            },
        };
    }

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        List<DriverUndoEntry>? undo;
        try
        {
            // A missing payload and unreadable JSON are both treated as nothing to roll back.
            undo = token.PayloadJson is null
                ? null
                : JsonSerializer.Deserialize<List<DriverUndoEntry>>(token.PayloadJson);
        }
        catch (JsonException)
        {
            undo = null;
        }

        if (undo is null || undo.Count == 0)
        {
            return Task.FromResult(ExecutionResult.Blocked(Id,
                "This undo record could not be read, so nothing was rolled back."));
        }

        var platform = Platform(context);
        var errors = new List<string>();
        int rolledBack = 0;
        bool rebootNeeded = false;

        foreach (var entry in undo)
        {
            // Each entry is tried in turn, and a failed rollback does not stop the rest.
            var outcome = platform.Rollback(entry.DeviceInstanceId);
            context.Logger.Action(
                $"Rolled back the driver for {entry.DeviceName}", Id,
                $"DiRollbackDriver({entry.DeviceInstanceId}, ROLLBACK_FLAG_NO_UI)",
                outcome.Succeeded
                    ? $"back to {entry.PreviousInf ?? "?"} {entry.PreviousVersion}".Trim()
                    : $"failed, Win32 error {outcome.Win32Error}",
                outcome.Win32Error);

            if (outcome.Succeeded)
            {
                rolledBack++;
                rebootNeeded |= outcome.NeedReboot;
            }
            else
            {
                // Error 259 gets the no-earlier-driver message. Any other code is shown as a
                // number.
                errors.Add(outcome.Win32Error == 259
                    ? $"{entry.DeviceName}: Windows has no earlier driver to go back to."
                    : $"{entry.DeviceName}: Windows could not roll the driver back (error {outcome.Win32Error}).");
            }
        }

        // With every rollback failed, the summary reads "Rolled back 0 drivers." and the errors
        // carry the reasons.
        return Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = (rolledBack == 1 ? "Rolled back 1 driver." : $"Rolled back {rolledBack} drivers.")
                     + (rebootNeeded ? " Restart needed to finish." : string.Empty),
            ChangesApplied = rolledBack,
            Errors = errors,
            Warnings = rebootNeeded
                ? new[] { "Restart needed to finish. Brightfix never restarts the PC by itself: restart when you are ready." }
                : Array.Empty<string>(),
        });
    }
}
