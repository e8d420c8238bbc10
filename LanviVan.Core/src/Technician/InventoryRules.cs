using System.Globalization;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Hardware;

namespace LanviVan.Core.Technician;

/// <summary>
/// Classification and sanity-check rules shared by the technician inventory's device, program,
/// licence, disk and driver sections. Pure functions only, so they are unit-testable with no WMI
/// and no registry.
/// </summary>
public static partial class InventoryRules
{
    /// <summary>Drivers whose date is older than this are flagged as out of date.</summary>
    public const int OldDriverYears = 5;

    /// <summary>
    /// The device form factor from its SMBIOS chassis types: virtual machine, laptop or tablet,
    /// desktop or server.
    /// </summary>
    public static string FormFactor(IReadOnlyList<int> chassisTypes, bool isVirtual)
    {
        if (isVirtual)
        {
            return "Virtual machine";
        }

        if (chassisTypes.Any(t => PortableChassis.Contains(t)))
        {
            return "Laptop or tablet";
        }

        // Portable types are tested first, so a list that carries both a portable and a desktop
        // type is reported as a laptop or tablet.
        if (chassisTypes.Any(t => t is >= 3 and <= 7 or 13 or 15 or 16 or 24 or 35 or 36))
        {
            return "Desktop";
        }

        // Desktop is tested before server, so a mixed list is reported as a desktop.
        if (chassisTypes.Any(t => t is 17 or 23 or 28 or 29))
        {
            return "Server";
        }

        // Reached for an empty list and for types that fall in none of the groups.
        return "Not reported";
    }

    /// <summary>
    /// True when a BIOS serial number is missing, all zeros or a vendor sample string, as on a
    /// virtual machine or a board whose serial was never set. A machine without a real serial
    /// cannot be matched to a record by serial number, so the report says so rather than printing
    /// the placeholder as if it were real.
    /// </summary>
    public static bool IsPlaceholderSerial(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return true;
        }

