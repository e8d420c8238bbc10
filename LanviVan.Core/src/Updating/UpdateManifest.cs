using System.Text.Json.Serialization;

namespace LanviVan.Core.Updating;

/// <summary>
/// What the updates URL serves: a single JSON document describing the newest release.
/// This class is deliberately free of any Windows or Brightfix types so it can be tested in isolation.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.0.0";

    [JsonPropertyName("releaseDate")]
    public string? ReleaseDate { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>The installer.</summary>
    [JsonPropertyName("installerUrl")]
    public string? InstallerUrl { get; set; }

    /// <summary>
    /// The installer has its own hash and size, separate from the portable zip's Sha256 and
    /// SizeBytes below.
    /// </summary>
    [JsonPropertyName("installerSha256")]
    public string? InstallerSha256 { get; set; }

    /// <summary>
    /// The size defaults to 0 when the manifest leaves it out.
    /// </summary>
    [JsonPropertyName("installerSizeBytes")]
    public long InstallerSizeBytes { get; set; }

    /// <summary>The portable zip.</summary>
    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    /// <summary>Releases that must never be installed even if they are newer, e.g. a build with a known defect.</summary>
    [JsonPropertyName("blockedVersions")]
    public List<string>? BlockedVersions { get; set; }
}
