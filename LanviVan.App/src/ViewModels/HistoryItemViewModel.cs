using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using LanviVan.Core.History;
using LanviVan.Core.Platform;

namespace LanviVan.App.ViewModels;

/// <summary>
/// One entry of the history, shaped the way the card shows it. The wording and the undo rule
/// both live in Core.
/// </summary>
public sealed class HistoryItemViewModel : ObservableObject
{
    private bool _isAdvancedOpen;
    private bool _isHighlighted;

    public HistoryItemViewModel(HistoryItem item, ICommand undo, ICommand openReport)
    {
        Item = item;
        UndoCommand = undo;
        OpenReportCommand = openReport;
    }

    public HistoryItem Item { get; }
    public HistoryEntry Entry => Item.Entry;

    /// <summary>
    /// Worked out against the clock on each read, so the text only moves on when the view asks for
    /// it again.
    /// </summary>
    public string WhenText => Words.When(Entry.When, DateTimeOffset.Now);
    /// <summary>
    /// An undo entry keeps the title of the fix it reversed, so the prefix tells the two apart in
    /// the list.
    /// </summary>
    public string Title => Entry.Kind == HistoryKind.Undone ? $"Undo: {Entry.Title}" : Entry.Title;
    public string Summary => Entry.Summary;
    public override string ToString() => Title + ". " + Summary;

    /// <summary>"Good" or "Warning", for the card's accent bar.</summary>
    public string Tone => Entry.Succeeded ? "Good" : "Warning";

    /// <summary>The icon for the card's mark, by what kind of entry it is.</summary>
    public string IconKey => Entry.Kind switch
    {
        HistoryKind.Undone => "Icon.Undo",
        HistoryKind.ExportedReport => "Icon.Sparkle",
        HistoryKind.ImportedExtensions => "Icon.Sparkle",
        _ => Entry.Succeeded ? "Icon.Ok" : "Icon.Warning"
    };

    public bool IsUndone => Item.IsUndone;
    public bool CanUndo => Item.CanUndo;
    public string UndoNote => Item.UndoNote;
    /// <summary>
    /// Whitespace-only notes count as none, so the note line is hidden rather than shown blank.
    /// </summary>
    public bool HasUndoNote => !string.IsNullOrWhiteSpace(Item.UndoNote);

    public bool HasReport => !string.IsNullOrWhiteSpace(Entry.ReportFile);
    /// <summary>
    /// Entries with no lines at all come out as an empty list, never null, so bindings need no null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Lines => (IReadOnlyList<string>?)Entry.Lines?.Select(l => l.Text).ToList() ?? Array.Empty<string>();
    public bool HasLines => Entry.Lines is { Count: > 0 };

    public string Note => Entry.Note;
    public bool HasNote => !string.IsNullOrWhiteSpace(Entry.Note);

    /// <summary>
    /// Only the non-blank advanced parts are joined, one per line; an entry with none gives an
    /// empty string and HasAdvanced is false.
    /// </summary>
    public string AdvancedText => string.Join(Environment.NewLine,
        Entry.Lines?.Select(l => l.Advanced).Where(a => !string.IsNullOrWhiteSpace(a)) ?? Array.Empty<string>());
    public bool HasAdvanced => AdvancedText.Length > 0;

    /// <summary>Whether the advanced details are open, for the history's details switch.</summary>
    public bool IsAdvancedOpen
    {
        get => _isAdvancedOpen;
        set => SetProperty(ref _isAdvancedOpen, value);
    }

    /// <summary>Whether this row is the item a deep link picked out.</summary>
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set => SetProperty(ref _isHighlighted, value);
    }

    public ICommand UndoCommand { get; }
    public ICommand OpenReportCommand { get; }
}
