namespace LanviVan.Core.Updating;

/// <summary>
/// What an update check found, as <see cref="UpdateService.CheckAsync"/> reports it.
/// </summary>
public enum UpdateStatus
{
    /// <summary>No update source could be read; the message says why.</summary>
    CheckFailed,

    /// <summary>Update checks are switched off in the settings.</summary>
    Disabled,

    /// <summary>No update source is set up.</summary>
    NotConfigured,

    /// <summary>The published version is not newer than this copy, or it was withdrawn.</summary>
    UpToDate,

    /// <summary>The Updates page's name for <see cref="UpToDate"/>; the same value, so an up-to-date copy is never shown as a failed check.</summary>
    NoUpdate = UpToDate,

    /// <summary>A newer version is published and offered.</summary>
    UpdateAvailable,
}

/// <summary>
/// How a download through <see cref="UpdateService.DownloadAsync"/> ended. Only
/// <see cref="Downloaded"/> leaves a file that may be launched.
/// </summary>
public enum UpdateDownloadStatus
{
    /// <summary>The file arrived and passed the checksum, signature and identity checks.</summary>
    Downloaded,

    /// <summary>The file could not be fetched, was refused before fetching, or ran past its published size.</summary>
    DownloadFailed,

    /// <summary>The download was cancelled.</summary>
    Cancelled,

    /// <summary>The bytes did not match the published SHA-256, or no checksum was published.</summary>
    HashMismatch,

    /// <summary>The file was not signed by an accepted publisher, or the signer policy refused.</summary>
    SignatureRejected,

    /// <summary>Correct bytes and signer, but not the version of the program that was promised.</summary>
    WrongFile,
}
