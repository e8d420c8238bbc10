/*
 * Builds the ordered list of findings for a computer's inventory, and a one-sentence summary,
 * using only an InventoryReport that was already gathered and the caller's current time. Build
 * calls one private Add method per group in a fixed order, and each appends Finding objects to one
 * shared list. The group constants are the headings those findings sit under. InventoryRules,
 * DeviceProblemCodes and SystemSnapshotModule supply the classifications, such as form factor, TPM
 * version, activation status, driver age and device problem wording, so most of the work here is
 * choosing values, severities, notes and raw details. The time is used only to work out how long
 * ago Windows was installed and which drivers count as old.
 */
using System.Globalization;
using System.Text;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Hardware;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Technician;

/// <summary>
/// Turns an <see cref="InventoryReport"/> into meaningful findings: model, serial
/// number, chassis, motherboard, BIOS, TPM, Secure Boot, processor, memory,
/// graphics, disks, Windows edition, activation, old drivers from other makers
/// and devices that Windows says are not working.
///
/// This is the advice layer. The platform code gathers the facts, this decides
/// what is worth spending the screen on, how bad each item is and what it means
/// for the person, and it can do all of that without touching Windows at all.
/// </summary>
public static class InventoryAdvisor
{
    /// <summary>
    /// These strings are the visible headings that findings are grouped under. GraphicsGroup and
    /// WindowsGroup are also used as finding labels below, so renaming them changes those labels as
    /// well.
    /// </summary>
    public const string ComputerGroup = "This computer";
    public const string SecurityGroup = "Security chip and Secure Boot";
    public const string ProcessorGroup = "Processor and memory";
    public const string GraphicsGroup = "Graphics";
    public const string DisksGroup = "Disks";
    public const string WindowsGroup = "Windows";
    public const string ProgramsGroup = "Programs";
    public const string DriversGroup = "Drivers";
    public const string DevicesGroup = "Devices";

    /// <summary>
    /// How many old drivers get written out by name. A full installation has
    /// several hundred third party drivers and nobody reads more than a
    /// screenful of them.
    /// </summary>
    public const int OldDriversListed = 15;

    /// <summary>
    /// Findings in the order they read best, which is not the order the WMI
    /// classes answer in. A person wants to know what the computer is before
    /// they want to know whether it is fine.
    /// </summary>
    public static IReadOnlyList<Finding> Build(InventoryReport r, DateTime now)
    {
        // Every Add method appends to this one list and none of them reorders or removes entries,
        // so the order of the calls below is the order on screen.
        var f = new List<Finding>();
        AddComputer(r, f);
        AddSecurity(r, f);
        AddProcessorAndMemory(r, f);
        AddGraphics(r, f);
        AddDisks(r, f);
        // The clock is passed in rather than read here, so the same report and time always give
        // the same install age and the same set of old drivers.
        AddWindows(r, f, now);
        AddPrograms(r, f);
        AddDrivers(r, f, now);
        AddDevices(r, f);
        return f;
    }

