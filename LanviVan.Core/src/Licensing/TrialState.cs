namespace LanviVan.Core.Licensing;

/// <summary>Where the Technician mode trial stands.</summary>
public enum TrialStatus
{
    /// <summary>Never started on this PC.</summary>
    NotStarted,

    /// <summary>Started and still running.</summary>
    Active,

    /// <summary>Over: its days ran out, or it was already used on this PC.</summary>
    Ended,
}

/// <summary>Why the trial is over, for <see cref="LicenseWording.TrialEndedLine"/>.</summary>
public enum TrialEndReason
{
    /// <summary>Its days ran out, on <see cref="TrialState.EndsOn"/>.</summary>
    TimeUp,

    /// <summary>A trial record is stored but cannot be read, so the trial counts as used.</summary>
    AlreadyUsedHere,

    /// <summary>
    /// No trial record is stored, yet this PC holds Technician jobs or procedures, which only a
    /// trial or a licence could have made: the record was removed, not never written.
    /// </summary>
    InstallationHint,
}

/// <summary>
/// The trial as <see cref="TrialLogic.Resolve"/> reads it at one moment.
/// </summary>
/// <param name="Status">Not started, running or over.</param>
/// <param name="DaysLeft">Whole local days left while it runs; 0 otherwise.</param>
/// <param name="EndsOn">The first local day the trial no longer covers, once it has started.</param>
/// <param name="EndReason">Why it is over, when it is.</param>
/// <param name="LastSeen">The latest moment this PC is known to have reached, so a clock set back cannot win days back.</param>
/// <param name="ClockLooksWrong">The clock reads well before a moment already seen.</param>
public sealed record TrialState(
    TrialStatus Status,
    int DaysLeft = 0,
    DateOnly? EndsOn = null,
    TrialEndReason? EndReason = null,
    DateTimeOffset? LastSeen = null,
    bool ClockLooksWrong = false)
{
    /// <summary>A trial never started, with nothing stored.</summary>
    public static TrialState NotStarted { get; } = new(TrialStatus.NotStarted);
}
