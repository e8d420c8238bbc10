using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviVan.Core.Licensing;

/// <summary>
/// What a signed licence says: the JSON payload inside the signature. It is only believed after
/// <see cref="LicenseVerifier"/> has checked the signature over it.
/// </summary>
public sealed record LicenseInfo
{
    /// <summary>
    /// camelCase names, read case-insensitively, with dates as <c>yyyy-MM-dd</c>.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The payload format; this program reads version 1 only.</summary>
    public int Version { get; init; }

    /// <summary>The licence's own identifier, shown and logged.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>The edition name as signed ("technician", "plus" or "business").</summary>
    public string Edition { get; init; } = string.Empty;

    /// <summary>Who the licence was sold to.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The licensee's email, when given.</summary>
    public string? Email { get; init; }

    /// <summary>How many technician PCs a Business licence covers.</summary>
    public int Seats { get; init; }

    /// <summary>The last release date this licence covers.</summary>
    public DateOnly UpdatesUntil { get; init; }

    /// <summary>The end of a yearly plan, or null for a licence that does not expire.</summary>
    public DateOnly? Expires { get; init; }

    /// <summary>The <see cref="LicenseCrypto.KeyId"/> of the key that signed it, when the licence names one.</summary>
    public string? KeyId { get; init; }

    /// <summary>
    /// Whether the signed contents hold what a licence must: an id, a licensee and an updates date,
    /// no negative seat count, and at least one seat on a Business licence.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed =>
        !string.IsNullOrWhiteSpace(Id)
        && !string.IsNullOrWhiteSpace(Name)
        && UpdatesUntil != default
        && Seats >= 0
        && (Seats >= 1 || Editions.ParseLicenseEdition(Edition) != Licensing.Edition.Business);

    /// <summary>The payload read from UTF-8 JSON; null when it is not a JSON object of this shape. Never throws.</summary>
    public static LicenseInfo? FromJsonBytes(byte[] json)
    {
        try
        {
            return JsonSerializer.Deserialize<LicenseInfo>(json, Json);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException)
        {
            // Anything that is not a licence payload reads as no licence; the verifier reports it
            // as Malformed.
            return null;
        }
    }
}
