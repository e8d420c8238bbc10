using LanviVan.Core.Modules;

namespace LanviVan.Core.Setup;

/// <summary>
/// How to drive winget for the optional-apps section, and how to read what it answers.
/// </summary>
/// <remarks>
/// The argument builders validate their inputs, and <see cref="Classify"/> and
/// <see cref="Describe"/> are switches over the named exit codes below.
/// </remarks>
public static class WingetSetup
{
    /// <summary>
    /// The package was not found in any source.
    /// </summary>
    public const int NoApplicationsFound = -1978335212; // 0x8A150014

    /// <summary>The download of an installer failed.</summary>
    public const int DownloadFailed = -1978335224; // 0x8A150008

    /// <summary>The package has nothing new to update to.</summary>
    public const int UpdateNotApplicable = -1978335189; // 0x8A15002B

    /// <summary>An error inside winget's own REST client.</summary>
    public const int RestApiInternalError = -1978335173; // 0x8A15003B

    /// <summary>The list of software could not be opened.</summary>
    public const int FailedToOpenSources = -1978335157; // 0x8A15004B

    /// <summary>
    /// The installer refuses to run with administrator rights.
    /// </summary>
    public const int InstallerProhibitsElevation = -1978335146; // 0x8A150056

    /// <summary>This exact version is already installed.</summary>
    public const int PackageAlreadyInstalled = -1978335135; // 0x8A150061

    /// <summary>The package was in use.</summary>
    public const int InstallPackageInUse = -1978334975; // 0x8A150101

    /// <summary>Another installation was already running.</summary>
    public const int InstallInProgress = -1978334974; // 0x8A150102

    /// <summary>A file the installer needed was in use.</summary>
    public const int InstallFileInUse = -1978334973; // 0x8A150103

    /// <summary>Not enough disk space.</summary>
    public const int InstallDiskFull = -1978334971; // 0x8A150105

    /// <summary>The installer needed the internet and could not reach it.</summary>
    public const int InstallNoNetwork = -1978334969; // 0x8A150107

    /// <summary>
    /// Finished, but the computer has to be restarted to finish.
    /// </summary>
    public const int InstallRebootRequiredToFinish = -1978334967; // 0x8A150109

    /// <summary>A restart is needed before it can be installed at all.</summary>
    public const int InstallRebootRequiredToInstall = -1978334966; // 0x8A15010A

    /// <summary>A restart has already been started.</summary>
    public const int InstallRebootInitiated = -1978334965; // 0x8A15010B

    /// <summary>Already installed.</summary>
    public const int InstallAlreadyInstalled = -1978334963; // 0x8A15010D

    /// <summary>This would put back an older version than the one already installed.</summary>
    public const int InstallDowngrade = -1978334962; // 0x8A15010E

    /// <summary>The installer was blocked by this computer's own policies.</summary>
    public const int InstallBlockedByPolicy = -1978334961; // 0x8A15010F

    /// <summary>This computer does not support whatever the installer was built for.</summary>
    public const int InstallSystemNotSupported = -1978334957; // 0x8A150113

    /// <summary>
    /// The <c>winget list</c> call that asks whether a program is already installed.
    /// </summary>
    /// <remarks>
    /// Narrowed to the one package with <c>--exact</c> and to the <c>winget</c> source, and
    /// run with <c>--disable-interactivity</c>.
    /// </remarks>
    public static string ListArguments(string id)
    {
        // Both checks must pass: the id has to be on the install list and also have the shape of a
        // package id before it goes inside the quoted argument.
        if (!AppCatalog.IsInstallId(id) || !AppUpdateModule.IsPlausiblePackageId(id))
        {
            throw new ArgumentException("Not a package id.", nameof(id));
        }

        return $"list --id \"{id}\" --exact --source winget --disable-interactivity";
    }

    /// <summary>
    /// The <c>winget install</c> for one catalogue entry.
    /// </summary>
    /// <remarks>
    /// Throws for anything that is not on <see cref="AppCatalog.Installs"/>, so license
    /// agreements are only accepted for programs on the install list.
    /// </remarks>
    public static string InstallArguments(InstallOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);

        // This check comes first so that an id missing from the catalogue is reported as not on
        // the install list rather than as a malformed id.
        if (AppCatalog.FindInstall(offer.Id) is null)
        {
            throw new ArgumentException(
                "Only programs on the install list can be installed.", nameof(offer));
        }

