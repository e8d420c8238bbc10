/*
 * Turns what a session recorded (restore points, module runs, registry backups and temp files) and
 * where its data was kept into a title, paragraphs and named items for the exit dialog. Build
 * walks its inputs in a fixed order, so the items come out as restore points, changes, disk check,
 * restarts, registry backups, then temp files. IsDiskCheckBooked replays the disk-check runs in
 * list order, so it expects the runs oldest first, which is the order the ledger appends them. No
 * state is kept between calls, and each summary is built only from its arguments.
 */
using System.Globalization;
using System.IO;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Portable;

/// <summary>
/// A single line of the exit summary: what it is and what became of it this time.
/// </summary>
public sealed record ExitSummaryItem(string Name, string Note);

/// <summary>
/// What the exit dialog shows, gathered into one place. A report and a status page
/// will want the same facts later, which is why
/// this is not textbox strings.
/// </summary>
public sealed record PortableExitSummary(
    string Title,
    IReadOnlyList<string> Paragraphs,
    IReadOnlyList<ExitSummaryItem> Items)
{
    /// <summary>Temp files that could not be removed, so the dialog can offer to open their folder.</summary>
    public IReadOnlyList<string> LeftoverTempFiles { get; init; } = Array.Empty<string>();
}

public static class PortableExitSummaryBuilder
{
    /// <summary>Module id used for the disk-check request, so the dialog can recognise it.</summary>
    public const string DiskCheckModuleId = "repair-disk-check";

    /// <summary>Module id used for the Microsoft Defender offline scan, which restarts straight away.</summary>
    public const string DefenderScanModuleId = "defender-scan";

