using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Modules;

/// <summary>
/// Clears the caches Windows keeps for itself and builds again when it needs them: the updates
/// Windows Update has finished downloading, and the Delivery Optimization cache of updates shared
/// with other PCs.
/// </summary>
/// <remarks>
/// Only <c>SoftwareDistribution\Download</c> is cleared, never the rest of SoftwareDistribution:
/// DataStore holds the update history. While Windows waits for a restart to finish updating, the
/// downloads may still be needed, so they are left until after it.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class SystemCleanupModule : IToolModule
{
    /// <summary>
    /// Downloads younger than this may belong to an update still being installed, so only older ones
    /// go.
    /// </summary>
    internal const int DownloadMinimumAgeHours = 72;

    private const string UpdateDownloadsLabel = "Windows Update downloads";

    private readonly CacheSystem _system;

    public SystemCleanupModule() : this(CacheSystem.Real) { }

    internal SystemCleanupModule(CacheSystem system) => _system = system;

    public string Id => "system-cleanup";
    public string Name => "Windows Caches";
    public ToolCategory Category => ToolCategory.Cleanup;
    public string Description =>
        "Clears updates Windows has finished installing and the copies it keeps to share with other PCs. " +
        "Windows downloads again anything it still needs. Your files are not touched.";
    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => true;

    /// <summary>Cleared caches are not kept anywhere, so they cannot be put back.</summary>
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    /// <summary>The folder Windows Update keeps its finished downloads in.</summary>
    private string DownloadFolder => Path.Combine(_system.WindowsFolder(), "SoftwareDistribution", "Download");

    public Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var changes = new List<PlannedChange>();

        context.Report(Id, "Looking at Windows Update's downloads", 20);
        if (_system.RestartState().RestartPending)
        {
            warnings.Add("Windows is waiting for a restart to finish updating, so its update downloads are left until after the restart.");
        }
        else if (!string.IsNullOrWhiteSpace(_system.WindowsFolder()))
        {
            changes.AddRange(CleanupScanner.Scan(
                [new CleanupLocation(UpdateDownloadsLabel, DownloadFolder)
                {
                    MinimumAgeHours = DownloadMinimumAgeHours,
                    Note = "Windows downloads again anything it still needs",
                }],
                context, Id, warnings, cancellationToken));
        }

        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Looking at the Delivery Optimization cache", 60);
        // The cache is emptied through Delivery Optimization itself, so it is offered only when
        // that can be asked, and only when it holds something.
        if (_system.DeliveryOptimizationFolder() is { } folder && _system.DeliveryOptimizationAvailable())
        {
            var bytes = DeliveryOptimizationCache.OnDisk(folder);
            if (bytes > 0)
            {
                changes.Add(new PlannedChange
                {
                    Kind = ChangeKind.ProcessCommand,
                    Description = "Empty the Delivery Optimization cache, the updates kept to share with other PCs. Windows downloads again anything it still needs.",
                    Target = DeliveryOptimizationCache.CommandText,
                    BytesReclaimed = bytes,
                    IsReversible = false,
                    State = new DeliveryOptimizationTarget(folder),
                });
            }
        }

        context.Report(Id, "Done", 100);
        var total = changes.Sum(c => c.BytesReclaimed);
        return Task.FromResult(new AnalysisResult
        {
            ModuleId = Id,
            Summary = changes.Count == 0
                ? "No Windows caches worth clearing were found."
                : $"Found {ByteSize.Format(total)} of Windows caches that can be cleared.",
            Changes = changes,
            Warnings = warnings,
        });
    }

    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        var selected = analysis.Changes.Where(c => c.Selected).ToList();
        if (selected.Count == 0)
            return Task.FromResult(new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was selected, so nothing was cleared." });

        var warnings = new List<string>();
        var errors = new List<string>();
        var folderChanges = new List<PlannedChange>();
        int applied = 0, skipped = 0;
        long freed = 0;

        foreach (var change in selected.Where(c => c.State is not DeliveryOptimizationTarget))
        {
            // Only Windows Update's own download folder is ever cleared here, whatever the plan says.
            if (!string.Equals(Path.GetFullPath(change.Target), Path.GetFullPath(DownloadFolder), StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                errors.Add($"Refused to clear {change.Target}: it is not Windows Update's download folder.");
                continue;
            }
            // The restart may have become due since the check, and then the downloads are needed.
            if (_system.RestartState().RestartPending)
            {
                skipped++;
                warnings.Add("Windows is now waiting for a restart to finish updating, so its update downloads were left alone.");
                continue;
            }
            folderChanges.Add(change);
        }

        var (cleared, notCleared, reclaimed) = CleanupScanner.Execute(folderChanges, context, Id, warnings, errors, cancellationToken);
        applied += cleared;
        skipped += notCleared;
        freed += reclaimed;

        foreach (var change in selected)
        {
            if (change.State is not DeliveryOptimizationTarget target) continue;
            cancellationToken.ThrowIfCancellationRequested();
            context.Report(Id, "Emptying the Delivery Optimization cache", 80);
            var before = DeliveryOptimizationCache.OnDisk(target.Folder);
            var (ok, code, message) = _system.ClearDeliveryOptimization();
            // What was freed is measured rather than taken from Delivery Optimization, which does not say.
            var gone = Math.Max(0, before - DeliveryOptimizationCache.OnDisk(target.Folder));
            context.Logger.Action(ok ? "Emptied the Delivery Optimization cache" : "Could not empty the Delivery Optimization cache",
                Id, DeliveryOptimizationCache.CommandText, ok ? $"reclaimed {ByteSize.Format(gone)}" : message, code);
            if (ok)
            {
                applied++;
                freed += gone;
            }
            else
            {
                skipped++;
                errors.Add("Delivery Optimization did not empty its cache: " + message);
            }
        }

        context.Report(Id, "Done", 100);
        return Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = $"Cleared {ByteSize.Format(freed)} of Windows caches"
                      + (skipped > 0 ? ". " + Words.Count(skipped, "item was", "items were") + " in use or left alone." : "."),
            ChangesApplied = applied,
            ChangesSkipped = skipped,
            BytesReclaimed = freed,
            Warnings = warnings,
            Errors = errors,
        });
    }

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(Id,
            "Cleared caches cannot be brought back. Windows downloads again anything it still needs."));

    /// <summary>The Delivery Optimization cache, emptied through Delivery Optimization itself.</summary>
    private sealed record DeliveryOptimizationTarget(string Folder);

    /// <summary>
    /// What the module reads from and asks of Windows, as delegates so the choice of caches can be
    /// checked against a made-up Windows folder.
    /// </summary>
    internal sealed class CacheSystem
    {
        public required Func<string> WindowsFolder { get; init; }
        public required Func<RestartState> RestartState { get; init; }
        public required Func<string?> DeliveryOptimizationFolder { get; init; }
        public required Func<bool> DeliveryOptimizationAvailable { get; init; }
        public required Func<(bool Cleared, int ReturnCode, string Message)> ClearDeliveryOptimization { get; init; }

        public static CacheSystem Real => new()
        {
            WindowsFolder = () => Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            RestartState = ServicingState.Read,
            DeliveryOptimizationFolder = DeliveryOptimizationCache.FolderPath,
            DeliveryOptimizationAvailable = DeliveryOptimizationCache.IsAvailable,
            ClearDeliveryOptimization = () => DeliveryOptimizationCache.Clear(),
        };
    }
}
