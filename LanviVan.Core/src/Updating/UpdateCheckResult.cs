using System;

namespace LanviVan.Core.Updating
{
    /// <summary>
    /// Read-only UI result of comparing this application's embedded version with an
    /// update manifest.
    /// </summary>
    /// <param name="Status">Programmatic result category.</param>
    /// <param name="Message">Concise status shown to the user.</param>
    /// <param name="CurrentVersion">Version embedded in this executable.</param>
    /// <param name="AvailableVersion">Version declared by the manifest, when present.</param>
    /// <param name="Manifest">Update metadata associated with the result, when reached.</param>
    /// <param name="Detail">Optional technical detail for an operation log or diagnostics.</param>
    /// <param name="Withdrawn"><see langword="true"/> when the current version is one of the manifest's blocked versions.</param>
    public sealed record UpdateCheckResult(
        UpdateStatus Status,
        string Message,
        Version? CurrentVersion = null,
        Version? AvailableVersion = null,
        UpdateManifest? Manifest = null,
        string? Detail = null,
        bool Withdrawn = false)
    {
        /// <summary>
        /// The name the banner, the Updates page and the background check read: the running
        /// version was withdrawn. The service writes it as <see cref="Withdrawn"/>.
        /// </summary>
        public bool CurrentIsBlocked => Withdrawn;
    }
}