    /// <summary>Everything the exit dialog shows, gathered from what this session actually did.</summary>
    public static PortableExitSummary Build(
        DataRootInfo root,
        IReadOnlyList<LedgerRestorePoint> restorePoints,
        IReadOnlyList<LedgerRun> runs,
        int registryBackupCount,
        string registryBackupFolder,
        IReadOnlyList<TempFileRecord> tempFiles,
        CultureInfo? culture = null)
    {
        // With no culture given, restore-point times use the current culture's short-time pattern
        // ("t").
        culture ??= CultureInfo.CurrentCulture;
        var items = new List<ExitSummaryItem>();

        // A run counts as a change if it applied at least one change, or if it was a successful
        // undo even with zero changes. A failed run with ChangesApplied of 2 still counts, and it
        // is worded "Did not finish."
        var changes = runs.Where(r => r.ChangesApplied > 0 || (r.WasUndo && r.Succeeded)).ToList();
        // The wording of the "none" item depends on whether anything changed, which is why changes
        // is worked out first.
        if (restorePoints.Count == 0)
        {
            items.Add(new ExitSummaryItem(
                "Restore points",
                changes.Count == 0
                    ? "None were made, because nothing was changed."
                    : "None were made this time."));
        }

        foreach (var point in restorePoints)
        {
            items.Add(new ExitSummaryItem(
                "Restore point",
                $"\"{point.Description}\", made at {point.At.ToLocalTime().ToString("t", culture)}. " +
                $"It stays on this PC so these changes can be rolled back."));
        }

        if (changes.Count == 0)
        {
            items.Add(new ExitSummaryItem("Changes to Windows", "None. Brightfix only looked."));
        }

        foreach (var run in changes)
        {
            var name = run.WasUndo ? $"{run.ModuleName} (undone)" : run.ModuleName;
            var note = run.Succeeded ? run.Summary : $"Did not finish. {run.Summary}";
            items.Add(new ExitSummaryItem(name, note));
        }

        // Every run is passed, not only the changes, so a check that a later successful undo
        // cancelled produces no item.
        if (IsDiskCheckBooked(runs))
        {
            items.Add(new ExitSummaryItem(
                "Disk check",
                "Booked for the next restart. Windows runs it once and then it is gone."));
        }

        // Each restarting run gets its own item. The ledger only sets RestartsNow on runs that are
        // not undos.
        foreach (var run in runs.Where(r => r.RestartsNow))
        {
            items.Add(new ExitSummaryItem(
                "Restart",
                string.Equals(run.ModuleId, DefenderScanModuleId, StringComparison.OrdinalIgnoreCase)
                    ? $"{run.ModuleName} started Microsoft Defender Offline scan, which restarts this PC straight " +
                      $"away and scans for about 15 minutes. Windows Security, Protection history, shows what it found."
                    : $"{run.ModuleName} restarts this PC straight away."));
        }

        if (registryBackupCount > 0)
        {
            // The location word follows the same flag as the first paragraph, so the item and the
            // paragraph agree.
            var where = root.KeepsDataOnPortableDrive ? "on the USB drive" : "on this PC";
            items.Add(new ExitSummaryItem(
                "Registry backups",
                $"{registryBackupCount} saved {where}, in {registryBackupFolder}."));
        }

        // Keeps files that existed or that were not removed. A record with Existed false and
        // Removed true is dropped entirely. One with Existed false and Removed false is kept and
        // counts as a leftover.
        var suppliedTempFiles = tempFiles.Where(t => t.Existed || !t.Removed).ToList();
        var leftoverTempFiles = suppliedTempFiles.Where(t => !t.Removed).Select(t => t.Path).ToList();

        foreach (var temp in suppliedTempFiles)
        {
            items.Add(new ExitSummaryItem(
                Path.GetFileName(temp.Path),
                temp.Removed ? "Temporary file. Removed." : $"Temporary file. Could not be removed: {temp.Path}"));
        }

        var paragraphs = new List<string>();
        paragraphs.Add(root.KeepsDataOnPortableDrive
            ? $"Here is what Brightfix left on this PC on purpose. Its logs, backups, undo records and reports are on " +
              $"the USB drive, in {root.MachineRoot}."
            : $"Here is what Brightfix left on this PC on purpose. It could not save to the USB drive this time, so " +
              $"its logs, backups and reports are on this PC, in {root.Root}.");

        // There are three outcomes: nothing was supplied, everything supplied was removed, or some
        // files remain. In the last case Count gives the number, for example "2 temporary files".
        paragraphs.Add(leftoverTempFiles.Count == 0
            ? suppliedTempFiles.Count == 0
                ? "Nothing else was saved on this PC."
                : "Nothing else was saved on this PC. The temporary files it made are gone."
            : $"Brightfix could not remove {Count(leftoverTempFiles.Count, "temporary file")}. They are listed below " +
              $"so you can delete them.");

        // The ledger only marks non-undo runs as restarting, so an undo never triggers this
        // warning.
        var restarting = runs.Where(r => r.RestartsNow).ToList();
        if (restarting.Count > 0)
        {
            paragraphs.Add("This PC was restarted by a tool, so this list was written to the log at that moment. " +
                           "Unplug the drive only once Windows has started again.");
        }

        paragraphs.Add("Windows keeps its own records of programs that ran, such as the event log. " +
                       "Brightfix does not change those.");

        return new PortableExitSummary("Before you unplug the drive", paragraphs, items)
        {
            LeftoverTempFiles = leftoverTempFiles
        };
    }

    /// <summary>
    /// True when a disk check run booked a check that no later successful undo cancelled.
    /// </summary>
    public static bool IsDiskCheckBooked(IReadOnlyList<LedgerRun> runs)
    {
        var booked = false;

        // Later runs override earlier ones. Book, then undo, then book again ends true. A failed
        // run, or a booking with zero changes, leaves the state as it was.
        foreach (var run in runs.Where(r => string.Equals(r.ModuleId, DiskCheckModuleId, StringComparison.OrdinalIgnoreCase)))
        {
            if (!run.WasUndo && run.Succeeded && run.ChangesApplied > 0)
            {
                booked = true;
            }
            else if (run.WasUndo && run.Succeeded)
            {
                booked = false;
            }
        }

        return booked;
    }

    /// <summary>
    /// The plural is made by appending "s". A count of 1 gives "1 temporary file", and 0 gives "0
    /// temporary files".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}
