namespace LanviVan.Core.Reporting;

/// <summary>
/// One module's contribution to a preview's plan: what it would do and roughly what it
/// costs. Module ids and names only - no paths, contents, or account names, so the plan is
/// as shareable as a real run's report.
/// </summary>
/// <param name="ModuleId">Stable lowercase id of the module (same id it reports under).</param>
/// <param name="Name">Display name of the module.</param>
/// <param name="Changes">Conservative number of changes the module would make; 0 means it
/// would only look.</param>
/// <param name="BytesToClear">Estimate of the space the module says it can give back;
/// <c>0</c> usually means the module cannot or will not say.</param>
public sealed record ReportPlannedStep(
    string ModuleId,
    string Name,
    int Changes,
    long BytesToClear);
