namespace LanviVan.Core.Background;

/// <summary>One known app, with its installed and available versions.</summary>
/// <param name="SeenAt">When it was seen.</param>
public sealed record KnownApp(string Id, string Name, string Version, string Available, DateTimeOffset SeenAt);

/// <summary>One app with an update available: the installed version first, then the available one.</summary>
public sealed record AppUpdateCandidate(string Id, string Name, string CurrentVersion, string AvailableVersion);

/// <summary>What the machine reported after listing its upgradable apps.</summary>
/// <param name="Problem">Set when the scan could not produce a reliable list. Null means the scan succeeded.</param>
public sealed record AppUpdateScan(IReadOnlyList<AppUpdateCandidate> Upgradable, string? Problem = null)
{
    /// <summary>
    /// Success rests only on Problem being null; an empty Upgradable list with no problem is still
    /// a successful scan.
    /// </summary>
    public bool Succeeded => Problem is null;
}

/// <summary>One app's fate, in words for the log and the History.</summary>
/// <param name="ExitCode">What winget reported. Null where no winget call was made.</param>
public sealed record AppUpdateAppOutcome(
    AppUpdateCandidate App,
    AppUpdateOutcomeKind Kind,
    string Words,
    int? ExitCode);

/// <summary>What the machine reported after offering the updates. Not having been able to make the restore point is
/// a different thing from an app having failed, and a different thing again from there being nothing to run.</summary>
/// <param name="Problem">Set when no app could be touched, for example because the restore point was refused.</param>
public sealed record AppUpdateInstallResult(
    bool RestorePointMade,
    string? Problem,
    IReadOnlyList<AppUpdateAppOutcome> Apps);
