namespace LanviVan.Core.Setup;

/// <summary>How one winget installation ended, from <see cref="WingetSetup.Classify"/>.</summary>
public enum InstallOutcome
{
    /// <summary>Installed.</summary>
    Installed,

    /// <summary>Installed, but a restart is needed to finish.</summary>
    InstalledRestartNeeded,

    /// <summary>It was already there, so nothing changed.</summary>
    AlreadyInstalled,

    /// <summary>A passing problem (download, network, another install running); worth one more try.</summary>
    TryAgain,

    /// <summary>The installer refuses to run as administrator.</summary>
    NeedsNormalAccount,

    /// <summary>Anything else.</summary>
    Failed,
}

/// <summary>Where a catalogued program installs from.</summary>
public enum InstallSource
{
    /// <summary>The winget community source ("winget").</summary>
    Winget,

    /// <summary>The Microsoft Store source ("msstore").</summary>
    MicrosoftStore,
}
