using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.Modules;

/// <summary>
/// The three things that free the large amounts of space that nothing else here can touch:
/// the Recycle Bin, superseded Windows Update files, and the previous Windows installation.
///
/// None of it can be undone, so none of it is pre-selected and it is not part of a Tune Up -
/// you have to choose it on its own.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DeepCleanupModule : IToolModule
{
    public string Id => "deep-cleanup";
    public string Name => "Deep Cleanup";
    public ToolCategory Category => ToolCategory.Cleanup;
    public string Description =>
        "Frees the large amounts of space that ordinary cleanup cannot: the Recycle Bin, old Windows " +
        "update files, and the copy of your previous Windows version. None of it can be undone, so " +
        "each item is explained before it runs.";
    public RiskLevel RiskLevel => RiskLevel.High;

    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Deep Cleanup needs to run as administrator.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    // Disk Cleanup settings slot used by this tool.
    private const int StateFlagsSlot = 99;
    /// <summary>
    /// Slot 99 formats as the value name StateFlags0099, which cleanmgr /sagerun:99 reads.
    /// </summary>
    private static string StateFlagsValueName => $"StateFlags{StateFlagsSlot:D4}";

    private const string VolumeCachesKey =
        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches";
    private const string VolumeCachesSubKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches";

    // The only handlers this tool is permitted to switch on. These are fixed here, never
    // accepted from a caller, so nothing outside this file can change which cache gets selected.
    private static readonly string[] AllowedHandlers =
    [
        "Previous Installations",
        "Windows Upgrade Log Files",
        "Upgrade Discarded Files",
    ];

    /// <summary>
    /// Checked against AllowedHandlers before any value is written, so an overlap throws instead of
    /// selecting one of these.
    /// </summary>
    private static readonly string[] ForbiddenHandlers =
    [
        "DownloadsFolder",      // user files - never offered by this tool
        "User file versions",   // File History versions, not ours
        "Recycle Bin",          // handled by SHEmptyRecycleBin
    ];

    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI = 0x00000002;
    private const uint SHERB_NOSOUND = 0x00000004;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    private enum DeepAction
    {
        RecycleBin,
        ComponentStore,
        PreviousWindows,
    }

    private sealed record DeepTarget(DeepAction Action, string Detail);

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var changes = new List<PlannedChange>();
        var warnings = new List<string>();

        context.Report(Id, "Checking the Recycle Bin", percent: 10);
        AddRecycleBin(changes, warnings, context);

        // Measuring the previous Windows installation walks many files and can take a while.
        // It shares nothing with the other two checks, so it gets its own thread and is simply
        // awaited alongside them.
        var previousChanges = new List<PlannedChange>();
        var previousWarnings = new List<string>();
        // This task writes only to its own lists, which are merged after it is awaited, so the
        // shared lists are never touched from two threads.
        var previous = Task.Run(() => AddPreviousWindows(previousChanges, previousWarnings, context, cancellationToken), cancellationToken);

        context.Report(Id, "Asking Windows how big the component store is", percent: 35);
        await AddComponentStoreAsync(changes, warnings, context, cancellationToken).ConfigureAwait(false);

        // The 75 percent message only appears if the measurement is still running once DISM is
        // done.
        if (!previous.IsCompleted)
            context.Report(Id, "Looking for a previous Windows installation", percent: 75);
        await previous.ConfigureAwait(false);
        // Appended after the other items, so the previous installation is always listed last.
        changes.AddRange(previousChanges);
        warnings.AddRange(previousWarnings);
        context.Report(Id, "Done", percent: 100);

        long total = changes.Sum(c => c.BytesReclaimed);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = changes.Count == 0
                ? "Nothing here to clean up."
                : $"Found {ByteSize.Format(total)} across {changes.Count} items. " +
                  "Nothing is selected, because none of this can be undone.",
            Changes = changes,
            Warnings = warnings
        };
    }

    private void AddRecycleBin(List<PlannedChange> changes, List<string> warnings, ModuleContext context)
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        int hr = SHQueryRecycleBin(null, ref info);
        if (hr != 0)
        {
            warnings.Add("Could not read the Recycle Bin, so it is not offered here.");
            context.Logger.Warning("SHQueryRecycleBin failed", Id, $"hr=0x{hr:X8}");
            return;
        }

        // An empty bin or one reporting no size is not offered at all, with no warning.
        if (info.i64NumItems <= 0 || info.i64Size <= 0)
            return;

        // This tool usually runs elevated, possibly under a different account than the one
        // signed in. The Recycle Bin it counts and empties is the one this process sees, so
        // say plainly up front which set of files is being counted.
        var user = UserContext.Resolve(context.Logger);
        // The warning appears only when the signed-in user was resolved with a SID and differs
        // from the process user.
        if (user != null && !user.IsProcessUser && user.Sid != null)
        {
            warnings.Add(
                "The Recycle Bin shown here belongs to the account running this tool, not to the " +
                "person signed in. Sign in as them to empty theirs.");
        }

        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.DeleteFile,
            Description =
                $"Empty the Recycle Bin ({info.i64NumItems:N0} items, {ByteSize.Format(info.i64Size)}). " +
                "These are files that were deleted but not yet cleared out. Once this runs they are gone for good.",
            Target = "Recycle Bin, all drives",
            BytesReclaimed = info.i64Size,
            IsReversible = false,
            Selected = false,
            State = new DeepTarget(DeepAction.RecycleBin, $"{info.i64NumItems} items")
        });
    }

    private async Task AddComponentStoreAsync(
        List<PlannedChange> changes,
        List<string> warnings,
        ModuleContext context,
        CancellationToken cancellationToken)
    {
        string dism = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Dism.exe");
        var result = await ProcessRunner.RunAsync(
            dism, "/Online /Cleanup-Image /AnalyzeComponentStore /English", context.Logger, Id,
            timeout: TimeSpan.FromMinutes(10), cancellationToken: cancellationToken,
            progress: new InlineProgress<string>(line =>
            {
                if (OutputProgress.TryParseDism(line, out var fraction))
                    context.Report(Id, "Asking Windows how big the component store is", OutputProgress.Within(35, 75, fraction));
            })).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            warnings.Add("Windows could not report on its component store, so it is not offered here.");
            context.Logger.Warning("AnalyzeComponentStore failed", Id, $"exit {result.ExitCode}: {result.CombinedOutput}");
            return;
        }

        string output = result.CombinedOutput;
        // /English in the command keeps these field labels fixed regardless of the display
        // language.
        bool useful = Regex.IsMatch(output, @"Component Store Cleanup Recommended\s*:\s*Yes", RegexOptions.IgnoreCase);
        long? reclaimable = ParseDismSize(output, "Reclaimable Packages");
        int? packageCount = ParseDismCount(output, "Reclaimable Packages");
        long? sharedWithWindows = ParseDismSize(output, "Shared with Windows");
        long? actualSize = ParseDismSize(output, "Actual Size of Component Store");

        // Offered if DISM recommends cleanup or lists at least one reclaimable package; either
        // signal is enough.
        if (!useful && (packageCount is null or 0))
        {
            context.Logger.Info("Windows says the component store does not need cleaning.", Id);
            return;
        }

        // A missing or zero estimate still leaves the item offered, with BytesReclaimed of 0.
        string estimate = reclaimable is > 0
            ? "about " + ByteSize.Format((long)reclaimable)
            : "an amount Windows will not estimate up front";

        string size = actualSize is > 0
            ? "Component store is " + ByteSize.Format((long)actualSize) +
              (sharedWithWindows is > 0 ? ", of which " + ByteSize.Format((long)sharedWithWindows) + " is shared with Windows itself" : "")
            : "Component store size not reported";

        // DISM reports the real change only after /StartComponentCleanup has completed, which is
        // too late to refuse - so the estimate comes from before. It is an estimate, say so.
        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Description =
                $"Remove superseded Windows update files ({estimate}). These are the older copies Windows " +
                "keeps after an update. This can take twenty minutes or more and may ask for a restart afterwards.",
            Target = "Dism.exe /Online /Cleanup-Image /StartComponentCleanup",
            BytesReclaimed = reclaimable ?? 0,
            IsReversible = false,
            Selected = false,
            State = new DeepTarget(DeepAction.ComponentStore, size)
        });
        context.Logger.Info(size, Id);
    }

    /// <summary>
    /// Adds up the disk space used under <paramref name="root"/>, giving up once
    /// <paramref name="budget"/> has passed. Reparse points are not followed.
    /// </summary>
    /// <returns>Total size, and whether it was cut short rather than fully counted.</returns>
    private static (long Size, bool Truncated) MeasureBounded(string root, TimeSpan budget, CancellationToken cancellationToken)
    {
        long total = 0;
        var deadline = DateTime.UtcNow + budget;
        var pending = new Stack<DirectoryInfo>();

        // An unusable root path counts as zero and not truncated.
        try { pending.Push(new DirectoryInfo(root)); }
        catch { return (0, false); }

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked once per directory, so the budget can overrun by the time one directory's
            // listing takes.
            if (DateTime.UtcNow > deadline)
                return (total, true);

            var current = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            // A directory that cannot be listed is skipped and its size is simply not counted.
            try { entries = current.EnumerateFileSystemInfos(); }
            catch { continue; }

            foreach (var entry in entries)
            {
                // Skipping reparse points keeps junctions inside these folders from being counted
                // twice or looping.
                if (SafePathGuard.IsReparsePoint(entry))
                    continue;
                try
                {
                    // Disk SPACE, not file length: a 5-byte file reserves a full cluster.
                    if (entry is FileInfo file) total += FileSpace.OnDisk(file);
                    else if (entry is DirectoryInfo sub) pending.Push(sub);
                }
                catch
                {
                    // A single unreadable entry should not stop the whole estimate.
                }
            }
        }

        return (total, false);
    }

    private static long? ParseDismSize(string output, string field)
    {
        // A field with no recognised unit after it yields null rather than a guessed size.
        var match = Regex.Match(output, Regex.Escape(field) + @"\s*:\s*([\d.,]+)\s*(KB|MB|GB|TB|bytes)", RegexOptions.IgnoreCase);
        if (!match.Success)
            return null;

        // Commas are dropped as thousands separators and the invariant culture reads the dot as
        // decimal, e.g. "1,024.5 MB" becomes 1024.5 x 1024 x 1024 = 1074266112 bytes.
        if (!double.TryParse(match.Groups[1].Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            return null;

        // Units are taken as powers of 1024; any other unit matched, i.e. "bytes", is used as is.
        return match.Groups[2].Value.ToUpperInvariant() switch
        {
            "KB" => (long)(value * 1024),
            "MB" => (long)(value * 1024 * 1024),
            "GB" => (long)(value * 1024 * 1024 * 1024),
            "TB" => (long)(value * 1024 * 1024 * 1024 * 1024),
            _ => (long)value
        };
    }

    private static int? ParseDismCount(string output, string field)
    {
        // Multiline with $ requires the number to end the line, so a size like "Reclaimable
        // Packages : 1.2 GB" never parses as a count.
        var match = Regex.Match(output, Regex.Escape(field) + @"\s*:\s*(\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out int count))
            return null;

        return count;
    }

    private void AddPreviousWindows(
        List<PlannedChange> changes,
        List<string> warnings,
        ModuleContext context,
        CancellationToken cancellationToken)
    {
        string? systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (string.IsNullOrWhiteSpace(systemDrive))
            return;

        string previous = Path.Combine(systemDrive, "Windows.old");
        string[] candidates =
        [
            previous,
            Path.Combine(systemDrive, "$WINDOWS.~BT"),
            Path.Combine(systemDrive, "$WINDOWS.~WS")
        ];

        long size = 0;
        var found = new List<string>();
        DateTime? previousCreated = null;
        bool sizeTruncated = false;

        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Missing folders are skipped; if none exist nothing is offered and no warning is
            // given.
            if (!Directory.Exists(candidate))
                continue;

            string name = Path.GetFileName(candidate);
            found.Add(name);
            // Each candidate gets its own 20 second budget, so three present folders can take up
            // to about a minute in total.
            var (measured, truncated) = MeasureBounded(candidate, TimeSpan.FromSeconds(20), cancellationToken);
            size += measured;
            // Once any folder is cut short the total is worded as "at least".
            sizeTruncated |= truncated;

            if (name.Equals("Windows.old", StringComparison.OrdinalIgnoreCase))
            {
                // Its creation time tells whether the rollback window may still be open.
                try { previousCreated = Directory.GetCreationTime(candidate); }
                catch { /* not fatal */ }
            }
        }

        if (found.Count == 0)
            return;

        // One check only: cleanmgr has to be where Windows put it. If it is somehow unavailable
        // the status is surfaced here rather than attempted below.
        bool cleanmgrFound = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cleanmgr.exe"));

        if (!cleanmgrFound)
        {
            // No item is offered in this case, so nothing later has to deal with a missing
            // cleanmgr.
            warnings.Add("Found leftover Windows setup files, but Disk Cleanup is not installed on this computer, so they cannot be removed safely from here.");
            return;
        }

        bool isPreviousInstall = found.Contains("Windows.old", StringComparer.OrdinalIgnoreCase);
        // Rollback is treated as possibly still open for 10 days after Windows.old was created;
        // the setup folders alone never trigger this warning.
        bool rollbackWindowStillOpen = isPreviousInstall &&
                                       previousCreated is { } created &&
                                       (DateTime.Now - created).TotalDays < 10;

        if (rollbackWindowStillOpen)
        {
            warnings.Add(
                "This upgrade is recent enough that Windows can still roll back to the previous version. " +
                "Removing these folders ends that option early.");
        }

        string sizeWords = sizeTruncated
            ? $"at least {ByteSize.Format(size)}"
            : ByteSize.Format(size);

        string description = isPreviousInstall
            ? $"Remove the previous Windows installation ({sizeWords}). You will not be able to go back " +
              $"to your previous version of Windows after this." +
              (rollbackWindowStillOpen ? " Windows can still roll back right now, so consider waiting." : "")
            : $"Remove leftover Windows setup files ({sizeWords}). These are working folders Windows Setup left behind. " +
              $"Your current Windows is not affected and there is no previous version to go back to.";

        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Description = description,
            Target = string.Join(", ", found),
            BytesReclaimed = size,
            IsReversible = false,
            Selected = false,
            State = new DeepTarget(DeepAction.PreviousWindows, string.Join(", ", found))
        });
    }

    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Only items the user ticked run; analysis leaves every item unselected.
        var selected = analysis.Changes.Where(c => c.Selected).ToList();
        var warnings = new List<string>();
        var errors = new List<string>();
        int applied = 0, skipped = 0;
        long freed = 0;
        bool rebootWanted = false;

        // An empty selection counts as success with no changes made.
        if (selected.Count == 0)
            return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was selected, so nothing was changed." };

        for (int i = 0; i < selected.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only changes carrying a DeepTarget made by the analysis are acted on; anything else
            // is counted as skipped.
            if (selected[i].State is not DeepTarget target)
            {
                skipped++;
                continue;
            }

            // Progress at the start of each item, e.g. with three selected: 0, 33.3, 66.7.
            double percent = i * 100.0 / selected.Count;

            switch (target.Action)
            {
                case DeepAction.RecycleBin:
                {
                    context.Report(Id, "Emptying the Recycle Bin", percent: percent);
                    var done = EmptyRecycleBin(context);
                    if (done.Succeeded)
                    {
                        applied++;
                        freed += done.Reclaimed;
                    }
                    else
                    {
                        skipped++;
                        errors.Add(done.Error ?? "The Recycle Bin could not be emptied.");
                    }
                    break;
                }

                case DeepAction.ComponentStore:
                {
                    context.Report(Id, "Removing superseded Windows update files. This takes a while.", percent: percent);
                    long before = FreeSpaceOnSystemDrive();
                    string dism = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Dism.exe");
                    // The progress of this one long step is mapped into its own slice, e.g. the
                    // second of three items runs from 33.3 to 66.7 percent.
                    double nextPercent = (i + 1) * 100.0 / selected.Count;
                    var done = await ProcessRunner.RunAsync(
                        dism, "/Online /Cleanup-Image /StartComponentCleanup /English", context.Logger, Id,
                        timeout: TimeSpan.FromMinutes(90), cancellationToken: cancellationToken,
                        progress: new InlineProgress<string>(line =>
                        {
                            if (OutputProgress.TryParseDism(line, out var fraction))
                                context.Report(Id, "Removing superseded Windows update files. This takes a while.",
                                    OutputProgress.Within(percent, nextPercent, fraction));
                        })).ConfigureAwait(false);

                    // 3010 means the cleanup succeeded but wants a restart, so it counts as
                    // applied and raises the restart warning.
                    if (done.ExitCode == 0 || done.ExitCode == 3010)
                    {
                        applied++;
                        rebootWanted |= done.ExitCode == 3010;
                        // Measured as the change in free space on the system drive, so anything
                        // else writing to that drive meanwhile shifts this figure; negative
                        // changes count as zero.
                        freed += Math.Max(0, FreeSpaceOnSystemDrive() - before);
                    }
                    else if (done.TimedOut)
                    {
                        skipped++;
                        errors.Add("Component cleanup was still running after 90 minutes and was stopped. Windows will usually finish it on its own later.");
                    }
                    else
                    {
                        skipped++;
                        errors.Add($"Component cleanup did not finish (code {done.ExitCode}). Nothing was left in a broken state.");
                    }
                    break;
                }

                case DeepAction.PreviousWindows:
                {
                    context.Report(Id, "Removing the previous Windows installation", percent: percent);
                    long before = FreeSpaceOnSystemDrive();
                    var done = await RemovePreviousWindowsAsync(context, warnings, cancellationToken).ConfigureAwait(false);
                    if (done.Succeeded)
                    {
                        applied++;
                        // The change in free space also includes anything cleanmgr removed for the
                        // other allowed handlers in the same pass.
                        freed += Math.Max(0, FreeSpaceOnSystemDrive() - before);
                    }
                    else
                    {
                        skipped++;
                        errors.Add(done.Error ?? "The previous Windows installation could not be removed.");
                    }
                    break;
                }
            }
        }

        context.Report(Id, "Done", percent: 100);
        if (rebootWanted)
            warnings.Add("Restart when convenient so Windows can finish tidying up the update files.");

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = applied == 0
                ? "Nothing was changed."
                : $"Freed {ByteSize.Format(freed)} across {applied} of {selected.Count} items." +
                  (skipped > 0 ? $" {skipped} did not complete." : ""),
            ChangesApplied = applied,
            ChangesSkipped = skipped,
            BytesReclaimed = freed,
            Warnings = warnings,
            Errors = errors
        };
    }

    private (bool Succeeded, long Reclaimed, string? Error) EmptyRecycleBin(ModuleContext context)
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // Queried before emptying, because afterwards the bin reports zero; if the query fails the
        // freed size is reported as 0.
        bool couldSay = SHQueryRecycleBin(null, ref info) == 0;

        // SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND
        int hr = SHEmptyRecycleBin(nint.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);

        // E_UNEXPECTED is what comes back when the bin is already empty. Already empty is not
        // a failure; anything else that is not S_OK is reported.
        const int S_OK = 0;
        // 0x8000FFFF does not fit in an int literal, so unchecked reinterprets it as the negative
        // HRESULT.
        const int E_UNEXPECTED = unchecked((int)0x8000FFFF);

        if (hr != S_OK && hr != E_UNEXPECTED)
        {
            context.Logger.Error($"SHEmptyRecycleBin returned 0x{hr:X8}", Id);
            return (false, 0, $"Windows would not empty the Recycle Bin (code 0x{hr:X8}).");
        }

        context.Logger.Action("Emptied the Recycle Bin", Id, "SHEmptyRecycleBin(all drives)",
            couldSay ? $"reclaimed {ByteSize.Format(info.i64Size)}" : "size unknown");
        // Reclaimed comes from the size before emptying, not a measurement of free space
        // afterwards.
        return (true, couldSay ? info.i64Size : 0, null);
    }

    private async Task<(bool Succeeded, string? Error)> RemovePreviousWindowsAsync(
        ModuleContext context, List<string> warnings, CancellationToken cancellationToken)
    {
        // The registry is backed up before anything about it is changed, per the hard rule
        // that nothing in this tool alters the registry without a backup taken first.
        var backup = await context.RegistryBackup.ExportAsync(VolumeCachesKey, Id, cancellationToken).ConfigureAwait(false);
        // Without a backup nothing is written; the finally below has no selections to undo because
        // written is still empty.
        if (!backup.Succeeded)
            return (false, "The Disk Cleanup settings could not be backed up first, so nothing was changed.");

        context.Logger.Info("Disk Cleanup settings backed up to " + backup.BackupPath, Id);

        // Every handler this tool switches on is recorded by exact name, so the finally below
        // removes precisely those selections and never touches a handler it did not set.
        var written = new List<string>();

        try
        {
            // Opened for writing outright rather than asked for rights afterwards: RegSetValueEx
            // needs them on this same handle, and requesting more than access was opened with
            // cannot be granted at all.
            using (var caches = Registry.LocalMachine.OpenSubKey(VolumeCachesSubKey, writable: true))
            {
                if (caches is null)
                    return (false, "Disk Cleanup is not set up on this computer.");

                // First: clear any selection left behind in this tool's own slot on handlers
                // outside the allow-list, so only the handlers this pass asks for are selected.
                // Other slots belong to other users of Disk Cleanup and are left alone.
                foreach (string subKey in caches.GetSubKeyNames())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Allowed handlers are skipped here because the next loop sets their value
                    // anyway.
                    if (AllowedHandlers.Contains(subKey, StringComparer.OrdinalIgnoreCase))
                        continue;

                    // The slot's value is cleared but the handler's key itself is kept, so other
                    // slots on it survive.
                    using var key = caches.OpenSubKey(subKey, writable: true);
                    if (key?.GetValue(StateFlagsValueName) is null)
                        continue;

                    key.DeleteValue(StateFlagsValueName, throwOnMissingValue: false);
                    context.Logger.Warning(
                        $"Cleared a leftover Disk Cleanup selection on '{subKey}' so it would not run unasked.", Id);
                }

                // Then switch on only what the user chose, by exact name.
                foreach (string handler in AllowedHandlers)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Belt and braces: the allow-list can never contain one of these, but if that
                    // list were ever edited wrongly, refuse rather than punch a hole in it.
                    if (ForbiddenHandlers.Contains(handler, StringComparer.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"Disk Cleanup handler '{handler}' is not allowed to be switched on by this tool.");

                    using var key = caches.OpenSubKey(handler, writable: true);
                    // A handler not present on this Windows is left out; if none are present
                    // nothing runs.
                    if (key is null)
                        continue;

                    // Value 2 is what cleanmgr /sagerun reads as selected for this slot; the
                    // finally below deletes it again.
                    key.SetValue(StateFlagsValueName, 2, RegistryValueKind.DWord);
                    // Recorded only after SetValue returns, so a throw here never leaves the
                    // finally deleting a value this pass did not write.
                    written.Add(handler);
                    context.Logger.Action(
                        "Selected a Disk Cleanup handler", Id,
                        $"{VolumeCachesKey}\\{handler}\\{StateFlagsValueName} = 2", "set");
                }

                // Returning here still runs the finally, which has nothing to clear.
                if (written.Count == 0)
                    return (false, "Windows does not list a previous installation to remove on this computer.");

                string cleanmgr = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cleanmgr.exe");

                // /sagerun may hand the work on to another cleanmgr process, so the exit code is
                // not relied on here - only whether the runner itself had to give up.
                var result = await ProcessRunner.RunAsync(
                    cleanmgr, $"/sagerun:{StateFlagsSlot}", context.Logger, Id,
                    timeout: TimeSpan.FromMinutes(90), cancellationToken: cancellationToken).ConfigureAwait(false);

                // Follow the pass it started to its real end: the finally block below removes
                // these selections again, so waiting has to happen before that.
                await WaitForCleanmgrAsync(TimeSpan.FromMinutes(90), context, cancellationToken).ConfigureAwait(false);

                // Checked after the wait above, so the selections stay in place until cleanmgr is
                // gone or the wait gives up.
                if (result.TimedOut)
                    return (false, "Disk Cleanup was still running after 90 minutes and was stopped.");

                // A partly emptied leftover is reported rather than treated as failure, because
                // files still in use cannot be deleted until a restart.
                string? drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                var leftover = new[] { "Windows.old", "$WINDOWS.~BT", "$WINDOWS.~WS" }
                    .Where(n => drive != null && Directory.Exists(Path.Combine(drive, n))).ToList();

                if (leftover.Count > 0)
                {
                    warnings.Add(
                        $"Most of it is gone. {string.Join(" and ", leftover)} still has some files " +
                        $"that were in use. They usually clear after a restart.");
                }

                return (true, null);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on unchanged rather than turned into an error result; the
            // finally still clears the selections.
            throw;
        }
        catch (Exception ex)
        {
            context.Logger.Error("Could not remove the previous Windows installation", Id, ex);
            return (false, ex.Message);
        }
        finally
        {
            // Whatever happened above - success, refusal, or an error part-way through - no
            // handler this pass switched on is left selected for the next Disk Cleanup run.
            foreach (string handler in written)
            {
                try
                {
                    // A fresh handle is opened because the finally also runs after the using block
                    // above has disposed the caches key.
                    using var key = Registry.LocalMachine.OpenSubKey(
                        VolumeCachesSubKey + @"\" + handler, writable: true);
                    key?.DeleteValue(StateFlagsValueName, throwOnMissingValue: false);
                }
                catch (Exception ex)
                {
                    // One handler that cannot be cleared does not stop the others being cleared.
                    context.Logger.Warning($"Could not clear the Disk Cleanup selection on '{handler}'.", Id, ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Waits for any cleanmgr.exe still running for this pass, up to <paramref name="budget"/>.
    ///
    /// /sagerun can return long before the pass it started has finished. Simply waiting on the
    /// launcher would let the finally block above clear the selections while that work is only
    /// half done.
    /// </summary>
    private async Task WaitForCleanmgrAsync(TimeSpan budget, ModuleContext context, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + budget;
        bool reported = false;

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Process[] running;
            // If the process list cannot be read the wait ends at once instead of failing the
            // removal.
            try { running = Process.GetProcessesByName("cleanmgr"); }
            catch { return; }

            try
            {
                // Every cleanmgr process counts, including ones this pass did not start.
                if (running.Length == 0)
                    return;

                if (!reported)
                {
                    context.Logger.Info("Waiting for Disk Cleanup to finish.", Id);
                    reported = true;
                }

                // Event-driven where exit was visible, with a short cap so something that
                // appears between the list and the wait is still noticed promptly.
                await Task.WhenAny(
                    Task.WhenAll(running.Select(p => p.WaitForExitAsync(cancellationToken))),
                    Task.Delay(TimeSpan.FromSeconds(3), cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                // Process objects are released every round, because a new array is fetched on each
                // pass.
                foreach (var p in running)
                    p.Dispose();
            }
        }

        context.Logger.Warning("Disk Cleanup was still running when the wait gave up.", Id);
    }

    private static long FreeSpaceOnSystemDrive()
    {
        try
        {
            string? root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // Returns 0 on any failure; callers clamp a negative difference to zero, so an
            // unreadable drive never adds a negative amount.
            return root is null ? 0 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }

    public Task<ExecutionResult> UndoAsync(
        ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        // Always blocked, matching SupportsUndo being false.
        return Task.FromResult(ExecutionResult.Blocked(Id, "Deep Cleanup cannot be undone. That is why nothing here is selected for you."));
    }
}
