namespace LanviVan.Core.Background;

/// <summary>What happened to one app in an app updates run (<see cref="AppUpdateAppOutcome.Kind" />).</summary>
public enum AppUpdateOutcomeKind
{
    /// <summary>winget installed the update.</summary>
    Updated,

    /// <summary>The app was open, so it was left alone until next week.</summary>
    SkippedOpen,

    /// <summary>The PC was on battery when the app's turn came.</summary>
    SkippedBattery,

    /// <summary>winget ran and did not install the update.</summary>
    Failed,

    /// <summary>The run stopped before the app's turn came.</summary>
    NotReached,
}
