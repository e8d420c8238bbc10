namespace LanviVan.Core.History;

/// <summary>
/// One line of what a tool did, written as it is said in the workshop.
/// </summary>
/// <param name="Text">"3 images kept sharp, 1 too blurry to use."</param>
/// <param name="Advanced">
/// The same line with the numbers behind it, or none.
/// </param>
public sealed record HistoryLine(string Text, string? Advanced = null);

/// <summary>
/// One recorded run of a tool, or one recorded undo of a run.
/// </summary>
public sealed record HistoryEntry
{
    /// <summary>The entry's own id, which an undo names in <see cref="UndoesId"/>.</summary>
    public required string Id { get; init; }

    /// <summary>When the run or undo happened.</summary>
    public required DateTimeOffset When { get; init; }

    /// <summary>
    /// Whether this is a run or an undo; HistoryView only treats a run as something to undo.
    /// </summary>
    public required HistoryKind Kind { get; init; }

    /// <summary>The tool the entry belongs to.</summary>
    public required string ModuleId { get; init; }

    public required string Title { get; init; }

    public required string Summary { get; init; }

    /// <summary>Undo's own outcome, so an undo that stopped partway shows its
    /// red note and appears in the filter it belongs in.</summary>
    public bool Succeeded { get; init; } = true;

    /// <summary>
    /// How much space the run freed; zero when none was recorded.
    /// </summary>
    public long BytesReclaimed { get; init; }

    /// <summary>
    /// The record the tool saved so the run can be put back, or
    /// <see langword="null"/> when there is none.
    /// </summary>
    public string? UndoFile { get; init; }

    /// <summary>
    /// Whether the run could be put back, even when its undo record could not
    /// be saved. Such a run is shown with a note saying why it cannot be
    /// undone here.
    /// </summary>
    public bool Reversible { get; init; }

    /// <summary>
    /// The run's report, or <see langword="null"/> for a run with nothing
    /// to show.
    /// </summary>
    public string? ReportFile { get; init; }

    /// <summary>
    /// For an Undo, the id of the run it put back. It is what gives a row its
    /// Undone badge without putting one on the row that was undone.
    /// </summary>
    public string? UndoesId { get; init; }

    /// <summary>
    /// Empty rather than null when an entry records no lines.
    /// </summary>
    public IReadOnlyList<HistoryLine> Lines { get; init; } = [];

    /// <summary>Why an undo stopped, said in workshop terms.</summary>
    public string? Note { get; init; }
}
