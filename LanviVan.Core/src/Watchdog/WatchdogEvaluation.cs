namespace LanviVan.Core.Watchdog;

/// <summary>What <see cref="WatchdogRules.Evaluate" /> made of one snapshot.</summary>
/// <param name="Alerts">The alerts, before the dedupe decides which are still news.</param>
/// <param name="Baseline">The baseline to save after this run.</param>
/// <param name="Started">Kinds read for the first time.</param>
/// <param name="Compared">Kinds compared with their baseline.</param>
/// <param name="Protected">Kinds left alone on purpose.</param>
internal sealed record WatchdogEvaluation(
    IReadOnlyList<AlertCandidate> Alerts,
    WatchdogBaseline Baseline,
    IReadOnlyList<string> Started,
    IReadOnlyList<string> Compared,
    IReadOnlyList<string> Protected);
