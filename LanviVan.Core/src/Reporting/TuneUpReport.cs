using System.Reflection;
using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Reporting;

/// <summary>
/// Assembles a <see cref="RunReport"/> from the pieces a Tune Up run already produces:
/// the plan (what was found), the outcome (what changed) and two health-check readings
/// (before and after).
/// </summary>
[SupportedOSPlatform("windows")]
public static class TuneUpReport
{
    private const string LogId = "report";
    internal const string HealthCheckId = "health-check";
    internal const string SnapshotId = "system-snapshot";

    /// <summary>
    /// The plan is built before anything runs, so its Health-check result is the "before"
    /// reading. When the check was absent from the plan the reading has no findings.
    /// </summary>
    public static MachineState Before(TuneUpPlan plan)
    {
        // A plan without the health check gives an empty reading, so every later problem shows as
        // new since the start.
        var findings = plan.Steps.FirstOrDefault(s => s.Module.Id == HealthCheckId)?.Analysis.Findings ?? [];
        var (freeBytes, totalBytes) = SystemDrive();
        return MachineState.From(findings, DateTimeOffset.Now, freeBytes, totalBytes);
    }

    /// <summary>
    /// Runs the health check once more, now that the system has been changed, so the
    /// report states what is true <i>now</i> rather than restating the "before" reading.
    /// <c>null</c> when the module is not available or the check could not be run.
    /// </summary>
    public static async Task<MachineState?> AfterAsync(
        ToolkitSession session,
        IProgress<ToolProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var module = session.Modules.FirstOrDefault(m => m.Id == HealthCheckId);
        if (module is null || !module.IsAvailable(out _))
        {
            return null;
        }

        try
        {
            // A null block reason is passed through; After still rejects results from another
            // module or blocked checks.
            return After(await session.AnalyzeAsync(module, progress, null, cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on so stopping the run is not turned into a missing "after"
            // reading.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure only costs the "after" reading; the report is still built, with
            // issues shown as not rechecked.
            session.Logger.Warning("Could not check the computer again for the report.", LogId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Builds the "after" reading from an already produced health-check result.
    /// </summary>
    public static MachineState? After(AnalysisResult healthCheck)
    {
        // A result from another module would be compared against the health check's issues and
        // mislabel every line.
        if (healthCheck.BlockedReason is not null || healthCheck.ModuleId != HealthCheckId)
        {
            return null;
        }

        var (freeBytes, totalBytes) = SystemDrive();
        return MachineState.From(healthCheck.Findings, DateTimeOffset.Now, freeBytes, totalBytes);
    }

    /// <summary>
    /// Combines the readings and the outcome into the report the user asked for.
    /// </summary>
    public static RunReport Build(
        TuneUpPlan plan,
        TuneUpOutcome outcome,
        MachineState before,
        MachineState? after,
        DateTimeOffset startedAt,
        DateTimeOffset finishedAt,
        string logPath,
        bool preview = false)
    {
        var actions = outcome.Outcomes.Select(o => new ReportAction(
            o.ModuleId, o.Name, o.Result.Succeeded, o.Result.Summary,
            o.Result.ChangesApplied, o.Result.ChangesSkipped, o.Result.BytesReclaimed,
            o.Result.Warnings, o.Result.Errors)).ToList();

        // Modules that ran but applied nothing are left out, so they receive no credit for fixes
        // or space.
        var ran = outcome.Outcomes.Where(o => o.Result.ChangesApplied > 0).Select(o => o.ModuleId);

        var snapshotFindings = plan.Steps.FirstOrDefault(s => s.Module.Id == SnapshotId)?.Analysis.Findings ?? [];
        // Free space from the "before" reading is compared with the "after" one to decide whether
        // the run explains the rise.
        return new RunReport(
            preview ? "Tune Up preview" : "Tune Up report",
            startedAt,
            finishedAt,
            Environment.MachineName,
            Environment.UserName,
            ToolVersion(),
            MachineFacts(snapshotFindings),
            before,
            after,
            ReportAttribution.Compare(before.HealthFindings, after?.HealthFindings, ran, new SpaceMeasurement(before.FreeBytes, after?.FreeBytes, outcome.BytesReclaimed)),
            actions,
            outcome.RestorePoint,
            outcome.StoppedEarly,
            logPath,
            preview ? PreviewOf(plan) : null);
    }

    /// <summary>The preview's own detail: every step that would make changes, with its count and its size.</summary>
    public static ReportPreview PreviewOf(TuneUpPlan plan) => new(plan.Steps
        .Where(s => s.SelectedChanges > 0 || s.BytesReclaimable > 0)
        .Select(s => new ReportPlannedStep(s.Module.Id, s.Module.Name, s.SelectedChanges, s.BytesReclaimable)).ToList());

    /// <summary>What the machine is, from the same snapshot the health check was already built on.</summary>
    public static IReadOnlyList<ReportFact> MachineFacts(IEnumerable<Finding> snapshotFindings)
    {
        var found = snapshotFindings.ToList();
        // Facts follow MachineFactLabels order; a missing or blank label is skipped, never shown
        // empty.
        return MachineFactLabels
            .Select(label => found.FirstOrDefault(f => f.Label == label))
            .Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Value))
            .Select(f => new ReportFact(f!.Label, f.Value!)).ToList();
    }

    internal static readonly IReadOnlyList<string> MachineFactLabels =
        ["Windows version", "Build", "Computer model", "Processor", "Installed memory"];

    /// <summary>
    /// The toolkit's version from its own assembly metadata, rather than a second
    /// hand-maintained constant that could drift.
    /// </summary>
    internal static string ToolVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(TuneUpReport).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Build metadata after '+' is dropped: "1.4.0+abc123" shows as "1.4.0". A '+' at the
            // very start keeps the whole string.
            var plus = informational.IndexOf('+');
            return plus > 0 ? informational[..plus] : informational;
        }

        return assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Free and total bytes on the volume Windows lives on, or <c>null</c> for either when
    /// it cannot be read - the report then shows "not measured" rather than "0 GB".
    /// </summary>
    internal static (long? FreeBytes, long? TotalBytes) SystemDrive()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (string.IsNullOrWhiteSpace(root))
            {
                return (null, null);
            }

            var drive = new DriveInfo(root);
            // A drive that is not ready reports both figures as unknown rather than throwing.
            return drive.IsReady ? (drive.TotalFreeSpace, drive.TotalSize) : (null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (null, null);
        }
    }
}