        if (!AppCatalog.IsInstallId(offer.Id) || !AppUpdateModule.IsPlausiblePackageId(offer.Id))
        {
            throw new ArgumentException("Not a package id.", nameof(offer));
        }

        // The agreement flags accept licenses without asking, which --silent and
        // --disable-interactivity need because no prompt would ever be shown. The source comes
        // from the offer, so Store entries are not looked up in the winget source.
        return $"install --id \"{offer.Id}\" --exact --source {offer.SourceName} --silent --disable-interactivity " +
               "--accept-package-agreements --accept-source-agreements";
    }

    /// <summary>
    /// Whether winget's <paramref name="exitCode"/> says the program is installed.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when the call timed out, failed to start, or ended with any code
    /// other than success or <see cref="NoApplicationsFound"/>.
    /// </remarks>
    public static bool? IsInstalled(int exitCode, bool timedOut, bool startFailed)
    {
        // A call that timed out or never started says nothing about the machine, so the result is
        // unknown rather than not installed.
        if (timedOut || startFailed)
        {
            return null;
        }

        if (exitCode == 0)
        {
            return true;
        }

        // Only this code is taken to mean absent. Any other failure stays unknown, so a program is
        // never reported missing just because winget failed.
        if (exitCode == NoApplicationsFound)
        {
            return false;
        }

        return null;
    }

    /// <summary>How one installation ended, stated for what the computer now holds rather than for the code.</summary>
    public static InstallOutcome Classify(int exitCode) => exitCode switch
    {
        0 => InstallOutcome.Installed,
        1641 or 3010 or InstallRebootRequiredToFinish or InstallRebootInitiated => InstallOutcome.InstalledRestartNeeded,
        PackageAlreadyInstalled or InstallAlreadyInstalled or InstallDowngrade
            or UpdateNotApplicable => InstallOutcome.AlreadyInstalled,
        DownloadFailed or RestApiInternalError or FailedToOpenSources
            or InstallInProgress or InstallNoNetwork => InstallOutcome.TryAgain,
        InstallerProhibitsElevation => InstallOutcome.NeedsNormalAccount,
        _ => InstallOutcome.Failed,
    };

    /// <summary>
    /// <c>true</c> when <paramref name="outcome"/> means the program is there, whether this
    /// tool put it there or not.
    /// </summary>
    public static bool IsDone(InstallOutcome outcome) =>
        outcome is InstallOutcome.Installed or InstallOutcome.InstalledRestartNeeded
            or InstallOutcome.AlreadyInstalled;

    /// <summary>A sentence for the result row, which is also the line that enters the run's log.</summary>
    /// <remarks>
    /// Anything this does not recognise is reported with its value rather than swallowed.
    /// </remarks>
    public static string Describe(int exitCode) => exitCode switch
    {
        0 => "Installed.",
        1641 or 3010 or InstallRebootRequiredToFinish or InstallRebootInitiated =>
            "Installed. Restart the computer to finish.",
        PackageAlreadyInstalled or InstallAlreadyInstalled or InstallDowngrade or UpdateNotApplicable =>
            "Already installed, so nothing was changed.",
        DownloadFailed => "The download did not finish. Check the internet connection and try again.",
        InstallNoNetwork => "It needs an internet connection. Connect and try again.",
        InstallInProgress => "Another installation was running. Try again when it has finished.",
        RestApiInternalError or FailedToOpenSources =>
            "Windows could not reach its list of software. Try again in a few minutes.",
        InstallerProhibitsElevation => "Its installer will not run from an app running as administrator. " +
                                       "Install it from its own website instead.",
        InstallPackageInUse or InstallFileInUse => "It is open right now. Close it and try again.",
        InstallDiskFull => "There is not enough free space. Free up some space and try again.",
        InstallRebootRequiredToInstall =>
            "Windows needs a restart before it can be installed. Restart and try again.",
        InstallBlockedByPolicy =>
            "This computer's settings do not allow installing it. Ask whoever manages the computer.",
        InstallSystemNotSupported => "It does not support this version of Windows.",
        NoApplicationsFound => "Windows could not find it in its list of software.",
        _ => $"The installer reported a problem (code 0x{unchecked((uint)exitCode):X8}). The details are in this run's log.",
    };
}
