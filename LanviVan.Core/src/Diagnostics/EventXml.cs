using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace LanviVan.Core.Diagnostics;

/// <summary>
/// Reads the XML that Windows writes for an event (Event Viewer's "XML View").
/// </summary>
public static class EventXml
{
    /// <summary>
    /// Parses one event. Returns null when the text is not a usable event record at all.
    /// Deliberately tolerant: a record with no data fields is still returned, since Event 41's
    /// reason code can live in the header rather than the payload.
    /// </summary>
    public static LoggedEvent Parse(string xml)
    {
        // Blank, whitespace-only and malformed text all come back as null, so callers never have
        // to catch a parse error.
        if (string.IsNullOrWhiteSpace(xml)) return null;

        XElement root;
        try { root = XElement.Parse(xml, LoadOptions.None); }
        catch (XmlException) { return null; }

        // Matching on local name only lets the lookup work whatever namespace the record declares.
        XElement system = Child(root, "System");
        if (system is null) return null;

        // The Name attribute wins, and EventSourceName is used only when there is no Name. With
        // neither, the provider is an empty string, never null.
        string provider = Child(system, "Provider")?.Attribute("Name")?.Value
            ?? Child(system, "Provider")?.Attribute("EventSourceName")?.Value
            ?? string.Empty;

        // A record without a readable numeric EventID is dropped, because nothing downstream can
        // key on it.
        if (!int.TryParse(Child(system, "EventID")?.Value.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int eventId))
            return null;

        // Level is optional. Text that is missing or outside 0 to 255 gives null rather than
        // failing the record.
        byte? level = byte.TryParse(Child(system, "Level")?.Value.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out byte l) ? l : null;

        var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var positional = new List<string>();
        byte[] binary = null;

        XElement eventData = Child(root, "EventData");
        if (eventData is not null)
        {
            foreach (XElement node in eventData.Elements())
            {
                switch (node.Name.LocalName)
                {
                    case "Data":
                    {
                        // Every Data value goes into the positional list, in document order,
                        // whether or not it has a name.
                        string value = Clean(node.Value);
                        positional.Add(value);
                        string name = (string)node.Attribute("Name");
                        // TryAdd keeps the first value when a name repeats, and the comparer makes
                        // "Code" and "code" the same key.
                        if (!string.IsNullOrEmpty(name)) named.TryAdd(name, value);
                        break;
                    }
                    case "Binary":
                        // If several Binary elements appear, only the last one is kept. Odd-length
                        // or non-hex text gives null.
                        binary = FromHex(node.Value);
                        break;
                }
            }
        }

        // UserData events carry their fields as child elements rather than an EventData block.
        XElement userData = Child(root, "UserData");
        // Only the first child of UserData is read, and its own children become the fields.
        XElement userPayload = userData?.Elements().FirstOrDefault();
        if (userPayload is not null)
        {
            foreach (XElement node in userPayload.Elements())
            {
                string value = Clean(node.Value);
                positional.Add(value);
                // A UserData field is keyed by its element name. A name already taken by an
                // EventData field keeps the EventData value.
                named.TryAdd(node.Name.LocalName, value);
            }
        }

        return new LoggedEvent
        {
            Provider     = provider,
            EventId      = eventId,
            Level        = level,
            TimeUtc      = ParseTime(Child(system, "TimeCreated")?.Attribute("SystemTime")?.Value),
            Channel      = Child(system, "Channel")?.Value.Trim(),
            Named        = named,
            Positional   = positional,
            Binary       = binary
        };
    }

    /// <summary>
    /// Null or empty input becomes an empty string, so callers can check Length without a null test
    /// first.
    /// </summary>
    internal static string Clean(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Windows writes some field values wrapped in direction marks for mixed-direction text.
        string text = new string(value.Where(c => c is not ('\u200E' or '\u200F' or '\u061C')
                                                  && c is < '\u202A' or > '\u202E'
                                                       and < '\u2066' or > '\u2069').ToArray());
        // Trimming comes after the marks are removed, so a mark placed outside surrounding spaces
        // cannot shield them from the trim.
        return text.Trim();
    }

    internal static byte[] FromHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        // Whitespace inside the hex is dropped, so "0A 1B" and "0A1B" decode to the same two
        // bytes.
        string compact = new string(hex.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (compact.Length == 0 || compact.Length % 2 != 0) return null;
        try { return Convert.FromHexString(compact); }
        catch (FormatException) { return null; }
    }

    /// <summary>ISO-8601 with seven fractional digits, or DateTime.MinValue if it will not parse.</summary>
    internal static DateTime ParseTime(string value)
    {
        // A value without an offset is taken as UTC, and one with an offset is shifted to UTC.
        // Either way the result is marked Utc.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t))
            return DateTime.MinValue;
        return DateTime.SpecifyKind(t, DateTimeKind.Utc);
    }

    internal static ulong? ParseNumber(string text)
    {
        string value = Clean(text);
        if (value.Length == 0) return null;
        // "0x" is matched without regard to case, so "0XC0000005" parses too. Only the digits
        // after the prefix are read as hex.
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ulong.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                out ulong hex) ? hex : null;
        if (ulong.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong u)) return u;
        // A signed value Windows printed something like -1073740791 for is still an error code.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long s)) return unchecked((ulong)s);
        return null;
    }

    private static XElement Child(XElement parent, string localName)
        => parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
}
