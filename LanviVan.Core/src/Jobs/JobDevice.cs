using System.Text.Json.Serialization;

namespace LanviVan.Core.Jobs;

/// <summary>The customer's computer, as read from Windows at intake and corrected by the technician.</summary>
public sealed class JobDevice
{
    public string Maker { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string SerialNumber { get; set; } = string.Empty;

    public string WindowsVersion { get; set; } = string.Empty;

    /// <summary>Maker and model together, such as "Dell Latitude 5420"; empty when neither is known.</summary>
    [JsonIgnore]
    public string Description => string.Join(' ',
        new[] { Maker, Model }.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()));
}