    /// <summary>
    /// The one sentence at the top of the screen. Deliberately not a list of
    /// counts: those are in the findings underneath.
    /// </summary>
    public static string Summarise(InventoryReport r, DateTime now)
    {
        string machine = MakeAndModel(r.Machine);
        // Counts only devices whose code DeviceProblemCodes rates Warning or worse. With two
        // problem devices, one rated Warning and one rated Info, the count is 1.
        int problems = r.ProblemDevices.Count(p => DeviceProblemCodes.Describe(p.Code).Severity >= FindingSeverity.Warning);

        // The first part always exists, because MakeAndModel falls back to "Unknown computer". The
        // count sentence is always added, even when both counts are zero.
        var parts = new List<string>
        {
            machine + ".",
            Words.Count(r.Programs.Count, "program", "programs") + " and " + Words.Count(r.Drivers.Count, "driver", "drivers") + " listed.",
        };
        // With no warnings, the attention sentence is left out completely rather than saying zero.
        if (problems > 0)
            parts.Add(Words.Count(problems, "device needs", "devices need") + " attention.");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// A null make or model concatenates as empty and Trim removes the leftover space. A null make
    /// with model "X1" gives "X1", and when both are missing or blank the result is "Unknown
    /// computer".
    /// </summary>
    internal static string MakeAndModel(MachineInfo m)
    {
        string made = (m.Manufacturer + " " + m.Model).Trim();
        return made.Length == 0 ? "Unknown computer" : made;
    }

    /// <summary>
    /// Uses a fixed ISO-style format with the invariant culture, so dates read the same on every
    /// locale. The time of day is dropped.
    /// </summary>
    private static string Date(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------- this computer

    private static void AddComputer(InventoryReport r, List<Finding> f)
    {
        MachineInfo m = r.Machine;
        f.Add(new Finding
        {
            Key = "inventory.model",
            Group = ComputerGroup,
            Label = "Make and model",
            Value = MakeAndModel(m),
            Detail = $"Family: {m.SystemFamily ?? "not reported"}. SKU: {m.Sku ?? "not reported"}. (Win32_ComputerSystem)",
        });

        // Detail shows the raw chassis numbers beside the interpreted type, for example "3, 10",
        // or "not reported" when the list is empty.
        f.Add(new Finding
        {
            Key = "inventory.type",
            Group = ComputerGroup,
            Label = "Type",
            Value = InventoryRules.FormFactor(m.ChassisTypes, m.IsVirtual),
            Detail = "Win32_SystemEnclosure.ChassisTypes: " + (m.ChassisTypes.Count == 0 ? "not reported" : string.Join(", ", m.ChassisTypes.Select(t => t.ToString(CultureInfo.InvariantCulture)))),
        });

        // When the serial counts as a placeholder, it is replaced on screen. The raw text goes
        // into Detail only when it is not blank, so an empty serial never shows as an empty quoted
        // string.
        bool placeholder = InventoryRules.IsPlaceholderSerial(m.SerialNumber);
        f.Add(new Finding
        {
            Key = "inventory.serial",
            Group = ComputerGroup,
            Label = "Serial number",
            Value = placeholder ? "Not set by the maker" : m.SerialNumber,
            Note = placeholder ? "The maker left this blank or as a placeholder, which is common on self-built computers." : null,
            Detail = placeholder && !string.IsNullOrWhiteSpace(m.SerialNumber) ? $"Win32_BIOS.SerialNumber reads \"{m.SerialNumber}\"." : "Win32_BIOS.SerialNumber",
        });

        // Uses the same trim-and-fallback pattern as MakeAndModel, but a board with no name reads
        // "Not reported".
        string board = (r.Board.Manufacturer + " " + r.Board.Product).Trim();
        f.Add(new Finding
        {
            Key = "inventory.board",
            Group = ComputerGroup,
            Label = "Motherboard",
            Value = board.Length == 0 ? "Not reported" : board,
            Detail = r.Board.Version == null ? "Win32_BaseBoard" : $"Revision {r.Board.Version} (Win32_BaseBoard)",
        });

        // The date is added only when a version exists. A missing version hides the release date
        // even if one was read.
        f.Add(new Finding
        {
            Key = "inventory.bios",
            Group = ComputerGroup,
            Label = "BIOS",
            Value = r.Bios.Version == null ? "Not reported" : (r.Bios.ReleaseDate is { } d ? $"{r.Bios.Version}, dated {Date(d)}" : r.Bios.Version),
            Detail = (r.Bios.Manufacturer ?? "Unknown maker") + " (Win32_BIOS SMBIOSBIOSVersion, ReleaseDate)",
        });
    }

    // ---------------------------------------------------------------- security

    private static void AddSecurity(InventoryReport r, List<Finding> f)
    {
        TpmInfo t = r.Tpm;
        string value;
        FindingSeverity severity;
        string? note = null;

        // The unreadable case is checked first so a failed query is never reported as "Not found".
        // Only a chip that is present goes on to the version and readiness wording.
        if (!t.CouldRead)
        {
            value = "Could not be read";
            severity = FindingSeverity.Info;
        }
        else if (!t.Present)
        {
            value = "Not found";
            severity = FindingSeverity.Info;
            note = "No security chip (TPM) is turned on. Windows 11 needs TPM 2.0. On many PCs it is a setting in the BIOS, often called fTPM or PTT.";
        }
        else
        {
            // When TpmVersion gives null, the value drops the number and reads "Present, ready",
            // for example. A spec version that maps to "2.0" with Ready true gives "TPM 2.0,
            // ready".
            string? version = InventoryRules.TpmVersion(t.SpecVersion);
            string ready = t.Ready == null ? "readiness unknown" : (t.Ready.Value ? "ready" : "not ready");
            value = version == null ? $"Present, {ready}" : $"TPM {version}, {ready}";

            // Only a chip that is explicitly ready is marked Good. Unknown and not-ready readiness
            // both stay Info, so no TPM outcome ever raises a Warning.
            severity = t.Ready == true ? FindingSeverity.Good : FindingSeverity.Info;
            if (t.Ready == false)
                note = "The security chip is there but Windows cannot use it yet. Windows sets it up by itself after a restart; if it stays this way, check the BIOS settings.";
        }

        f.Add(new Finding
        {
            Key = "inventory.tpm",
            Group = SecurityGroup,
            Label = "Security chip (TPM)",
            Value = value,
            Severity = severity,
            Note = note,
            Detail = $"Win32_Tpm: SpecVersion {t.SpecVersion ?? "not reported"}, enabled {Yes(t.Enabled)}, activated {Yes(t.Activated)}, " +
                     $"IsReady {Yes(t.Ready)}, maker {t.Manufacturer ?? "not reported"} {t.ManufacturerVersion}".TrimEnd(),
        });

        f.Add(new Finding
        {
            Key = "inventory.secureboot",
            Group = SecurityGroup,
            Label = "Secure Boot",
            Value = r.SecureBoot switch { 1 => "On", 0 => "Off", _ => "Not available (legacy BIOS mode)" },
            // Secure Boot is one of the checks Windows makes before it will
            // install 11, and a computer without it is not broken, so it is
            // worth a note but not a red warning.
            Severity = r.SecureBoot == 1 ? FindingSeverity.Good : FindingSeverity.Info,
            Detail = "HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecureBoot\\State UEFISecureBootEnabled = " + (r.SecureBoot?.ToString(CultureInfo.InvariantCulture) ?? "missing"),
        });
    }

    /// <summary>
    /// Three-state text for the TPM flags, so an unknown flag is not shown as "no".
    /// </summary>
    private static string Yes(bool? value) => value == null ? "unknown" : value.Value ? "yes" : "no";

    // ---------------------------------------------------------------- processor, memory, graphics

    private static void AddProcessorAndMemory(InventoryReport r, List<Finding> f)
    {
        // Keys are numbered from 1 by position in the list. The label carries a number only when
        // there is more than one processor.
        for (int i = 0; i < r.Processors.Count; i++)
        {
            CpuInfo cpu = r.Processors[i];
            f.Add(new Finding
            {
                Key = $"inventory.cpu.{i + 1}",
                Group = ProcessorGroup,
                Label = r.Processors.Count == 1 ? "Processor" : $"Processor {i + 1}",
                Value = cpu.Name,
                Detail = $"{cpu.Cores?.ToString(CultureInfo.InvariantCulture) ?? "?"} cores, {cpu.Threads?.ToString(CultureInfo.InvariantCulture) ?? "?"} threads, " +
                         (cpu.MaxClockMhz is { } mhz
                             ? (mhz / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " GHz base"
                             : "base clock not reported") +
                         (cpu.Socket == null ? "" : ", socket " + cpu.Socket),
            });
        }

        // The memory finding is added when either the total or the stick list is known. With
        // neither, no memory finding appears at all.
        if (r.TotalMemoryBytes is not null || r.MemorySticks.Count > 0)
        {
            // With no sticks, both speed and summary are empty, so the value falls back to the
            // total alone and Detail starts empty.
            var (speed, summary) = r.MemorySticks.Count > 0 ? SystemSnapshotModule.DescribeSticks(r.MemorySticks) : ("", "");
            // Each entry is the maker, or "?" when missing, followed by the part number. Distinct
            // means identical sticks are listed once, so two matching modules give one entry.
            var partNumbers = r.MemorySticks.Select(s => ((s.Manufacturer ?? "?") + " " + s.PartNumber).Trim()).Distinct().ToList();

            f.Add(new Finding
            {
                Key = "inventory.memory",
                Group = ProcessorGroup,
                Label = "Memory",
                Value = r.TotalMemoryBytes is { } total
                    ? (r.MemorySticks.Count > 0 ? ByteSize.Format(total) + ", " + speed : ByteSize.Format(total))
                    : speed,
                Detail = summary + (partNumbers.Count > 0 ? Environment.NewLine + "Part numbers: " + string.Join("; ", partNumbers) : ""),
            });
        }
    }

    private static void AddGraphics(InventoryReport r, List<Finding> f)
    {
        for (int i = 0; i < r.Graphics.Count; i++)
        {
            GpuInfo g = r.Graphics[i];
            f.Add(new Finding
            {
                Key = $"inventory.gpu.{i + 1}",
                Group = GraphicsGroup,
                Label = r.Graphics.Count == 1 ? GraphicsGroup : $"Graphics {i + 1}",
                Value = g.Name + (g.MemoryBytes is { } mem && mem > 0 ? ", " + ByteSize.Format(mem) : ""),
                Detail = "Driver " + (g.DriverVersion ?? "not reported") + (g.DriverDate is { } d ? $", dated {Date(d)}" : ""),
            });
        }
    }

    private static void AddDisks(InventoryReport r, List<Finding> f)
    {
        foreach (var disk in r.Disks)
        {
            // Joins only the bus and media types that are not null. When both are null the type is
            // empty and the value skips it.
            string type = string.Join(" ", new[] { disk.BusType, disk.MediaType }.Where(x => x != null));
            // Health is matched to the disk by name, ignoring case, and the first match wins. With
            // no match, health is left out of the value and severity stays Info.
            var drive = r.DriveHealth.FirstOrDefault(h => string.Equals(h.Name, disk.Name, StringComparison.OrdinalIgnoreCase));

            var detail = new StringBuilder();
            detail.Append($"Disk {disk.Number}, {disk.PartitionStyle}");
            if (disk.IsBoot) detail.Append(", boot disk");
            if (disk.IsSystem) detail.Append(", system disk");
            detail.Append('.');
            // Each partition goes on its own line after the disk line. Optional parts, such as the
            // letter, file system, free space and label, are appended only when present.
            foreach (var p in disk.Partitions)
            {
                detail.AppendLine();
                detail.Append($"Partition {p.PartitionNumber}: {p.Kind}, {ByteSize.Format(p.SizeBytes)}");
                if (p.DriveLetter != null) detail.Append($", drive {p.DriveLetter}:");
                if (p.FileSystem != null) detail.Append($", {p.FileSystem}");
                if (p.FreeBytes is { } free) detail.Append($", {ByteSize.Format(free)} free");
                if (!string.IsNullOrWhiteSpace(p.Label)) detail.Append($", \"{p.Label}\"");
            }

            f.Add(new Finding
            {
                Key = $"inventory.disk.{disk.Number}",
                Group = DisksGroup,
                Label = disk.Name,
                Value = (disk.SizeBytes is { } size ? ByteSize.Format(size) : "Size unknown") +
                        (type.Length > 0 ? " " + type : "") + ", " + disk.PartitionStyle +
                        (drive == null ? "" : ", " + drive.Health.ToLowerInvariant()),
                Severity = drive?.Health == "Needs attention" ? FindingSeverity.Warning : FindingSeverity.Info,
                Note = drive?.Health == "Needs attention" ? "Back up your files. Drive Health Details in the Technician section shows why." : null,
                Detail = detail.ToString(),
            });
        }
    }

    // ---------------------------------------------------------------- windows, activation

    private static void AddWindows(InventoryReport r, List<Finding> f, DateTime now)
    {
        WindowsInfo w = r.Windows;
        f.Add(new Finding
        {
            Key = "inventory.windows",
            Group = WindowsGroup,
            Label = WindowsGroup,
            Value = (w.Caption ?? WindowsGroup) + (w.DisplayVersion == null ? "" : " " + w.DisplayVersion),
            Detail = $"Build {w.Build ?? "?"}, {w.Architecture ?? "?"}, edition ID {w.EditionId ?? "?"}",
        });

        // The install date finding appears only when the date is known. The age is days divided by
        // 365.25 with one decimal, so 730.5 days reads "2.0 years ago".
        if (w.InstallDate is { } installed)
            f.Add(new Finding
            {
                Key = "inventory.installed",
                Group = WindowsGroup,
                Label = "Installed",
                Value = Date(installed),
                Note = "A big Windows upgrade resets this date, so it is not always when the computer was set up.",
                Detail = ((now - installed).TotalDays / 365.25).ToString("0.0", CultureInfo.InvariantCulture) + " years ago (Win32_OperatingSystem.InstallDate)",
            });

        ActivationInfo a = r.Activation;
        // An unreadable activation query produces this single finding and skips the product key
        // and firmware key findings as well.
        if (!a.CouldRead)
        {
            f.Add(new Finding { Key = "inventory.activation", Group = WindowsGroup, Label = "Activation", Value = "Could not be read" });
        }
        else
        {
            // Only a Warning from ActivationStatus adds the note, the settings link and its link
            // text. All three are set under the same condition, so none of them appears without
            // the others.
            var (status, severity) = InventoryRules.ActivationStatus(a.LicenseStatus);
            f.Add(new Finding
            {
                Key = "inventory.activation",
                Group = WindowsGroup,
                Label = "Activation",
                Value = a.Channel == null ? status : $"{status}, {a.Channel} license",
                Severity = severity,
                Note = severity == FindingSeverity.Warning
                    ? "Open Settings, System, Activation to see what Windows says and how to fix it."
                    : null,
                Link = severity == FindingSeverity.Warning ? "ms-settings:activation" : null,
                LinkText = severity == FindingSeverity.Warning ? "Open activation settings" : null,
                Detail = "SoftwareLicensingProduct.LicenseStatus " + (a.LicenseStatus?.ToString(CultureInfo.InvariantCulture) ?? "?"),
            });

            f.Add(new Finding
            {
                Key = "inventory.productkey",
                Group = WindowsGroup,
                Label = "Product key",
                Value = InventoryRules.MaskedKey(a.PartialKey),
                Note = "Only the last five characters are ever shown, the same as Windows Settings.",
                Detail = "SoftwareLicensingProduct.PartialProductKey",
            });

            f.Add(new Finding
            {
                Key = "inventory.firmwarekey",
                Group = WindowsGroup,
                Label = "Key stored in the firmware",
                Value = a.FirmwareKeyPresent switch { true => "Yes", false => "No", _ => "Could not be read" },
                Note = a.FirmwareKeyPresent == true
                    ? "The maker stored a Windows key in this computer's firmware, so a clean install of the same edition activates by itself."
                    : null,
                // Only that there is one is read. Writing the key itself into a
                // report that might get emailed would be silly.
                Detail = "Presence of SoftwareLicensingService.OA3xOriginalProductKeyDescription only. The key itself is never read.",
            });
        }

        // The computer name and signed-in user are added only when known, and no placeholder
        // finding is added for them.
        if (w.ComputerName != null)
            f.Add(new Finding { Key = "inventory.computername", Group = WindowsGroup, Label = "Computer name", Value = w.ComputerName });
        if (w.UserName != null)
            f.Add(new Finding { Key = "inventory.user", Group = WindowsGroup, Label = "Signed in", Value = w.UserName });
    }

    // ---------------------------------------------------------------- programs

    private static void AddPrograms(InventoryReport r, List<Finding> f)
    {
        // One list rather than one finding per program: nobody scrolls through
        // a page of software names, but everyone copies them.
        var detail = new StringBuilder();
        // A line break goes before every entry except the first, so the list never starts with a
        // blank line. Version, publisher and install date are appended only when present.
        foreach (var p in r.Programs)
        {
            if (detail.Length > 0) detail.AppendLine();
            detail.Append(p.Name);
            if (p.Version != null) detail.Append($" {p.Version}");
            if (p.Publisher != null) detail.Append($" ({p.Publisher})");
            if (p.InstallDate is { } d) detail.Append($", installed {Date(d)}");
        }

        f.Add(new Finding
        {
            Key = "inventory.programs",
            Group = ProgramsGroup,
            Label = "Installed programs",
            Value = r.Programs.Count.ToString(CultureInfo.InvariantCulture),
            Note = "The full list, with versions, publishers and sizes, is in the export.",
            Detail = detail.Length == 0 ? "None found in the uninstall list." : detail.ToString(),
        });

        // Store apps are listed only when a count was read, and the count is shown as approximate.
        if (r.StoreApps is { } apps)
            f.Add(new Finding
            {
                Key = "inventory.storeapps",
                Group = ProgramsGroup,
                Label = "Store apps",
                Value = "About " + apps.ToString(CultureInfo.InvariantCulture),
                Detail = "Packaged apps registered for the signed-in person, not counting parts of Windows, frameworks or language packs.",
            });
    }

    // ---------------------------------------------------------------- drivers

    private static void AddDrivers(InventoryReport r, List<Finding> f, DateTime now)
    {
        // Oldest first, so the capped list below shows the oldest drivers.
        var old = r.Drivers
            .Where(d => InventoryRules.IsOldDriver(d, now))
            .OrderBy(d => d.Date)
            .ToList();
        // Counts only drivers explicitly marked unsigned. Drivers with an unknown signing state
        // are not included.
        int unsigned = r.Drivers.Count(d => d.IsSigned == false);

        f.Add(new Finding
        {
            Key = "inventory.drivers",
            Group = DriversGroup,
            Label = DriversGroup,
            // Whole installations have several hundred signed drivers and the
            // count alone does not mean anything; ones from other makers over
            // five years old is the number worth a look.
            Value = r.Drivers.Count.ToString(CultureInfo.InvariantCulture) +
                    (old.Count > 0 ? $", {old.Count.ToString(CultureInfo.InvariantCulture)} from other makers over {InventoryRules.OldDriverYears} years old" : ""),
            Note = old.Count > 0 ? "An old driver is not a problem by itself. It only matters if that device misbehaves, and then its maker's website is the place to look." : null,
            Detail = $"Win32_PnPSignedDriver rows with driver details. Not signed: {unsigned.ToString(CultureInfo.InvariantCulture)}. " +
                     "Windows' own in-box drivers are dated 2006-06-21 on purpose and are not counted as old.",
        });

        // At most OldDriversListed drivers get their own finding, and the rest appear only in the
        // count above. Date!.Value requires every driver kept in old to carry a date, because one
        // without a date would throw here.
        foreach (var d in old.Take(OldDriversListed))
            f.Add(new Finding
            {
                Group = DriversGroup,
                Label = MemoryDevicesAdvisor.DeviceLabel(d.Device, "Device"),
                Value = "Dated " + Date(d.Date!.Value),
                Severity = FindingSeverity.Info,
                // The technical details are still there for anyone who wants them,
                // they just do not lead.
                Detail = $"{d.Provider ?? "Unknown provider"} {d.Version}, {d.InfName ?? "no INF"}, class {d.DeviceClass ?? "unknown"}, signer {d.Signer ?? "none"}",
            });
    }

    // ---------------------------------------------------------------- devices

    private static void AddDevices(InventoryReport r, List<Finding> f)
    {
        // A failed query has to read as a failed query and not as a clean
        // bill of health.
        if (!r.DevicesReadable)
        {
            // Return straight away so the "All working" branch cannot run after a failed query.
            f.Add(new Finding { Key = "inventory.devices", Group = DevicesGroup, Label = DevicesGroup, Value = "Could not be read" });
            return;
        }

        // Only the codes worth reporting are shown.
        var problems = r.ProblemDevices.Where(p => DeviceProblemCodes.IsReported(p.Code)).ToList();

        // Codes that DeviceProblemCodes does not report are dropped first, so a device with only
        // such a code still counts as working here.
        if (problems.Count == 0)
        {
            f.Add(new Finding { Key = "inventory.devices", Group = DevicesGroup, Label = DevicesGroup, Value = "All working", Severity = FindingSeverity.Good });
            return;
        }

        // Each reported device gets one finding, keyed by its position in the filtered list
        // starting at 1. Its short text, severity and explanation all come from one Describe call.
        for (int i = 0; i < problems.Count; i++)
        {
            PnpProblem p = problems[i];
            DeviceProblemText text = DeviceProblemCodes.Describe(p.Code);
            f.Add(new Finding
            {
                Key = $"inventory.device.{i + 1}",
                Group = DevicesGroup,
                Label = MemoryDevicesAdvisor.DeviceLabel(p.Name, "System device"),
                Value = text.Short,
                Severity = text.Severity,
                Note = text.Explanation,
                Detail = $"{p.Name}{Environment.NewLine}Class: {p.PnpClass ?? "unknown"}{Environment.NewLine}Device Manager code {p.Code.ToString(CultureInfo.InvariantCulture)}{Environment.NewLine}{p.DeviceId}",
            });
        }
    }
}
