namespace LanviVan.Core.Progress;

/// <summary>
/// What the indicator should say about the run right now. <see cref="Fraction"/>
/// is what the global bar shows; <see cref="StepFraction"/> what the current
/// step's own bar shows.
/// </summary>
public readonly record struct RunEstimate(
    double Fraction,
    double StepFraction,
    TimeSpan? Remaining,
    bool IsIndeterminate,
    bool IsOverrunning,
    TimeSpan Elapsed
);
