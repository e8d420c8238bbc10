namespace LanviVan.Core.History;

/// <summary>
/// What a history entry records. Saved by name in history.jsonl, so members are never renamed.
/// </summary>
public enum HistoryKind
{
    /// <summary>A tool ran and changed things; the only kind that can be undone.</summary>
    Run,

    /// <summary>An earlier run was undone; the entry carries the id it undoes.</summary>
    Undo,

    /// <summary>A one-click tune-up.</summary>
    TuneUp,

    /// <summary>A procedure ran.</summary>
    Procedure,

    /// <summary>A scheduled Autopilot run.</summary>
    Autopilot,

    /// <summary>A run of the app auto-updater.</summary>
    AppUpdates,

    /// <summary>A report was exported.</summary>
    ExportedReport,

    /// <summary>Browser extensions were imported.</summary>
    ImportedExtensions,

    /// <summary>The History page's name for <see cref="Undo"/>.</summary>
    Undone = Undo,
}
