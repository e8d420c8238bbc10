namespace LanviVan.Core.Procedures;

/// <summary>
/// How a step stood when the plan was made. The App's words for some states are aliases.
/// </summary>
public enum StepPlanStatus
{
    /// <summary>The module was checked and its changes are in the plan.</summary>
    Checked,

    /// <summary>The step names a tool this version does not have.</summary>
    Missing,

    /// <summary>The App's name for <see cref="Missing"/> ("Skipped").</summary>
    NothingSuggested = Missing,

    /// <summary>The tool is not available here, or never runs unattended.</summary>
    Unavailable,

    /// <summary>The check came back with a reason it could not run; the step fails at run time.</summary>
    Blocked,

    /// <summary>The App's name for <see cref="Blocked"/> ("Could not check").</summary>
    NothingReady = Blocked,

    /// <summary>Windows is waiting for a restart to finish updating, so the step cannot run yet.</summary>
    WaitingForRestart,

    /// <summary>The App's name for <see cref="WaitingForRestart"/>.</summary>
    NeedsRestart = WaitingForRestart,

    /// <summary>The App's name for <see cref="WaitingForRestart"/> on a stop-on-failure step.</summary>
    StopsHere = WaitingForRestart,
}

/// <summary>
/// How a step ended when the procedure ran. The App's and the outcome's words are aliases of the
/// runner's, so a clean no-op and a check-only step count as finished.
/// </summary>
public enum StepRunStatus
{
    /// <summary>The procedure stopped before this step.</summary>
    NotRun,

    /// <summary>The step ran and applied its ticked changes.</summary>
    Finished,

    /// <summary>The App's name for <see cref="Finished"/>.</summary>
    Done = Finished,

    /// <summary>The outcome's name for <see cref="Finished"/>.</summary>
    Completed = Finished,

    /// <summary>A check-only step: the module ran and concluded, nothing was changed.</summary>
    Checked,

    /// <summary>The outcome's name for <see cref="Checked"/>.</summary>
    StoppedEarly = Checked,

    /// <summary>Nothing was ticked or nothing was left to change: a clean no-op.</summary>
    NothingLeft,

    /// <summary>The outcome's name for <see cref="NothingLeft"/>.</summary>
    StoppedByUser = NothingLeft,

    /// <summary>The step was skipped: the tool is missing or unavailable here.</summary>
    Skipped,

    /// <summary>Windows must restart before this step can run.</summary>
    NeedsRestart,

    /// <summary>The step failed or could not check.</summary>
    Failed,

    /// <summary>The App's name for <see cref="Failed"/>.</summary>
    Stopped = Failed,

    /// <summary>The step was refused before the module ran.</summary>
    Refused,
}
