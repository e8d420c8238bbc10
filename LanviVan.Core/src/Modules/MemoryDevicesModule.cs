/*
 * Reads memory, memory compression and device state for a report, then applies the fixes the
 * person selected and reverses them later from a stored record. AnalyzeAsync gathers readings
 * through HardwareProbe and hands them to MemoryDevicesAdvisor, which produces the findings and
 * the offered changes. ExecuteAsync dispatches each selected change by the type of its State
 * object. Each change writes into one shared RunState, which collects results, errors, backups and
 * UndoStep entries. Those steps are serialized into the UndoToken, and UndoAsync deserializes them
 * and replays them newest first, so nothing depends on the original session.
 */
using System.Management;
using System.Text.Json;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Hardware;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.Modules;

/// <summary>Checks memory, displays, printers, drives and every other device, then gets bad ones
/// working again when the person chooses. Nothing here "frees" memory or installs drivers.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MemoryDevicesModule : IToolModule, IHasRiskNote
{
    /// <summary>
    /// The key is always opened under HKLM in the 64-bit registry view, so a 32-bit process does
    /// not land in a redirected copy of it.
    /// </summary>
    private const string MemoryManagementSubKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    /// <summary>
    /// The multi-string value that lists the page files. Both the write path and the restore path
    /// go through this name.
    /// </summary>
    private const string PagingFilesValue = "PagingFiles";
    /// <summary>
    /// The literal entry that marks the page file as system-managed. After writing, the code
    /// compares the registry contents against it, trimmed and case-insensitively, to decide whether
    /// the change took.
    /// </summary>
    private const string AutomaticPagingFile = @"?:\pagefile.sys";
    /// <summary>
    /// The try/catch turns any cmdlet failure into exit code 1 and success into 0. The outcome
    /// therefore shows up as the process exit status rather than as PowerShell error text.
    /// </summary>
    internal const string EnableCompressionScript = "try { Enable-MMAgent -MemoryCompression -ErrorAction Stop; exit 0 } catch { exit 1 }";
    internal const string DisableCompressionScript = "try { Disable-MMAgent -MemoryCompression -ErrorAction Stop; exit 0 } catch { exit 1 }";

    /// <summary>
    /// These strings are the Kind values written into the undo payload JSON and matched in
    /// UndoAsync. Renaming one would leave previously saved tokens with a kind that no case
    /// recognises.
    /// </summary>
    internal const string UndoPageFile = "pagefile";
    internal const string UndoCompression = "compression";
    internal const string UndoDevice = "device";
    internal const string UndoPrinter = "printer";

    /// <inheritdoc />
    public string Id => "memory-devices";

    /// <inheritdoc />
    public string Name => "Memory and Devices";

    /// <inheritdoc />
    public ToolCategory Category => ToolCategory.Performance;

    /// <inheritdoc />
    public string Description => "Checks your memory, screens, printers, drives and other " +
                                 "devices for real problems and explains what it finds. It never " +
                                 "\"frees\" memory or installs drivers, and every fix is your choice.";

    /// <inheritdoc />
    public RiskLevel RiskLevel => RiskLevel.Low;

    /// <inheritdoc />
    public bool IncludeInTuneUp => false;

    /// <inheritdoc />
    public bool SupportsUndo => true;

    /// <inheritdoc />
    public string RiskNote =>
        "Safe: mostly looks. Any fix is your choice and can be undone, except the memory " +
        "test, which restarts the PC.";

    /// <inheritdoc />
    public bool IsAvailable(out string unavailableReason)
    {
        // Every fix here touches HKLM, WMI device methods or pnputil, so the module reports itself
        // unavailable unless the process is elevated.
        if (!Safety.ElevationService.IsElevated())
        {
            unavailableReason = "Memory and Devices needs to run as administrator.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    /// <inheritdoc />
    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // Progress goes 5, 40, 55 and then 100. The synchronous probes run on the thread pool
        // through Task.Run, so the caller's thread is not blocked.
        var logger = context.Logger;
        context.Report(Id, "Reading memory details", 5);
        var memory = await Task.Run(() => HardwareProbe.ReadMemory(logger, Id, cancellationToken), cancellationToken)
                               .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        context.Report(Id, "Checking memory compression", 40);
        // Compression is read by its own asynchronous probe. It is then folded into the memory
        // record with a with-expression, so the advisor sees one complete memory snapshot.
        var compression = await HardwareProbe.ReadCompressionAsync(logger, Id, cancellationToken).ConfigureAwait(false);
        memory = memory with { Compression = compression };
        cancellationToken.ThrowIfCancellationRequested();

        context.Report(Id, "Checking devices, screens, printers and drives", 55);
        var devices = await Task.Run(() => HardwareProbe.ReadDevices(logger, Id, cancellationToken), cancellationToken)
                                .ConfigureAwait(false);
        context.Report(Id, "Done", 100);

        // The advisor turns the raw readings into findings, selectable changes and warnings. This
        // method only adds a summary line built from those findings.
        var report = MemoryDevicesAdvisor.Build(memory, devices);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = Summarise(report.Findings),
            Findings = report.Findings,
            Changes = report.Changes,
            Warnings = report.Warnings
        };
    }

    /// <summary>A phone-text-length summary: how fast memory runs, and how many things need attention.</summary>
    internal static string Summarise(IReadOnlyList<Finding> findings)
    {
        var parts = new List<string>();
        // The speed sentence is left out both when there is no memory.speed finding and when its
        // value is the literal "Not reported".
        var speed = findings.FirstOrDefault(f => f.Key == "memory.speed");
        if (speed is not null && speed.Value != "Not reported")
            parts.Add($"Memory runs at {speed.Value}.");

        // Only findings at Warning severity or above count. Findings are split by their Group
        // value, and any other group counts towards neither total.
        var memoryProblems = findings.Count(f => f.Group == "Memory" && f.Severity >= Severity.Warning);
        var deviceProblems = findings.Count(f => f.Group == "Devices" && f.Severity >= Severity.Warning);
        // Words.Count receives the count along with the singular and plural wordings. With one
        // memory problem and no device problems, the result reads like "... worth a look." and
        // "Nothing needs fixing." is not added.
        if (memoryProblems > 0)
            parts.Add($"{Words.Count(memoryProblems, "memory finding is", "memory findings are")} worth a look.");
        if (deviceProblems > 0)
            parts.Add($"{Words.Count(deviceProblems, "device needs", "devices need")} attention.");
        if (memoryProblems == 0 && deviceProblems == 0)
            parts.Add("Nothing needs fixing.");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// This filters out change states that belong to other modules. A selected change whose State
    /// is not one of these six types is neither run nor counted.
    /// </summary>
    private static bool IsOurs(object state)
        => state is PageFileChange or CompressionChange or MemoryTestChange or TurnOnDeviceChange
                            or RescanDevicesChange or PrinterOnlineChange;

    /// <inheritdoc />
    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // OrderBy is a stable sort, so all other changes keep their offered order. The memory test
        // is moved to the end, so the restart it can lead to comes after every other change has
        // been made.
        var selected = analysis.Changes
                               .Where(c => c.Selected && IsOurs(c.State))
                               .OrderBy(c => c.State is MemoryTestChange ? 1 : 0)
                               .ToList();
        // When nothing of ours is selected, the call succeeds without touching anything and
        // carries no undo token.
        if (selected.Count == 0)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was selected, so nothing was changed."
            };
        }

        var run = new RunState();
        // Cancellation is caught only after at least one undo step exists. A stop before any
        // change was recorded propagates to the caller as an ordinary OperationCanceledException.
        var cancelled = false;
        // A stop once something was changed ends the loop but still returns the undo record for
        // what was already done.
        try
        {
            for (var i = 0; i < selected.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var change = selected[i];
                // The progress text is the description up to its first full stop. The percentage
                // counts completed changes; with three changes it reads 0, 33.3 and 66.7 before
                // the final 100.
                context.Report(Id, change.Description.Split('.')[0], 100.0 * i / selected.Count);
                switch (change.State)
                {
                    case PageFileChange:
                        await LetWindowsManagePageFileAsync(context, run, cancellationToken).ConfigureAwait(false);
                        break;
                    case CompressionChange:
                        await SetCompressionAsync(context, run, turnOn: true, cancellationToken).ConfigureAwait(false);
                        break;
                    case TurnOnDeviceChange on:
                        await SetDeviceAsync(context, run, on.DeviceId, on.Name, enable: true, cancellationToken).ConfigureAwait(false);
                        break;
                    case RescanDevicesChange:
                        await RescanAsync(context, run, cancellationToken).ConfigureAwait(false);
                        break;
                    case PrinterOnlineChange printer:
                        SetPrinterOffline(context, run, printer.PrinterName, offline: false);
                        break;
                    case MemoryTestChange:
                        await OpenMemoryDiagnosticAsync(context, run, cancellationToken).ConfigureAwait(false);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (run.Undo.Count > 0)
        {
            // Changes after the cancelled one count as skipped, because ChangesSkipped is computed
            // from the number of Done entries.
            cancelled = true;
        }

        context.Report(Id, "Done", 100);
        // Any step that set RestartNeeded adds one restart warning here, however many steps asked
        // for it.
        if (run.RestartNeeded)
            run.Warnings.Add("Restart the computer for the memory changes to take effect.");
        // A change that failed adds no Done entry and so also counts as skipped. For example, four
        // selected with two done gives ChangesApplied 2 and ChangesSkipped 2, and Succeeded is
        // false if any error was added.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = run.Errors.Count == 0,
            Summary = run.Done.Count == 0 ? "Nothing was changed." : string.Join(" ", run.Done),
            ChangesApplied = run.Done.Count,
            ChangesSkipped = selected.Count - run.Done.Count,
            Warnings = run.Warnings,
            Errors = run.Errors,
            WasCancelled = cancelled,
            Undo = run.Undo.Count == 0
                ? null
                : new UndoToken
                {
                    ModuleId = Id,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    Description = UndoDescription(run.Undo),
                    BackupPaths = run.Backups,
                    PayloadJson = JsonSerializer.Serialize(run.Undo)
                }
        };
    }

    /// <summary>What "Put it back" will do, up front, grouped by kind of change.</summary>
    internal static string UndoDescription(IReadOnlyList<UndoStep> steps)
    {
        // Distinct merges identical phrases: two page-file steps become one entry, while devices
        // and printers stay separate because their text includes the name. The list is then passed
        // to Words.List with a limit of 3.
        var kinds = steps.Select(s => s.Kind switch
                         {
                             UndoPageFile    => "the page file setting",
                             UndoCompression => "memory compression",
                             UndoDevice      => $"\"{s.Name}\" turned off",
                             UndoPrinter     => $"\"{s.Name}\" set to use offline",
                             _               => "a change"
                         })
                         .Distinct()
                         .ToList();
        return "Put back " + Words.List(kinds, 3);
    }

    /// <summary>Opens the Memory Management key under Session Manager. <paramref name="writable"/> is
    /// needed for the paging file; the registry tool's backup keeps the older
    /// value before anything is written.</summary>
    private static RegistryKey OpenMemoryManagement(bool writable)
        => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                      .OpenSubKey(MemoryManagementSubKey, writable: writable)
           ?? throw new InvalidOperationException("The Memory Management key is missing.");

    /// <summary>The page file setting as it currently is, exactly as Windows wrote it
    /// (<c>?:\pagefile.sys</c> is the managed setting, not a file that must exist).</summary>
    private static (string[] Files, bool Existed) ReadPagingFiles()
    {
        // Read-only access is enough here. A missing key throws InvalidOperationException from
        // OpenMemoryManagement, which the caller catches.
        using var key = OpenMemoryManagement(writable: false);
        // DoNotExpandEnvironmentNames keeps any %variables% exactly as stored, so a later restore
        // writes back the same text rather than an expanded path.
        var raw = key.GetValue(PagingFilesValue, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // This returns one of three states: a multi-string gives (files, true), a missing value
        // gives (null, false), and a value of any other type gives (null, true), meaning it
        // existed but was not a string array.
        return raw is string[] files ? (files, true) : (null, raw is not null);
    }

    /// <summary>Lets Windows size and position the page file itself. The first route is the one
    /// Windows exposes for that setting (<c>AutomaticManagedPagefile</c>); if that is refused,
    /// the registry value gets the managed marker Windows uses. Both are recorded for "Put it
    /// back", and a restart is needed either way.</summary>
    private async Task LetWindowsManagePageFileAsync(ModuleContext context, RunState run, CancellationToken cancellationToken)
    {
        // The free space of the system drive is checked first, before anything is read, backed up
        // or written.
        var free = HardwareProbe.SystemDriveFree(context.Logger, Id);
        // The fix is refused below 2 GB free on the system drive. A null reading fails the pattern,
        // so an unknown free space lets the change go ahead.
        if (free is < MemoryDevicesAdvisor.PageFileFreeSpaceNeeded)
        {
            run.Errors.Add("The page file was not changed, because the Windows drive has less than 2 GB free.");
            return;
        }

        // The previous contents and whether the value existed are captured before any write. These
        // two are what the undo step stores, so a value that was absent gets deleted again on undo
        // instead of being written empty.
        string[] previous;
        bool existed;
        try
        {
            (previous, existed) = ReadPagingFiles();
        }
        catch (Exception caught) when (caught is UnauthorizedAccessException or System.Security.SecurityException
                                                                       or InvalidOperationException or IOException)
        {
            run.Errors.Add("The page file was not changed, because its current setting could not be read.");
            context.Logger.Error("Could not read PagingFiles", Id, caught);
            return;
        }

        // The key is exported before either write route runs. A failed export stops the fix, so
        // there is never a page-file write without a registry backup.
        var backup = await context.RegistryBackup.ExportAsync(
            @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", Id, cancellationToken)
                                  .ConfigureAwait(false);
        if (!backup.Succeeded)
        {
            run.Errors.Add("The page file was not changed, because its registry key could not be backed up first.");
            return;
        }
        if (backup.BackupPath != null)
            run.Backups.Add(backup.BackupPath);

        // WMI is tried first, and the direct registry write runs only when WMI reports nothing
        // changed or refuses. A registry write failure is only logged; the check below then
        // reports it.
        var viaWmi = TrySetAutomaticPageFile(context.Logger);
        var changed = viaWmi;
        if (!viaWmi)
        {
            try
            {
                using var key = OpenMemoryManagement(writable: true);
                key.SetValue(PagingFilesValue, new[] { AutomaticPagingFile }, RegistryValueKind.MultiString);
                changed = true;
            }
            catch (Exception caught)
            {
                context.Logger.Error("Could not write PagingFiles", Id, caught);
            }
        }

        // The registry is read back whichever route was used. The page file counts as managed only
        // if the stored list actually contains the ?:\pagefile.sys marker, whatever the write
        // calls reported.
        var (after, _) = ReadPagingFilesSafe();
        var managed = after is not null && after.Any(v => v.Trim().Equals(AutomaticPagingFile, StringComparison.OrdinalIgnoreCase));
        context.Logger.Action(managed ? "Let Windows manage the page file" : "Could not let Windows manage the page file", Id,
                              viaWmi ? "Win32_ComputerSystem.AutomaticManagedPagefile = True (CIM Put)"
                                  : @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PagingFiles = ?:\pagefile.sys",
                              $"before: {Describe(previous, existed)}; after: {Describe(after, after is not null)}",
                              managed ? 0 : 1);
        // The undo step is recorded whenever a write happened, even if the read-back does not show
        // the marker. The Done message and the restart flag, by contrast, need the verified state.
        if (changed)
            run.Undo.Add(new UndoStep(UndoPageFile, PagingFiles: previous, PagingFilesExisted: existed));
        if (managed)
        {
            run.Done.Add("Windows now manages the page file.");
            run.RestartNeeded = true;
        }
        else
            run.Errors.Add("Windows did not accept the page file change.");
    }

    /// <summary>
    /// This is used only for the read-back after writing, where a failure should just show as null
    /// instead of aborting. The second element is the Existed flag from ReadPagingFiles.
    /// </summary>
    private static (string[] Files, bool Ok) ReadPagingFilesSafe()
    {
        try { return ReadPagingFiles(); }
        catch { return (null, false); }
    }

    /// <summary>
    /// An example of the output: ["C:\pagefile.sys 0 0"] with existed true prints that entry, null
    /// with existed true prints "empty (no page file)", and existed false prints "not set".
    /// </summary>
    private static string Describe(string[] values, bool existed)
        => !existed ? "not set"
        : values is null || values.Length == 0 ? "empty (no page file)"
        : string.Join(" | ", values);

    /// <summary>The same setting as WMI, because that is the route Windows itself exposes for
    /// the managed page file. Returns false if WMI refuses; the caller then writes the registry.</summary>
    private bool TrySetAutomaticPageFile(ActionLogger logger)
    {
        try
        {
            // EnablePrivileges asks WMI to enable the process's privileges on the connection,
            // which changing this system setting needs.
            var scope = new ManagementScope(@"root\cimv2",
                                            new ConnectionOptions { EnablePrivileges = true });
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_ComputerSystem"));
            var changed = false;
            // Every returned Win32_ComputerSystem instance is set and written with Put. The method
            // returns true if at least one was, and false for an empty result set.
            foreach (ManagementObject system in searcher.Get())
            {
                using (system)
                {
                    system["AutomaticManagedPagefile"] = true;
                    system.Put();
                    changed = true;
                }
            }
            return changed;
        }
        catch (Exception caught) when (caught is ManagementException or UnauthorizedAccessException
                                                or InvalidCastException or System.Runtime.InteropServices.COMException)
        {
            logger.Warning("Setting AutomaticManagedPagefile through WMI failed, " +
                           "writing the registry value instead", Id, caught.Message);
            return false;
        }
    }

    private async Task<bool> RestorePagingFilesAsync(ModuleContext context, UndoStep step, List<string> backups, CancellationToken cancellationToken)
    {
        // Putting the setting back also exports the key first, so the value as it stands right
        // before undo is kept too. A failed export leaves the registry untouched.
        var backup = await context.RegistryBackup.ExportAsync(
            @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", Id, cancellationToken)
                                  .ConfigureAwait(false);
        if (!backup.Succeeded)
            return false;
        if (backup.BackupPath is not null) backups.Add(backup.BackupPath);
        using var key = OpenMemoryManagement(writable: true);
        // The value is restored as a multi-string when it existed, with null contents written as
        // an empty list. When it did not exist, it is deleted, and a missing value at that point
        // is not an error.
        if (step.PagingFilesExisted)
            key.SetValue(PagingFilesValue, step.PagingFiles ?? [], RegistryValueKind.MultiString);
        else
            key.DeleteValue(PagingFilesValue, throwOnMissingValue: false);
        context.Logger.Action("Put the page file setting back", Id,
                              $@"{@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"}\{PagingFilesValue} = {Describe(step.PagingFiles, step.PagingFilesExisted)}", "written", 0);
        return true;
    }

    /// <summary>Turns memory compression on or off through the OS's own command
    /// (<c>Enable-MMAgent -MemoryCompression</c> / <c>Disable-MMAgent -MemoryCompression</c>).</summary>
    private async Task<bool> RunCompressionScriptAsync(ModuleContext context, bool turnOn, CancellationToken cancellationToken)
    {
        // Both scripts run in a PowerShell started with -NoProfile and -NonInteractive and a
        // two-minute limit. Success is taken from ProcessRunner's result alone.
        var script = turnOn ? EnableCompressionScript : DisableCompressionScript;
        var result = await ProcessRunner.RunAsync(HardwareProbe.PowerShellPath, $"-NoProfile -NonInteractive -Command \"{script}\"",
                                                  context.Logger, Id, TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
        return result.Succeeded;
    }

    private async Task SetCompressionAsync(ModuleContext context, RunState run, bool turnOn, CancellationToken cancellationToken)
    {
        // Only turning compression on is offered as a fix. The undo step needs no arguments
        // because undo always runs the disable script.
        if (await RunCompressionScriptAsync(context, turnOn, cancellationToken).ConfigureAwait(false))
        {
            run.Done.Add("Memory compression is back on.");
            run.Undo.Add(new UndoStep(UndoCompression));
            run.RestartNeeded = true;
        }
        else
            run.Errors.Add("Windows did not turn memory compression on. It needs the SysMain service to be running.");
    }

    /// <summary>
    /// Passing the ID through WqlString makes it usable inside the quoted WQL literal. The first
    /// ManagementObject found is returned undisposed for the caller to own, and any other kind of
    /// result is disposed and skipped.
    /// </summary>
    private static ManagementObject FindDevice(string deviceId)
    {
        using var searcher = new ManagementObjectSearcher(@"root\cimv2",
                                                          $"SELECT * FROM Win32_PnPEntity WHERE DeviceID = '{DeviceProblemCodes.WqlString(deviceId)}'");
        foreach (ManagementBaseObject found in searcher.Get())
            if (found is ManagementObject device)
                return device;
            else
                found.Dispose();
        return null;
    }

    /// <summary>Turns a device on or off through its own Win32_PnPEntity methods (the same
    /// control Device Manager uses); where those methods are not available, pnputil is used
    /// instead. Returns (succeeded, restart needed).</summary>
    private async Task<(bool Succeeded, bool RestartNeeded)> SwitchDeviceAsync(ModuleContext context, string deviceId,
                                                                               bool enable, CancellationToken cancellationToken)
    {
        // The method name doubles as the log verb, so "Enable" becomes "Enabled a device" in the
        // action log.
        var method = enable ? "Enable" : "Disable";
        try
        {
            using var device = FindDevice(deviceId);
            if (device is null)
            {
                context.Logger.Warning($"Device not found: {deviceId}", Id);
                return (false, false);
            }

            using var outcome = device.InvokeMethod(method, null, null);
            // A missing out-parameters object or missing ReturnValue becomes -1, which is treated
            // as refused. Only 0 means success.
            var value = Convert.ToInt32(outcome?["ReturnValue"] ?? -1, System.Globalization.CultureInfo.InvariantCulture);
            // The restart flag comes only from a boolean rebootNeeded out-parameter. Any other
            // type or a missing value means no restart.
            var restart = outcome?["rebootNeeded"] is bool reboot && reboot;
            context.Logger.Action($"{method}d a device", Id, $"Win32_PnPEntity.{method}() for {deviceId}",
                                  restart ? "restart needed" : value == 0 ? "done" : "refused", value);
            return (value == 0, restart);
        }
        catch (ManagementException caught) when (HardwareProbe.CanRescan)
        {
            context.Logger.Debug($"Win32_PnPEntity.{method} is not available ({caught.ErrorCode}), using pnputil", Id);
        }
        catch (Exception caught) when (caught is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            context.Logger.Error($"Could not {method.ToLowerInvariant()} {deviceId}", Id, caught);
            return (false, false);
        }

        // The ID is wrapped in double quotes on the pnputil command line, so an ID that itself
        // contains a quote is rejected rather than passed on.
        if (deviceId is not null && deviceId.Contains('"'))
        {
            context.Logger.Warning($"Device ID cannot be passed to pnputil: {deviceId}", Id);
            return (false, false);
        }

        var result = await ProcessRunner.RunAsync(HardwareProbe.PnpUtilPath,
                                                  (enable ? "/enable-device " : "/disable-device ") + $"\"{deviceId}\"",
                                                  context.Logger, Id, TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
        // Exit code 3010 counts as success that needs a restart. For example, exit 0 gives (true,
        // false), 3010 gives (true, true), and anything else gives (false, false) unless
        // ProcessRunner reports success.
        return (result.Succeeded || result.ExitCode == 3010, result.ExitCode == 3010);
    }

    private async Task SetDeviceAsync(ModuleContext context, RunState run, string deviceId, string name, bool enable,
                                      CancellationToken cancellationToken)
    {
        // A device is only ever turned on as a fix. Its ID and name go into the undo step so that
        // undo can turn that same device off again.
        var (succeeded, restart) = await SwitchDeviceAsync(context, deviceId, enable, cancellationToken).ConfigureAwait(false);
        if (!succeeded)
        {
            run.Errors.Add(name + " could not be turned back on.");
            return;
        }
        // When SwitchDeviceAsync reports a pending restart, the message says so and the run-level
        // restart flag is raised.
        run.Done.Add(restart ? $"{name} turns back on after a restart." : $"{name} is turned back on.");
        run.Undo.Add(new UndoStep(UndoDevice, DeviceId: deviceId, Name: name));
        if (restart)
            run.RestartNeeded = true;
    }

    /// <summary>Asks Windows to look for devices that were added or changed; the OS does the
    /// finding and installing (pnputil), nothing is downloaded.</summary>
    private async Task RescanAsync(ModuleContext context, RunState run, CancellationToken cancellationToken)
    {
        // pnputil's scan is the only route used, so without it this change fails with a pointer to
        // Device Manager. A scan adds no undo step because there is nothing to reverse.
        if (!HardwareProbe.CanRescan)
        {
            run.Errors.Add("This version of Windows cannot look for hardware changes from here. Use Device Manager instead.");
            return;
        }
        var result = await ProcessRunner.RunAsync(HardwareProbe.PnpUtilPath, "/scan-devices",
                                                  context.Logger, Id, TimeSpan.FromMinutes(3), cancellationToken).ConfigureAwait(false);
        if (result.Succeeded)
            run.Done.Add("Windows looked for hardware changes.");
        else
            run.Errors.Add("Windows could not finish looking for hardware changes.");
    }

    /// <summary>Brings a printer back out of "Use offline" (or sets it back), through the
    /// Win32_Printer <c>WorkOffline</c> setting.</summary>
    private bool TrySetPrinterOffline(ActionLogger logger, string printerName, bool offline)
    {
        try
        {
            // The printer name is escaped for the quoted WQL literal, and every printer matching
            // that exact name is updated.
            using var searcher = new ManagementObjectSearcher(@"root\cimv2",
                                                              $"SELECT * FROM Win32_Printer WHERE Name = '{DeviceProblemCodes.WqlString(printerName)}'");
            var found = false;
            // Each match is disposed after its WorkOffline value is written with Put. The return
            // value says whether any printer matched, so a name that matches nothing counts as a
            // failure.
            foreach (ManagementObject printer in searcher.Get())
            {
                using (printer)
                {
                    printer["WorkOffline"] = offline;
                    printer.Put();
                    found = true;
                }
            }
            logger.Action(offline ? "Set a printer back to use offline" : "Brought a printer back online", Id,
                          $"Win32_Printer.WorkOffline = {offline} for {printerName}", found ? "done" : "printer not found",
                          found ? 0 : 1);
            return found;
        }
        catch (Exception caught) when (caught is ManagementException or UnauthorizedAccessException or InvalidCastException or System.Runtime.InteropServices.COMException)
        {
            logger.Error($"Could not change {printerName}", Id, caught);
            return false;
        }
    }

    private void SetPrinterOffline(ModuleContext context, RunState run, string printerName, bool offline)
    {
        // A printer is only brought online as a fix. Undo calls TrySetPrinterOffline with offline
        // true on the same name.
        if (TrySetPrinterOffline(context.Logger, printerName, offline))
        {
            run.Done.Add($"{printerName} is back online.");
            run.Undo.Add(new UndoStep(UndoPrinter, Name: printerName));
        }
        else
            run.Errors.Add($"{printerName} could not be brought back online.");
    }

    /// <summary>Starts Windows Memory Diagnostic, where the person chooses to restart now or to
    /// run the test at the next start.</summary>
    private async Task OpenMemoryDiagnosticAsync(ModuleContext context, RunState run, CancellationToken cancellationToken)
    {
        // mdsched.exe is looked up in the System folder and checked for existence before it is
        // launched.
        var executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mdsched.exe");
        if (!File.Exists(executable))
        {
            run.Errors.Add("Windows Memory Diagnostic is not on this computer.");
            return;
        }
        context.Logger.Action("Opening Windows Memory Diagnostic", Id, executable, "the person chooses restart now or at the next start in Windows' own window");
        // The wait allows up to an hour because the person makes the choice inside mdsched's own
        // window. Only a failure to start counts as an error, and no undo step is recorded.
        var result = await ProcessRunner.RunAsync(executable, "", context.Logger, Id, TimeSpan.FromHours(1), cancellationToken).ConfigureAwait(false);
        if (result.StartFailed)
        {
            run.Errors.Add("Windows Memory Diagnostic could not be opened.");
            return;
        }
        run.Done.Add("Windows Memory Diagnostic was opened. If you chose to test at the next start, " +
                     "the test runs the next time the computer restarts, and the result shows here afterwards.");
    }

    /// <inheritdoc />
    public async Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        // A token without a payload, with unreadable JSON, or with an empty step list returns a
        // blocked result before anything is changed.
        if (token.PayloadJson is null)
            return ExecutionResult.Blocked(Id, "This undo record does not say what to put back.");

        List<UndoStep> steps;
        try
        {
            steps = JsonSerializer.Deserialize<List<UndoStep>>(token.PayloadJson);
        }
        catch (Exception caught)
        {
            context.Logger.Error("Could not read the undo record", Id, caught);
            return ExecutionResult.Blocked(Id, "This undo record could not be read.");
        }
        if (steps is null || steps.Count == 0)
            return ExecutionResult.Blocked(Id, "This undo record is empty.");

        var done = new List<string>();
        var errors = new List<string>();
        var backups = new List<string>();
        var restart = false;
        // Steps run from last recorded to first, reversing the order in which ExecuteAsync applied
        // them. With three steps, progress reads 33.3, 66.7 and then 100.
        for (var i = steps.Count - 1; i >= 0; i--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var step = steps[i];
            context.Report(Id, "Putting things back", 100.0 * (steps.Count - i) / steps.Count);
            try
            {
                // A device step without a DeviceId or a printer step without a Name matches no
                // case and is passed over without an error or a Done entry.
                switch (step.Kind)
                {
                    case UndoPageFile:
                        if (await RestorePagingFilesAsync(context, step, backups, cancellationToken).ConfigureAwait(false))
                        {
                            done.Add("Put the page file setting back.");
                            restart = true;
                        }
                        else
                            errors.Add("The page file setting was not put back, because its registry key could not be backed up first.");
                        break;
                    case UndoCompression:
                        if (await RunCompressionScriptAsync(context, turnOn: false, cancellationToken).ConfigureAwait(false))
                        {
                            done.Add("Turned memory compression off again, as it was.");
                            restart = true;
                        }
                        else
                            errors.Add("Memory compression could not be turned off again.");
                        break;
                    case UndoDevice when step.DeviceId is not null:
                        var (succeeded, restartNeeded) = await SwitchDeviceAsync(context, step.DeviceId, enable: false, cancellationToken).ConfigureAwait(false);
                        if (succeeded)
                            done.Add($"Turned {step.Name} off again, as it was.");
                        else
                            errors.Add($"{step.Name} could not be turned off again.");
                        restart |= restartNeeded;
                        break;
                    case UndoPrinter when step.Name is not null:
                        if (TrySetPrinterOffline(context.Logger, step.Name, offline: true))
                            done.Add($"Set {step.Name} back to use offline.");
                        else
                            errors.Add($"{step.Name} could not be set back to use offline.");
                        break;
                }
            }
            catch (Exception caught) when (caught is not OperationCanceledException)
            {
                errors.Add("Something could not be put back: " + caught.Message);
                context.Logger.Error("Undo step " + step.Kind + " failed", Id, caught);
            }
        }
        // This result sets no ChangesSkipped and carries no undo token. The registry exports taken
        // during undo are collected in backups, which this result does not include.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = done.Count == 0 ? "Nothing was put back." : string.Join(" ", done),
            ChangesApplied = done.Count,
            Errors = errors,
            Warnings = restart ? ["Restart the computer for this to take effect."] : []
        };
    }

    /// <summary>What "Put it back" records, so it does not depend on this session still being
    /// around: a kind and the arguments to put it back.</summary>
    internal sealed record UndoStep(string Kind, string? DeviceId = null, string? Name = null,
                                    string[]? PagingFiles = null, bool PagingFilesExisted = false);

    /// <summary>
    /// Each execute run gets its own instance, which every change helper writes into. Undo keeps
    /// the order in which changes were applied, and UndoAsync depends on that order when it walks
    /// the steps backwards.
    /// </summary>
    private sealed class RunState
    {
        public List<string> Done { get; } = new();
        public List<string> Warnings { get; } = new();
        public List<string> Errors { get; } = new();
        public List<string> Backups { get; } = new();
        public List<UndoStep> Undo { get; } = new();
        /// <summary>
        /// This is only ever set to true during a run. ExecuteAsync turns it into a single restart
        /// warning at the end.
        /// </summary>
        public bool RestartNeeded { get; set; }
    }
}
