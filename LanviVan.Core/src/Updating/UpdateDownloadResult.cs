namespace LanviVan.Core.Updating;

/// <summary>
/// Result of an update package transfer.
/// </summary>
/// <param name="Status">Programmatic result category.</param>
/// <param name="Message">Concise status shown to the user.</param>
/// <param name="FilePath">Path of a completed update file.</param>
/// <param name="Detail">Optional technical detail for logging.</param>
/// <param name="IsInstaller"><see langword="true"/> for an executable installer; otherwise <see langword="false"/>.</param>
public sealed record UpdateDownloadResult(
    UpdateDownloadStatus Status,
    string Message,
    string? FilePath = null,
    string? Detail = null,
    bool IsInstaller = false)
{
    /// <summary>
    /// Gets whether the download completed.
    /// </summary>
    public bool IsSuccess => Status == UpdateDownloadStatus.Downloaded;
}
