namespace LanviVan.Core.Background;

/// <summary>
/// What does the work of an app updates run: lists the apps with an update, installs them one by
/// one after a restore point, and tells whether an app is open. <see cref="AppAutoUpdater" /> only
/// decides when each may happen.
/// </summary>
public interface IAppUpdateMachine
{
    /// <summary>The apps winget has an update for. A scan that could not produce a reliable list says so in its Problem.</summary>
    Task<AppUpdateScan> ScanAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Makes a restore point, then updates each app in turn. <paramref name="before" /> is asked
    /// first for every app: a non-null answer skips it with that outcome.
    /// </summary>
    Task<AppUpdateInstallResult> InstallAsync(
        IReadOnlyList<AppUpdateCandidate> apps,
        Func<AppUpdateCandidate, AppUpdateOutcomeKind?> before,
        CancellationToken cancellationToken);

    /// <summary>Whether the app is running now, or null when that cannot be told.</summary>
    bool? IsRunning(AppUpdateCandidate app);
}
