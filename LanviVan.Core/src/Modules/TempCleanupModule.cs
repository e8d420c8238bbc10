/*
 * Finds and removes aged entries that sit directly inside the user's temporary folder and the
 * Windows Temp folder. AnalyzeAsync turns each qualifying top-level file or folder into a
 * PlannedChange whose State is a private TempTarget carrying the path, its kind and the root it
 * came from. ExecuteAsync later deletes only the changes marked Selected, re-checking every path
 * against that root through the context's PathGuard right before touching it. Age is measured
 * against a cutoff built from the MinimumAgeHours option. Reparse points are never walked through,
 * and undo is always refused.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Clears out leftover temporary files. These are the files programs forgot to
/// clean up after themselves. They are safe to delete because programs recreate
/// them fresh the next time they need them.
///
/// This module never deletes documents, downloads, or anything you created.
/// It only looks inside actual temporary folders, and it ignores anything that
/// is currently in use.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class TempCleanupModule : IToolModule
{
    /// <summary>
    /// Option key read with context.GetInt in AnalyzeAsync; its value is the number of hours an
    /// entry must have gone unchanged before it is offered for deletion, defaulting to 24.
    /// </summary>
    public const string OptionMinimumAgeHours = "MinimumAgeHours";

    public string Id => "temp-cleanup";
    public string Name => "Temporary Files";
    public ToolCategory Category => ToolCategory.Cleanup;
    public string Description =>
        "Clears out leftover temporary files that programs forgot to delete. " +
        "Your documents and downloads are never touched.";

    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => true;
    /// <summary>
    /// False to match UndoAsync, which only ever returns a blocked result, and the IsReversible =
    /// false set on every planned change.
    /// </summary>
    public bool SupportsUndo => false;

    /// <summary>
    /// Reports available unconditionally; the SupportedOSPlatform attribute on the class is the
    /// only platform restriction.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    // The places we are allowed to clean. Nothing outside these folders can ever
    // be touched, no matter what is inside them.
    private static IReadOnlyList<(string Path, string Label)> GetRoots()
    {
        // Order matters: the user's temp folder is added first, so it keeps its label if both
        // sources resolve to the same place.
        var roots = new List<(string Path, string Label)>();

        // Normalizes the path, then drops blank, missing or already-listed folders, comparing
        // case-insensitively so one folder is never scanned twice under two labels.
        void Add(string? path, string label)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var full = Path.GetFullPath(path);
                if (Directory.Exists(full) && !roots.Any(r => r.Path.Equals(full, StringComparison.OrdinalIgnoreCase)))
                    roots.Add((full, label));
            }
            catch
            {
                // A folder we cannot even resolve is simply skipped.
            }
        }

        Add(Path.GetTempPath(), "Your temporary files");
        // GetFolderPath can return an empty string, which is why the result is tested before
        // Path.Combine.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrWhiteSpace(windows))
            Add(Path.Combine(windows, "Temp"), "Windows temporary files");

        return roots;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // Negative option values are clamped to zero. With the default 24 at 15:00, the cutoff is
        // 15:00 yesterday; with 0 the cutoff is now, so nearly every entry qualifies.
        var minimumAge = Math.Max(0, context.GetInt(OptionMinimumAgeHours, 24));
        var cutoff = DateTime.Now.AddHours(-minimumAge);

        var changes = new List<PlannedChange>();
        var warnings = new List<string>();
        var roots = GetRoots();

        // With no roots the result carries a BlockedReason and no changes.
        if (roots.Count == 0)
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = "No temporary folders were found.",
                BlockedReason = "No temporary folders were found on this computer."
            };
        }

        var scanned = 0;

        foreach (var (rootPath, label) in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            scanned++;
            // Dividing by roots.Count + 1 keeps the loop below 100 percent; with two roots it
            // reports about 33 and 67, and the final 100 comes from the "Done" report after the
            // loop.
            context.Report(Id, $"Looking through {label}", scanned * 100.0 / (roots.Count + 1), rootPath);

            // Double-check every root really is somewhere we are allowed to touch.
            var rootVerdict = context.PathGuard.Check(rootPath, new[] { rootPath });
            if (!rootVerdict.Allowed)
            {
                warnings.Add($"Skipped {label}: {rootVerdict.Reason}");
                context.Logger.Warning($"Skipped {rootPath}", Id, rootVerdict.Reason);
                continue;
            }

            List<FileSystemInfo> entries;
            try
            {
                // Only the top level is listed; ToList pulls the whole listing inside this try so
                // a listing error skips the root with a warning. Nested content is handled later
                // as part of its top-level folder.
                entries = new DirectoryInfo(rootPath).EnumerateFileSystemInfos().ToList();
            }
            catch (Exception ex)
            {
                warnings.Add($"Could not read {label}.");
                context.Logger.Warning($"Could not enumerate {rootPath}", Id, ex.Message);
                continue;
            }

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Never follow a shortcut link out of the temporary folder.
                if (SafePathGuard.IsReparsePoint(entry))
                {
                    context.Logger.Debug($"Skipping a shortcut link inside temp: {entry.FullName}", Id);
                    continue;
                }

                // Each entry is checked against its own root, and a refusal is only logged, not
                // added to the user-facing warnings.
                var verdict = context.PathGuard.Check(entry.FullName, new[] { rootPath });
                if (!verdict.Allowed)
                {
                    context.Logger.Warning($"Skipped {entry.FullName}", Id, verdict.Reason);
                    continue;
                }

                if (entry is FileInfo leafFile)
                {
                    // Both write and creation time must be before the cutoff; see IsOlderThan.
                    if (!IsOlderThan(leafFile, cutoff)) continue;

                    changes.Add(new PlannedChange
                    {
                        Kind = ChangeKind.DeleteFile,
                        Description = $"Delete {leafFile.Name} from {label}",
                        Target = leafFile.FullName,
                        Group = label,
                        BytesReclaimed = SafeLength(leafFile),
                        IsReversible = false,
                        State = new TempTarget(leafFile.FullName, IsDirectory: false, rootPath)
                    });
                }
                else if (entry is DirectoryInfo directory)
                {
                    // The folder is judged as a whole: one planned change covers everything inside
                    // it, sized by this walk.
                    var (size, fileCount, newest) = MeasureDirectory(directory, cancellationToken);

                    // If the folder changed recently it might be in use right now, so
                    // we leave it alone even if some of its files happen to be old.
                    if (newest > cutoff) continue;
                    // An empty folder has no inner times to go by, so it must also pass
                    // IsOlderThan, which demands its own creation time be before the cutoff as
                    // well.
                    if (fileCount == 0 && size == 0 && !IsOlderThan(directory, cutoff)) continue;

                    changes.Add(new PlannedChange
                    {
                        Kind = ChangeKind.DeleteDirectory,
                        Description = $"Delete folder {directory.Name} from {label} ({Words.Count(fileCount, "file", "files")})",
                        Target = directory.FullName,
                        Group = label,
                        BytesReclaimed = size,
                        IsReversible = false,
                        State = new TempTarget(directory.FullName, IsDirectory: true, rootPath)
                    });
                }
            }
        }

        // Everything above runs synchronously; this await only lets the method be declared async.
        await Task.CompletedTask;

        // Total of the per-item estimates, used only in the summary text.
        var total = changes.Sum(c => c.BytesReclaimed);
        context.Report(Id, "Done", 100d);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = changes.Count == 0
                ? "No temporary files worth clearing were found."
                : $"Found {ByteSize.Format(total)} of temporary files across {changes.Count} items.",
            Changes = changes,
            Warnings = warnings
        };
    }

    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context,
        AnalysisResult analysis,
        CancellationToken cancellationToken)
    {
        // Only changes flagged Selected are acted on; an empty selection succeeds without touching
        // anything.
        var selected = analysis.Changes.Where(c => c.Selected).ToList();
        if (selected.Count == 0)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was selected, so nothing was deleted."
            };
        }

        var applied = 0;
        var skipped = 0;
        long reclaimed = 0;
        var warnings = new List<string>();
        var errors = new List<string>();
        var cancelled = false;

        // Cancellation is checked before each item and ends the loop with a partial result instead
        // of throwing.
        for (var i = 0; i < selected.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            var change = selected[i];
            // A change whose State is not a TempTarget cannot be located, so it is counted as
            // skipped.
            if (change.State is not TempTarget target)
            {
                skipped++;
                continue;
            }

            // Progress is per item: with four selected items it reports 25, 50, 75 and 100.
            context.Report(Id, "Clearing temporary files", (i + 1) * 100.0 / selected.Count, target.Path);

            // Check the path one last time, right before deleting.
            var verdict = context.PathGuard.Check(target.Path, new[] { target.Root });
            if (!verdict.Allowed)
            {
                skipped++;
                warnings.Add($"Skipped {target.Path}: {verdict.Reason}");
                context.Logger.Warning($"Refused to delete {target.Path}", Id, verdict.Reason);
                continue;
            }

            try
            {
                if (target.IsDirectory)
                {
                    var directory = new DirectoryInfo(target.Path);
                    // An entry that vanished after analysis counts as skipped, not as an error.
                    if (!directory.Exists) { skipped++; continue; }

                    // Never delete a folder through a shortcut link. Removing the link
                    // itself is safe, but deleting *through* it would reach somewhere
                    // else entirely.
                    if (SafePathGuard.IsReparsePoint(directory))
                    {
                        // Parameterless Delete removes just the link entry; nothing is added to
                        // reclaimed for it.
                        directory.Delete();
                    }
                    else
                    {
                        // The contents go first because a non-recursive Delete fails on a
                        // non-empty folder; skipped is passed by reference so refusals deep inside
                        // add to this same count.
                        reclaimed += DeleteDirectoryContents(directory, context, target.Root, cancellationToken, ref skipped);

                        // If anything inside survived, Delete throws IOException and the folder
                        // stays; that exception is swallowed here so the item still counts as
                        // applied.
                        try { directory.Delete(); } catch (IOException) { /* folder still busy */ }
                    }

                    // The log line reports the analysis estimate, while reclaimed counts only the
                    // bytes actually freed by DeleteDirectoryContents.
                    applied++;
                    context.Logger.Action("Deleted a temporary folder", Id,
                        $"delete directory {target.Path}", $"reclaimed {ByteSize.Format(change.BytesReclaimed)}");
                }
                else
                {
                    var file = new FileInfo(target.Path);
                    if (!file.Exists) { skipped++; continue; }

                    // The size is read before deleting, since it cannot be measured afterwards.
                    var size = SafeLength(file);
                    // FileInfo.Delete throws UnauthorizedAccessException on a read-only file, so
                    // the flag is cleared first.
                    if (file.IsReadOnly) file.IsReadOnly = false;
                    file.Delete();
                    applied++;
                    reclaimed += size;

                    context.Logger.Action("Deleted a temporary file", Id,
                        $"delete file {target.Path}", $"reclaimed {ByteSize.Format(size)}");
                }
            }
            catch (IOException)
            {
                // The file is open in another program. That is normal and expected.
                skipped++;
                context.Logger.Debug($"In use, skipped: {target.Path}", Id);
            }
            catch (UnauthorizedAccessException)
            {
                skipped++;
                context.Logger.Debug($"Access denied, skipped: {target.Path}", Id);
            }
            catch (OperationCanceledException)
            {
                // A stop inside a folder is a stop, not a failure to delete it.
                cancelled = true;
                // This exception comes from the cancellation checks inside
                // DeleteDirectoryContents.
                break;
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions reach errors, and errors alone decide Succeeded
                // below.
                skipped++;
                errors.Add($"{target.Path}: {ex.Message}");
                context.Logger.Error($"Could not delete {target.Path}", Id, ex);
            }
        }

        await Task.CompletedTask;

        // All skip reasons are reported together with the "in use" wording; a single skip reads "1
        // was", several read "N were".
        var summary = cancelled
            ? $"Stopped early. Cleared {ByteSize.Format(reclaimed)} before stopping."
            : $"Cleared {ByteSize.Format(reclaimed)}. {Words.Count(applied, "item", "items")} removed" +
              (skipped > 0 ? $", {skipped} {(skipped == 1 ? "was" : "were")} in use and left alone." : ".");

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = summary,
            ChangesApplied = applied,
            ChangesSkipped = skipped,
            BytesReclaimed = reclaimed,
            Warnings = warnings,
            Errors = errors,
            WasCancelled = cancelled
        };
    }

    /// <summary>
    /// Always blocked, whatever the token holds.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        return Task.FromResult(ExecutionResult.Blocked(Id,
            "Deleted temporary files cannot be brought back. That is why this tool only removes files that programs recreate on their own."));
    }

    /// <summary>
    /// Both timestamps must be before the cutoff, so a file created recently but carrying an old
    /// write time is still kept. Any exception makes the entry count as too new, so it is left
    /// alone.
    /// </summary>
    private static bool IsOlderThan(FileSystemInfo info, DateTime cutoff)
    {
        try
        {
            return info.LastWriteTime < cutoff && info.CreationTime < cutoff;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Size comes from FileSpace.OnDisk; any failure yields 0, so the entry is still planned and
    /// deleted but adds nothing to the totals.
    /// </summary>
    private static long SafeLength(FileInfo file)
    {
        try
        {
            return FileSpace.OnDisk(file);
        }
        catch
        {
            return 0;
        }
    }

    // Gathers up the total size, file count, and most recent change time of a
    // folder, without following shortcut links out of it.
    private static (long Size, int FileCount, DateTime Newest) MeasureDirectory(
        DirectoryInfo directory, CancellationToken cancellationToken)
    {
        long size = 0;
        var fileCount = 0;
        var newest = DateTime.MinValue;

        var stack = new Stack<DirectoryInfo>();
        stack.Push(directory);

        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = stack.Pop();

            IEnumerable<FileSystemInfo> entries;
            try
            {
                entries = current.EnumerateFileSystemInfos();
            }
            catch
            {
                // A folder whose listing cannot be started contributes nothing and the walk moves
                // on.
                continue;
            }

            foreach (var entry in entries)
            {
                // Reparse entries, files or folders, are neither counted nor entered, so their
                // targets never affect size or age.
                if (SafePathGuard.IsReparsePoint(entry)) continue;

                try
                {
                    if (entry is FileInfo file)
                    {
                        size += FileSpace.OnDisk(file);
                        fileCount++;
                        if (file.LastWriteTime > newest) newest = file.LastWriteTime;
                    }
                    else if (entry is DirectoryInfo sub)
                    {
                        if (sub.LastWriteTime > newest) newest = sub.LastWriteTime;
                        stack.Push(sub);
                    }
                }
                catch
                {
                    // Count whatever we managed to reach and carry on.
                }
            }
        }

        // Nothing inside was reached, so the folder's own write time stands in; if even that
        // fails, MinValue counts as older than any cutoff.
        if (newest == DateTime.MinValue)
        {
            try { newest = directory.LastWriteTime; }
            catch { newest = DateTime.MinValue; }
        }

        return (size, fileCount, newest);
    }

    // Deletes the contents of a directory bottom-up, so that nested directories are
    // emptied before they themselves are removed. Every path is re-checked first.
    private long DeleteDirectoryContents(
        DirectoryInfo directory,
        ModuleContext context,
        string root,
        CancellationToken cancellationToken,
        ref int skipped)
    {
        long freed = 0;

        IEnumerable<FileSystemInfo> entries;
        try
        {
            // ToList takes a snapshot so that deleting entries cannot disturb the listing being
            // walked.
            entries = directory.EnumerateFileSystemInfos().ToList();
        }
        catch
        {
            // An unreadable folder counts as one skip and frees nothing.
            skipped++;
            return 0;
        }

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var verdict = context.PathGuard.Check(entry.FullName, new[] { root });
            if (!verdict.Allowed)
            {
                skipped++;
                context.Logger.Warning($"Refused to delete {entry.FullName}", Id, verdict.Reason);
                continue;
            }

            try
            {
                if (entry is DirectoryInfo sub)
                {
                    // Never recurse through a shortcut link.
                    if (SafePathGuard.IsReparsePoint(sub))
                    {
                        // Removing a link does not enter its target, and no bytes are credited for
                        // it.
                        sub.Delete();
                        continue;
                    }

                    freed += DeleteDirectoryContents(sub, context, root, cancellationToken, ref skipped);
                    // Delete fails with IOException when something inside survived; that counts as
                    // one more skip.
                    try { sub.Delete(); } catch (IOException) { skipped++; }
                }
                else if (entry is FileInfo file)
                {
                    // Measured before deletion; it is only added to freed once Delete has
                    // succeeded.
                    var size = SafeLength(file);
                    if (file.IsReadOnly) file.IsReadOnly = false;
                    file.Delete();
                    freed += size;
                }
            }
            catch (IOException)
            {
                skipped++;
            }
            catch (UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        return freed;
    }

    /// <summary>
    /// Carried in PlannedChange.State from analysis to execution; Root is the base every PathGuard
    /// check is made against, and IsDirectory picks the deletion path.
    /// </summary>
    private sealed record TempTarget(string Path, bool IsDirectory, string Root);
}
