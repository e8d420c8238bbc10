namespace LanviVan.Core.Reporting;

/// <summary>
/// One module that executed: the run's shape — did it work, what it did in one line, how much was reclaimed — and the
/// warnings (outcome- or advice-shaped) and hard failures that deserve to be seen. The full per-item picture is in the
/// sealed <see cref="SessionArchive"/>; a report carries none of it.
/// </summary>
public sealed record ReportAction(
    string ModuleId,
    string Name,
    bool Succeeded,
    string Summary,
    int Applied,
    int Skipped,
    long BytesReclaimed,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);
