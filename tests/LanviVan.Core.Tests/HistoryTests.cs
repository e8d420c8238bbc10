/*
 * Tests for the run history file and the undo rules built from it. Entries are appended one JSON
 * line at a time and read back newest first. Damaged lines are skipped, and each entry's kind is
 * written by name. HistoryView then decides which entries can still be undone.
 */
using LanviVan.Core.History;

namespace LanviVan.Core.Tests;

/// <summary>The run history file and the undo rules the History page shows.</summary>
public sealed class HistoryTests : TempFolderTest
{
    /// <summary>
    /// Entry times are minutes after this fixed instant, so their order is known for certain.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 4, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each entry gets a new id, so entries made with the same arguments stay distinct.
    /// </summary>
    private static HistoryEntry Entry(HistoryKind kind, string module, int minutes, string? undoFile = null, string? undoes = null) => new()
    {
        Id = RunHistory.NewId(),
        When = Now.AddMinutes(minutes),
        Kind = kind,
        ModuleId = module,
        Title = module,
        Summary = kind.ToString(),
        UndoFile = undoFile,
        UndoesId = undoes,
        Lines = [new HistoryLine("3 files removed", "3 files, 1.2 MB")],
    };

    [Fact]
    public void AppendedEntriesComeBackNewestFirst()
    {
        // The "PC" subfolder does not exist yet, so the first Append has to create it.
        var path = Path.Combine(Folder, "PC", RunHistory.FileName);
        var history = new RunHistory(Log, path);
        var first = Entry(HistoryKind.Run, "temp-cleanup", 0, undoFile: "u1.json");
        var second = Entry(HistoryKind.Procedure, "procedure", 1);

        history.Append(first);
        Assert.Equal([first.Id], history.Load(requireTrusted: false).Select(e => e.Id));

        // A second reader, and the first one reading on from where it stopped, see the same.
        history.Append(second);
        Assert.Equal([second.Id, first.Id], history.Load(requireTrusted: false).Select(e => e.Id));
        var again = new RunHistory(Log, path).Load(requireTrusted: false);
        Assert.Equal([second.Id, first.Id], again.Select(e => e.Id));
        // Records compare list fields by reference, so Lines is borrowed from the loaded entry to
        // compare every other field. The next line then compares the lines by content.
        Assert.Equal(first with { Lines = again[1].Lines }, again[1]);
        Assert.Equal(first.Lines, again[1].Lines);

        // Kinds are kept by name, so a renumbered enum never changes old entries.
        Assert.Contains("\"Procedure\"", File.ReadAllLines(path)[1]);
        // A max of 1 keeps only the newest entry.
        Assert.Single(history.Load(max: 1, requireTrusted: false));
    }

    [Fact]
    public void DamagedLinesAreSkipped()
    {
        var path = Path.Combine(Folder, RunHistory.FileName);
        var history = new RunHistory(Log, path);
        history.Append(Entry(HistoryKind.Run, "temp-cleanup", 0));
        // The stray line ends with a newline, so the next Append starts on a clean line and only
        // this line is damaged.
        File.AppendAllText(path, "{ half a line\n");
        history.Append(Entry(HistoryKind.Autopilot, "autopilot", 1));

        Assert.Equal([HistoryKind.Autopilot, HistoryKind.Run], new RunHistory(Log, path).Load(requireTrusted: false).Select(e => e.Kind));
    }

    [Fact]
    public void OnlyTheNewestStandingRunOfAToolCanBeUndone()
    {
        var older = Entry(HistoryKind.Run, "startup-manager", 0, undoFile: "a.json");
        var newer = Entry(HistoryKind.Run, "startup-manager", 1, undoFile: "b.json");
        var other = Entry(HistoryKind.Run, "temp-cleanup", 2);
        var undone = Entry(HistoryKind.Undone, "startup-manager", 3, undoes: newer.Id);

        // Entries are passed newest first. "other" has no undo file, and "older" is blocked by
        // "newer", the newer run of the same tool.
        var before = HistoryView.Build([other, newer, older]);
        Assert.Equal([false, true, false], before.Select(i => i.CanUndo));
        Assert.Equal("Undo the newer run of this tool first.", before[2].UndoNote);

        // Once "newer" has been undone, "older" becomes the newest standing run and can be undone.
        // The undo entry itself cannot be undone.
        var after = HistoryView.Build([undone, other, newer, older]);
        Assert.True(after[2].IsUndone);
        Assert.True(after[3].CanUndo);
        Assert.False(after[0].CanUndo);
    }
}
