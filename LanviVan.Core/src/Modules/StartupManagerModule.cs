/*
 * Lists what launches at sign-in or boot, which covers the Run keys, the Startup folders, other
 * companies' scheduled tasks and other companies' services, and switches selected items off or on
 * while recording how to put them back. AnalyzeAsync reads and signature-checks the entries, gives
 * each a unique display name and turns them into findings and unticked planned changes, each
 * carrying a toggle record. ExecuteAsync dispatches on that toggle type to a StartupApproved
 * registry write, a Task Scheduler enabled flag or a service start-type change, backing up before
 * each write and collecting undo data into a JSON payload. UndoAsync reads that payload back in
 * either of its two shapes and restores each item after re-checking it against the live system.
 * The task store, the service store and the StartupSystem factory are injected, and each run
 * creates at most one StartupSystem on first need and reuses it.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;
using LanviVan.Core.Startup;
using LanviVan.Core.Platform;
using LanviVan.Core.DeepStartup;

namespace LanviVan.Core.Modules;

/// <summary>
/// Everything that starts automatically with Windows: the HKLM Run key and its 32 bit twin, the
/// signed in user's Run key, the all users and the user's Startup folders, and other companies'
/// scheduled tasks and services.
///
/// A Run or Startup folder entry is switched off or on through its StartupApproved value, the same
/// place Windows Task Manager keeps its toggles, so nothing is deleted. Scheduled tasks are turned
/// off through Task Scheduler, and services are set to Manual, never turned off.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class StartupManagerModule : IToolModule, IHasCarefulTick, IHasRiskNote
{
    /// <summary>
    /// Kept as a constant as well as exposed through Id, because the static helpers (ReadEntries,
    /// ReadMachineRunKey, ReadStartupFolder) log and report under this value and cannot reach the
    /// instance property.
    /// </summary>
    private const string ModuleId = "startup-manager";
    /// <summary>
    /// Group titles for the findings built by BuildTaskPlan and BuildServicePlan. They are public
    /// so that whatever shows the findings can match the same strings.
    /// </summary>
    public const string TaskGroup = "Scheduled tasks that start with Windows";
    public const string ServiceGroup = "Services that start with Windows";
    /// <summary>
    /// ServiceTick is what TickTextFor returns once any service change is ticked. ServiceQuestion
    /// becomes the SecondConfirmation of every service change that BuildServicePlan offers.
    /// </summary>
    public const string ServiceTick = "I understand these services will be set to Manual and I want to continue.";
    public const string ServiceQuestion = "The ticked services will be set to Manual. They are not turned off, and they keep running until you restart the PC. After that, Windows starts each one only when a program needs it. If something you use stops working, undo this in History and undo, then restart.";

    /// <summary>
    /// The same sub key path is opened under HKLM in both registry views and under the signed in
    /// user's hive.
    /// </summary>
    private const string RunSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The user Run key and the 64-bit HKLM Run key both pair with this key. Entries from the
    /// 32-bit HKLM view pair with Run32, and both Startup folders pair with StartupFolder, whose
    /// values are named by file name rather than by Run value name.
    /// </summary>
    private const string ApprovedRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ApprovedRun32 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32";
    private const string ApprovedStartupFolder = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

    /// <summary>Words that mean the Run entry launches something generic, so its name carries no meaning.</summary>
    internal static readonly IReadOnlySet<string> GenericHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "rundll32.exe", "regsvr32.exe", "cmd.exe", "conhost.exe", "wscript.exe", "cscript.exe",
        "mshta.exe", "powershell.exe", "pwsh.exe", "java.exe", "javaw.exe", "python.exe", "pythonw.exe"
    };

    /// <summary>
    /// The constant is returned here so that the instance and the static code tag logs, reports and
    /// backups identically.
    /// </summary>
    public string Id => ModuleId;
    public string Name => "Startup Programs";
    public ToolCategory Category => ToolCategory.Performance;
    public string Description =>
        "Shows what starts automatically when Windows starts, including other companies' scheduled "
        + "tasks and services, and lets you switch things off. Nothing is uninstalled and every "
        + "change can be undone.";
    public RiskLevel RiskLevel => RiskLevel.Medium;
    /// <summary>
    /// Undo is supported because ExecuteAsync returns an UndoToken whenever at least one registry
    /// value, task or service was actually written.
    /// </summary>
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => true;

    /// <summary>
    /// The task store and the service store are read during analysis and used again for every write
    /// and every undo, so a test stub replaces all real Task Scheduler and service access.
    /// </summary>
    private readonly IStartupTaskStore _tasks;
    private readonly IStartupServiceStore _services;
    /// <summary>
    /// A factory rather than an instance: the StartupSystem is built only when needed, once per
    /// analysis, once per execute run through SystemFor, and at most once per undo.
    /// </summary>
    private readonly Func<ActionLogger, StartupSystem> _system;

    /// <summary>
    /// The public constructor passes nulls, so every collaborator falls back to the real
    /// implementation in the internal constructor.
    /// </summary>
    public StartupManagerModule()
        : this(null, null, null)
    {
    }

    /// <summary>The real stores need a Windows machine to talk to; tests pass stubs so the judging
    /// can be checked without one.</summary>
    internal StartupManagerModule(IStartupTaskStore? tasks, IStartupServiceStore? services,
        Func<ActionLogger, StartupSystem>? system)
    {
        _tasks = tasks ?? new TaskSchedulerStore();
        _services = services ?? new ServiceStartStore();
        // The default factory closes over ModuleId so that each StartupSystem it builds logs under
        // this module, whatever logger the caller hands in.
        _system = system ?? (logger => StartupSystem.ForThisComputer(logger, ModuleId));
    }

    public bool IsAvailable(out string? unavailableReason)
    {
        // No precondition is checked here, so the module always reports itself as available.
        // Failures to read a location surface later as warnings from AnalyzeAsync.
        unavailableReason = null;
        return true;
    }

    /// <summary>
    /// Progress runs 5, 10, 60 (inside ReadEntries), 80, 85, 88 and 94 (inside AnalyzeExtras), then
    /// 100. Program findings come first in the result, followed by task and service findings, and
    /// the changes follow the same order.
    /// </summary>
    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var entries = new List<StartupEntry>();
        var warnings = new List<string>();

        context.Report(Id, "Working out whose settings to read", 5);
        // The warning fires only when the tool runs under a different account from the signed in
        // one and that person's registry hive could not be loaded. In that case ReadEntries skips
        // the personal Run key and Startup folder through user.IsUsable.
        var user = UserContext.Resolve(context.Logger);
        if (!user.IsProcessUser && !user.HiveLoaded)
        {
            warnings.Add(user.AccountName + " is signed in, but their personal settings could not be opened, " +
                "so only the all users entries are listed below.");
        }

        context.Report(Id, "Reading startup programs from the registry", 10);
        // ReadEntries also checks each entry's signature, so by the time BuildPlan runs every
        // entry already carries its Signature.
        entries.AddRange(ReadEntries(context, user, warnings, cancellationToken));

        context.Report(Id, "Checking who published each program", 80);
        var findings = new List<Finding>();
        // This finding is added before the program findings, so it sits first in the list. Its
        // label never enters the taken set, because AnalyzeExtras is given only programFindings.
        findings.Add(new Finding
        {
            Group = "Whose settings these are",
            Label = "Signed in",
            Value = user.AccountName,
            Severity = user.IsProcessUser ? FindingSeverity.Ok : FindingSeverity.Warning,
            Detail = user.IsProcessUser
                ? "This tool is running as the same person who is signed in, so the personal entries below are theirs."
                : "This tool is running as a different account. The personal entries below belong to "
                  + user.AccountName + ", read from " + user.RegistryPrefix + "."
        });
        context.Report(Id, "Working out which programs can wait", 85);
        // The same facts object feeds BuildPlan and both Select calls in AnalyzeExtras, so one
        // snapshot of the machine judges every kind of item in a single analysis.
        var facts = StartupEvidence.ForThisComputer(context.Logger, Id);

        // The program findings returned here keep their disambiguated labels. AnalyzeExtras seeds
        // its taken set from them, so a task or service that shares a name with a Run entry gets a
        // suffix instead of a duplicate label.
        var (changes, programFindings) = BuildPlan(entries, facts, cancellationToken);
        findings.AddRange(programFindings);
        // Only enabled entries receive advice, and those judged Unknown are skipped, so the debug
        // log lists just the entries that got a real verdict along with the rule that produced it.
        foreach (var found in programFindings.Where(f => f.Advice is not null && f.Advice.Verdict != StartupVerdict.Unknown))
            context.Logger.Debug($"Startup advice for {found.Label}: {found.Advice!.Verdict} ({found.Advice.RuleId})", Id);

        // taskCount counts only enabled tasks, while serviceCount counts every listed service.
        // ExtrasSummary receives both.
        var (extraChanges, extraFindings, taskCount, serviceCount) =
            AnalyzeExtras(context, facts, programFindings, warnings, cancellationToken);
        changes.AddRange(extraChanges);
        findings.AddRange(extraFindings);

        await Task.CompletedTask;
        context.Report(Id, "Done", 100);

        // For example, with five entries of which four are on and one of those four is Microsoft
        // signed, the second clause reads "3 of them from outside Microsoft". Any extras sentence
        // is appended after it.
        var enabled = entries.Count(e => e.Enabled);
        var enabledNotMicrosoft = entries.Count(e => e.Enabled && !e.IsMicrosoftSigned);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = (entries.Count == 0
                ? "Nothing extra starts with Windows."
                : $"{Words.Count(enabled, "program starts", "programs start")} with Windows, "
                  + $"{enabledNotMicrosoft} of them from outside Microsoft.") + ExtrasSummary(taskCount, serviceCount),
            Changes = changes,
            Findings = findings,
            Warnings = warnings
        };
    }

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis,
        CancellationToken cancellationToken)
    {
        // Only ticked changes are run, in the order the analysis listed them. That order decides
        // which entry triggers a key's one backup and how progress is reported.
        var selected = analysis.Changes.Where(c => c.Selected).ToList();
        if (selected.Count == 0)
        {
            return new ExecutionResult { ModuleId = Id, Succeeded = true,
                Summary = "No startup programs were selected, so nothing changed." };
        }

        // applied and skipped count every item, including tasks and services. toStopped and
        // toAllowed also collect task names through ApplyTask, while services go to
        // extras.SetToManual.
        int applied = 0, skipped = 0;
        var toStopped = new List<string>();
        var toAllowed = new List<string>();
        var warnings = new List<string>();
        var errors = new List<string>();
        var steps = new List<UndoStep>();
        var cancelled = false;
        var backupPaths = new List<string>();
        // Holds approved key paths, compared case-insensitively, that have already been exported
        // during this run (see the comment further down).
        var exported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects task and service undo records and the names set to Manual, and holds the
        // StartupSystem that SystemFor creates on first use and then reuses.
        var extras = new ExtrasRun();

        for (var i = 0; i < selected.Count; i++)
        {
            // Cancellation is checked between items only. An item already being written always
            // finishes, and a stop once something was written ends the run here, so the undo for
            // it is kept.
            if (cancellationToken.IsCancellationRequested && steps.Count + extras.Tasks.Count + extras.Services.Count > 0)
            {
                cancelled = true;
                break;
            }
            // Reached only when nothing has been written yet, or when no stop was requested. A
            // stop before any write therefore surfaces as an OperationCanceledException rather
            // than as a result with WasCancelled set.
            cancellationToken.ThrowIfCancellationRequested();
            var change = selected[i];

            // Tasks and services are not part of StartupApproved at all: turning one off goes through
            // Task Scheduler or the service settings, so those writes happen here, and everything
            // below only ever sees the Run/StartupFolder entries it understands.
            if (change.State is TaskToggle taskState)
            {
                // Progress is a share of the ticked changes. For example, the second of four
                // ticked items reports (1 + 1) × 100 / 4 = 50.
                context.Report(Id, taskState.Disable ? $"Turning off {taskState.DisplayName}" : $"Turning on {taskState.DisplayName}",
                    (i + 1) * 100.0 / selected.Count, taskState.DisplayName);
                // A false return covers both a refusal and a task that was already in the
                // requested state, so both are counted as skipped. Only the refusals also add an
                // error.
                if (ApplyTask(context, taskState, extras, errors, toStopped, toAllowed, backupPaths))
                    applied++;
                else
                    skipped++;
                continue;
            }
            if (change.State is ServiceToggle serviceState)
            {
                context.Report(Id, $"Setting {serviceState.DisplayName} to Manual",
                    (i + 1) * 100.0 / selected.Count, serviceState.DisplayName);
                // ApplyServiceAsync always sets Manual, so a ServiceToggle has no direction.
                // Turning a service back to automatic happens only through UndoAsync.
                if (await ApplyServiceAsync(context, serviceState, extras, errors, backupPaths, cancellationToken).ConfigureAwait(false))
                    applied++;
                else
                    skipped++;
                continue;
            }

            // A change of any other state type is counted as skipped without a warning or an
            // error.
            if (change.State is not StartupToggle state)
            {
                skipped++;
                continue;
            }

            context.Report(Id, state.Disable ? $"Switching off {state.DisplayName}" : $"Switching on {state.DisplayName}",
                (i + 1) * 100.0 / selected.Count, state.DisplayName);

            // Tuning up would switch off things that are there on purpose, so Windows Security is
            // refused at the point that matters rather than only hidden from the list.
            if (state.Disable && ProtectedStartupItems.IsProtected(state.ImagePath))
            {
                // Counted as skipped with a warning rather than an error, so this alone does not
                // make the run unsuccessful.
                skipped++;
                warnings.Add($"{state.DisplayName} is part of Windows Security, so it was left on.");
                context.Logger.Warning($"Refused to switch off {state.DisplayName}", Id,
                    "Windows Security's startup entry is protected by safety rule 6.");
                continue;
            }

            // Each approved key is exported once per run. Later entries under the same key reuse
            // that first backup. A failed export takes the key out of `exported` again, so the
            // next entry under it tries the backup afresh rather than writing without one.
            if (exported.Add(state.ApprovedKeyPath))
            {
                // The export happens before the first write under this key, so the saved file
                // holds the values as they were before any entry in this run was touched.
                var backup = await context.RegistryBackup.ExportAsync(state.ApprovedKeyPath, Id, cancellationToken)
                    .ConfigureAwait(false);
                // When the backup fails, the entry is skipped with a warning, nothing under that
                // key is written for this entry, and Succeeded is not affected.
                if (!backup.Succeeded)
                {
                    exported.Remove(state.ApprovedKeyPath);
                    warnings.Add($"Could not back up {state.ApprovedKeyPath}, so {state.DisplayName} was left alone.");
                    skipped++;
                    continue;
                }
                if (backup.BackupPath is not null) backupPaths.Add(backup.BackupPath);
            }

            try
            {
                // ApprovedKeyPath was built during reading from "HKLM\", a user registry prefix,
                // or the HKLM form used by the common Startup folder, so SplitApprovedPath can map
                // it back to a hive.
                var (hive, view, subKey) = SplitApprovedPath(state.ApprovedKeyPath, state.Location);
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                // CreateSubKey opens the key for writing and creates it when the StartupApproved
                // key does not exist yet. An entry that has never been toggled can therefore still
                // be switched off.
                using var key = baseKey.CreateSubKey(subKey, true);
                // If the key still cannot be opened, the entry is skipped with a warning, and no
                // undo step is recorded because nothing was written.
                if (key is null) { skipped++; warnings.Add($"Could not open the startup settings for {state.DisplayName}"); continue; }

                // A value that is absent is read as null. The undo step then records null, which
                // makes UndoAsync delete the value instead of writing one back.
                var previous = key.GetValue(state.ApprovedValueName) as byte[];
                // The disabled blob is built from the current UTC time, while the enabled blob
                // takes no input, so two enables produce identical bytes.
                var newBlob = state.Disable ? StartupApproval.BuildDisabledBlob(DateTime.UtcNow) : StartupApproval.BuildEnabledBlob();
                key.SetValue(state.ApprovedValueName, newBlob, RegistryValueKind.Binary);

                // The step stores the previous bytes as Base64 so that it survives JSON.
                // DisplayName and the Disable flag let the undo summary say which way each program
                // goes back.
                steps.Add(new UndoStep(state.ApprovedKeyPath, state.ApprovedValueName, state.Location,
                    previous is null ? null : Convert.ToBase64String(previous), state.DisplayName, state.Disable));
                applied++;
                (state.Disable ? toStopped : toAllowed).Add(state.DisplayName);
                // Both the old and new bytes are logged as hex, so the log alone shows exactly
                // what was replaced.
                context.Logger.Action(state.Disable ? "Stopped " + state.DisplayName + " from starting with Windows"
                        : "Allowed " + state.DisplayName + " to start with Windows",
                    Id, $"set {state.ApprovedKeyPath}\\{state.ApprovedValueName}",
                    $"previous value: {(previous is null ? "not set" : Convert.ToHexString(previous))}, " +
                    $"new value: {Convert.ToHexString(newBlob)}");
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denied and other failures both count as skipped and add an error, which
                // makes Succeeded false. The loop then moves on to the next ticked item.
                skipped++;
                errors.Add($"{state.DisplayName}: access denied.");
                context.Logger.Error($"Access denied changing {state.ApprovedKeyPath}", Id, ex);
            }
            catch (Exception ex)
            {
                skipped++;
                errors.Add($"{state.DisplayName}: {ex.Message}");
                context.Logger.Error($"Could not change {state.ApprovedKeyPath}", Id, ex);
            }
        }

        // Undo restores whatever was there, including removing a value that did not exist before
        // Brightfix wrote it.
        UndoToken? token = null;
        if (steps.Count + extras.Tasks.Count + extras.Services.Count > 0)
        {
            // The description names the stopped, allowed and Manual items, passing a limit of 3 to
            // Words.List. BackupPaths holds every registry export, saved task XML and service
            // backup written in this run.
            token = new UndoToken
            {
                ModuleId = Id,
                CreatedUtc = DateTimeOffset.UtcNow,
                Description = "Startup changes to " + Words.List(toStopped.Concat(toAllowed).Concat(extras.SetToManual).ToList(), 3),
                BackupPaths = backupPaths,
                PayloadJson = WritePayload(steps, extras.Tasks, extras.Services)
            };
        }

        // Success depends only on errors. Warnings about protected entries or failed key backups,
        // and tasks that were already in the requested state, leave Succeeded true.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = RunSummary(toStopped, toAllowed, skipped, extras.SetToManual),
            ChangesApplied = applied,
            ChangesSkipped = skipped,
            Warnings = warnings,
            Errors = errors,
            WasCancelled = cancelled,
            Undo = token
        };
    }

    /// <summary>
    /// The order is: read the payload, back up every affected approved key, restore the registry
    /// steps, then restore tasks and services through UndoExtrasAsync. A backup failure stops
    /// everything before any write.
    /// </summary>
    public async Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token.PayloadJson))
            return ExecutionResult.Blocked(Id, "There is nothing recorded to undo.");

        UndoPayload payload;
        // A payload that cannot be parsed blocks the undo and logs the error, instead of throwing
        // out of the method.
        try { payload = ReadPayload(token.PayloadJson); }
        catch (Exception ex)
        {
            context.Logger.Error("Could not read the undo information", Id, ex);
            return ExecutionResult.Blocked(Id, "The undo information could not be read.");
        }

        // An old bare-list payload deserializes with Tasks and Services set to null, so those
        // counts default to 0 here and in UndoExtrasAsync.
        var steps = payload.Steps ?? new List<UndoStep>();
        if (steps.Count == 0 && (payload.Tasks?.Count ?? 0) == 0 && (payload.Services?.Count ?? 0) == 0)
        {
            return ExecutionResult.Blocked(Id, "There is nothing recorded to undo.");
        }

        // Each distinct approved key is exported once before anything is written. For example,
        // three steps under HKLM Run and one under Run32 give two exports, and if either export
        // fails nothing at all is put back.
        foreach (var keyPath in steps.Select(s => s.ApprovedKeyPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var backup = await context.RegistryBackup.ExportAsync(keyPath, Id, cancellationToken).ConfigureAwait(false);
            if (!backup.Succeeded)
                return ExecutionResult.Blocked(Id, $"Nothing was put back, because {keyPath} could not be backed up first.");
        }

        int restored = 0, unnamed = 0;
        var backOn = new List<string>();
        var backOff = new List<string>();
        var errors = new List<string>();

        for (var i = 0; i < steps.Count; i++)
        {
            // Unlike ExecuteAsync, a stop here throws mid-way, so steps already restored stay
            // restored and no summary of them is returned.
            cancellationToken.ThrowIfCancellationRequested();
            var step = steps[i];
            context.Report(Id, "Putting startup programs back the way they were",
                (i + 1) * 100.0 / steps.Count);
            try
            {
                var (hive, view, subKey) = SplitApprovedPath(step.ApprovedKeyPath, step.Location);
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.CreateSubKey(subKey, true);
                // A key that cannot be opened is skipped without an error and without counting as
                // restored.
                if (key is null) continue;

                // A null previous blob means the value did not exist before the change, so
                // removing it returns the entry to its original unset state. A missing value is
                // not treated as an error.
                if (step.PreviousBlobBase64 is null)
                    key.DeleteValue(step.ApprovedValueName, throwOnMissingValue: false);
                else
                    key.SetValue(step.ApprovedValueName, Convert.FromBase64String(step.PreviousBlobBase64), RegistryValueKind.Binary);
                restored++;
                // Steps from old payloads carry no name or direction and are counted as unnamed,
                // so UndoSummary reports them only as a number.
                if (step.DisplayName is not null && step.Disabled.HasValue)
                    (step.Disabled.Value ? backOn : backOff).Add(step.DisplayName);
                else
                    unnamed++;
                context.Logger.Action("Undid a startup change", Id, $"restore {step.ApprovedKeyPath}\\{step.ApprovedValueName}",
                    step.PreviousBlobBase64 is null ? "value removed" : "previous value restored");
            }
            catch (Exception ex)
            {
                errors.Add($"{step.ApprovedValueName}: {ex.Message}");
                context.Logger.Error($"Could not undo {step.ApprovedKeyPath}\\{step.ApprovedValueName}", Id, ex);
            }
        }

        // Puts back what Brightfix turned off or set to Manual. A re-created scheduled task has
        // to get past the same judging AnalyzeAsync uses, on its saved copy.
        var automatic = new List<string>();
        // UndoExtrasAsync appends task names to backOn and backOff, so the UndoSummary call below
        // covers registry entries and tasks together. Services are reported separately through the
        // automatic list.
        restored += await UndoExtrasAsync(context, payload, backOn, backOff, automatic, errors, cancellationToken)
            .ConfigureAwait(false);

        var summary = UndoSummary(backOn, backOff, unnamed);
        if (automatic.Count > 0)
        {
            var sentence = Words.List(automatic, 3) + " will start automatically again from the next restart.";
            // When nothing else was put back, the fallback sentence from UndoSummary is replaced
            // by the services sentence rather than sitting next to it.
            summary = summary == "Nothing was put back." ? sentence : summary + " " + sentence;
        }
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = summary,
            ChangesApplied = restored,
            Errors = errors
        };
    }

    /// <summary>
    /// One finding per startup entry, and a change that switches it off or back on. Duplicate names
    /// are told apart first, so the finding, the change and the detail all show the same text.
    /// </summary>
    public static (List<PlannedChange> Changes, List<Finding> Findings) BuildPlan(
        IReadOnlyList<StartupEntry> entries, StartupFacts facts,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(facts);

        var changes = new List<PlannedChange>();
        var findings = new List<Finding>();

        // NameEntries returns the entries already sorted by their shown name, so findings and
        // changes come out in that order and not in reading order.
        foreach (var (entry, nameShown) in NameEntries(entries))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var broken = entry.Signature.Status == SignatureStatus.Invalid;
            // A missing program is judged against the facts rather than by a file check here, so
            // tests can supply their own picture of which files exist.
            var missing = StartupAdvisor.IsMissing(entry.ImagePath, facts);
            // An entry that is already off is not judged: advice to switch off something that is off
            // would be a no-op the user could not tell apart from a change.
            StartupAdvice? advice = entry.Enabled ? StartupAdvisor.Advise(entry, facts) : null;
            findings.Add(new Finding
            {
                Group = GroupName,
                Label = nameShown,
                Value = entry.Enabled ? "On" : "Off",
                Note = ProtectedStartupItems.Describe(entry.ImagePath) is { } protectedDescription && entry.Enabled
                    ? "Kept on: this is " + protectedDescription + ", which Brightfix never switches off."
                    : DescribeEntryPublisher(entry, missing),
                Severity = missing || broken ? FindingSeverity.Warning
                    : entry.Enabled ? FindingSeverity.Ok : FindingSeverity.Neutral,
                Advice = advice,
                Detail = (nameShown != entry.Name ? "Startup entry: " + entry.Name + Environment.NewLine : "")
                         + DescribeEntryPublisher(entry, missing) + Environment.NewLine
                         + entry.LocationDescription + Environment.NewLine + entry.Command
                         + ShortcutDetail(entry)
                         + (entry.ImagePath is null ? Environment.NewLine + "Could not work out which program this runs." : "")
                         + (ProtectedStartupItems.Describe(entry.ImagePath) is { } keptBecause && entry.Enabled
                             ? Environment.NewLine + "Kept on: this is " + keptBecause + ", which Brightfix never switches off."
                             : "")
                         + (advice is { } a ? Environment.NewLine + "Advice: " + a.Detail : "")
            });

            // Switching off is offered only for an entry that is on, and never for a protected one.
            if (entry.Enabled)
            {
                // A protected entry that is on gets a finding but no change at all, and
                // ExecuteAsync refuses it again through ProtectedStartupItems.IsProtected in case
                // such a change reaches it anyway.
                if (ProtectedStartupItems.Describe(entry.ImagePath) is null)
                {
                    // Changes start unticked. Suggested is true only when the advisor returned
                    // advice that says to switch it off, and an entry that is off never has
                    // advice.
                    changes.Add(new PlannedChange
                    {
                        Kind = ChangeKind.RegistryWrite,
                        Description = missing
                            ? "Stop " + nameShown + " from starting with Windows (the file it points at is missing)"
                            : broken
                                ? "Stop " + nameShown + " from starting with Windows (its signature does not check out)"
                                : "Stop " + nameShown + " from starting with Windows",
                        Target = entry.ApprovedKeyPath + "\\" + entry.ApprovedValueName,
                        Subject = nameShown,
                        IsReversible = true,
                        Selected = false,
                        Suggested = advice?.IsSuggestOff == true,
                        State = new StartupToggle(nameShown, entry.ApprovedKeyPath, entry.ApprovedValueName,
                            entry.Location, Disable: true, ImagePath: entry.ImagePath)
                    });
                }
            }
            else
            {
                // Re-enabling is offered for every entry that is off, including protected ones and
                // ones with a broken signature, whose description carries a warning. It is never
                // suggested.
                changes.Add(new PlannedChange
                {
                    Kind = ChangeKind.RegistryWrite,
                    Description = broken ? "Let " + nameShown + " start with Windows again (careful: its signature does not check out)" : "Let " + nameShown + " start with Windows again",
                    Target = entry.ApprovedKeyPath + "\\" + entry.ApprovedValueName,
                    Subject = nameShown,
                    IsReversible = true,
                    Selected = false,
                    State = new StartupToggle(nameShown, entry.ApprovedKeyPath, entry.ApprovedValueName,
                        entry.Location, Disable: false, ImagePath: entry.ImagePath)
                });
            }
        }

        return (changes, findings);
    }

    /// <summary>
    /// For example, backOn holding "A" and unnamed being 2 gives "A will start with Windows again.
    /// Put 2 startup programs back the way they were." With nothing at all, the fixed sentence is
    /// returned, and UndoAsync tests for exactly that string.
    /// </summary>
    internal static string UndoSummary(IReadOnlyList<string> backOn, IReadOnlyList<string> backOff, int unnamed)
    {
        var sentences = new List<string>();
        if (backOn.Count > 0) sentences.Add(Words.List(backOn, 3) + " will start with Windows again.");
        if (backOff.Count > 0) sentences.Add(Words.List(backOff, 3) + " will no longer start with Windows.");
        if (unnamed > 0)
            sentences.Add(unnamed == 1 ? "Put 1 startup program back the way it was."
                : $"Put {unnamed} startup programs back the way they were.");
        return sentences.Count == 0 ? "Nothing was put back." : string.Join(" ", sentences);
    }

    /// <summary>Reads the Run keys and Startup folders, then checks each program's signature.</summary>
    internal static List<StartupEntry> ReadEntries(ModuleContext context, InteractiveUser user, List<string> warnings,
        CancellationToken cancellationToken, bool signatures = true)
    {
        // Entries are appended in a fixed order: HKLM 64-bit, HKLM 32-bit, the user Run key, the
        // user Startup folder, then the common Startup folder. A failure in one location adds a
        // warning and leaves the others unaffected.
        var entries = new List<StartupEntry>();
        // Both registry views of HKLM Run are read, because 32-bit programs register under the
        // redirected key. Each view pairs with its own approved key, which is read in the 64-bit
        // view, as it is written.
        ReadMachineRunKey(entries, warnings, context, RegistryView.Registry64, StartupLocation.MachineRun64, ApprovedRun);
        ReadMachineRunKey(entries, warnings, context, RegistryView.Registry32, StartupLocation.MachineRun32, ApprovedRun32);
        // The personal Run key and Startup folder are read only when the user's settings can be
        // opened. The HKLM keys and the common folder are always tried.
        if (user.IsUsable)
            ReadUserRunKey(entries, warnings, context, user, StartupLocation.UserRun64, ApprovedRun);
        cancellationToken.ThrowIfCancellationRequested();

        context.Report(ModuleId, "Reading the Startup folders", 60);
        if (user.IsUsable)
            ReadStartupFolder(entries, warnings, context, UserContext.GetStartupFolder(user), StartupLocation.UserStartupFolder, user);
        // The all users Startup folder comes from the process's own environment, so it does not
        // depend on which user is signed in.
        ReadStartupFolder(entries, warnings, context, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            StartupLocation.CommonStartupFolder, user);

        if (signatures)
        {
            // Signatures are checked in parallel because each check can be slow. Each iteration
            // writes only its own entry's Signature, so there is no shared write. The degree of
            // parallelism is clamped, so 16 processors give 8 and a single processor gives 2.
            Parallel.ForEach(entries,
                new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8) },
                entry => entry.Signature = StartupApproval.GetSignature(entry.ImagePath));
        }
        return entries;
    }

    /// <summary>
    /// The Run key is opened in the requested view, but its approved key always in the 64-bit view.
    /// The path recorded on each entry starts with "HKLM\" so that SplitApprovedPath maps it back
    /// to LocalMachine.
    /// </summary>
    private static void ReadMachineRunKey(List<StartupEntry> entries, List<string> warnings, ModuleContext context,
        RegistryView view, StartupLocation location, string approvedSubKey)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var runKey = baseKey.OpenSubKey(RunSubKey);
            // A missing Run key is treated as having no entries and raises no warning.
            if (runKey is null) return;
            using var approvedBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // The approved key may be absent when nothing has ever been toggled. AddEntries then
            // passes null approval data for every value.
            using var approvedKey = approvedBase.OpenSubKey(approvedSubKey);
            AddEntries(entries, runKey, approvedKey, location, @"HKLM\" + approvedSubKey);
        }
        catch (Exception ex)
        {
            warnings.Add($"Could not read one of the startup locations ({location}).");
            context.Logger.Warning($"Could not read HKLM {RunSubKey} ({view})", ModuleId, ex.Message);
        }
    }

    private static void ReadUserRunKey(List<StartupEntry> entries, List<string> warnings, ModuleContext context,
        InteractiveUser user, StartupLocation location, string approvedSubKey)
    {
        try
        {
            // Both keys are opened read-only in the 64-bit view through UserContext, which reads
            // either the current user's hive or the signed in user's loaded hive under the
            // recorded prefix.
            using var runKey = UserContext.OpenSubKey(user, RunSubKey, RegistryView.Registry64, false);
            if (runKey is null) return;
            using var approvedKey = UserContext.OpenSubKey(user, approvedSubKey, RegistryView.Registry64, false);
            AddEntries(entries, runKey, approvedKey, location, user.RegistryPrefix + "\\" + approvedSubKey);
        }
        catch (Exception ex)
        {
            warnings.Add("Could not read the startup programs for " + user.AccountName + ".");
            context.Logger.Warning("Could not read " + user.RegistryPrefix + " " + RunSubKey, ModuleId, ex.Message);
        }
    }

    /// <summary>
    /// The Run value name serves as both the entry's Name and its ApprovedValueName. That shared
    /// name is the only link between a Run value and its toggle.
    /// </summary>
    private static void AddEntries(List<StartupEntry> entries, RegistryKey runKey, RegistryKey? approvedKey,
        StartupLocation location, string approvedKeyPath)
    {
        foreach (var valueName in runKey.GetValueNames())
        {
            var command = runKey.GetValue(valueName)?.ToString();
            // Values that are empty or whitespace are skipped, so they neither appear nor can be
            // toggled.
            if (string.IsNullOrWhiteSpace(command)) continue;

            var approved = approvedKey?.GetValue(valueName) as byte[];
            // The command is resolved to the program it runs and, when it goes through a shortcut,
            // to that shortcut's path and target kind. These feed signature checking, naming and
            // the shortcut detail line.
            var (imagePath, shortcutPath, shortcut) = StartupApproval.ResolveCommand(command, null);
            entries.Add(new StartupEntry
            {
                Name = valueName,
                Command = command,
                Location = location,
                Enabled = StartupApproval.IsEnabled(approved),
                ImagePath = imagePath,
                ShortcutPath = shortcutPath,
                ShortcutKind = shortcut?.Kind ?? ShortcutTargetKind.Unknown,
                AppUserModelId = shortcut?.AppUserModelId,
                ApprovedKeyPath = approvedKeyPath,
                ApprovedValueName = valueName
            });
        }
    }

    /// <summary>
    /// For a file such as "Tool.lnk" the entry is named "Tool", but its approved value name stays
    /// "Tool.lnk". The StartupApproved key for folders is keyed by the full file name.
    /// </summary>
    private static void ReadStartupFolder(List<StartupEntry> entries, List<string> warnings, ModuleContext context,
        string folder, StartupLocation location, InteractiveUser user)
    {
        // A folder that is unset or not present yields no entries and no warning.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

        var common = location == StartupLocation.CommonStartupFolder;
        // The common folder's toggles live under HKLM and the user folder's under that user's
        // hive. The prefix is built into ApprovedKeyPath so that the write later lands in the same
        // place.
        var prefix = common ? "HKLM" : user.RegistryPrefix;
        try
        {
            // baseKey stays null for the user folder, and a using declaration on a null reference
            // is allowed. It exists only to keep the HKLM base key open while the approved key is
            // read.
            using var baseKey = common ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) : null;
            using var approvedKey = common
                ? baseKey!.OpenSubKey(ApprovedStartupFolder)
                : UserContext.OpenSubKey(user, ApprovedStartupFolder, RegistryView.Registry64, false);
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var fileName = Path.GetFileName(file);
                // The folder's desktop.ini is skipped because it is Explorer's folder settings
                // file, not something that starts at sign-in.
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                var approved = approvedKey?.GetValue(fileName) as byte[];
                // A shortcut is recorded with its resolved target as ImagePath and itself as
                // ShortcutPath. Any other file is its own ImagePath and has no shortcut.
                var isShortcut = ShortcutResolver.IsShortcut(file);
                var target = isShortcut ? ShortcutResolver.Resolve(file) : null;
                entries.Add(new StartupEntry
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    Command = file,
                    Location = location,
                    Enabled = StartupApproval.IsEnabled(approved),
                    ImagePath = isShortcut ? target!.Path : file,
                    ShortcutPath = isShortcut ? file : null,
                    ShortcutKind = target?.Kind ?? ShortcutTargetKind.Unknown,
                    AppUserModelId = target?.AppUserModelId,
                    ApprovedKeyPath = prefix + "\\" + ApprovedStartupFolder,
                    ApprovedValueName = fileName
                });
            }
        }
        catch (Exception ex)
        {
            warnings.Add("Could not read the " + (common ? "all users" : "user") + " Startup folder.");
            context.Logger.Warning("Could not read startup folder " + folder, ModuleId, ex.Message);
        }
    }

    /// <summary>Turns "HKLM\...", "HKU\..." or a current user path into the hive, view and sub key to open.</summary>
    private static (RegistryHive Hive, RegistryView View, string SubKey) SplitApprovedPath(string fullPath, StartupLocation location)
    {
        // For example, "HKLM\SOFTWARE\Microsoft\..." gives LocalMachine with the sub key
        // "SOFTWARE\Microsoft\...", and "HKU\<sid>\SOFTWARE\..." gives Users with
        // "<sid>\SOFTWARE\...". Any other prefix falls through to CurrentUser.
        var slash = fullPath.IndexOf('\\');
        var hiveName = slash < 0 ? fullPath : fullPath.Substring(0, slash);
        var subKey = slash < 0 ? string.Empty : fullPath.Substring(slash + 1);
        var hive = hiveName.ToUpperInvariant() switch
        {
            "HKLM" => RegistryHive.LocalMachine,
            "HKU" => RegistryHive.Users,
            _ => RegistryHive.CurrentUser
        };
        // The view is always 64-bit, the same view every approved key is read in, so a write
        // always lands on the value that was read.
        return (hive, RegistryView.Registry64, subKey);
    }

    /// <summary>
    /// Execute-time half of the task candidacy. Task Scheduler remains the source of truth: by the time
    /// this runs the user may have changed the task, turned it off already, or powered off
    /// mid-run. Every one of those is re-read here, and a task that is gone, no longer passing
    /// <see cref="StartupTasks.Judge"/> or already in the requested state is reported as nothing to do
    /// rather than being written to again.
    /// </summary>
    private bool ApplyTask(ModuleContext context, TaskToggle toggle, ExtrasRun run,
        List<string> errors, List<string> stopped, List<string> allowed, List<string> backupPaths)
    {
        ScheduledTaskRecord? task;
        // Only the expected exception types are caught here. Anything else propagates out of
        // ExecuteAsync.
        try { task = _tasks.Find(toggle.Path); }
        catch (Exception ex) when (IsExpected(ex))
        {
            errors.Add(toggle.DisplayName + ": Task Scheduler could not be asked about it, so it was left as it was.");
            context.Logger.Error("Could not read the scheduled task " + toggle.Path, Id, ex);
            return false;
        }
        if (task is null)
        {
            errors.Add(toggle.DisplayName + " is not in Task Scheduler any more, so there was nothing to change.");
            return false;
        }

        // The StartupSystem is shared across the run through ExtrasRun, so several tasks and
        // services judged in one run reuse it.
        var system = SystemFor(run, context);
        // This judging uses facts that carry only a file check, not the full analysis facts, so it
        // re-tests whether the task is still eligible rather than repeating the advice.
        StartupTask? current = StartupTasks.Judge(task, system, FactsFor(system));
        if (current is null || current.KeptBecause is not null)
        {
            errors.Add(toggle.DisplayName + " was left as it was, because it is no longer one Brightfix changes.");
            context.Logger.Warning("Refused to change the scheduled task " + toggle.Path, Id,
                "It no longer passes StartupTasks.Judge.");
            return false;
        }
        // Execute-time re-check: a task already in the requested state is left alone, so re-running is safe.
        if (task.Enabled != toggle.Disable)
        {
            context.Logger.Info(toggle.Path + " was already " + (task.Enabled ? "on" : "off") + ", nothing to change.", Id);
            return false;
        }

        string? copy;
        // The XML copy is written before the enabled flag is touched. Only file system failures
        // are caught, and if no copy exists the task is refused.
        try { copy = SaveTaskXml(context, task); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            errors.Add("Could not save a copy of " + toggle.DisplayName + " first, so it was left as it was.");
            context.Logger.Error("Could not save the XML of " + toggle.Path, Id, ex);
            return false;
        }
        if (copy is null)
        {
            errors.Add("Could not read " + toggle.DisplayName + "'s settings to save a copy first, so it was left as it was.");
            return false;
        }
        backupPaths.Add(copy);

        // The written value is the opposite of Disable: true turns the task off, false turns it
        // back on.
        try { _tasks.SetEnabled(toggle.Path, !toggle.Disable); }
        catch (Exception ex) when (IsExpected(ex))
        {
            errors.Add(IsAccessDenied(ex)
                ? toggle.DisplayName + " belongs to another account, so Windows would not let Brightfix change it. It was left as it was."
                : toggle.DisplayName + ": Windows would not change it (" + Unwrap(ex).Message.Trim() + "). It was left as it was.");
            context.Logger.Error("Could not change the scheduled task " + toggle.Path, Id, Unwrap(ex));
            return false;
        }

        // The task is read back after the write. If it is missing or still in the old state, an
        // error is added, but the undo record below is still kept and the method still returns
        // true.
        var now = SafeFind(toggle.Path);
        if (now is null || now.Enabled == toggle.Disable)
        {
            errors.Add(toggle.DisplayName + ": Windows did not keep the change.");
            context.Logger.Warning(toggle.Path + " reads " + (now is null ? "missing" : now.Enabled ? "on" : "off") + " after the change",
                Id);
        }

        // The undo record holds the enabled state and XML from before the write, plus the path of
        // the saved copy. UndoExtrasAsync compares against that XML and can re-register from it.
        run.Tasks.Add(new TaskUndo(toggle.Path, toggle.DisplayName, task.Enabled, task.Xml, copy));
        (toggle.Disable ? stopped : allowed).Add(toggle.DisplayName);
        context.Logger.Action(toggle.Disable ? "Turned off the scheduled task " + toggle.DisplayName
                : "Turned the scheduled task " + toggle.DisplayName + " back on",
            Id, "IRegisteredTask.Enabled = " + (!toggle.Disable).ToString().ToLowerInvariant() + " (" + toggle.Path + ")",
            "previous: " + (task.Enabled ? "on" : "off") + ", task XML saved to " + copy);
        return true;
    }

    private async Task<bool> ApplyServiceAsync(ModuleContext context, ServiceToggle toggle, ExtrasRun run,
        List<string> errors, List<string> backupPaths, CancellationToken cancellationToken)
    {
        // A service is only changed once the careful question has been answered.
        if (!ModuleOptions.IsCarefulConfirmed(context))
        {
            // Without the confirmation flag in the context, every service change is refused and
            // counted as skipped, even though it was ticked.
            errors.Add(toggle.DisplayName + " was left as it was, because changing a service needs the second question answered first.");
            context.Logger.Warning("Refused to change the service " + toggle.ServiceName, Id,
                "Execute was not told the careful question was answered.");
            return false;
        }

        ServiceRecord? fresh;
        try { fresh = _services.Find(toggle.ServiceName); }
        catch (Exception ex) when (IsExpected(ex))
        {
            errors.Add(toggle.DisplayName + ": Windows could not be asked about it, so it was left as it was.");
            context.Logger.Error("Could not read the service " + toggle.ServiceName, Id, ex);
            return false;
        }
        if (fresh is null)
        {
            errors.Add(toggle.DisplayName + " is not installed any more, so there was nothing to change.");
            return false;
        }

        var system = SystemFor(run, context);
        // The service is re-read and re-checked for eligibility against the Manual choice at
        // execute time. If the check fails, the reason is logged and nothing is written.
        if (!StartupServices.CanWrite(fresh, system, FactsFor(system), ServiceStartChoice.Manual, out var excluded))
        {
            errors.Add(toggle.DisplayName + " was left as it was, because it is no longer one Brightfix changes.");
            context.Logger.Warning("Refused to change the service " + toggle.ServiceName, Id, "StartupServices.CanWrite said " + excluded + ".");
            return false;
        }

        // A backup without a path counts as a failure, because the undo token's BackupPaths needs
        // a file for every service changed.
        var backup = await _services.BackupAsync(context, toggle.ServiceName, cancellationToken).ConfigureAwait(false);
        if (!backup.Succeeded || backup.BackupPath is null)
        {
            errors.Add("Could not back up the settings of " + toggle.DisplayName + ", so it was left as it was.");
            return false;
        }
        backupPaths.Add(backup.BackupPath);

        // Only the start type is changed here. The service is not stopped, which is why the log
        // line below records whether it was running.
        try { _services.SetStartType(toggle.ServiceName, ServiceStartChoice.Manual); }
        catch (Exception ex) when (IsExpected(ex))
        {
            errors.Add(IsAccessDenied(ex)
                ? "Windows would not let Brightfix change " + toggle.DisplayName + ". It was left as it was."
                : toggle.DisplayName + ": Windows would not change it (" + Unwrap(ex).Message.Trim() + "). It was left as it was.");
            context.Logger.Error("Could not change the service " + toggle.ServiceName, Id, Unwrap(ex));
            return false;
        }

        // The undo record stores AutoStart as the previous start type together with the service's
        // delayed-start flag, so undo returns it to automatic with the same delay setting.
        run.Services.Add(new ServiceUndo(toggle.ServiceName, toggle.DisplayName, StartupServices.AutoStart, fresh.DelayedAutoStart, backup.BackupPath));
        run.SetToManual.Add(toggle.DisplayName);
        context.Logger.Action("Set the service " + toggle.DisplayName + " to Manual", Id,
            "ChangeServiceConfigW " + toggle.ServiceName + " SERVICE_DEMAND_START (3)",
            "previous: automatic" + (fresh.DelayedAutoStart ? " (delayed start)" : "") + ", "
            + (fresh.Running ? "running, left running" : "not running") + "; " +
            $"key backed up to {backup.BackupPath}");
        return true;
    }

    /// <summary>
    /// Writes the task's XML layout next to the session's other copies, before the setting is ever
    /// touched. Refused when the OS gave nothing back, because a task Brightfix could not save is
    /// not one it can promise to put back.
    /// </summary>
    private string? SaveTaskXml(ModuleContext context, ScheduledTaskRecord task)
    {
        // A null return tells ApplyTask to refuse the change. During undo it only produces a debug
        // line.
        if (string.IsNullOrWhiteSpace(task.Xml)) return null;
        var folder = Path.Combine(context.RegistryBackup.SessionFolder, "Tasks");
        Directory.CreateDirectory(folder);
        // For example, the task path "\Vendor\Updater" becomes "Vendor_Updater", is passed through
        // LogPaths.Sanitize and gets ".xml" appended.
        var fileName = LogPaths.Sanitize(task.Path.Trim('\\').Replace('\\', '_')) + ".xml";
        var path = Path.Combine(folder, fileName);
        // Earlier copies are never overwritten. If "Vendor_Updater.xml" exists,
        // "Vendor_Updater-1.xml" is tried, then "-2", and so on.
        for (int n = 1; File.Exists(path); n++) path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)}-{n}.xml");
        // Written as UTF-16 (System.Text.Encoding.Unicode), the encoding Task Scheduler task XML
        // declares.
        File.WriteAllText(path, task.Xml, System.Text.Encoding.Unicode);
        context.Logger.Action("Saved a scheduled task before changing it", Id, "IRegisteredTask.Xml (" + task.Path + ")",
            "saved to " + path);
        return path;
    }

    /// <summary>
    /// Used only for the read-back after a write. An expected failure becomes null, which ApplyTask
    /// reports as "did not keep the change".
    /// </summary>
    private ScheduledTaskRecord? SafeFind(string path)
    {
        try { return _tasks.Find(path); }
        catch (Exception ex) when (IsExpected(ex)) { return null; }
    }

    /// <returns>How many of the stored changes were put back.</returns>
    private async Task<int> UndoExtrasAsync(ModuleContext context, UndoPayload payload, List<string> backOn,
        List<string> backOff, List<string> backToAutomatic, List<string> errors, CancellationToken cancellationToken)
    {
        // The StartupSystem is built only when a task has to be re-created or a service has to be
        // re-checked, so an undo that only flips flags never builds one.
        int restored = 0;
        StartupSystem? system = null;

        foreach (var task in payload.Tasks ?? new List<TaskUndo>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null percentage is passed, so these steps report what is happening without moving
            // the progress value.
            context.Report(Id, "Putting back " + task.DisplayName, null, task.DisplayName);
            try
            {
                // A task whose definition changed since is left alone, and the stored copy stays where
                // the user can find it. A task that is gone is registered again from its saved copy.
                ScheduledTaskRecord? current = _tasks.Find(task.Path);
                // Before undoing, the task's current XML is saved as well. A null result is only
                // logged, and file errors fall into the catch below.
                if (current is not null && SaveTaskXml(context, current) is null)
                    context.Logger.Debug(task.Path + " has no XML to save before undo.", Id);
                // The definitions are compared with the enabled flag removed, so the flag this
                // module changed does not count as a difference. When no XML was stored,
                // current.Xml is compared with itself and the flag is restored.
                if (current is not null && TaskXml.WithoutEnabledFlag(current.Xml) == TaskXml.WithoutEnabledFlag(task.Xml ?? current.Xml))
                {
                    _tasks.SetEnabled(task.Path, task.WasEnabled);
                    context.Logger.Action("Undid a scheduled task change", Id,
                        "IRegisteredTask.Enabled = " + task.WasEnabled.ToString().ToLowerInvariant() + " (" + task.Path + ")",
                        "previous setting restored");
                }
                else if (current is null)
                {
                    system ??= _system(context.Logger);
                    // A task that has disappeared is re-created only when RecreateRefusal finds no
                    // reason against it. Otherwise the reason and the path of the saved copy go
                    // into the errors.
                    if (RecreateRefusal(task, system) is { } refused)
                    {
                        errors.Add(task.DisplayName + " is not in Task Scheduler any more, and " + refused + ", so Brightfix did not put it back. " +
                            (task.XmlBackupPath is null ? "" : "The copy saved before the change is at " + task.XmlBackupPath + "."));
                        context.Logger.Warning("Did not recreate the scheduled task " + task.Path, Id, refused);
                        continue;
                    }
                    // Registration uses the XML saved at execute time. RecreateRefusal has already
                    // rejected an empty copy.
                    _tasks.Register(task.Path, task.Xml!);
                    context.Logger.Action("Undid a scheduled task change from its saved copy", Id,
                        "ITaskFolder.RegisterTask TASK_CREATE (" + task.Path + ")",
                        "registered again from " + task.XmlBackupPath);
                }
                else
                {
                    errors.Add($"{task.DisplayName} was changed by its program after Brightfix turned it off, so it " +
                        $"was left as it is now. The copy saved before the change is at {task.XmlBackupPath}.");
                    context.Logger.Warning("Did not undo the scheduled task " + task.Path, Id,
                        "Its definition changed since; not overwritten.");
                    continue;
                }
                // restored and the direction lists are updated only after a flag restore or a
                // re-registration succeeds. The refusal branches continue past this point.
                restored++;
                (task.WasEnabled ? backOn : backOff).Add(task.DisplayName);
            }
            catch (Exception ex) when (IsExpected(ex) || ex is IOException)
            {
                errors.Add(IsAccessDenied(ex)
                    ? task.DisplayName + " belongs to another account, so Windows would not let Brightfix put it back. Its saved copy is at " + task.XmlBackupPath + "."
                    : task.DisplayName + " could not be put back (" + Unwrap(ex).Message.Trim() + "). Its saved copy is at " + task.XmlBackupPath + ".");
                context.Logger.Error("Could not undo the scheduled task " + task.Path, Id, Unwrap(ex));
            }
        }

        foreach (var service in payload.Services ?? new List<ServiceUndo>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            context.Report(Id, "Putting back " + service.DisplayName, null, service.DisplayName);
            try
            {
                ServiceRecord? current = _services.Find(service.ServiceName);
                // A service that is no longer installed adds an error and is skipped, with no
                // attempt to re-create it.
                if (current is null)
                {
                    errors.Add(service.DisplayName + " is not installed any more, so there was nothing to put back.");
                    continue;
                }
                // Already automatic again, as it was before: nothing to write.
                if (current.StartType == StartupServices.AutoStart && current.DelayedAutoStart == service.DelayedAutoStart)
                {
                    // Counted as restored and reported as automatic even though nothing is
                    // written.
                    restored++;
                    backToAutomatic.Add(service.DisplayName);
                    continue;
                }
                system ??= _system(context.Logger);
                // The re-check now targets the Automatic choice. A service whose current state no
                // longer qualifies is left as it is, with the reason logged.
                if (!StartupServices.CanWrite(current, system, FactsFor(system), ServiceStartChoice.Automatic, out var excluded))
                {
                    errors.Add(service.DisplayName + " was changed again since Brightfix set it to Manual, so it was left as it is now.");
                    context.Logger.Warning("Did not undo the service " + service.ServiceName, Id, "StartupServices.CanWrite said " + excluded + ".");
                    continue;
                }
                // The service's current settings are backed up before the write, just as
                // ExecuteAsync did, so undoing the undo remains possible from that file.
                var backup = await _services.BackupAsync(context, service.ServiceName, cancellationToken).ConfigureAwait(false);
                if (!backup.Succeeded)
                {
                    errors.Add(service.DisplayName + " was not put back, because its settings could not be backed up first.");
                    continue;
                }
                // The delayed-start flag recorded at execute time is written back together with
                // the automatic start type.
                _services.SetStartType(service.ServiceName, ServiceStartChoice.Automatic, service.DelayedAutoStart);
                restored++;
                backToAutomatic.Add(service.DisplayName);
                context.Logger.Action("Undid a service change", Id, "ChangeServiceConfigW " + service.ServiceName + " SERVICE_AUTO_START (2), delayed start " + (service.DelayedAutoStart ? "on" : "off"),
                    "previous start type restored");
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                errors.Add(service.DisplayName + " could not be put back (" + Unwrap(ex).Message.Trim() + ").");
                context.Logger.Error("Could not undo the service " + service.ServiceName, Id, Unwrap(ex));
            }
        }
        return restored;
    }

    /// <summary>
    /// Why a task that is gone may not be registered again from its saved XML, or null when it may:
    /// the copy must have been stored, it must not be one of Microsoft's tasks, it must still pass
    /// <see cref="StartupTasks.Judge"/>, its program must still be there, and that program must not
    /// sit in a folder any account can change.
    /// </summary>
    internal static string? RecreateRefusal(TaskUndo task, StartupSystem system)
    {
        // The checks run in order and the first failure wins: saved copy present, not in a
        // Microsoft folder, still passes Judge, program file exists, program not in a writable
        // folder.
        if (string.IsNullOrWhiteSpace(task.Xml)) return "there is no saved copy";
        (string folder, string name) = ScheduledTaskRecord.Split(task.Path);
        if (StartupTasks.IsMicrosoftFolder(folder)) return "it is one of Microsoft's tasks";
        // The candidate is judged as it would be registered, with its saved XML and its recorded
        // enabled state, using facts whose only input is the system's file check.
        StartupTask? judged = StartupTasks.Judge(new ScheduledTaskRecord(folder, name, task.WasEnabled, task.Xml),
            system, new StartupFacts { FileExists = system.FileExists });
        if (judged is null || judged.KeptBecause is not null)
            return "its saved copy is no longer one Brightfix changes";
        bool programThere;
        // An exception from the file check counts as the program being absent, which refuses the
        // re-creation instead of failing the whole undo.
        try { programThere = system.FileExists(judged.ImagePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { programThere = false; }
        if (!programThere) return "the program it starts is not there any more";
        if (system.IsUserWritable(judged.ImagePath)) return "the program it starts is in a folder any account can change";
        return null;
    }

    internal static UndoPayload ReadPayload(string json)
    {
        // Undo payloads written before scheduled tasks and services existed were a bare list of
        // registry writes, and an old History entry is still on disk, so it is still readable.
        if (json.TrimStart().StartsWith('['))
            return new UndoPayload(JsonSerializer.Deserialize<List<UndoStep>>(json) ?? new List<UndoStep>(), null, null);
        // A JSON null yields an empty wrapped payload, which UndoAsync then blocks as having
        // nothing recorded.
        return JsonSerializer.Deserialize<UndoPayload>(json) ?? new UndoPayload(new List<UndoStep>(), null, null);
    }

    /// <summary>
    /// The bare array form is kept whenever no task or service changed, and the leading '[' is how
    /// ReadPayload tells the two forms apart.
    /// </summary>
    internal static string WritePayload(List<UndoStep> steps, List<TaskUndo> tasks, List<ServiceUndo> services)
        => tasks.Count > 0 || services.Count > 0
            ? JsonSerializer.Serialize(new UndoPayload(steps, tasks, services))
            // Nothing else changed: keep the original format so a payload from this version still
            // reads on an older build that does not recognise the wrapper.
            : JsonSerializer.Serialize(steps);

    /// <summary>The summary an execution ends with.</summary>
    internal static string RunSummary(
        IReadOnlyList<string> stopped, IReadOnlyList<string> allowed, int skipped,
        IReadOnlyList<string>? manual = null)
    {
        // The sentences always come in this order: stopped, allowed, services, a "Nothing was
        // changed." fallback, the skipped count, then the restart note.
        var sentences = new List<string>();
        // A null list of Manual names is treated as empty, so callers with no service changes can
        // leave it out.
        manual ??= Array.Empty<string>();
        if (stopped.Count > 0) sentences.Add(Words.List(stopped, 3) + " will no longer start with Windows.");
        if (allowed.Count > 0) sentences.Add(Words.List(allowed, 3) + " will start with Windows again.");
        if (manual.Count > 0) sentences.Add(ServicesSentence(manual));
        if (sentences.Count == 0) sentences.Add("Nothing was changed.");
        if (skipped > 0) sentences.Add(Words.Count(skipped, "program", "programs") + " could not be changed.");
        // The restart note is added only for Run and Startup folder style changes and for tasks,
        // which share the stopped and allowed lists. A run that changed only services ends with
        // the services sentence, which already mentions the restart.
        if (stopped.Count + allowed.Count > 0) sentences.Add("A restart is not needed, the change takes effect at the next startup.");
        return string.Join(" ", sentences);
    }

    /// <summary>
    /// Returns an empty string for no services, so a caller could append it unconditionally.
    /// RunSummary calls it only when there is at least one.
    /// </summary>
    internal static string ServicesSentence(IReadOnlyList<string> manual)
        => manual.Count == 0
            ? ""
            : Words.List(manual, 3) + " will start only when a program needs it, from the next restart. "
              + (manual.Count == 1 ? "It keeps running until then." : "They keep running until then.");

    /// <summary>
    /// Tasks are named in alphabetical order, and each name claimed through Unique is added to
    /// taken, so a later task or service with the same name gets the suffix.
    /// </summary>
    public static (List<PlannedChange> Changes, List<Finding> Findings) BuildTaskPlan(IReadOnlyList<StartupTask> tasks, ISet<string> taken,
        DateTime? nowLocal = null)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        ArgumentNullException.ThrowIfNull(taken);

        var changes = new List<PlannedChange>();
        var findings = new List<Finding>();
        foreach (var task in tasks.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var name = Unique(task.Name, " (scheduled task)", task.Path, taken);
            var broken = task.Signature.Status == SignatureStatus.Invalid;
            // When the program is missing, the publisher line says so instead of describing a
            // signature that could not apply.
            var publisher = task.ProgramMissing ? "The program it starts is missing, so who made it cannot be checked."
                : DescribePublisher(task.Signature);
            // The detail lists the path, the triggers (passing a limit of 4 to Words.List, or a
            // generic line when none were described), the account, the publisher and the command,
            // falling back to the program path when there is no command.
            var detail = new System.Text.StringBuilder()
                .Append("Scheduled task: ").Append(task.Path).Append(Environment.NewLine)
                .Append(task.TriggerWords.Count == 0 ? "Runs on its own triggers." : "Runs " + Words.List(task.TriggerWords, 4) + ".").Append(Environment.NewLine)
                .Append("Runs as ").Append(task.RunAs).Append('.').Append(Environment.NewLine)
                .Append(publisher).Append(Environment.NewLine)
                .Append(task.Command ?? task.ImagePath);
            if (task.KeptBecause is not null) detail.Append(Environment.NewLine).Append(task.KeptBecause);
            if (task.Advice?.Detail is { } advice) detail.Append(Environment.NewLine).Append("Advice: ").Append(advice);

            findings.Add(new Finding
            {
                Group = TaskGroup,
                Label = name,
                Value = task.Enabled ? "On" : "Off",
                Note = task.KeptBecause is not null && task.Enabled ? task.KeptBecause
                    : "Runs " + task.WhenText + ". " + publisher,
                Severity = task.ProgramMissing || broken ? FindingSeverity.Warning
                    : task.Enabled ? FindingSeverity.Ok : FindingSeverity.Neutral,
                Advice = task.Advice,
                Detail = detail.ToString()
            });

            // A kept task offers nothing at all: the list must not look as safe to turn off as anything else.
            if (task.KeptBecause is null)
                changes.Add(new PlannedChange
                {
                    Kind = ChangeKind.ScheduledTask,
                    Description = task.Enabled
                        ? (task.ProgramMissing ? "Turn off the scheduled task " + name + " (the program it starts is missing)"
                            : "Turn off the scheduled task " + name + ", so it no longer runs " + task.WhenText)
                        : "Turn the scheduled task " + name + " back on",
                    Target = task.Path,
                    Subject = name,
                    IsReversible = true,
                    Selected = false,
                    Suggested = task.Enabled && task.Advice?.IsSuggestOff == true,
                    State = new TaskToggle(name, task.Path, task.Enabled)
                });
        }
        return (changes, findings);
    }

    public static (List<PlannedChange> Changes, List<Finding> Findings) BuildServicePlan(
        IReadOnlyList<StartupService> services, ISet<string> taken, DateTime? nowLocal = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(taken);
        // The current time is taken once, so every slow-startup date in this plan is worded
        // relative to the same moment. Tests can pass a fixed time.
        var now = nowLocal ?? DateTime.Now;

        var changes = new List<PlannedChange>();
        var findings = new List<Finding>();
        foreach (var service in services.OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            var name = Unique(service.DisplayName, " (service)", service.Name, taken);
            var record = service.Record;
            var publisher = DescribePublisher(service.Signature);
            string? delayNote = null, slowNote = null;
            // When Windows recorded the service as slowing startup, a short note with the date
            // goes on the finding and a longer line with the slowdown in seconds, to one decimal
            // place, goes into the detail.
            if (service.SlowNote is { } note)
            {
                var when = StartupAdvisor.ShortDate(note.WhenLocal, now);
                delayNote = " Windows noted it delayed startup on " + when + ".";
                slowNote = "Windows' startup diagnostics (Diagnostics-Performance event 103) on " + when
                           + ": " + note.SlowerBy.TotalSeconds.ToString("0.0") + " seconds slower than usual.";
            }
            // A locked or protected service shows the protection note instead of the publisher,
            // and its detail adds the launch protection level.
            var protectedNote = service.IsLockedProtected
                ? "Kept as it is: it is protected by Windows or your antivirus, so Brightfix does not change it."
                : null;
            var detail = new System.Text.StringBuilder()
                .Append("Service name: ").Append(record.Name).Append(Environment.NewLine)
                .Append(StartupServices.StartWords(record)).Append('.').Append(Environment.NewLine)
                .Append(record.Running ? "Running now." : "Not running now.").Append(Environment.NewLine)
                .Append(publisher).Append(Environment.NewLine)
                .Append(record.BinaryPath ?? service.ImagePath ?? "Program not reported");
            if (!string.IsNullOrEmpty(record.Account))
                detail.Append(Environment.NewLine).Append("Runs as " + AutorunRules.AccountName(record.Account) + ".");
            if (protectedNote is not null)
                detail.Append(Environment.NewLine).Append("Launch protection level " + record.LaunchProtected + ".");
            if (slowNote is not null) detail.Append(Environment.NewLine).Append(slowNote);

            // Value is always "On", because the listed services start automatically. The severity
            // depends only on whether the signature failed.
            findings.Add(new Finding
            {
                Group = ServiceGroup,
                Label = name,
                Value = "On",
                Note = protectedNote ?? publisher + delayNote,
                Severity = service.Signature.Status == SignatureStatus.Invalid ? FindingSeverity.Warning : FindingSeverity.Ok,
                Detail = detail.ToString()
            });

            // Services that are not offered get a finding but no change, so they cannot be ticked.
            if (!service.IsOffered) continue;
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ServiceChange,
                Description = "Set the service " + name + " to Manual, so Windows starts it only when a program needs it (from the next restart)",
                Target = @"HKLM\SYSTEM\CurrentControlSet\Services\" + record.Name,
                Subject = name,
                IsReversible = true,
                // Offered but not pre-selected: changing a service's start type is a bigger step than
                // switching off a login program, and the extra question keeps the operator choosing it.
                Selected = false,
                Suggested = false,
                SecondConfirmation = ServiceQuestion,
                State = new ServiceToggle(name, record.Name)
            });
        }
        return (changes, findings);
    }

    /// <summary>
    /// Group title shared by every Run and Startup folder finding from BuildPlan.
    /// </summary>
    private const string GroupName = "Starts with Windows";

    /// <summary>
    /// Everything that starts with Windows apart from Run and Startup folder entries: other
    /// companies' scheduled tasks and other companies' services.
    /// </summary>
    private (List<PlannedChange> Changes, List<Finding> Findings, int TaskCount, int ServiceCount) AnalyzeExtras(
        ModuleContext context, StartupFacts facts, IReadOnlyList<Finding> programFindings,
        List<string> warnings, CancellationToken cancellationToken)
    {
        // A Run key value and a scheduled task can share a name, and the finding, the change and the
        // detail all have to agree, so their names are worked out together up front.
        var taken = new HashSet<string>(programFindings.Select(f => f.Label), StringComparer.CurrentCultureIgnoreCase);

        // These are declared before the try so that each of the three reads can fail on its own. A
        // failure to build the StartupSystem is the only one that skips both tasks and services.
        StartupSystem system;
        IReadOnlyList<StartupTask> tasks;
        IReadOnlyList<StartupService> services;
        try
        {
            // Without a StartupSystem neither tasks nor services can be judged, so this failure
            // returns empty lists and zero counts with one warning.
            system = _system(context.Logger);
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            warnings.Add("Could not check scheduled tasks and services.");
            context.Logger.Error("Could not read what tasks and services need", Id, ex);
            return (new List<PlannedChange>(), new List<Finding>(), 0, 0);
        }

        context.Report(Id, "Reading scheduled tasks", 88);
        tasks = Array.Empty<StartupTask>();
        // The store's raw list is filtered by StartupTasks.Select using the shared analysis facts.
        // A failure leaves the list empty and the services are still read.
        try { tasks = StartupTasks.Select(_tasks.ReadAll(context.Logger, warnings, cancellationToken), system, facts); }
        catch (Exception ex) when (IsExpected(ex))
        {
            warnings.Add("Could not read the scheduled tasks.");
            context.Logger.Error("Could not read the scheduled tasks", Id, Unwrap(ex));
        }

        context.Report(Id, "Reading services", 94);
        services = Array.Empty<StartupService>();
        try { services = StartupServices.Select(_services.ReadAll(context.Logger, warnings, cancellationToken), system, facts); }
        catch (Exception ex) when (IsExpected(ex))
        {
            warnings.Add("Could not read the services.");
            context.Logger.Error("Could not read the services", Id, Unwrap(ex));
        }

        // Tasks are planned before services, so when a task and a service share a name, the task
        // keeps the plain name and the service gets the suffix.
        var (taskChanges, taskFindings) = BuildTaskPlan(tasks, taken);
        var (serviceChanges, serviceFindings) = BuildServicePlan(services, taken);
        context.Logger.Debug($"Listed {tasks.Count} scheduled tasks and {services.Count} services from other companies.", Id);
        // The task count counts only enabled tasks, while the service count includes every listed
        // service.
        return (taskChanges.Concat(serviceChanges).ToList(), taskFindings.Concat(serviceFindings).ToList(),
            tasks.Count(t => t.Enabled), services.Count);
    }

    /// <summary>
    /// The result starts with a space so that it can be appended directly to the program sentence.
    /// It is empty when both counts are zero.
    /// </summary>
    internal static string ExtrasSummary(int tasks, int services)
    {
        var parts = new List<string>();
        if (tasks > 0) parts.Add(Words.Count(tasks, "scheduled task", "scheduled tasks"));
        if (services > 0) parts.Add(Words.Count(services, "service", "services"));
        return parts.Count == 0 ? "" : " Also " + Words.List(parts, 3) + " from other companies.";
    }

    /// <summary>A unique name: the suffix is added to a name already taken, then the technical name if still taken.</summary>
    private static string Unique(string name, string suffix, string technical, ISet<string> taken)
    {
        // For example, with "Updater" already taken, a task named "Updater" at "\Vendor\Updater"
        // becomes "Updater (scheduled task)". If that is taken too, it becomes "Updater (scheduled
        // task) [\Vendor\Updater]". A blank name starts from the technical name instead.
        var shown = string.IsNullOrWhiteSpace(name) ? technical : name.Trim();
        if (taken.Contains(shown)) shown += suffix;
        if (taken.Contains(shown)) shown = shown + " [" + technical + "]";
        // The chosen name is claimed before returning, so later calls that share this set cannot
        // get it again.
        taken.Add(shown);
        return shown;
    }

    /// <summary>
    /// Builds the StartupSystem on first use in a run and stores it on the ExtrasRun, so every
    /// later task or service in the same run reuses it.
    /// </summary>
    private StartupSystem SystemFor(ExtrasRun run, ModuleContext context)
        => run.System ??= _system(context.Logger);

    /// <summary>
    /// Execute and undo re-checks see only whether files exist, not the wider facts gathered during
    /// analysis.
    /// </summary>
    private static StartupFacts FactsFor(StartupSystem system)
        => new StartupFacts { FileExists = system.FileExists };

    /// <summary>
    /// The first matching case wins: a missing program, then an unresolved program (with a
    /// packaged-app variant), then an unsigned file inside a packaged app, and finally the plain
    /// signature description.
    /// </summary>
    internal static string DescribeEntryPublisher(StartupEntry entry, bool missing)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (missing)
            return "The program it starts is missing, so who made it cannot be checked.";
        if (string.IsNullOrWhiteSpace(entry.ImagePath))
        {
            if (entry.ShortcutKind == ShortcutTargetKind.PackagedApp && entry.AppUserModelId is not null)
                return "It opens the app " + PackageName(entry.AppUserModelId)
                       + ", but Brightfix could not find the program file inside it, so it could not check who made it.";
            return entry.ShortcutPath is null
                ? "Brightfix could not tell which program this starts, so it could not check who made it."
                : "Brightfix could not tell which program this shortcut opens, so it could not check who made it.";
        }
        // An unsigned file inside a packaged app is described as part of the app rather than as
        // unsigned, since the package as a whole carries the signature.
        if (entry.ShortcutKind == ShortcutTargetKind.PackagedApp && entry.AppUserModelId is not null
            && entry.Signature.Status == SignatureStatus.NotSigned)
            return "Part of the app " + PackageName(entry.AppUserModelId)
                   + ". Windows checks an app package's signature when it is installed, so the program file inside has none of its own.";
        return DescribePublisher(entry.Signature);
    }

    /// <summary>The app's package name, or the whole app id when no package name can be worked out.</summary>
    private static string PackageName(string appUserModelId)
        => new ShortcutTarget(ShortcutTargetKind.PackagedApp, null, appUserModelId).PackageName ?? appUserModelId;

    /// <summary>
    /// The shortcut line appended to an entry's detail: nothing for an entry that does not go through
    /// a shortcut, otherwise where it goes and, where it differs, the program it was actually checked as.
    /// </summary>
    internal static string ShortcutDetail(StartupEntry entry)
    {
        // For a Startup folder shortcut the command is the shortcut itself, so the shorter
        // "Shortcut:" form is used. A Run command that resolved through a shortcut gets the
        // "Starts through the shortcut" form.
        if (entry.ShortcutPath is null) return "";
        var target = entry.ShortcutKind switch
        {
            ShortcutTargetKind.File when entry.ImagePath is not null => "it opens " + entry.ImagePath,
            ShortcutTargetKind.MsiAdvertised => entry.ImagePath is null ? "it is a Windows Installer shortcut whose program is not installed" : "it is a Windows Installer shortcut for " + entry.ImagePath,
            ShortcutTargetKind.PackagedApp => "it opens the app package " + entry.AppUserModelId + (entry.ImagePath is null ? "" : " (" + entry.ImagePath + ")"),
            _ => "its target could not be read"
        };
        return !entry.Command.Equals(entry.ShortcutPath, StringComparison.OrdinalIgnoreCase)
            ? Environment.NewLine + "Starts through the shortcut " + entry.ShortcutPath + ": " + target + "."
            : Environment.NewLine + "Shortcut: " + target + ".";
    }

    /// <summary>Plain words for who published something, whatever the outcome of the check was.</summary>
    internal static string DescribePublisher(SignatureInfo signature) => signature.Status switch
    {
        SignatureStatus.Valid when signature.IsSigned &&
                                   signature.Source == SignatureSource.Catalog =>
            "Published by " + signature.FriendlyName + ", checked through a Windows catalog.",
        SignatureStatus.Valid when signature.IsSigned =>
            "Published by " + signature.FriendlyName + ", signature checked.",
        SignatureStatus.Invalid =>
            "Its signature does not check out. " + WithStop(signature.Explanation)
            + "A program whose signature fails may have been tampered with.",
        SignatureStatus.CouldNotCheck =>
            Words.Sentence("Could not check who published it. " + signature.Explanation),
        _ => "Not signed, so there is no way to tell who made it."
    };

    /// <summary>
    /// Adds a trailing space only when there is text, so a blank explanation leaves no double space
    /// before the next sentence.
    /// </summary>
    private static string WithStop(string? text) => string.IsNullOrWhiteSpace(text) ? "" : Words.Sentence(text) + " ";

    // ---------------------------------------------------------------------

    /// <summary>One name per entry, disambiguated by both what started it and where.</summary>
    private static List<(StartupEntry Entry, string Shown)> NameEntries(IReadOnlyList<StartupEntry> entries)
    {
        // The version resources are read one entry at a time, and a failure yields no description,
        // so the entry keeps its registry or file name.
        var friendly = entries.Select(e =>
        {
            var (fileDescription, productName) = ReadVersionInfo(e.ImagePath);
            return (Entry: e, Name: FriendlyName(e.Name, e.ImagePath, fileDescription, productName),
                Location: e.LocationDescription);
        }).ToList();
        var shown = Disambiguate(friendly.Select(i => (i.Name, i.Entry.Name, i.Location)).ToList());
        // shown is index-aligned with entries, because Disambiguate preserves order. Only after
        // pairing are the results sorted by shown name.
        return entries.Select((entry, i) => (entry, shown[i])).OrderBy(n => n.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The name a person would recognise: the file's description or product name, unless the entry runs a generic host.</summary>
    internal static string FriendlyName(string entryName, string? imagePath, string? fileDescription, string? productName)
    {
        // A generic host tells the reader nothing whatever it is called, so left out even when there is a description.
        var host = string.IsNullOrWhiteSpace(imagePath) ? null : Path.GetFileName(imagePath);
        // Only the file name of the program is compared with GenericHosts, case-insensitively. For
        // example, "C:\Windows\System32\rundll32.exe" keeps the entry name even when a description
        // is available.
        if (host is not null && GenericHosts.Contains(host))
            return entryName;
        if (!string.IsNullOrWhiteSpace(fileDescription)) return fileDescription.Trim();
        if (!string.IsNullOrWhiteSpace(productName)) return productName.Trim();
        return entryName;
    }

    /// <summary>First adds the entry name, then where it sits, to any name still shared afterwards.</summary>
    internal static IReadOnlyList<string> Disambiguate(IReadOnlyList<(string Name, string EntryName, string Where)> items)
    {
        // Counts names case-insensitively in the current culture, so "Tool" and "tool" count as
        // the same name.
        Dictionary<string, int> Count(IEnumerable<string> names) =>
            names.GroupBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.CurrentCultureIgnoreCase);

        // The first pass finds names shared by more than one item. Only those get the entry name
        // added, and only when it differs from the shown name.
        var first = Count(items.Select(i => i.Name));
        // This second count is built from the same expressions as withEntryAdded, so its keys
        // match the names looked up below.
        var second = Count(items.Select(i => i.Name + (first[i.Name] > 1
            && !string.Equals(i.Name, i.EntryName, StringComparison.CurrentCultureIgnoreCase) ? " (" + i.EntryName + ")" : "")));
        var withEntryAdded = items.Select(i => first[i.Name] > 1
            && !string.Equals(i.Name, i.EntryName, StringComparison.CurrentCultureIgnoreCase) ? i.Name + " (" + i.EntryName + ")" : i.Name).ToList();
        // For example, two items shown as "Tool" with entry names "Tool" and locations A and B
        // gain no entry name but are still shared, so they become "Tool [A]" and "Tool [B]". Names
        // like "Updater (AppA)" and "Updater (AppB)" are already unique and stay as they are.
        return withEntryAdded.Select((name, i) => second[name] > 1 ? name + " [" + items[i].Where + "]" : name).ToList();
    }

    // The file's own description and product name, used only as a display label.
    private static (string? FileDescription, string? ProductName) ReadVersionInfo(string? path)
    {
        // A path that is blank or a file that is not there gives no description without touching
        // the file.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return (null, null);
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return (info.FileDescription, info.ProductName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// This is the set of failures that reading or changing tasks and services is allowed to
    /// survive. Any other exception type propagates to the caller.
    /// </summary>
    private static bool IsExpected(Exception ex)
        => ex is COMException or UnauthorizedAccessException or InvalidOperationException or ArgumentException
            or System.ComponentModel.Win32Exception or TargetInvocationException or InvalidCastException;

    /// <summary>
    /// Only one level of TargetInvocationException is peeled, and only when it has an inner
    /// exception. Otherwise the exception is returned as it is.
    /// </summary>
    private static Exception Unwrap(Exception ex)
        => ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;

    private static bool IsAccessDenied(Exception ex)
    {
        // Access denied can arrive as a managed exception, as an HRESULT, or as a Win32 error code
        // of 5, and all three forms produce the "belongs to another account" style message.
        var inner = Unwrap(ex);
        return inner is UnauthorizedAccessException
            || inner.HResult == unchecked((int)0x80070005)
            || inner is System.ComponentModel.Win32Exception { NativeErrorCode: 5 };
    }

    // ---------------------------------------------------------------------

    public string? RiskNote => "Reversible: every change here can be undone. Services are set to Manual, never turned off, and Brightfix asks again before changing one.";

    /// <summary>
    /// The service confirmation text is required as soon as any ticked change is a service change.
    /// Otherwise no extra tick is asked for.
    /// </summary>
    public string? TickTextFor(IReadOnlyCollection<PlannedChange> ticked)
        => ticked.Any(c => c.State is ServiceToggle) ? ServiceTick : null;

    /// <summary>
    /// Everything Execute changed outside the Run keys and StartupFolder that it needs to put back.
    /// A scheduled task also carries the XML that was recorded before the setting was changed,
    /// so Undo can work from it even if a later change replaced the task outright.
    /// </summary>
    private sealed class ExtrasRun
    {
        /// <summary>
        /// Filled by ApplyTask and ApplyServiceAsync only after a successful write. These lists
        /// feed the undo payload, the token description and the run summary.
        /// </summary>
        public List<TaskUndo> Tasks { get; } = new();
        public List<ServiceUndo> Services { get; } = new();
        public List<string> SetToManual { get; } = new();
        /// <summary>
        /// Left null until SystemFor first needs it during the run.
        /// </summary>
        public StartupSystem? System { get; set; }
    }

    /// <summary>What Undo needs to put one scheduled task back.</summary>
    internal sealed record TaskUndo(string Path, string DisplayName, bool WasEnabled, string? Xml, string? XmlBackupPath);

    /// <summary>What Undo needs to put one service back.</summary>
    internal sealed record ServiceUndo(string ServiceName, string DisplayName, int PreviousStartType,
        bool DelayedAutoStart, string? BackupPath);

    /// <summary>
    /// What a token stored, in the order everything was attempted. Only written in this form when
    /// something besides the Run keys and StartupFolder was changed.
    /// </summary>
    internal sealed record UndoPayload(List<UndoStep> Steps, List<TaskUndo>? Tasks, List<ServiceUndo>? Services);

    /// <summary>
    /// Everything needed to put one entry back the way it was. Enough names are kept beside the
    /// technical key path that the undo summary can still say which program it is about.
    /// </summary>
    internal sealed record UndoStep(string ApprovedKeyPath, string ApprovedValueName, StartupLocation Location,
        string? PreviousBlobBase64, string? DisplayName = null, bool? Disabled = null);

    /// <summary>What one planned change switches, kept on the change for Execute.</summary>
    private sealed record StartupToggle(string DisplayName, string ApprovedKeyPath, string ApprovedValueName,
        StartupLocation Location, bool Disable, string? ImagePath = null);
    /// <summary>
    /// Disable holds the task's enabled state at planning time, so an enabled task becomes a change
    /// that turns it off and a disabled task a change that turns it back on.
    /// </summary>
    internal sealed record TaskToggle(string DisplayName, string Path, bool Disable);
    /// <summary>
    /// The toggle carries no start type, because execute always sets Manual.
    /// </summary>
    internal sealed record ServiceToggle(string DisplayName, string ServiceName);
}
