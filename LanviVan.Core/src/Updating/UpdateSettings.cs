using System.Text.Json.Serialization;

namespace LanviVan.Core.Updating;

/// <summary>
/// Where Brightfix looks for updates. There is no built-in default URL:
/// updates stay switched off until a manifest URL is set.
/// </summary>
public sealed class UpdateSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>HTTPS URL of the manifest, or <c>null</c>/empty to keep updates disabled.</summary>
    [JsonPropertyName("manifestUrl")]
    public string? ManifestUrl { get; set; }

    /// <summary>Minimum time between automatic checks on a single computer.</summary>
    [JsonPropertyName("checkIntervalHours")]
    public int CheckIntervalHours { get; set; } = 24;

    /// <summary>
    /// Subject fragment of the publisher's signing certificate, e.g. its <c>CN=</c> part.
    /// When set, a download is rejected unless the file carries a valid Authenticode signature with a matching subject.
    /// When blank it is left to the manifest's SHA256, which proves integrity but not authenticity.
    /// </summary>
    [JsonPropertyName("expectedSignerSubject")]
    public string? ExpectedSignerSubject { get; set; }
}
