using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Space;

namespace LanviVan.Core.Modules;

/// <summary>
/// Shows what is taking up space on a drive or in a folder: the folder tree with sizes, the largest
/// folders and files, the same answer by kind of file, and the places Windows keeps for itself.
/// </summary>
/// <remarks>
/// It only reads. Nothing is changed and no file is suggested for deleting; the areas it finds point
/// to the tools that can clear them.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class SpaceMapModule : IToolModule, IReadOnlyTool
{
    /// <summary>How many folders the Largest folders tab lists.</summary>
    internal const int LargestFolderCount = 100;

    public string Id => "space-map";
    public string Name => "What's Taking Up Space";
    public ToolCategory Category => ToolCategory.Cleanup;
    public string Description =>
        "Shows which folders and files take up the most room on a drive, and how much Windows keeps for itself. " +
        "It only looks: nothing is changed or deleted.";
    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    /// <summary>The drive or folder the next check looks at; the Windows drive when not set.</summary>
    public string? Target { get; set; }

    /// <summary>The report the last finished check built; null before the first one.</summary>
    public SpaceReport? LastReport { get; private set; }

    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var target = string.IsNullOrWhiteSpace(Target) ? SpaceTargets.WindowsDrive() : Target;
        if (!Directory.Exists(target))
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = "Nothing was looked at.",
                BlockedReason = $"{target} could not be found. It may have been removed, renamed or unplugged.",
            };
        }

        var root = SpaceScanner.NormalizeRoot(target);
        var places = KnownAreaPlaces.ForThisPc(root);
        context.Report(Id, "Looking at " + root);

        var progress = new InlineProgress<SpaceScanProgress>(p => context.Report(Id,
            $"Looked at {SpaceSummaryText.Count(p.Files, "file", "files")} in {SpaceSummaryText.Count(p.Folders, "folder", "folders")} ({ByteSize.Format(p.Bytes)})",
            currentItem: root));
        var scan = await new SpaceScanner(new FileSystemSpaceSource()).ScanAsync(root,
            new SpaceScanOptions { WatchFiles = KnownSpaceAreas.WatchFiles(places) }, progress, cancellationToken)
            .ConfigureAwait(false);

        var wholeDrive = IsDriveRoot(root);
        // Restore points belong to the whole drive, so a folder's report never lists them.
        var restorePoints = wholeDrive ? ReadRestorePointBytes(root, context.Logger) : null;
        var report = BuildReport(scan, places, restorePoints, ReadVolume(root), wholeDrive, DateTimeOffset.Now);
        LastReport = report;
        context.Logger.Info(
            $"Looked at {root}: {ByteSize.Format(scan.Root.Allocated)} in {scan.Files:N0} files and {scan.Folders:N0} folders, " +
            $"{scan.UnreadableFolders:N0} folders could not be read, took {scan.Elapsed.TotalSeconds:0.0} s.", Id);
        context.Report(Id, "Done", 100);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = (wholeDrive ? $"{ByteSize.Format(scan.Root.Allocated)} in use on {root}." : $"{ByteSize.Format(scan.Root.Allocated)} in {root}.")
                      + (report.Areas.Count > 0 ? $" The largest place Windows keeps for itself is {report.Areas[0].Title.ToLowerInvariant()}." : ""),
            Findings = SpaceFindings.Build(report),
        };
    }

    /// <summary>
    /// Puts a finished scan together with the drive's figures into the report the page shows.
    /// </summary>
    internal static SpaceReport BuildReport(SpaceScan scan, KnownAreaPlaces places, long? restorePointBytes,
        SpaceDrive? volume, bool wholeDrive, DateTimeOffset scannedAt)
        => new()
        {
            Scan = scan,
            ScannedAt = scannedAt,
            Volume = volume,
            IsWholeDrive = wholeDrive,
            Areas = KnownSpaceAreas.Find(scan, places, restorePointBytes),
            Types = FileTypeGroups.Summarise(scan.Extensions),
            LargestFolders = LargestFolders(scan.Root, LargestFolderCount),
        };

    /// <summary>
    /// The largest ordinary folders anywhere below the root, largest first; links and cloud-only
    /// folders hold nothing here and are left out.
    /// </summary>
    internal static IReadOnlyList<SpaceNode> LargestFolders(SpaceNode root, int count)
    {
        var all = new List<SpaceNode>();
        var todo = new Stack<SpaceNode>(root.Children);
        while (todo.Count > 0)
        {
            var node = todo.Pop();
            if (node.Kind != SpaceNodeKind.Folder) continue;
            all.Add(node);
            foreach (var child in node.Children) todo.Push(child);
        }
        return all.OrderByDescending(n => n.Allocated)
            .ThenBy(n => n.FullPath, StringComparer.OrdinalIgnoreCase)
            .Take(count).ToList();
    }

    /// <summary>Whether a normalized root is a whole drive rather than a folder on one.</summary>
    private static bool IsDriveRoot(string root)
        => string.Equals(Path.GetPathRoot(root), root, StringComparison.OrdinalIgnoreCase);

    /// <summary>The drive the scan is on, or null when it cannot be read.</summary>
    private static SpaceDrive? ReadVolume(string root)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(root) ?? root);
            if (!drive.IsReady) return null;
            var path = drive.RootDirectory.FullName;
            return new SpaceDrive(path, SpaceTargets.DriveLabel(path, drive.VolumeLabel, includeLetter: true),
                drive.TotalSize, drive.TotalFreeSpace);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The space restore points use on this drive, as Windows reports it in Win32_ShadowStorage;
    /// null when there is none or Windows would not say. The folder they live in cannot be read.
    /// </summary>
    private long? ReadRestorePointBytes(string root, ActionLogger logger)
    {
        var letter = root.TrimEnd('\\');
        var volume = CimQuery.QueryFirst($"SELECT DeviceID FROM Win32_Volume WHERE DriveLetter = '{Hardware.DeviceProblemCodes.WqlString(letter)}'", logger, Id);
        var deviceId = volume?.GetString("DeviceID");
        if (string.IsNullOrEmpty(deviceId)) return null;

        // Each row names its volume as a WMI reference with doubled backslashes.
        foreach (var row in CimQuery.Query("SELECT Volume, UsedSpace FROM Win32_ShadowStorage", logger, Id))
        {
            var reference = row.GetString("Volume")?.Replace(@"\\", @"\");
            if (reference is not null && reference.Contains(deviceId, StringComparison.OrdinalIgnoreCase))
                return row.GetInt64("UsedSpace");
        }
        return null;
    }

    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
        => Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "What's Taking Up Space only looks, so there was nothing to run.",
        });

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(Id, "What's Taking Up Space only looks, so there is nothing to undo."));
}
