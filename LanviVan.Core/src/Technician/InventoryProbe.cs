/*
 * Builds one InventoryReport by reading the machine section by section from CIM classes, the
 * registry and the hardware probe helpers, reporting a fixed progress percentage before each
 * section and checking the cancellation token after most of them. Read is the driver; each private
 * reader handles its own exceptions and turns a failed read into an empty list, a null field or a
 * debug log line, so the remaining sections still run. The storage readers join three MSFT_
 * classes on disk number and drive letter. The signed-in user is resolved once and passed to the
 * readers for Windows details, uninstall entries and app packages.
 */
using System.Globalization;
using LanviVan.Core.Hardware;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.Technician;

/// <summary>Gathers the machine inventory from CIM and the registry. Every
/// section degrades on its own; an empty section says so in the report.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class InventoryProbe
{
    /// <summary>
    /// Namespace of the MSFT_PhysicalDisk, MSFT_Volume, MSFT_Partition and MSFT_Disk queries made
    /// by ReadDisks and ReadDriveHealth; TpmNamespace below is used only for Win32_Tpm.
    /// </summary>
    internal const string StorageNamespace = @"root\Microsoft\Windows\Storage";
    internal const string TpmNamespace     = @"root\cimv2\Security\MicrosoftTpm";

    /// <summary>The application ID Microsoft uses for Windows product
    /// licences — the licence query is keyed to it.</summary>
    internal const string WindowsApplicationId = "55c92734-d682-4d71-983e-d6ec3f16059f";
    /// <summary>
    /// Opened under both 64-bit and 32-bit machine views and under the signed-in user's hive by
    /// ReadUninstallEntries.
    /// </summary>
    internal const string UninstallSubKey      = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// A relative path: ReadStoreApps prefixes it with Software\Classes\ under the current user, or
    /// with the SID plus _Classes\ under HKEY_USERS.
    /// </summary>
    private const string PackageRepository =
        @"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <remarks>The order is: read the make and model, the firmware, the
    /// processors, memory, display hardware, disks, partitions and volumes;
    /// the security chip and Secure Boot; Windows, the licence, the programs
    /// and drivers; count problem devices. <paramref name="ct"/> can stop it
    /// between sections.</remarks>
    public static InventoryReport Read(
        LanviVan.Core.Logging.ActionLogger logger, string moduleId,
        Action<string, double> progress, CancellationToken ct)
    {
        // The percentages are fixed steps (5, 15, 30, 40, 50, 65, 75, 90); this method never
        // reports 100.
        progress("Reading the computer's make, model and firmware", 5);
        // Any of these three may be null; every later read goes through ?. so a missing object
        // only leaves its fields null.
        var system = CimQuery.QueryFirst(
            "SELECT Manufacturer, Model, SystemFamily, SystemSKUNumber, TotalPhysicalMemory FROM Win32_ComputerSystem",
            logger, moduleId);
        var bios = CimQuery.QueryFirst(
            "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber FROM Win32_BIOS",
            logger, moduleId);
        var board = CimQuery.QueryFirst(
            "SELECT Manufacturer, Product, Version FROM Win32_BaseBoard",
            logger, moduleId);
        var chassis = ReadChassis(logger, moduleId);

        // Kept in locals because both feed MachineInfo and the virtual-machine test.
        string? manufacturer = system?.GetString("Manufacturer");
        string? model = system?.GetString("Model");
        var machine = new MachineInfo(
            manufacturer, model,
            system?.GetString("SystemFamily"),
            system?.GetString("SystemSKUNumber"),
            bios?.GetString("SerialNumber"),
            chassis,
            DeviceRules.IsVirtualMachine(manufacturer, model));
        // Cancellation is checked only between sections, so a slow query inside a section runs to
        // its end before the token is seen.
        ct.ThrowIfCancellationRequested();

        progress("Reading the processor, memory and graphics", 15);
        // One CpuInfo per processor row, normally one per socket; a row with no name becomes
        // "Unknown processor" while its numeric fields may stay null.
        var processors = CimQuery.Query(
                "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, SocketDesignation FROM Win32_Processor",
                logger, moduleId)
            .Select(c => new CpuInfo(
                c.GetString("Name") ?? "Unknown processor",
                c.GetInt32("NumberOfCores"), c.GetInt32("NumberOfLogicalProcessors"),
                c.GetInt32("MaxClockSpeed"), c.GetString("SocketDesignation")))
            .ToList();
        // One DimmInfo per installed memory module row; the values are passed through as read, and
        // any of them may be null.
        var memory = CimQuery.Query(
                "SELECT BankLabel, DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, PartNumber, Manufacturer FROM Win32_PhysicalMemory",
                logger, moduleId)
            .Select(m => new DimmInfo(
                m.GetString("BankLabel"), m.GetString("DeviceLocator"),
                m.GetInt64("Capacity"), m.GetInt32("Speed"),
                m.GetInt32("ConfiguredClockSpeed"), m.GetInt32("SMBIOSMemoryType"),
                m.GetString("PartNumber"), m.GetString("Manufacturer")))
            .ToList();
        var graphics = ReadGraphics(logger, moduleId);
        ct.ThrowIfCancellationRequested();

        progress("Reading disks and partitions", 30);
        var disks = ReadDisks(logger, moduleId);
        var drives = ReadDriveHealth(logger, moduleId);
        ct.ThrowIfCancellationRequested();

        progress("Reading the security chip and Secure Boot", 40);
        var tpm = ReadTpm(logger, moduleId);
        // Null when the key or value is absent, unreadable, or not stored as a DWORD.
        int? secureBoot = ReadSecureBoot(logger, moduleId);
        ct.ThrowIfCancellationRequested();

        progress("Reading Windows and activation", 50);
        // The signed-in person: their account name, their own uninstall list
        // and their app packages.
        var user = UserContext.Resolve(logger);
        var windows = ReadWindows(user, logger, moduleId);
        var activation = ReadActivation(logger, moduleId);
        ct.ThrowIfCancellationRequested();

        progress("Listing installed programs", 65);
        // The raw entries from all three lists are handed to InventoryRules.Programs, which forms
        // the program list from them.
        var programs = InventoryRules.Programs(ReadUninstallEntries(user, logger, moduleId));
        int? storeApps = ReadStoreApps(user, logger, moduleId);
        ct.ThrowIfCancellationRequested();

        progress("Listing drivers", 75);
        var drivers = ReadDrivers(logger, moduleId);
        ct.ThrowIfCancellationRequested();

        progress("Checking devices", 90);
        // The count of problem devices comes with a flag telling whether the device list could be
        // read at all, so "none found" and "could not look" stay distinct.
        var (problems, devicesReadable) = HardwareProbe.ReadProblemDevices(logger, moduleId);

        // CollectedLocal is local time with its offset; ProductVersion keeps three parts
        // (major.minor.build) and is an empty string when the assembly has no version.
        return new InventoryReport
        {
            CollectedLocal = DateTimeOffset.Now,
            ProductVersion = typeof(InventoryProbe).Assembly.GetName().Version?.ToString(3) ?? "",
            Machine        = machine,
            Bios           = new BiosInfo(bios?.GetString("Manufacturer"),
                bios?.GetString("SMBIOSBIOSVersion"), bios?.GetDateTime("ReleaseDate")),
            Board          = new BoardInfo(board?.GetString("Manufacturer"),
                board?.GetString("Product"), board?.GetString("Version")),
            Processors     = processors,
            TotalMemoryBytes = system?.GetInt64("TotalPhysicalMemory"),
            MemorySticks   = memory,
            Graphics       = graphics,
            Disks          = disks,
            DriveHealth    = drives,
            Tpm            = tpm,
            SecureBoot     = secureBoot,
            Windows        = windows,
            Activation     = activation,
            Programs       = programs,
            StoreApps      = storeApps,
            Drivers        = drivers,
            DevicesReadable = devicesReadable,
            ProblemDevices  = problems
        };
    }

    /// <remarks>Chassis kind codes (SMBIOS).</remarks>
    private static IReadOnlyList<int> ReadChassis(ActionLogger logger, string moduleId)
    {
        // ChassisTypes is an array of numeric codes; an enclosure object that is missing, or a
        // non-array value, gives an empty list.
        var enclosure = CimQuery.QueryFirst("SELECT ChassisTypes FROM Win32_SystemEnclosure", logger, moduleId);
        try
        {
            // Each element is converted with the invariant culture, e.g. an array holding a single
            // code 3 becomes the list [3].
            return enclosure?["ChassisTypes"] is Array kinds
                ? kinds.Cast<object?>().Select(v => Convert.ToInt32(v, CultureInfo.InvariantCulture)).ToList()
                : [];
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or InvalidCastException or FormatException or OverflowException)
        {
            // A bad element discards the whole list rather than part of it.
            logger.Debug("Could not read the chassis type: " + ex.Message, moduleId);
            return [];
        }
    }

    /// <remarks>The display driver's own memory counters where it publishes
    /// them; otherwise the value the adapter object records — which the
    /// platform caps near 4 GB, so only a believable value is used.</remarks>
    private static IReadOnlyList<GpuInfo> ReadGraphics(ActionLogger logger, string moduleId)
    {
        // A lookup keyed by adapter name, matched against each Win32_VideoController name with
        // that dictionary's own comparer.
        var driverMemory = SystemSnapshotModule.ReadDisplayDriverMemory(logger);
        return CimQuery.Query(
                "SELECT Name, DriverVersion, DriverDate, AdapterRAM FROM Win32_VideoController",
                logger, moduleId)
            .Select(card =>
            {
                string name = card.GetString("Name") ?? "Unknown display adapter";
                // The driver-published figure wins whenever the adapter's name is found in that
                // lookup.
                long? bytes = driverMemory.TryGetValue(name, out long driverBytes) ? driverBytes : null;
                // The fallback is used only inside 1..0xFFFF_FFFE, e.g. 2147483648 is kept while 0
                // or 4294967295 leaves the size null.
                if (bytes == null && card.GetInt64("AdapterRAM") is long ram and > 0 and < 0xFFFF_FFFF)
                    bytes = ram;
                return new GpuInfo(name, card.GetString("DriverVersion"), card.GetDateTime("DriverDate"), bytes);
            })
            .ToList();
    }

    /// <remarks>Drives, with the media type taken from <c>MSFT_PhysicalDisk</c>
    /// where the device and the disk number line up, and the volume label and
    /// file system from <c>MSFT_Volume</c> matched on drive letter.</remarks>
    private static IReadOnlyList<DiskInfo> ReadDisks(ActionLogger logger, string moduleId)
    {
        // Every storage device reports its media type by its device ID, which
        // is the disk number as text.
        var physical = CimQuery.Query(
                "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk",
                logger, moduleId, StorageNamespace)
            .Where(p => p.GetString("DeviceId") is not null)
            .GroupBy(p => p.GetString("DeviceId")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().GetInt32("MediaType"), StringComparer.OrdinalIgnoreCase);
        // Volumes without a usable drive letter are dropped; for a repeated letter the first
        // volume returned is kept.
        var volumes = CimQuery.Query(
                "SELECT DriveLetter, FileSystem, FileSystemLabel, SizeRemaining FROM MSFT_Volume",
                logger, moduleId, StorageNamespace)
            .Select(v => (Letter: Letter(v), FileSystem: v.GetString("FileSystem"),
                          Label: v.GetString("FileSystemLabel"), FreeBytes: v.GetInt64("SizeRemaining")))
            .Where(v => v.Letter is not null)
            .GroupBy(v => v.Letter!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // A partition without a disk number gets -1, which only lines up with a disk whose number
        // is also missing.
        var partitions = CimQuery.Query(
                "SELECT DiskNumber, PartitionNumber, DriveLetter, Size, GptType, MbrType FROM MSFT_Partition",
                logger, moduleId, StorageNamespace)
            .Select(p =>
            {
                string? letter = Letter(p);
                // With no matching volume, default gives a tuple of nulls, so free space, file
                // system and label stay null.
                var volume = letter is not null && volumes.TryGetValue(letter, out var v) ? v : default;
                return new PartitionInfo(
                    p.GetInt32("DiskNumber") ?? -1, p.GetInt32("PartitionNumber") ?? 0,
                    letter, p.GetInt64("Size") ?? 0,
                    InventoryRules.PartitionKind(p.GetString("GptType"), p.GetInt32("MbrType")),
                    volume.FreeBytes, volume.FileSystem, volume.Label);
            })
            .ToList();

        // Disks are sorted by number, and each one picks its partitions from the list above,
        // ordered by partition number.
        return CimQuery.Query(
                "SELECT Number, FriendlyName, PartitionStyle, Size, IsBoot, IsSystem, BusType FROM MSFT_Disk",
                logger, moduleId, StorageNamespace)
            .Select(d =>
            {
                int number = d.GetInt32("Number") ?? -1;
                // The number is turned into invariant text to match the string DeviceId, e.g. disk
                // 0 looks up "0"; with no match the media type is null.
                physical.TryGetValue(number.ToString(CultureInfo.InvariantCulture), out int? media);
                return new DiskInfo(
                    number, d.GetString("FriendlyName") ?? $"Disk {number}",
                    InventoryRules.BusTypeName(d.GetInt32("BusType")),
                    InventoryRules.MediaTypeName(media),
                    d.GetInt64("Size"),
                    InventoryRules.PartitionStyle(d.GetInt32("PartitionStyle")),
                    d.GetBool("IsBoot") ?? false, d.GetBool("IsSystem") ?? false,
                    partitions.Where(p => p.DiskNumber == number).OrderBy(p => p.PartitionNumber).ToList());
            })
            .OrderBy(d => d.Number)
            .ToList();
    }

    /// <summary>"C" from a volume or partition, whichever CIM encodes as — a
    /// character or a 16-bit number depending on the provider.</summary>
    private static string? Letter(System.Management.ManagementBaseObject o)
    {
        try
        {
            // Anything other than a character, a non-empty string or a 16-bit number becomes '\0',
            // which the letter test below rejects.
            char c = o["DriveLetter"] switch
            {
                char ch => ch,
                string s when s.Length > 0 => s[0],
                ushort u => (char)u,
                _ => '\0'
            };
            // Only ASCII letters count, upper-cased, e.g. 'c' gives "C"; '\0' or a digit gives
            // null.
            return char.IsAsciiLetter(c) ? char.ToUpperInvariant(c).ToString() : null;
        }
        catch (System.Management.ManagementException) // a property this volume does not publish
        {
            return null;
        }
    }

    /// <remarks>Physical drives with their media type, health and wear.</remarks>
    private static IReadOnlyList<DriveSummary> ReadDriveHealth(ActionLogger logger, string moduleId)
    {
        // Every storage device reports its health by its device ID, which is
        // the disk number as text.
        var status = CimQuery.Query(
                "SELECT DeviceId, HealthStatus FROM MSFT_PhysicalDisk",
                logger, moduleId, StorageNamespace)
            .Where(p => p.GetString("DeviceId") is not null)
            .GroupBy(p => p.GetString("DeviceId")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().GetInt32("HealthStatus"), StringComparer.OrdinalIgnoreCase);
        // Each drive from HardwareProbe is joined to the health table by its DeviceId; a drive
        // without one, or not in the table, has null health.
        return HardwareProbe.ReadDrives(logger, moduleId).Select(d =>
        {
            int? health = (d.DeviceId is not null && status.TryGetValue(d.DeviceId, out var h)) ? h : null;
            // Missing counters count as zero in the sum, e.g. 2 read errors with no write figure
            // gives 2; when both are null the total is reported as null, not 0.
            long errors = (d.ReadErrorsUncorrected ?? 0) + (d.WriteErrorsUncorrected ?? 0);
            return new DriveSummary(d.Name,
                InventoryRules.DriveHealthWord(health, d.WearPercent, d.ReadErrorsUncorrected, d.WriteErrorsUncorrected),
                d.WearPercent,
                d.ReadErrorsUncorrected is not null || d.WriteErrorsUncorrected is not null ? errors : null);
        }).ToList();
    }

    private static TpmInfo ReadTpm(ActionLogger logger, string moduleId)
    {
        // TpmInfo gets false/false when TryQuery returns null and true/false when it returns no
        // rows; the six detail fields stay null in both cases.
        var tpms = CimQuery.TryQuery("SELECT * FROM Win32_Tpm", logger, moduleId, TpmNamespace);
        if (tpms is null)
            return new TpmInfo(false, false, null, null, null, null, null, null);
        if (tpms.Count == 0)
            return new TpmInfo(true, false, null, null, null, null, null, null);

        // Only the first chip returned is described.
        var chip = tpms[0];
        bool? ready = null;
        try
        {
            // IsReady needs a ManagementObject to invoke the method on; any other object leaves
            // ready null.
            if (chip is System.Management.ManagementObject mo)
            {
                // A missing ReturnValue counts as 1, a failure, so ready is filled only when the
                // call reports 0.
                using var result = mo.InvokeMethod("IsReady", null, null);
                // Zero means the call itself worked.
                if (result is not null &&
                    Convert.ToInt64(result["ReturnValue"] ?? 1L, CultureInfo.InvariantCulture) == 0)
                    ready = result["IsReady"] as bool?;
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or InvalidCastException)
        {
            logger.Debug("Win32_Tpm.IsReady failed: " + ex.Message, moduleId);
        }
        // The remaining fields come from the same first row; each is null when the provider leaves
        // it out.
        return new TpmInfo(true, true,
            chip.GetString("SpecVersion"),
            chip.GetBool("IsEnabled_InitialValue"),
            chip.GetBool("IsActivated_InitialValue"),
            ready, chip.GetString("ManufacturerIdTxt"), chip.GetString("ManufacturerVersion"));
    }

    private static int? ReadSecureBoot(ActionLogger logger, string moduleId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // The Secure Boot flag is expected as a DWORD, so any other stored type reads as null.
            return key?.GetValue("UEFISecureBootEnabled") as int?;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            logger.Debug("Could not read Secure Boot state: " + ex.Message, moduleId);
            return null;
        }
    }

    private static WindowsInfo ReadWindows(InteractiveUser user,
        ActionLogger logger, string moduleId)
    {
        var os = CimQuery.QueryFirst(
            "SELECT Caption, BuildNumber, OSArchitecture, InstallDate FROM Win32_OperatingSystem",
            logger, moduleId);
        // All three stay null if the key cannot be opened or read; the CIM values above are used
        // regardless.
        string? edition = null, displayVersion = null, ubr = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            edition = key?.GetValue("EditionID") as string;
            displayVersion = key?.GetValue("DisplayVersion") as string;
            // UBR is read only as a DWORD and turned into invariant text so it can be joined to
            // the build number.
            ubr = (key?.GetValue("UBR") as int?)?.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            logger.Debug("Could not read the Windows version details: " + ex.Message, moduleId);
        }
        string? build = os?.GetString("BuildNumber");
        // The build is "build.UBR" when both are known, e.g. "19045" and 3803 give "19045.3803";
        // with no build it is null even if UBR is known, and a blank account name is stored as
        // null.
        return new WindowsInfo(
            os?.GetString("Caption"), edition, displayVersion,
            build is null ? null : ubr is null ? build : build + "." + ubr,
            os?.GetString("OSArchitecture"), os?.GetDateTime("InstallDate"),
            Environment.MachineName,
            string.IsNullOrWhiteSpace(user.AccountName) ? null : user.AccountName);
    }

    /// <remarks>The Windows licence (<see cref="ActivationInfo"/>): the primary
    /// query, a fallback query without the key channel, and the embedded-key
    /// query.</remarks>
    private static ActivationInfo ReadActivation(ActionLogger logger, string moduleId)
    {
        // Each of the up to three licence queries gets its own 60-second limit.
        var timeout = TimeSpan.FromSeconds(60);
        // The second query runs only when the first returns null; an empty result from the first
        // is accepted as it is.
        var rows = CimQuery.TryQuery(
                "SELECT LicenseStatus, Description, PartialProductKey, ProductKeyChannel FROM SoftwareLicensingProduct " +
                $"WHERE ApplicationID = '{WindowsApplicationId}' AND PartialProductKey IS NOT NULL",
                logger, moduleId, timeout: timeout)
            ?? CimQuery.TryQuery(
                "SELECT LicenseStatus, Description, PartialProductKey FROM SoftwareLicensingProduct " +
                $"WHERE ApplicationID = '{WindowsApplicationId}' AND PartialProductKey IS NOT NULL",
                logger, moduleId, timeout: timeout);
        // Whether the firmware carries an embedded product key.
        var embedded = CimQuery.TryQuery(
            "SELECT OA3xOriginalProductKeyDescription FROM SoftwareLicensingService",
            logger, moduleId, timeout: timeout);
        // Null when the service query failed; false when it ran but no row carries a key
        // description.
        bool? embeddedKey = embedded?.Any(s => s.GetString("OA3xOriginalProductKeyDescription") is not null);
        // The first flag tells a failed query (false) from one that returned no licence rows
        // (true).
        if (rows is null || rows.Count == 0)
            return new ActivationInfo(rows is not null, null, null, null, embeddedKey);

        // Rows with LicenseStatus 1 are sorted first and OrderBy keeps the returned order
        // otherwise, e.g. statuses 0, 1, 5 pick the row with 1.
        var row = rows.OrderBy(r => r.GetInt32("LicenseStatus") == 1 ? 0 : 1).First();
        // Only the last five characters of the partial key are kept, via InventoryRules.LastFive.
        return new ActivationInfo(true,
            row.GetInt32("LicenseStatus"),
            InventoryRules.LicenseChannel(row.GetString("ProductKeyChannel"), row.GetString("Description")),
            InventoryRules.LastFive(row.GetString("PartialProductKey")),
            embeddedKey);
    }

    /// <summary>The uninstall entries from both registry views of the machine
    /// and from the signed-in person's own list.</summary>
    internal static List<UninstallEntry> ReadUninstallEntries(InteractiveUser user,
        ActionLogger logger, string moduleId)
    {
        var result = new List<UninstallEntry>();
        // The scope string is stored on each entry, so the same program listed in both views
        // appears twice with different scopes.
        foreach (var (view, scope) in new[]
        {
            (RegistryView.Registry64, "This computer (64-bit)"),
            (RegistryView.Registry32, "This computer (32-bit)")
        })
        {
            try
            {
                // A failure opening one view is logged and the next view is still read.
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstall = hive.OpenSubKey(UninstallSubKey);
                AddUninstallEntries(uninstall, scope, result);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                logger.Debug($"Could not read the {scope} uninstall list: {ex.Message}", moduleId);
            }
        }
        // The signed-in person's own uninstall list.
        try
        {
            // The user's list is read even when both machine views failed; a missing key adds
            // nothing.
            using var uninstall = UserContext.OpenSubKey(user, UninstallSubKey, RegistryView.Default);
            AddUninstallEntries(uninstall, "This user", result);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            logger.Debug("Could not read the signed-in person's uninstall list: " + ex.Message, moduleId);
        }
        // Entries come in the order 64-bit, 32-bit, then user, and are not merged here.
        return result;
    }

    private static int? ReadStoreApps(InteractiveUser user, ActionLogger logger, string moduleId)
    {
        try
        {
            // The app packages belong to the current person — their hive, not
            // the service's.
            using var packages = user.IsProcessUser
                ? Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + PackageRepository)
                : user.Sid is null ? null
                    : Registry.Users.OpenSubKey(user.Sid + @"_Classes\" + PackageRepository);
            // Null means unknown, both when no SID is available for another user and when the
            // repository key does not exist, rather than zero apps.
            if (packages is null) return null;
            var packageList = new List<(string Name, string? RootFolder)>();
            // Each subkey is one package; it is listed even when its key cannot be opened.
            foreach (string name in packages.GetSubKeyNames())
            {
                try
                {
                    using var key = packages.OpenSubKey(name);
                    // The root folder is null when the value is missing or is not a string.
                    packageList.Add((name, key?.GetValue("PackageRootFolder") as string));
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                {
                    // One package we cannot read does not make them all vanish.
                    packageList.Add((name, null));
                }
            }
            // The counting rule lives in InventoryRules.CountStoreApps; this method only gathers
            // names and folders.
            return InventoryRules.CountStoreApps(packageList);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            logger.Debug("Could not read the app package list: " + ex.Message, moduleId);
            return null;
        }
    }

    /// <summary>
    /// Rows with no device name get an empty name, are filtered by InventoryRules.IsRealDriver, and
    /// are sorted by device with the current culture, ignoring case.
    /// </summary>
    private static IReadOnlyList<DriverInfo> ReadDrivers(ActionLogger logger, string moduleId)
    {
        // The driver enumeration is slow — allow it room over the default
        // rather than timing out.
        return CimQuery.Query(
            "SELECT DeviceName, DeviceClass, DriverProviderName, DriverVersion, DriverDate, Signer, IsSigned, InfName FROM Win32_PnPSignedDriver",
            logger, moduleId, timeout: TimeSpan.FromSeconds(90))
            .Select(d => new DriverInfo(
                d.GetString("DeviceName") ?? "",
                d.GetString("DeviceClass"), d.GetString("DriverProviderName"),
                d.GetString("DriverVersion"), d.GetDateTime("DriverDate"),
                d.GetString("Signer"), d.GetBool("IsSigned"), d.GetString("InfName")))
            .Where(InventoryRules.IsRealDriver)
            .OrderBy(d => d.Device, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    // ---- small helpers --------------------------------------------------

    /// <summary>One registry view's uninstall list: one entry per direct
    /// subkey; a key that cannot be read is skipped.</summary>
    private static void AddUninstallEntries(RegistryKey? root, string scope, List<UninstallEntry> result)
    {
        // A null root, such as a subkey that does not exist, adds nothing.
        if (root is null) return;
        foreach (string child in root.GetSubKeyNames())
        {
            try
            {
                using var key = root.OpenSubKey(child);
                // A subkey that cannot be opened is skipped.
                if (key is null) continue;
                // InstallDate is kept as text whatever its stored type; EstimatedSize only as a
                // DWORD; SystemComponent is true only for a DWORD equal to 1.
                result.Add(new UninstallEntry(
                    key.GetValue("DisplayName") as string,
                    key.GetValue("DisplayVersion") as string,
                    key.GetValue("Publisher") as string,
                    key.GetValue("InstallDate")?.ToString(),
                    key.GetValue("EstimatedSize") as int?,
                    key.GetValue("SystemComponent") is int sc && sc == 1,
                    key.GetValue("ParentKeyName") as string,
                    key.GetValue("ReleaseType") as string,
                    scope));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
            }
        }
    }
}
