namespace LanviVan.Core.History;

/// <summary>One row in the history list, ready to show.</summary>
public sealed record HistoryItem(HistoryEntry Entry, bool IsUndone, bool CanUndo, string? UndoNote);

/// <summary>
/// Works out, for every entry, whether it has already been undone, whether it
/// still can be, and why not when it cannot. The page shows the answer rather
/// than working it out, so the Undo button and whether it is enabled can
/// never disagree.
/// </summary>
public static class HistoryView
{
    /// <summary>
    /// Newest first, which is how the list reads. The newest run of each tool
    /// is the one allowed to be undone first, because putting an older one
    /// back would otherwise overwrite the arrangement the newer one left
    /// behind.
    /// </summary>
    public static IReadOnlyList<HistoryItem> Build(IReadOnlyList<HistoryEntry> newestFirst)
    {
        // Every undo that actually succeeded, by the entry it put back.
        var undone = newestFirst
            .Where(e => e.Kind == HistoryKind.Undo && e.Succeeded && e.UndoesId is not null)
            .Select(e => e.UndoesId!)
            .ToHashSet(StringComparer.Ordinal);

        // The id of the newest standing run of each tool. A tool with
        // nothing standing simply has no entry here.
        var newestStanding = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in newestFirst)
        {
            if (!IsReversibleRun(entry) || undone.Contains(entry.Id)) continue;
            // The list is newest first, so TryAdd keeps the first id seen for each tool, which is
            // the newest standing run.
            newestStanding.TryAdd(entry.ModuleId, entry.Id);
        }

        return newestFirst.Select(entry =>
        {
            var isUndone = undone.Contains(entry.Id);
            // A run marked Reversible but with no undo file counts as standing, yet cannot be
            // undone here.
            var hasUndoFile = entry.Kind == HistoryKind.Run && entry.UndoFile is not null;
            var isNewest = newestStanding.TryGetValue(entry.ModuleId, out var id) && id == entry.Id;

            string? note = null;
            if (IsReversibleRun(entry) && !isUndone)
            {
                if (!isNewest)
                {
                    // Undoing newer runs in turn is what makes this run the newest standing one,
                    // and so undoable.
                    note = "Undo the newer run of this tool first.";
                }
                else if (!hasUndoFile)
                {
                    note = "The undo record for this run could not be saved, so it " +
                           "cannot be undone here. The restore point made before it can.";
                }
            }

            // All three must hold for the Undo button: a saved undo record, not already undone,
            // and newest of its tool.
            return new HistoryItem(entry, isUndone, hasUndoFile && !isUndone && isNewest, note);
        }).ToList();
    }

    /// <summary>
    /// Counts runs that could be put back even without a saved record, so they still block older
    /// runs of the same tool.
    /// </summary>
    private static bool IsReversibleRun(HistoryEntry entry) =>
        entry.Kind == HistoryKind.Run && (entry.UndoFile is not null || entry.Reversible);
}
