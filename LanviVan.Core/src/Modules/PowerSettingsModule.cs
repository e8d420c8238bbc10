/*
 * Reads and changes Windows power settings for one tool module. Analysis reads the platform's
 * power facts on a worker thread, then hands them with the current time to the power advisor,
 * whose findings and offered changes go back to the caller. Execution takes the ticked changes,
 * sorts them into a fixed order and runs each through its own helper. All four helpers share one
 * run state that gathers done lines, warnings, errors, backup paths and undo steps. Those steps
 * are serialized into the undo token, and undo reads them back and replays them newest first.
 * Execution and undo both check for a power policy before changing anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Power;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Power and Performance Settings: the power settings that decide how hard the
/// PC can work when plugged in, and how it starts back up, and a line on how
/// long it has been since a full restart.
///
/// The changes it can make: let the processor run at full speed when plugged
/// in, put the active plan back on Balanced, turn off Fast Startup and make the
/// hibernation file smaller. Every change is backed up first where it can be
/// and can be undone; a power policy makes every change refused rather than
/// overwritten.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PowerSettingsModule : IToolModule, IHasRiskNote
{
    /// <summary>
    /// The power platform wrapper that every read, write, backup and plan switch goes through.
    /// </summary>
    private readonly IPowerPlatform _platform;
    /// <summary>
    /// The clock used when building the analysis report. It is a function so each analysis reads
    /// the time afresh.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Uses the real Windows power platform and the local clock.
    /// </summary>
    public PowerSettingsModule()
        : this(new WindowsPowerPlatform(), () => DateTimeOffset.Now)
    {
    }

    /// <summary>
    /// Lets another power platform and clock be passed in, so the module's logic can run without
    /// touching this PC's settings.
    /// </summary>
    internal PowerSettingsModule(IPowerPlatform platform, Func<DateTimeOffset> now)
    {
        _platform = platform;
        _now = now;
    }

    public string Id => "power-settings";

    public string Name => "Power and Performance Settings";

    public ToolCategory Category => ToolCategory.Performance;

    public string Description =>
        "Checks the power settings that decide how hard your PC can work when plugged in, and "
        + "when it last had a full restart. It only offers a change when what it finds supports "
        + "it, and every change can be undone.";

    public RiskLevel RiskLevel => RiskLevel.Medium;

    public bool IncludeInTuneUp => false;

    public bool SupportsUndo => true;

    /// <summary>Every change here is easy to put back, so the note says that.</summary>
    public string RiskNote =>
        "Reversible: changes only the power settings you tick, and each one can be undone.";

    /// <summary>
    /// Without elevation the module is reported unavailable with a reason. In that case analysis
    /// and changes are not offered at all.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Power and Performance Settings needs to run as administrator.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(
        ModuleContext context,
        CancellationToken cancellationToken)
    {
        context.Report(Id, "Reading the power settings", 10);

        // The platform read is synchronous, so it runs on the thread pool to keep the caller
        // responsive. The token passed to Task.Run only stops the work from starting if
        // cancellation was already requested; the read itself gets the token to check as it goes.
        var facts = await Task.Run(() => _platform.Read(context, Id, cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        context.Report(Id, "Done", 100);

        // The advisor decides what to report and offer from the facts and the time, for example
        // how long it has been since a full restart.
        var report = PowerAdvisor.Build(facts, _now());
        // Nullable facts are logged as "not reported" or "unknown" rather than as empty text. The
        // processor value uses invariant culture so the log reads the same on every locale.
        context.Logger.Info(
            $"Power and Performance Settings: plan {PowerPlans.NameOf(facts.ActiveScheme)}, "
            + $"processor max plugged in {facts.ProcessorMaxAc?.ToString(CultureInfo.InvariantCulture) ?? "not reported"}, "
            + $"managed {facts.Managed}, Fast Startup {facts.FastStartupOn?.ToString() ?? "unknown"}, "
            + $"{report.Changes.Count} offered.",
            Id);

        // The offered changes are returned as they are. Each carries a PowerChange in its State,
        // which is what execution later switches on.
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = report.Summary,
            Findings = report.Findings,
            Changes = report.Changes
        };
    }

    /// <summary>The order the selected changes are made in.</summary>
    private static int Order(PowerChangeKind kind) => kind switch
    {
        PowerChangeKind.FullProcessor => 0,
        PowerChangeKind.UseBalanced => 1,
        PowerChangeKind.FastStartupOff => 2,
        _ => 3
    };

    /// <summary>
    /// Runs the ticked changes one by one and returns what was done, with an undo token when at
    /// least one change was made.
    /// </summary>
    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context,
        AnalysisResult analysis,
        CancellationToken cancellationToken)
    {
        // Only changes whose State is a PowerChange are used; any other entry is ignored. OrderBy
        // is stable, so two changes of the same kind keep their analysis order.
        var selected = analysis.Changes
            .Where(c => c.Selected && c.State is PowerChange)
            .OrderBy(c => Order(((PowerChange)c.State).Kind))
            .ToList();

        // An empty selection counts as success and never touches the platform.
        if (selected.Count == 0)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was selected, so nothing was changed."
            };
        }

        // The policy is checked again now, not taken from the analysis, because a policy can
        // arrive between the scan and the run.
        if (_platform.IsManaged())
        {
            context.Logger.Info("A power policy is set now, so nothing was changed.", Id);
            return ExecutionResult.Blocked(
                Id,
                "Nothing was changed, because your organization manages power settings on this PC.");
        }

        // One RunState is shared by the helpers below; each helper adds to its lists rather than
        // returning a result.
        var run = new RunState();
        var cancelled = false;

        // Once a change has been made, a stop or failure ends the loop but still returns the
        // undo record for what was already done.
        try
        {
            // With three changes, progress is reported at 0, 33.3 and 66.7 before each step, then
            // 100 when the loop ends.
            for (var i = 0; i < selected.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var change = (PowerChange)selected[i].State;
                // Only the text before the first full stop of the change's description is shown as
                // progress. For example, "Turn off Fast Startup. It will..." shows as "Turn off
                // Fast Startup".
                context.Report(Id, selected[i].Description.Split('.')[0], i * 100.0 / selected.Count);

                switch (change.Kind)
                {
                    case PowerChangeKind.FullProcessor:
                        await FullProcessorAsync(context, run, change, cancellationToken).ConfigureAwait(false);
                        break;
                    case PowerChangeKind.UseBalanced:
                        await UseBalancedAsync(context, run, change, cancellationToken).ConfigureAwait(false);
                        break;
                    case PowerChangeKind.FastStartupOff:
                        await FastStartupOffAsync(context, run, cancellationToken).ConfigureAwait(false);
                        break;
                    case PowerChangeKind.SmallerHiberFile:
                        await SmallerHiberFileAsync(context, run, cancellationToken).ConfigureAwait(false);
                        break;
                    // A kind with no helper is passed over silently and ends up counted as
                    // skipped.
                    default:
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (run.Undo.Count > 0)
        {
            cancelled = true;
        }
        catch (Exception error) when (run.Undo.Count > 0)
        {
            context.Logger.Error("The run stopped before every change was made", Id, error);
            run.Errors.Add("Something could not be changed: " + error.Message);
        }

        context.Report(Id, "Done", 100);

        // Warnings leave the run successful; any error line makes it fail. ChangesSkipped counts
        // everything not in Done, so changes left alone with a warning count as skipped.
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

    /// <summary>
    /// Names the steps for the undo record's human line.
    /// </summary>
    internal static string UndoDescription(IReadOnlyList<UndoStep> steps)
    {
        // Each kind gets a short human name, and the balanced-plan step names the plan that was
        // active before. Distinct drops repeats, so two processor steps still give one "the
        // processor setting". Any kind not listed, including the hibernation file, falls into the
        // last arm.
        var names = steps
            .Select(s => s.Kind switch
            {
                PowerChangeKind.FullProcessor => "the processor setting",
                PowerChangeKind.UseBalanced => "the " + PowerPlans.NameOf(s.Scheme) + " plan",
                PowerChangeKind.FastStartupOff => "Fast Startup",
                _ => "the full size hibernation file"
            })
            .Distinct()
            .ToList();

        return "Put back " + Words.List(names, 3);
    }

    /// <summary>
    /// Exports one power plan through the platform, logs the attempt, and records the saved file.
    /// The returned flag is the export's own success, even when no path came back.
    /// </summary>
    private async Task<bool> ExportSchemeAsync(
        ModuleContext context, Guid scheme, List<string> backups, CancellationToken cancellationToken)
    {
        var (result, path) = await _platform
            .ExportSchemeAsync(context, Id, scheme, cancellationToken)
            .ConfigureAwait(false);

        // When no path is known, the command line is logged with a placeholder. On failure the
        // tool's output is logged, or "failed" when the output is blank.
        context.Logger.Action(
            result.Succeeded ? "Backed up a power plan before changing it" : "Could not back up a power plan",
            Id,
            $"powercfg /export \"{path ?? "(backup folder)"}\" {scheme:D}",
            result.Succeeded ? "backup saved to " + path
                : string.IsNullOrWhiteSpace(result.CombinedOutput) ? "failed" : result.CombinedOutput,
            result.ExitCode);

        if (result.Succeeded && path is not null)
        {
            backups.Add(path);
        }

        return result.Succeeded;
    }

    /// <summary>
    /// Saves the registry key that holds every power plan, logs it, and keeps the saved file. The
    /// log treats success with no path as the key not existing. The logged exit code is synthetic:
    /// 0 for backed up, 1 for not.
    /// </summary>
    private async Task<bool> BackupSchemesAsync(
        ModuleContext context, List<string> backups, CancellationToken cancellationToken)
    {
        var (backedUp, path) = await _platform
            .BackupRegistryKeyAsync(context, Id, "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power\\User\\PowerSchemes", cancellationToken)
            .ConfigureAwait(false);

        context.Logger.Action(
            backedUp ? "Backed up the power plans key before changing it" : "Could not back up the power plans key",
            Id,
            "reg export \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power\\User\\PowerSchemes\"",
            backedUp ? "backup saved to " + (path ?? "(key did not exist)") : "failed",
            backedUp ? 0 : 1);

        if (backedUp && path is not null)
        {
            backups.Add(path);
        }

        return backedUp;
    }

    /// <summary>
    /// Raises the plugged-in processor maximum on the plan found by the scan. Every failure adds an
    /// error and returns before the write, so an undo step is only recorded once the write is
    /// accepted.
    /// </summary>
    private async Task FullProcessorAsync(
        ModuleContext context, RunState run, PowerChange change, CancellationToken cancellationToken)
    {
        // The scan may not have known the plan, and without it there is nothing to write to.
        if (change.Scheme is not { } scheme)
        {
            run.Errors.Add("The processor setting was not changed, because the power plan was not known.");
            return;
        }

        // Both backups must succeed before anything is written: the single plan export and then
        // the whole plans key.
        if (!await ExportSchemeAsync(context, scheme, run.Backups, cancellationToken).ConfigureAwait(false))
        {
            run.Errors.Add("The processor setting was not changed, because the power plan could not be backed up first.");
            return;
        }

        if (!await BackupSchemesAsync(context, run.Backups, cancellationToken).ConfigureAwait(false))
        {
            run.Errors.Add("The processor setting was not changed, because the power plans could not be backed up first.");
            return;
        }

        // Re-read here rather than trusting the analysis, which is up to a
        // few minutes old by the time this runs.
        if (_platform.ReadProcessorMaxAc(scheme, out var previous) != 0)
        {
            run.Errors.Add("The processor setting was not changed, because it could not be read.");
            return;
        }

        // Already at or above full is left alone with a warning, not an error. No undo step is
        // added, because nothing was changed.
        if (previous >= PowerRules.FullProcessor)
        {
            run.Warnings.Add("The processor could already run at full speed when plugged in, so it was left as it is.");
            return;
        }

        // Any non-zero result is a refusal. MeansManaged tells a policy refusal apart from other
        // failures so the error line can say which it was.
        var write = _platform.WriteProcessorMaxAc(scheme, PowerRules.FullProcessor);

        if (write != 0)
        {
            context.Logger.Action(
                "Could not change the processor setting", Id,
                $"PowerWriteACValueIndex {scheme:D} PROCTHROTTLEMAX AC = 100",
                "refused", (int)write);

            run.Errors.Add(PowerRules.MeansManaged(write)
                ? "The processor setting was not changed, because your organization manages this power plan."
                : "Windows did not accept the processor setting.");
            return;
        }

        // The step is recorded right after the accepted write and before the read-back. Undo can
        // then restore the old value even if the read-back below disagrees.
        run.Undo.Add(new UndoStep(PowerChangeKind.FullProcessor, scheme, previous));

        // Writing the setting does not change what the plan is doing until
        // the plan is reapplied, which setting the same plan as active
        // again does.
        var applied = 0u;
        // Only the active plan is reapplied. If the plan is not active, the apply result stays 0
        // and the new value takes effect whenever that plan is next chosen.
        if (_platform.ActiveScheme() == scheme)
        {
            applied = _platform.SetActiveScheme(scheme);
        }

        // Success means the value reads back as exactly full. A failed read also counts as not
        // kept, and the logged read-back value then has no meaning.
        var reread = _platform.ReadProcessorMaxAc(scheme, out var now) == 0 && now == PowerRules.FullProcessor;

        context.Logger.Action(
            reread ? "Let the processor run at full speed when plugged in" : "The processor setting did not read back as changed",
            Id,
            $"PowerWriteACValueIndex {scheme:D} {PowerPlans.ProcessorSubgroup:D} {PowerPlans.ProcessorMax:D} "
            + $"AC {previous} -> 100; "
            + $"PowerSetActiveScheme {scheme:D}",
            $"read back {now}, apply result {applied}",
            reread ? (int)applied : 1);

        if (reread)
        {
            run.Done.Add("The processor can now run at full speed when plugged in.");
        }
        else
        {
            run.Errors.Add("Windows did not keep the processor setting.");
        }
    }

    /// <summary>
    /// Switches the active plan to Balanced, but only if the active plan is still the one the scan
    /// found.
    /// </summary>
    private async Task UseBalancedAsync(
        ModuleContext context, RunState run, PowerChange change, CancellationToken cancellationToken)
    {
        // The plan may have changed since the scan. Change it only while it
        // is still the one that was found, or do nothing.
        var current = _platform.ActiveScheme();
        // A null active plan, or one that differs from the scanned one, gives a warning rather
        // than an error. For example, if the user picked another plan after the scan, that choice
        // is kept.
        if (current is null || current != change.Scheme)
        {
            run.Warnings.Add("The power plan had already changed, so it was left as it is.");
            return;
        }

        // The whole plans key is backed up before the switch; if that fails, nothing is switched.
        if (!await BackupSchemesAsync(context, run.Backups, cancellationToken).ConfigureAwait(false))
        {
            run.Errors.Add("The power plan was not changed, because the power plans could not be backed up first.");
            return;
        }

        var result = _platform.SetActiveScheme(PowerPlans.Balanced);
        // The switch counts only when the call returns 0 and Balanced then reads back as the
        // active plan.
        var applied = result == 0 && _platform.ActiveScheme() == PowerPlans.Balanced;

        context.Logger.Action(
            applied ? "Switched the power plan to Balanced" : "Could not switch the power plan to Balanced",
            Id, $"PowerSetActiveScheme {PowerPlans.Balanced:D} (was {current:D})",
            applied ? "active" : "refused", (int)result);

        if (applied)
        {
            // The step stores the plan that was active before, so undo switches back to it.
            run.Undo.Add(new UndoStep(PowerChangeKind.UseBalanced, current));
            run.Done.Add("Balanced is now your power plan.");
        }
        else
        {
            run.Errors.Add(PowerRules.MeansManaged(result)
                ? "The power plan was not changed, because your organization manages it."
                : "Windows did not switch to Balanced.");
        }
    }

    /// <summary>
    /// Turns off Fast Startup by writing HiberbootEnabled as 0, after checking for its own policy
    /// and backing up its key.
    /// </summary>
    private async Task FastStartupOffAsync(
        ModuleContext context, RunState run, CancellationToken cancellationToken)
    {
        // This check is separate from the module-wide policy check and covers Fast Startup alone.
        if (_platform.FastStartupByPolicy())
        {
            run.Errors.Add("Fast Startup was not changed, because your organization manages it.");
            return;
        }

        var (backedUp, path) = await _platform
            .BackupRegistryKeyAsync(context, Id, "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power", cancellationToken)
            .ConfigureAwait(false);

        // Succeeding with no path is still accepted; only the absence of a backup stops the
        // change.
        if (!backedUp)
        {
            run.Errors.Add("Fast Startup was not changed, because its registry key could not be backed up first.");
            return;
        }

        if (path is not null)
        {
            run.Backups.Add(path);
        }

        // Null means the value was missing. That fact is kept in Existed so undo can put back
        // "missing" rather than a number.
        var previous = _platform.ReadHiberboot();

        try
        {
            // Only access, security, I/O and invalid-operation failures are caught here. Anything
            // else goes to the outer handler in ExecuteAsync.
            _platform.WriteHiberboot(0);
        }
        catch (Exception error) when (error is System.UnauthorizedAccessException or System.Security.SecurityException
            or System.IO.IOException or InvalidOperationException)
        {
            context.Logger.Error("Could not write HiberbootEnabled", Id, error);
            run.Errors.Add("Fast Startup could not be turned off.");
            return;
        }

        // As with the processor write, the step is recorded before the read-back, so a write that
        // does not stick can still be put back.
        run.Undo.Add(new UndoStep(PowerChangeKind.FastStartupOff, Value: previous, Existed: previous is not null));

        var off = _platform.ReadHiberboot() == 0;
        context.Logger.Action(
            off ? "Turned off Fast Startup" : "Fast Startup did not read back as off",
            Id,
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power\\HiberbootEnabled = 0 (was "
                + (previous?.ToString(CultureInfo.InvariantCulture) ?? "missing") + ")",
            off ? "written" : "not confirmed", off ? 0 : 1);

        if (off)
        {
            run.Done.Add("Fast Startup is off, so Shut down now starts Windows fresh.");
        }
        else
        {
            run.Errors.Add("Windows did not keep Fast Startup off.");
        }
    }

    /// <summary>
    /// Switches a full-size hibernation file to the reduced type, first checking that it is still
    /// full size.
    /// </summary>
    private async Task SmallerHiberFileAsync(
        ModuleContext context, RunState run, CancellationToken cancellationToken)
    {
        // Read again here rather than trusting the analysis.
        var before = _platform.ReadHiberFileType();

        // Off and any other non-full type get a warning and no change. The Off case gets its own
        // wording because there is no file at all.
        if (before != HiberFileKind.Full)
        {
            context.Logger.Info(
                $"The hibernation file is {before} now, not full size, so it was left as it is.",
                Id);

            run.Warnings.Add(before == HiberFileKind.Off
                ? "Hibernation is off now, so there was no file to make smaller."
                : "The hibernation file was not full size any more, so it was left as it is.");
            return;
        }

        // This runs powercfg, so a failed result is reported through its exit code and output
        // rather than by throwing.
        var result = await _platform
            .SetHiberFileTypeAsync(context, Id, reduced: true, cancellationToken)
            .ConfigureAwait(false);

        // Not backed up first: undo sets the full size file back with
        // powercfg.
        context.Logger.Action(
            result.Succeeded ? "Made the hibernation file smaller" : "Could not make the hibernation file smaller",
            Id, "powercfg /hibernate /type reduced",
            string.IsNullOrWhiteSpace(result.CombinedOutput) ? result.Succeeded ? "done" : "failed" : result.CombinedOutput,
            result.ExitCode);

        if (result.Succeeded)
        {
            // The stored value is always the full type, because any other type returned earlier.
            // Undo uses it to set the file back to full size.
            run.Undo.Add(new UndoStep(PowerChangeKind.SmallerHiberFile, Value: (int)before, Existed: true));
            run.Done.Add("The hibernation file is now smaller.");
        }
        else
        {
            run.Errors.Add("Windows did not make the hibernation file smaller.");
        }
    }

    /// <summary>
    /// Reads the undo steps from the token and reverses them newest first. Each step is backed up
    /// again where it can be, and one failed step does not stop the rest.
    /// </summary>
    public async Task<ExecutionResult> UndoAsync(
        ModuleContext context,
        UndoToken token,
        CancellationToken cancellationToken)
    {
        // A missing payload, an unreadable payload and an empty list each return a blocked result
        // before any change.
        if (token.PayloadJson is null)
        {
            return ExecutionResult.Blocked(
                Id, "This undo record does not say what to put back.");
        }

        List<UndoStep>? steps;
        try
        {
            steps = JsonSerializer.Deserialize<List<UndoStep>>(token.PayloadJson);
        }
        catch (Exception error)
        {
            context.Logger.Error("Could not read the undo record", Id, error);
            return ExecutionResult.Blocked(Id, "This undo record could not be read.");
        }

        if (steps is null || steps.Count == 0)
        {
            return ExecutionResult.Blocked(Id, "This undo record is empty.");
        }

        // Same policy check as execution. A policy that appeared after the run blocks the whole
        // undo.
        if (_platform.IsManaged())
        {
            return ExecutionResult.Blocked(
                Id, "Nothing was put back, because your organization manages power settings on this PC now.");
        }

        var done = new List<string>();
        var errors = new List<string>();
        var backups = new List<string>();

        // Put things back in the reverse of the order they were made.
        for (var i = steps.Count - 1; i >= 0; i--)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var step = steps[i];
            // With two steps, progress is 50 after the first step handled and 100 after the
            // second.
            context.Report(Id, "Putting things back", (steps.Count - i) * 100.0 / steps.Count);

            try
            {
                switch (step.Kind)
                {
                    // A processor step without a plan or an old value matches no case, so the
                    // switch does nothing for it and no error is added.
                    case PowerChangeKind.FullProcessor when step.Scheme is { } scheme && step.Value is { } value:
                        if (!await ExportSchemeAsync(context, scheme, backups, cancellationToken).ConfigureAwait(false)
                            || !await BackupSchemesAsync(context, backups, cancellationToken).ConfigureAwait(false))
                        {
                            errors.Add("The processor setting was not put back, because the power plan could not be backed up first.");
                            break;
                        }

                        var write = _platform.WriteProcessorMaxAc(scheme, value);
                        // The plan is reapplied only when the write was accepted and the plan is
                        // active; otherwise the apply result logged is 0.
                        var applied = write == 0 && _platform.ActiveScheme() == scheme
                            ? _platform.SetActiveScheme(scheme) : 0u;

                        context.Logger.Action(
                            "Put the processor setting back", Id,
                            $"PowerWriteACValueIndex {scheme:D} PROCTHROTTLEMAX AC = {value}; "
                            + $"PowerSetActiveScheme {scheme:D}",
                            write == 0 ? $"written, apply result {applied}" : "refused", (int)write);

                        // Success here rests on the write alone; the apply result is only logged.
                        if (write == 0)
                        {
                            done.Add($"Put the processor setting back to {value} of 100 when plugged in.");
                        }
                        else errors.Add("The processor setting could not be put back.");
                        break;

                    // Switches back to whatever plan was active before the change, after backing
                    // up the plans key again.
                    case PowerChangeKind.UseBalanced when step.Scheme is { } previous:
                        if (!await BackupSchemesAsync(context, backups, cancellationToken).ConfigureAwait(false))
                        {
                            errors.Add("The power plan was not put back, because the power plans could not be backed up first.");
                            break;
                        }

                        var put = _platform.SetActiveScheme(previous);
                        context.Logger.Action(
                            "Put the power plan back", Id, $"PowerSetActiveScheme {previous:D}",
                            put == 0 ? "active" : "refused", (int)put);

                        if (put == 0)
                        {
                            done.Add($"{PowerPlans.NameOf(previous)} is your power plan again.");
                        }
                        else errors.Add($"{PowerPlans.NameOf(previous)} could not be set back.");
                        break;

                    case PowerChangeKind.FastStartupOff:
                        var (backedUp, path) = await _platform
                            .BackupRegistryKeyAsync(context, Id, "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power", cancellationToken)
                            .ConfigureAwait(false);

                        if (!backedUp)
                        {
                            errors.Add("Fast Startup was not put back, because its registry key could not be backed up first.");
                            break;
                        }
                        if (path is not null)
                        {
                            backups.Add(path);
                        }

                        // If there was no value before, null is written back, and success means
                        // the value then reads back as missing.
                        int? to = step.Existed ? step.Value : null;
                        _platform.WriteHiberboot(to);

                        var readBack = _platform.ReadHiberboot();
                        // Nullable equality: a missing read-back matches only a null target, and a
                        // number matches only the same number.
                        var restored = readBack == to;
                        context.Logger.Action(
                            restored ? "Put Fast Startup back" : "Fast Startup did not read back as put back", Id,
                            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power\\HiberbootEnabled = " + Shown(to),
                            "read back " + Shown(readBack), restored ? 0 : 1);

                        if (restored)
                        {
                            done.Add("Put Fast Startup back the way it was.");
                        }
                        else errors.Add("Windows did not keep Fast Startup the way it was.");
                        break;

                    case PowerChangeKind.SmallerHiberFile:
                        // An old step with no stored value, or one marked as not existing, is
                        // treated as full size, so the full file is restored. Any other stored
                        // type is left alone and still counted as done.
                        var kind = step.Existed && step.Value is { } was ? (HiberFileKind)was : HiberFileKind.Full;
                        if (kind != HiberFileKind.Full)
                        {
                            done.Add("The hibernation file was left as it is.");
                            break;
                        }

                        var restore = await _platform.SetHiberFileTypeAsync(context, Id, false, cancellationToken).ConfigureAwait(false);
                        context.Logger.Action(
                            "Put the full size hibernation file back", Id, "powercfg /hibernate /type full",
                            string.IsNullOrWhiteSpace(restore.CombinedOutput) ? restore.Succeeded ? "done" : "failed" : restore.CombinedOutput,
                            restore.ExitCode);

                        if (restore.Succeeded)
                        {
                            done.Add("The hibernation file is full size again.");
                        }
                        else errors.Add("The hibernation file could not be set back to full size.");
                        break;
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                errors.Add("Something could not be put back: " + error.Message);
                context.Logger.Error($"Undo step {step.Kind} failed", Id, error);
            }
        }

        // Undo reports only what was put back and its errors. It does not return warnings or a new
        // undo token.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = done.Count == 0 ? "Nothing was put back." : string.Join(" ", done),
            ChangesApplied = done.Count,
            Errors = errors
        };
    }

    /// <summary>
    /// Shows a missing registry value as "missing" in the log, and a number in invariant culture.
    /// </summary>
    private static string Shown(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? "missing";

    /// <summary>
    /// What one change was, so undo can put it back: the plan it was made on,
    /// what the setting read as before, and — for the registry value — whether
    /// there was a value there at all to put back.
    /// </summary>
    internal sealed record UndoStep(
        PowerChangeKind Kind,
        Guid? Scheme = null,
        int? Value = null,
        bool Existed = false);

    /// <summary>What one run did, and the one undo record it leaves.</summary>
    private sealed class RunState
    {
        /// <summary>
        /// One line per change made. These become the summary, joined with spaces, and their count
        /// is the number applied.
        /// </summary>
        public List<string> Done { get; } = new();

        /// <summary>
        /// Things left alone because they were already right or had changed since the scan. They
        /// never make the run fail.
        /// </summary>
        public List<string> Warnings { get; } = new();

        /// <summary>
        /// Any entry makes the run's result unsuccessful.
        /// </summary>
        public List<string> Errors { get; } = new();

        /// <summary>
        /// Every backup file saved during the run, handed over as the undo token's backup paths.
        /// </summary>
        public List<string> Backups { get; } = new();

        /// <summary>
        /// Steps in the order the changes were made. A non-empty list decides both whether a token
        /// is returned and whether a mid-run stop or failure is caught.
        /// </summary>
        public List<UndoStep> Undo { get; } = new();
    }
}
