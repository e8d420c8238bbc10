/*
 * Reads each physical drive's recorded health facts on a worker thread through DriveHealthProbe,
 * forwarding the probe's progress messages to the context, and keeps the result in LastDrives.
 * Each drive is then assessed by DriveHealthRules and its verdict is logged, while
 * DriveHealthAdvisor turns the whole list into the summary and findings. The module needs
 * administrator rights, its execute step does nothing and its undo is always blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Safety;
using LanviVan.Core.Technician;
namespace LanviVan.Core.Modules;
/// <summary>Read every physical drive's own health report and say in plain words which ones are healthy.
/// It only reads what the drive already recorded and changes nothing.</summary>
[SupportedOSPlatform("windows")]
public sealed class DriveHealthModule : IToolModule, IReadOnlyTool
{
    public string Id => "drive-health";
    public string Name => "Drive Health Details";
    public ToolCategory Category => ToolCategory.Diagnostics;
    public string Description =>
        "Reads each drive's own health report: temperature, wear, errors and hours used, and says " +
        "whether it is good, worth watching, or time to back up. It only looks and never writes to a " +
        "drive.";
    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    /// <summary>The drives last read.</summary>
    public IReadOnlyList<PhysicalDriveFacts> LastDrives { get; private set; }

    public bool IsAvailable(out string unavailableReason)
    {
        // Elevation is the only condition checked, and the reason is null whenever this returns
        // true.
        if (!ElevationService.IsElevated())
        {
            unavailableReason =
                "Drive Health Details needs to run as administrator to read the drives' health reports.";
            return false;
        }
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // The probe runs on a pool thread so it does not block the caller. The token reaches both
        // the probe and Task.Run, so a cancellation before the task starts skips the probe
        // entirely.
        IReadOnlyList<PhysicalDriveFacts> drives = await Task.Run(
            () => DriveHealthProbe.Read(context.Logger, Id,
                (message, percent) => context.Report(Id, message, percent), cancellationToken),
            cancellationToken).ConfigureAwait(false);

        LastDrives = drives;
        context.Report(Id, "Done", 100);

        foreach (PhysicalDriveFacts drive in drives)
        {
            DriveAssessment assessment = DriveHealthRules.Assess(drive);
            // The reasons follow " because " and are joined with "; ", for example "...: <verdict>
            // because hot; worn". The tail is dropped when there are no reasons.
            context.Logger.Info(
                $"Drive {drive.DeviceId} ({drive.Name}): {DriveHealthRules.VerdictText(assessment.Verdict)}" +
                (assessment.Reasons.Count > 0 ? " because " + string.Join("; ", assessment.Reasons) : ""), Id);
        }

        var warnings = new List<string>();
        // The count check matters because All is true on an empty list, and without it no drives
        // would raise this warning.
        if (drives.Count > 0 && drives.All(d => d.Counters == null))
        {
            // The storage-reliability report is missing on every drive, and that is what the verdict
            // depends on. Say so rather than showing quietly healthy drives with nothing behind them.
            warnings.Add("Windows did not return any drive reliability counters.");
        }

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = DriveHealthAdvisor.Summarise(drives),
            Findings = DriveHealthAdvisor.Build(drives),
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Success is reported even though nothing is run or changed.
    /// </summary>
    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis,
        CancellationToken cancellationToken)
        => Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "Drive Health Details only looks, so there was nothing to run.",
        });

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token,
        CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(Id, "Drive Health Details only looks, so there is nothing to undo."));
}