        // Compared lower-case and trimmed, so "To Be Filled By O.E.M." and padded variants match
        // the list.
        var value = serial.Trim().ToLowerInvariant();
        // Besides the listed strings, any run made only of zeros or only of 'f' characters, spaces
        // allowed, counts as a placeholder whatever its length.
        return PlaceholderSerials.Contains(value)
            || value.All(c => c is '0' or ' ')
            || value.All(c => c is 'f' or ' ');
    }

    private static readonly HashSet<int> PortableChassis = new()
    {
        8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32
    };

    private static readonly string[] PlaceholderSerials =
    {
        "to be filled by o.e.m.", "to be filled by oem", "default string",
        "system serial number", "not applicable", "not specified", "none", "n/a",
        "0", "00000000", "0123456789", "123456789", "chassis serial number"
    };

    private static readonly HashSet<string> UpdateReleaseTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Update", "Hotfix", "Security Update", "Service Pack", "Update Rollup"
    };

    /// <summary>
    /// The TCG TPM specification version, reported as "2.0,  1.38" or "1.2, 2, 0" and so on.
    /// </summary>
    public static string? TpmVersion(string? specVersion)
    {
        if (string.IsNullOrWhiteSpace(specVersion))
        {
            return null;
        }

        // Only the part before the first comma is kept, e.g. "2.0, 0, 1.38" gives "2.0"; a value
        // that starts with a comma gives null rather than an empty version.
        var first = specVersion.Split(',')[0].Trim();
        return first.Length == 0 ? null : first;
    }

    /// <summary>The disk partition table: MBR, GPT or not yet initialised.</summary>
    public static string PartitionStyle(int? style) => style switch
    {
        1 => "MBR",
        2 => "GPT",
        0 => "Not set up (raw)",
        _ => "Unknown"
    };

    /// <summary>
    /// What a partition holds, from its GPT type GUID (preferred, as GPT holds no file system
    /// label) or its MBR type byte. Where neither is reported it says so rather than guessing.
    /// </summary>
    public static string PartitionKind(string? gptType, int? mbrType)
    {
        if (!string.IsNullOrWhiteSpace(gptType))
        {
            // Braces and case are stripped so "{C12A7328-...}" and the bare lower-case form match
            // the same entry.
            var guid = gptType.Trim().Trim('{', '}').ToLowerInvariant();
            return guid switch
            {
                "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => "EFI system",
                "e3c9e316-0b5c-4db8-817d-f92df00215ae" => "Microsoft reserved",
                "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => "Basic data",
                "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => "Recovery",
                "5808c8aa-7e8f-42e0-85d2-e1e90434cfb3" => "Dynamic disk metadata",
                "af9b60a0-1431-4f62-bc68-3311714a69ad" => "Dynamic disk data",
                "e75caf8f-f680-4cee-afa3-b001e56efc2d" => "Storage Spaces",
                "0fc63daf-8483-4772-8e79-3d69d8477de4" => "Linux data",
                "0657fd6d-a4ab-43c4-84e5-0933c84b4f4f" => "Linux swap",
                "48465300-0000-11aa-aa11-00306543ecac" => "Apple HFS+",
                _ => "Other"
            };
        }

        // Reached only when no GPT type was given; a null MBR type is "Unknown", as distinct from
        // a reported but unlisted type, which is "Other".
        return mbrType switch
        {
            0x07 => "NTFS or exFAT",
            0x0B or 0x0C => "FAT32",
            0x06 or 0x0E => "FAT16",
            0x05 or 0x0F => "Extended",
            0x27 => "Recovery",
            0x42 => "Dynamic disk",
            0x83 => "Linux data",
            0x82 => "Linux swap",
            0xEE => "GPT protective",
            0xEF => "EFI system",
            null => "Unknown",
            _ => "Other"
        };
    }

    /// <summary>
    /// The bus a drive is attached by (USB, NVMe, SATA and so on), or null where it is not
    /// reported.
    /// </summary>
    public static string? BusTypeName(int? bus) => bus switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "FireWire",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD card",
        13 => "MMC",
        14 => "Virtual",
        15 => "Virtual (file backed)",
        16 => "Storage Spaces",
        17 => "NVMe",
        18 => "Storage class memory",
        19 => "UFS",
        _ => null
    };

    /// <summary>
    /// The drive media type, where the operating system can tell an SSD from a hard drive, or
    /// null where it cannot.
    /// </summary>
    public static string? MediaTypeName(int? media) => media switch
    {
        3 => "Hard drive",
        4 => "SSD",
        5 => "Storage class memory",
        _ => null
    };

    /// <summary>
    /// A readable licence status and how a problem with it should be coloured. Status 1 is the
    /// only healthy one; a grace period is coloured the same as unlicensed because both mean
    /// the machine is not activated.
    /// </summary>
    public static (string Text, FindingSeverity Severity) ActivationStatus(int? status) => status switch
    {
        0 => ("Not activated", FindingSeverity.Warning),
        1 => ("Activated", FindingSeverity.Good),
        2 => ("In its first grace period", FindingSeverity.Warning),
        3 => ("In a grace period after a hardware change", FindingSeverity.Warning),
        4 => ("Marked as not genuine", FindingSeverity.Warning),
        5 => ("Not activated, reminders are showing", FindingSeverity.Warning),
        6 => ("In an extended grace period", FindingSeverity.Warning),
        _ => ("Unknown", FindingSeverity.Info)
    };

    /// <summary>
    /// Retail, OEM or Volume licence channel, from the product key channel or, where that does not
    /// name one, the licence description. Null where neither says.
    /// </summary>
    public static string? LicenseChannel(string? productKeyChannel, string? description)
    {
        // A product key channel that names no channel falls through to the description instead of
        // ending the search.
        if (!string.IsNullOrWhiteSpace(productKeyChannel) && Channel(productKeyChannel) is { } fromKey)
        {
            return fromKey;
        }

        return string.IsNullOrWhiteSpace(description) ? null : Channel(description);
    }

    /// <summary>
    /// The licence channel a text names, or null where it names none.
    /// </summary>
    internal static string? Channel(string text)
    {
        // Checked in order, so a text naming both RETAIL and OEM is reported as Retail.
        var upper = text.ToUpperInvariant();
        if (upper.Contains("RETAIL", StringComparison.Ordinal)) { return "Retail"; }
        if (upper.Contains("OEM", StringComparison.Ordinal)) { return "OEM"; }
        if (upper.Contains("VOLUME", StringComparison.Ordinal) || upper.Contains("KMS", StringComparison.Ordinal)
            || upper.Contains("MAK", StringComparison.Ordinal))
        {
            return "Volume";
        }
        return null;
    }

    /// <summary>
    /// The last five characters of a partial product key, which is all a report shows. The full
    /// key itself is never read, let alone written out.
    /// </summary>
    public static string? LastFive(string? partialKey)
    {
        if (string.IsNullOrWhiteSpace(partialKey))
        {
            return null;
        }
        var trimmed = partialKey.Trim();
        // A key of five characters or fewer is returned whole.
        return trimmed.Length <= 5 ? trimmed : trimmed[^5..];
    }

    /// <summary>
    /// The last five characters of a partial key, masked so that no more than that is ever shown:
    /// "XXXXX-XXXXX-XXXXX-XXXXX-YYYYY". "Not reported" where the OS reported no partial key at all.
    /// </summary>
    public static string? MaskedKey(string? partialKey)
    {
        var lastFive = LastFive(partialKey);
        return lastFive is null ? "Not reported" : "XXXXX-XXXXX-XXXXX-XXXXX-" + lastFive;
    }

    /// <summary>
    /// An InstallDate value, yyyyMMdd as the Windows uninstall key stores it, read as a date.
    /// Installers write the date however they like, so anything that does not parse as a plausible
    /// calendar date gives null rather than a wrong date.
    /// </summary>
    public static DateTime? ParseInstallDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var formats = new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyy/MM/dd" };
        return DateTime.TryParseExact(raw.Trim(), formats, CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var date) && date.Year is >= 1990 and <= 2100
            ? date
            : null;
    }

    /// <summary>
    /// Collapse the raw uninstall keys into the list a person expects to see as "installed
    /// programs": drop unnamed keys, system components, child entries and update packages, and
    /// merge the same program found under both registry views, keeping the row with most detail.
    /// </summary>
    public static IReadOnlyList<ProgramInfo> Programs(IEnumerable<UninstallEntry> entries)
    {
        var byKey = new Dictionary<string, ProgramInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            // Any one of these marks the key as something a person would not call an installed
            // program; the release type is trimmed because installers pad it.
            if (string.IsNullOrWhiteSpace(entry.Name) || entry.SystemComponent
                || !string.IsNullOrWhiteSpace(entry.ParentKeyName)
                || (entry.ReleaseType is not null && UpdateReleaseTypes.Contains(entry.ReleaseType.Trim())))
            {
                continue;
            }

            var name = entry.Name.Trim();
            var version = string.IsNullOrWhiteSpace(entry.Version) ? null : entry.Version!.Trim();
            var installed = ParseInstallDate(entry.InstallDate);
            var program = new ProgramInfo(
                name, version,
                Publisher: string.IsNullOrWhiteSpace(entry.Publisher) ? null : entry.Publisher!.Trim(),
                InstallDate: installed,
                InstallDateText: installed is null && !string.IsNullOrWhiteSpace(entry.InstallDate)
                    ? entry.InstallDate!.Trim() : null,
                SizeBytes: entry.EstimatedSizeKb is > 0 ? entry.EstimatedSizeKb * 1024L : null,
                Scope: entry.Scope);

            // Key on name plus version with a control character between them so that "Foo 1" + "2"
            // and "Foo" + "1 2" cannot collide; the same program found under both registry views
            // then lands on one key, while two versions of it stay as two rows.
            var key = name + "\u0001" + version;
            // Ties keep the first row seen, so only a strictly richer duplicate replaces it.
            if (!byKey.TryGetValue(key, out var existing) || Richness(program) > Richness(existing))
            {
                byKey[key] = program;
            }
        }

        // Sorted by name for the reader, then by version so that several versions of one program
        // appear together in a stable order.
        return byKey.Values
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(p => p.Version, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// How much a program row says about itself: one point for each detail present, so the copy of a program
    /// with the most to show wins when the same one is listed twice.
    /// </summary>
    private static int Richness(ProgramInfo p)
        => (p.Publisher is null ? 0 : 1) + (p.InstallDate is null ? 0 : 1) + (p.InstallDateText is null ? 0 : 1)
           + (p.SizeBytes is null ? 0 : 1);

    /// <summary>
    /// True where a device driver record is a real driver rather than a stale entry.
    /// </summary>
    public static bool IsRealDriver(DriverInfo d) =>
        !string.IsNullOrWhiteSpace(d.Device) && (d.Provider is not null || d.Version is not null || d.InfName is not null);

    /// <summary>
    /// True where a driver's date is far enough in the past to be worth a look. Microsoft inbox
    /// drivers are excluded: their dates do not reliably move with every update, so they would flag
    /// noise rather than a machine that needs attention.
    /// </summary>
    public static bool IsOldDriver(DriverInfo d, DateTime now)
    {
        if (d.Date is not { } date)
        {
            return false;
        }
        // Provider is trimmed and compared case-insensitively, so " microsoft " is excluded as
        // well.
        if (string.Equals(d.Provider?.Trim(), "Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The comparison is strict: a date exactly five years before now is not flagged.
        return date < now.AddYears(-OldDriverYears);
    }

    /// <summary>
    /// Count of distinct third-party store apps by package name. Resource packages, framework and
    /// servicing packages, apps installed under SystemApps and GUID-named packages are excluded as
    /// noise every machine carries.
    /// </summary>
    public static int CountStoreApps(IEnumerable<(string? FullName, string? InstallLocation)> packages)
    {
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in packages)
        {
            if (string.IsNullOrWhiteSpace(p.FullName))
            {
                continue;
            }
            // A full package name has five underscore-separated fields: name, version,
            // architecture, resource id and publisher id. A non-empty fourth field marks a
            // resource package, and any other shape is skipped rather than guessed at.
            var fields = p.FullName.Split('_');
            if (fields.Length != 5 || fields[3].Length > 0)
            {
                continue;
            }
            // A SystemApps install is Microsoft's own, whatever framework-like name it carries.
            if (p.InstallLocation is not null
                && p.InstallLocation.Contains("\\SystemApps\\", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Counting by the bare name means the same app in several versions or architectures
            // counts once.
            var name = fields[0];
            if (FrameworkPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // GUID-named packages are excluded along with the other system packages.
            if (Guid.TryParse(name, out _))
            {
                continue;
            }
            unique.Add(name);
        }
        return unique.Count;
    }

    /// <summary>
    /// Windows' own prefixes for framework and servicing packages. Store apps carry display names
    /// rather than any of these, so the prefixes are what keeps the count close to what a person
    /// thinks of as "apps".
    /// </summary>
    private static readonly string[] FrameworkPrefixes =
    {
        "Microsoft.VCLibs", "Microsoft.NET.", "Microsoft.UI.Xaml", "Microsoft.WindowsAppRuntime",
        "Microsoft.Services.Store.Engagement", "Microsoft.DirectXRuntime",
        "Microsoft.Advertising.Xaml", "MicrosoftWindows.Client.", "Microsoft.WinAppRuntime",
        "Microsoft.LanguageExperiencePack", "MicrosoftCorporationII.WinAppRuntime"
    };

    /// <summary>
    /// The drive's own health verdict word: the structured health-status field (0 healthy, 1
    /// warning, 2 unhealthy) or the shared wear/errors evaluation (warning or worse means needs
    /// attention). Where the status is healthy the drive is called healthy, otherwise its health
    /// is reported as not known.
    /// </summary>
    public static string? DriveHealthWord(int? healthStatus, int? wearPercent,
        long? readErrorsUncorrected, long? writeErrorsUncorrected)
    {
        // The drive's own warning or unhealthy status wins before wear and error counts are looked
        // at.
        if (healthStatus is 1 or 2)
        {
            return "Needs attention";
        }
        if (DeviceRules.DriveSeverity(wearPercent, readErrorsUncorrected, writeErrorsUncorrected)
            >= FindingSeverity.Warning)
        {
            return "Needs attention";
        }
        // A null or unlisted status with no worrying wear or errors is reported as not known
        // rather than healthy.
        return healthStatus == 0 ? "Healthy" : "Health not reported";
    }
}
