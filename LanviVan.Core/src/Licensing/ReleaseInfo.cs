using System.Globalization;
using System.Reflection;

namespace LanviVan.Core.Licensing;

/// <summary>
/// This release's build date, read from attribute metadata written into the assembly at
/// build time.
///
/// <para>
/// It is the date <b>compared</b> against a licence (<c>release &lt;= updatesUntil</c>), not a wall
/// clock and not a stored reading.
/// </para>
/// </summary>
public static class ReleaseInfo
{
    /// <summary>The assembly metadata key the app build writes.</summary>
    public const string MetadataKey = "LanviVan.ReleaseDate";

    /// <summary>This build's release date, or <see cref="DateOnly.MinValue"/> (so no
    /// period has ended) for a build that omits the metadata.</summary>
    public static DateOnly ReleaseDate => Built.Value;

    /// <summary>Parses a build date; null when absent, malformed, or not strictly
    /// <c>yyyy-MM-dd</c>.</summary>
    public static DateOnly? Parse(string? value)
        => DateOnly.TryParseExact(
            value?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    private static DateOnly Read()
    {
        // Only the first attribute with this key counts; later duplicates are ignored.
        var value = typeof(ReleaseInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == MetadataKey)?.Value;
        // A missing or malformed date becomes MinValue, which is on or before every UpdatesUntil,
        // so such a build is always covered.
        return Parse(value) ?? DateOnly.MinValue;
    }

    /// <summary>
    /// Attributes are read once per process on first use; the date cannot change while the app
    /// runs.
    /// </summary>
    private static readonly Lazy<DateOnly> Built = new(Read);
}
