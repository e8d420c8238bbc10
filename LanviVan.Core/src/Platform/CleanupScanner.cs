using System.Runtime.Versioning;

using LanviVan.Core.Abstractions;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Platform;

/// <summary>
/// Finds what is under the cleanup's locations and turns it into changes the user ticks.
/// </summary>
/// <remarks>
/// A location's own folder is removed only when the location asks for it and names no file
/// patterns, and a folder that will not delete is simply left where it is.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class CleanupScanner
{
    /// <summary>
    /// Adds a change per location that really holds something to remove.
    /// </summary>
    /// <param name="locations">The locations to scan.</param>
    /// <param name="context">Used for the safety check on each folder.</param>
    /// <param name="moduleId">The module's identifier, recorded against the context's log.</param>
    /// <param name="warnings">Where a location that could not be scanned is reported.</param>
    /// <param name="cancellationToken">Checked between folders so a scan can be stopped.</param>
    /// <returns>One change per location that has anything to remove.</returns>
    public static List<PlannedChange> Scan(IEnumerable<CleanupLocation> locations, ModuleContext context,
        string moduleId, List<string> warnings, CancellationToken cancellationToken)
    {
        List<PlannedChange> changes = new();

        foreach (var location in locations)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string full;
            try
            {
                // A path that cannot be resolved, or a folder that is not there, is passed over
                // silently; only a refused path produces a warning.
                full = Path.GetFullPath(location.Path);
                if (!Directory.Exists(full)) continue;
            }
            catch
            {
                continue;
            }

            var verdict = context.PathGuard.Check(full, [full]);
            if (!verdict.Allowed)
            {
                warnings.Add($"Skipped {location.Label}: {verdict.Reason}");
                context.Logger.Warning($"Skipped {full}", moduleId, verdict.Reason);
                continue;
            }

            var root = new DirectoryInfo(full);
            // A linked root is never measured or cleared, because deleting through it would reach
            // whatever the link points at.
            if (SafePathGuard.IsReparsePoint(root))
            {
                context.Logger.Debug($"Skipping a linked folder: {full}", moduleId);
                continue;
            }

            // A zero or negative age means no age limit: every file's write time is before
            // DateTime.MaxValue, so all count as old enough.
            var cutoff = location.MinimumAgeHours > 0
                ? DateTime.Now.AddHours(-location.MinimumAgeHours)
                : DateTime.MaxValue;

            var patterns = location.FileNamePatterns;
            // File patterns and removing the root folder exclude each other: with patterns only
            // matching files go, so the folder itself must stay.
            var deleteRootItself = location.DeleteRootItself && patterns is null;

            // Measure applies the same cutoff and patterns the delete will, so the size shown is
            // roughly what Execute can reclaim.
            var (reclaimable, fileCount) = Measure(root, cutoff, patterns, cancellationToken);
            // A location with nothing eligible, or only empty files, offers no change at all
            // rather than a zero-byte one.
            if (fileCount == 0 || reclaimable == 0) continue;

            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.DeleteDirectory,
                Description = $"Clear {location.Label} ({fileCount:N0} files)"
                              + (location.Note is null ? "" : $", {location.Note}"),
                Target = full,
                BytesReclaimed = reclaimable,

                // Nothing kept. Deleted is deleted, and saying so is the honest account.
                IsReversible = false,

                State = new CleanupTarget(full, deleteRootItself, cutoff, patterns, location.Label),
            });
        }

        return changes;
    }

    /// <summary>
    /// Carries out the selected changes.
    /// </summary>
    /// <returns>The number of locations cleared, how many could not be, and the space reclaimed.</returns>
    public static (int Cleared, int Skipped, long BytesReclaimed) Execute(IEnumerable<PlannedChange> changes,
        ModuleContext context, string moduleId, List<string> warnings, List<string> errors,
        CancellationToken cancellationToken)
    {
        var selected = changes.Where(c => c.Selected).ToList();
        int cleared = 0, skipped = 0;
        long reclaimed = 0;

        for (int i = 0; i < selected.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A change whose State is not a CleanupTarget was not produced by Scan and is counted
            // as skipped instead of acted on.
            if (selected[i].State is not CleanupTarget target)
            {
                skipped++;
                continue;
            }

            context.Report(moduleId, $"Clearing {target.Label}",
                (i + 1) * 100.0 / selected.Count, target.Path);

            // Again, inside the module: a change list is an input this code is handed, not
            // something it built and can trust.
            var verdict = context.PathGuard.Check(target.Path, [target.Path]);
            if (!verdict.Allowed)
            {
                skipped++;
                warnings.Add($"Skipped {target.Path}: {verdict.Reason}");
                context.Logger.Warning($"Refused to delete {target.Path}", moduleId, verdict.Reason);
                continue;
            }

            try
            {
                var root = new DirectoryInfo(target.Path);
                if (!root.Exists)
                {
                    // Gone between the scan and here, which is what the user asked for.
                    skipped++;
                    continue;
                }

                // The running total before this location lets the log record just this location's
                // share, e.g. 300 MB then 450 MB logs 150 MB.
                long before = reclaimed;
                reclaimed += DeleteContents(root, context, moduleId, target.Path, target.Cutoff,
                    target.Patterns, cancellationToken, ref skipped);

                // Removing the root non-recursively fails when something in use was kept inside,
                // and that is left without an error.
                if (target.DeleteRootItself)
                    try { root.Delete(recursive: false); } catch (IOException) { }

                // A location counts as cleared even if some entries inside were skipped; those are
                // already added to skipped by DeleteContents.
                cleared++;
                context.Logger.Action("Cleared a cache location", moduleId, $"clear {target.Path}",
                    $"reclaimed {ByteSize.Format(reclaimed - before)}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                skipped++;
                errors.Add($"{target.Path}: {ex.Message}");
                context.Logger.Error($"Could not clear {target.Path}", moduleId, ex);
            }
        }

        return (cleared, skipped, reclaimed);
    }

    /// <summary>
    /// No patterns means every file matches; otherwise a file needs to match any one of them, with
    /// simple * and ? wildcards.
    /// </summary>
    private static bool Matches(IReadOnlyList<string>? patterns, string fileName) =>
        patterns is null || patterns.Any(p => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p, fileName));

    /// <summary>
    /// Totals the eligible files beneath a folder, refusing to cross a reparse point.
    /// </summary>
    /// <remarks>
    /// Without the reparse-point check a junction inside a cache would be followed, and the
    /// subsequent delete would then reach somewhere this module was never meant to be.
    /// </remarks>
    private static (long Bytes, int Files) Measure(DirectoryInfo root, DateTime cutoff,
        IReadOnlyList<string>? patterns, CancellationToken cancellationToken)
    {
        long bytes = 0;
        int files = 0;

        var stack = new Stack<DirectoryInfo>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var current = stack.Pop();
            IEnumerable<FileSystemInfo> entries;
            try { entries = current.EnumerateFileSystemInfos(); }
            catch { continue; }

            foreach (var entry in entries)
            {
                // Reparse points are neither counted nor descended into, so a junction or link
                // adds nothing to the total.
                if (SafePathGuard.IsReparsePoint(entry)) continue;

                try
                {
                    if (entry is FileInfo file)
                    {
                        if (!Matches(patterns, file.Name)) continue;
                        // Files written at or after the cutoff are too recent and are not counted,
                        // matching the delete's rule.
                        if (file.LastWriteTime >= cutoff) continue;

                        bytes += FileSpace.OnDisk(file);
                        files++;
                    }
                    else if (entry is DirectoryInfo directory && patterns is null)
                    {
                        stack.Push(directory);
                    }
                }
                catch { }
            }
        }

        return (bytes, files);
    }

    /// <summary>
    /// Removes what is eligible under a folder, keeping anything in use.
    /// </summary>
    /// <remarks>
    /// A folder still holding something afterwards is left in place; that is never an error.
    /// Only <c>Skipped</c> counts genuine refusals.
    /// </remarks>
    private static long DeleteContents(DirectoryInfo directory, ModuleContext context, string moduleId,
        string root, DateTime cutoff, IReadOnlyList<string>? patterns,
        CancellationToken cancellationToken, ref int skipped)
    {
        long reclaimed = 0;

        IEnumerable<FileSystemInfo> entries;
        // The listing is copied first so deleting entries does not disturb the enumeration of the
        // same folder.
        try { entries = directory.EnumerateFileSystemInfos().ToList(); }
        catch { skipped++; return 0; }

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // With patterns, subfolders and non-matching files are left alone, so only matching
            // files directly in the folder go.
            if (patterns is not null && (entry is not FileInfo selectedFile || !Matches(patterns, selectedFile.Name))) continue;

            // Every entry is checked against the location's root, so nothing outside it is deleted
            // even while recursing.
            var verdict = context.PathGuard.Check(entry.FullName, [root]);
            if (!verdict.Allowed)
            {
                skipped++;
                context.Logger.Warning($"Refused to delete {entry.FullName}", moduleId, verdict.Reason);
                continue;
            }

            try
            {
                if (entry is DirectoryInfo dir)
                {
                    // A junction is deleted as the link it is, never reached through.
                    if (SafePathGuard.IsReparsePoint(dir))
                    {
                        dir.Delete(recursive: false);
                        continue;
                    }

                    reclaimed += DeleteContents(dir, context, moduleId, root, cutoff, patterns,
                        cancellationToken, ref skipped);
                    // A subfolder that still holds recent or locked files will not delete and is
                    // kept quietly.
                    try { dir.Delete(recursive: false); } catch (IOException) { }
                }
                else if (entry is FileInfo file)
                {
                    if (file.LastWriteTime >= cutoff) continue;

                    // The size is taken before the delete, since afterwards the file cannot be
                    // measured.
                    long size = FileSpace.OnDisk(file);
                    // A read-only flag would make Delete fail, so it is cleared first.
                    if (file.IsReadOnly) file.IsReadOnly = false;
                    file.Delete();
                    reclaimed += size;
                }
            }
            catch (IOException) { skipped++; }
            catch (UnauthorizedAccessException) { skipped++; }
        }

        return reclaimed;
    }

    private sealed record CleanupTarget(string Path, bool DeleteRootItself, DateTime Cutoff,
        IReadOnlyList<string>? Patterns, string Label);
}
