using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LanviVan.Core.Licensing;

/// <summary>
/// How a trial record is written down.
/// </summary>
/// <remarks>
/// One string: <c>v1|firstUse|lastSeen|lastDay|daysSeen|checksum</c>, moments in the round-trip
/// form and in UTC, the last day as <c>yyyy-MM-dd</c>. The checksum is the first sixteen hex
/// characters of SHA-256 over the salted string, like <see cref="FoundersCodec"/>: it catches
/// damage and careless edits, not a determined one.
/// </remarks>
public static class TrialCodec
{
    const string Prefix = "v1";
    const string Salt = "technician-trial-v1";
    const string DayFormat = "yyyy-MM-dd";

    /// <summary>Writes a record out, checksum on the end.</summary>
    public static string Encode(TrialRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var body = string.Join('|',
            Prefix,
            FoundersCodec.Stamp(record.FirstUse),
            FoundersCodec.Stamp(record.LastSeen),
            record.LastDay.ToString(DayFormat, CultureInfo.InvariantCulture),
            record.DaysSeen.ToString(CultureInfo.InvariantCulture));
        return $"{body}|{Check(body)}";
    }

    /// <summary>
    /// Reads a record back: <see cref="TrialSlot.Missing"/> for no text, <see cref="TrialSlot.Damaged"/>
    /// when the line is malformed or its checksum does not add up.
    /// </summary>
    public static (TrialSlot Slot, TrialRecord? Record) Decode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return (TrialSlot.Missing, null);
        }

        var parts = text.Trim().Split('|');
        if (parts.Length != 6 || parts[0] != Prefix)
        {
            return (TrialSlot.Damaged, null);
        }

        // The checksum covers the first five fields, rejoined exactly as Encode hashed them.
        if (!string.Equals(Check(string.Join('|', parts.Take(5))), parts[5], StringComparison.Ordinal))
        {
            return (TrialSlot.Damaged, null);
        }

        // A field that will not parse behind a good checksum is still damage, not a missing record.
        if (!FoundersCodec.TryStamp(parts[1], out var firstUse)
            || !FoundersCodec.TryStamp(parts[2], out var lastSeen)
            || !DateOnly.TryParseExact(parts[3], DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastDay)
            || !int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out var daysSeen))
        {
            return (TrialSlot.Damaged, null);
        }

        return (TrialSlot.Valid, new TrialRecord(firstUse, lastSeen, lastDay, daysSeen));
    }

    static string Check(string body) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + "|" + body)))[..16].ToLowerInvariant();
}
