namespace LanviVan.Core.Portable;

/// <summary>One change (or a try that changed nothing) this session made, as the exit summary words it.</summary>
public sealed record LedgerRun(
    string ModuleId,
    string ModuleName,
    bool Succeeded,
    string Summary,
    int ChangesApplied,
    bool WasUndo,
    DateTimeOffset At,
    bool RestartsNow = false);

/// <summary>One restore point the session asked Windows to create.</summary>
public sealed record LedgerRestorePoint(string Description, DateTimeOffset At);

/// <summary>
/// A small, in-memory record of what this session did, kept for the exit summary.
/// Holds only what the user can already see in this
/// window, and is gone when the window is.
/// </summary>
public sealed class SessionLedger
{
    /// <summary>
    /// One lock guards both lists, so a reader never sees a run and a restore point that are out of
    /// step with each other.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<LedgerRun> _runs = new();
    private readonly List<LedgerRestorePoint> _restorePoints = new();

    public void RestorePointMade(string description, DateTimeOffset at)
    {
        lock (_gate)
        {
            // A blank or whitespace description is replaced, so the summary never shows an empty
            // pair of quotes.
            _restorePoints.Add(new LedgerRestorePoint(
                string.IsNullOrWhiteSpace(description) ? "Brightfix" : description, at));
        }
    }

    public void Ran(string moduleId, string moduleName, LanviVan.Core.Abstractions.ExecutionResult result, DateTimeOffset at)
        => Add(moduleId, moduleName, result, wasUndo: false, at);

    public void Undid(string moduleId, string moduleName, LanviVan.Core.Abstractions.ExecutionResult result, DateTimeOffset at)
        => Add(moduleId, moduleName, result, wasUndo: true, at);

    private void Add(string moduleId, string moduleName, LanviVan.Core.Abstractions.ExecutionResult result, bool wasUndo, DateTimeOffset at)
    {
        lock (_gate)
        {
            // The restart flag is kept only for forward runs. An undo never reports a restart,
            // even if its result says RestartsNow.
            _runs.Add(new LedgerRun(moduleId, moduleName, result.Succeeded, result.Summary, result.ChangesApplied, wasUndo, at, !wasUndo && result.RestartsNow));
        }
    }

    public IReadOnlyList<LedgerRun> Runs
    {
        // Hands back a copy taken under the lock, so callers can enumerate it while other threads
        // keep adding runs.
        get { lock (_gate) return _runs.ToList(); }
    }

    public IReadOnlyList<LedgerRestorePoint> RestorePoints
    {
        get { lock (_gate) return _restorePoints.ToList(); }
    }
}
