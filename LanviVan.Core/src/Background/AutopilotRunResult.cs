namespace LanviVan.Core.Background;

/// <summary>What one Autopilot run did, as <see cref="AutopilotExecutor" /> reports it.</summary>
/// <param name="Completed">False only when the run stopped early and applied nothing.</param>
/// <param name="Changes">How many changes were applied.</param>
/// <param name="BytesCleared">Space the run cleared.</param>
/// <param name="Summary">What happened, as a sentence.</param>
/// <param name="Notification">The notification line, or null when nothing is worth a notification.</param>
/// <param name="ReportFile">The saved report, or null when none was written.</param>
public sealed record AutopilotRunResult(
    bool Completed,
    int Changes,
    long BytesCleared,
    string Summary,
    string? Notification,
    string? ReportFile);
