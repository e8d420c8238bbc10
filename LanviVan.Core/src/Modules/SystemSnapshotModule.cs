/*
 * Gathers a read-only description of the machine as grouped Finding records plus plain-text
 * warnings. It covers Windows and uptime, processor, memory and memory sticks, display adapters,
 * disks and volumes, firmware, activation and battery. AnalyzeAsync calls the private Add helpers
 * in a fixed order, and each appends to the same shared findings and warnings lists, with progress
 * reports and cancellation checks between most stages. Most data comes from CimQuery WMI queries,
 * with registry reads and a powercfg battery report filling in figures WMI lacks. ExecuteAsync and
 * UndoAsync change nothing: one echoes the analysis summary and the other refuses.
 */
using System.Runtime.Versioning;
using System.Xml.Linq;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Hardware;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.Modules;

/// <summary>
/// Takes a picture of the computer. Purely a reader.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SystemSnapshotModule : IToolModule
{
    /// <summary>
    /// Passed as the source tag to every CimQuery call and log line in the instance helpers; the
    /// static ReadDisplayDriverMemory writes the same text as a literal, so renaming one without
    /// the other splits the log entries.
    /// </summary>
    public string Id => "system-snapshot";
    public string Name => "System Snapshot";
    public ToolCategory Category => ToolCategory.Snapshot;

    public string Description =>
        "Takes a picture of what is in this computer and how it is set up. Changes nothing.";

    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => true;
    /// <summary>
    /// Matches UndoAsync, which returns a blocked result instead of undoing anything.
    /// </summary>
    public bool SupportsUndo => false;

    /// <summary>
    /// No availability conditions are checked here; the class attribute already limits it to
    /// Windows.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    /// <summary>
    /// Each helper adds its own findings and warnings and handles its own query failures. The token
    /// is checked between stages and handed into the battery step, which is the only one that can
    /// wait on an outside process.
    /// </summary>
    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var findings = new List<Finding>();
        var warnings = new List<string>();

        context.Report(Id, "Reading Windows information");
        // Runs first because it adds the "Windows version" finding that the summary at the end
        // looks up by label.
        AddOperatingSystem(findings, warnings, context.Logger);

        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Reading processor and memory", 25);
        AddProcessor(findings, context.Logger);
        AddMemory(findings, context.Logger);

        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Reading graphics", 45);
        AddGraphics(findings, context.Logger);

        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Reading disks", 60);
        AddStorage(findings, warnings, context.Logger);

        cancellationToken.ThrowIfCancellationRequested();
        context.Report(Id, "Reading firmware and activation", 80);
        AddFirmware(findings, context.Logger);
        AddActivation(findings, context.Logger);

        // No explicit cancellation check precedes this stage; AddBatteryAsync receives the token
        // and rethrows cancellation from the powercfg run.
        context.Report(Id, "Checking battery", 90);
        await AddBatteryAsync(findings, warnings, context.Logger, cancellationToken).ConfigureAwait(false);

        context.Report(Id, "Done", 100);

        // Example: a Value of "Windows 11 Pro (64-bit)" with 18 findings gives "Windows 11 Pro
        // (64-bit). Collected 18 details about this computer."; "Windows" is used only when no
        // finding has that label.
        var edition = findings.FirstOrDefault(f => f.Label == "Windows version")?.Value ?? "Windows";
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = $"{edition}. Collected {findings.Count} details about this computer.",
            Findings = findings,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Reuses the analysis summary and reports zero changes; the await of a completed task only
    /// lets the method keep its async signature.
    /// </summary>
    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // A snapshot never changes anything, so executing it just reports what was seen.
        await Task.CompletedTask;
        return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = analysis.Summary, ChangesApplied = 0 };
    }

    /// <summary>
    /// Returns a blocked result rather than a failure, since there is never anything to roll back.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionResult.Blocked(Id, "System Snapshot never changes anything, so there is nothing to undo."));

    private void AddOperatingSystem(List<Finding> findings, List<string> warnings, ActionLogger logger)
    {
        // QueryFirst may return null, so every later read from os is guarded and falls back to
        // "Unknown" or "?".
        var os = CimQuery.QueryFirst("SELECT * FROM Win32_OperatingSystem", logger, Id);
        var caption = (os is null ? null : CimQuery.GetString(os, "Caption")) ?? "Unknown";
        var build = (os is null ? null : CimQuery.GetString(os, "BuildNumber")) ?? "?";
        var architecture = (os is null ? null : CimQuery.GetString(os, "OSArchitecture")) ?? "?";

        string? displayVersion = null;
        string? updateRevision = null;
        // Registry reads add the display version and update revision that WMI does not give; a
        // failure is only logged at debug level and the WMI build number is used alone.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            displayVersion = key?.GetValue("DisplayVersion") as string;
            // UBR is read as an int; any other value type leaves the revision null.
            updateRevision = (key?.GetValue("UBR") as int?)?.ToString();
        }
        catch (Exception ex)
        {
            logger.Debug($"Could not read the Windows version details: {ex.Message}", Id);
        }

        // Example: build "22631" with revision 3007 gives "22631.3007", and a display version
        // "23H2" makes the detail "23H2, build 22631.3007".
        var fullBuild = updateRevision is null ? build : $"{build}.{updateRevision}";
        var release = displayVersion is null ? $"build {fullBuild}" : $"{displayVersion}, build {fullBuild}";

        findings.Add(new Finding { Group = "Windows", Label = "Windows version", Value = $"{caption} ({architecture})", Detail = release });
        findings.Add(new Finding { Group = "Windows", Label = "Build", Value = fullBuild });
        findings.Add(new Finding { Group = "Windows", Label = "Edition ID", Value = ElevationService.GetEditionName() });
        findings.Add(new Finding { Group = "Windows", Label = "Computer name", Value = Environment.MachineName });

        // Age uses 365.25-day years with one decimal: 730.5 days shows as "2.0 years ago".
        var installDate = os is null ? null : CimQuery.GetDateTime(os, "InstallDate");
        if (installDate is DateTime installed)
        {
            var age = DateTime.Now - installed;
            findings.Add(new Finding
            {
                Group = "Windows",
                Label = "Windows installed",
                Value = $"{installed:d} ({age.TotalDays / 365.25:N1} years ago)",
            });
        }

        var lastBoot = os is null ? null : CimQuery.GetDateTime(os, "LastBootUpTime");
        if (lastBoot is DateTime boot)
        {
            var uptime = DateTime.Now - boot;
            // Uptime of 14 days or more becomes a Warning with restart advice; below that it stays
            // Info.
            var stale = uptime.TotalDays >= 14;
            findings.Add(new Finding
            {
                Group = "Windows",
                Label = "Time since last restart",
                Value = uptime.TotalDays >= 1
                    ? $"{Words.Count((int)uptime.TotalDays, "day", "days")}, {Words.Count(uptime.Hours, "hour", "hours")}"
                    : $"{Words.Count((int)uptime.TotalHours, "hour", "hours")}, {Words.Count(uptime.Minutes, "minute", "minutes")}",
                Severity = stale ? FindingSeverity.Warning : FindingSeverity.Info,
                Detail = stale ? "A restart every week or two clears up a lot of small problems." : null,
            });
        }
        else
        {
            // A missing restart time produces a warning line instead of a finding.
            warnings.Add("Could not read the last restart time.");
        }
    }

    private void AddProcessor(List<Finding> findings, ActionLogger logger)
    {
        // One finding is added per processor row, so a machine reporting two sockets gets two
        // entries.
        var processors = CimQuery.Query("SELECT * FROM Win32_Processor", logger, Id);
        if (processors.Count == 0)
        {
            findings.Add(new Finding { Group = "Processor", Label = "Processor", Value = "Could not be read" });
            return;
        }

        foreach (var processor in processors)
        {
            var name = CimQuery.GetString(processor, "Name") ?? "Unknown processor";
            var cores = CimQuery.GetInt32(processor, "NumberOfCores");
            var threads = CimQuery.GetInt32(processor, "NumberOfLogicalProcessors");
            // MaxClockSpeed is divided by 1000 and shown with two decimals, so 3400 becomes "3.40"
            // GHz; missing counts or clock show as "?".
            var clock = CimQuery.GetInt32(processor, "MaxClockSpeed");

            findings.Add(new Finding
            {
                Group = "Processor",
                Label = "Processor",
                Value = name,
                Detail = $"{cores?.ToString() ?? "?"} cores, {threads?.ToString() ?? "?"} threads, {(clock is null ? "?" : ((int)clock / 1000.0).ToString("N2"))} GHz base",
            });
        }
    }

    private void AddMemory(List<Finding> findings, ActionLogger logger)
    {
        // Total memory comes from the computer system class in bytes, while free memory comes from
        // the operating system class in kilobytes.
        var system = CimQuery.QueryFirst("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", logger, Id);
        var total = system is null ? null : CimQuery.GetInt64(system, "TotalPhysicalMemory");

        var os = CimQuery.QueryFirst(
            "SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem",
            logger,
            Id);
        // These two are reported in kilobytes.
        var free = os is null ? null : CimQuery.GetInt64(os, "FreePhysicalMemory");

        if (total is { } installed)
        {
            // Anything under 8 GiB installed is a Warning with an explanatory detail; otherwise it
            // is marked Good.
            var severity = installed < 8 * DiskSpace.GiB ? FindingSeverity.Warning : FindingSeverity.Good;
            findings.Add(new Finding
            {
                Group = "Memory",
                Label = "Installed memory",
                Value = ByteSize.Format(installed),
                Severity = severity,
                Detail = severity == FindingSeverity.Warning ? "8 GB or more makes a noticeable difference on Windows 11." : null,
            });
        }

        if (free is { } freeKilobytes)
        {
            // Kilobytes are converted to bytes before comparing with the byte total. Example:
            // 2,000,000 KB free of 16 GiB is 2,048,000,000 bytes, about 11.9%, shown as "12%" and
            // Info; under 10% is a Warning.
            var freeBytes = freeKilobytes * 1024;
            // When the total is missing or zero the percentage is taken as 0, which then falls
            // into the Warning branch.
            var percent = total is > 0 ? freeBytes * 100.0 / total.Value : 0;
            findings.Add(new Finding
            {
                Group = "Memory",
                Label = "Memory free right now",
                Value = $"{ByteSize.Format(freeBytes)} ({percent:N0}%)",
                Severity = percent < 10 ? FindingSeverity.Warning : FindingSeverity.Info,
            });
        }

        // Each memory module row is projected into a DimmInfo with nullable fields, so a missing
        // property stays null rather than failing the projection.
        var sticks = CimQuery.Query(
                "SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, PartNumber, Manufacturer, DeviceLocator, BankLabel FROM Win32_PhysicalMemory",
                logger,
                Id)
            .Select(s => new DimmInfo(
                CimQuery.GetString(s, "BankLabel"),
                CimQuery.GetString(s, "DeviceLocator"),
                CimQuery.GetInt64(s, "Capacity"),
                CimQuery.GetInt32(s, "Speed"),
                CimQuery.GetInt32(s, "ConfiguredClockSpeed"),
                CimQuery.GetInt32(s, "SMBIOSMemoryType"),
                CimQuery.GetString(s, "PartNumber"),
                CimQuery.GetString(s, "Manufacturer")))
            .ToList();

        // The sticks finding is only added when at least one module was reported.
        if (sticks.Count > 0)
        {
            var (value, detail) = DescribeSticks(sticks);
            findings.Add(new Finding { Group = "Memory", Label = "Memory sticks", Value = value, Detail = detail });
        }
    }

    /// <summary>The installed sticks summarised, including the real clock when known.</summary>
    internal static (string Value, string? Detail) DescribeSticks(IReadOnlyList<DimmInfo> sticks)
    {
        // Clocks are computed once per stick and kept in the same order, so the index i in the
        // next projection picks the matching stick's clock.
        var clocks = sticks.Select(s => MemorySpeed.Normalise(s.Speed, s.ConfiguredClockSpeed, s.SmbiosMemoryType)).ToList();

        var lines = sticks.Select((s, i) =>
        {
            var label = s.DeviceLocator ?? "slot";
            // The bank label, when present, is prefixed to the slot name, and "slot" stands in for
            // a missing device locator.
            var name = string.IsNullOrWhiteSpace(s.BankLabel) ? label : $"{s.BankLabel} {label}";
            var clock = clocks[i];

            var extras = new List<string>();
            // The standard speed is mentioned only when it is known and differs from the actual
            // running speed.
            if (clock.MaxMts is { } standard && standard != clock.ActualMts)
            {
                extras.Add($"standard {MemorySpeed.Mts(standard)}");
            }

            // A rating is added only when MemorySpeed can derive one from the part number.
            if (MemorySpeed.DecodePartNumber(s.PartNumber) is { } rated)
            {
                extras.Add($"appears rated for {MemorySpeed.Mts(rated.Mts)}");
            }

            // Resulting line shape: "BANK 0 DIMM1: <size> at <speed> (standard <speed>, appears
            // rated for <speed>)", with "?" for an unknown capacity and the parenthesis dropped
            // when there are no extras.
            return $"{name}: {(s.CapacityBytes is null ? "?" : ByteSize.Format(s.CapacityBytes.Value))}"
                + (clock.ActualMts is int actual ? $" at {MemorySpeed.Mts(actual)}" : "")
                + (extras.Count > 0 ? $" ({string.Join(", ", extras)})" : "");
        });

        // Sticks with no known running speed are left out; the summary shows the lowest known
        // speed, so sticks at 3200 and 2666 give "2 installed, running at" the 2666 figure.
        var running = clocks.Where(c => c.ActualMts is not null).Select(c => c.ActualMts!.Value).ToList();
        var summary = $"{sticks.Count} installed" + (running.Count > 0 ? $", running at {MemorySpeed.Mts(running.Min())}" : "");
        // The per-stick lines are produced lazily and only enumerated here by string.Join.
        return (summary, string.Join(Environment.NewLine, lines));
    }

    private void AddGraphics(List<Finding> findings, ActionLogger logger)
    {
        var controllers = CimQuery.Query(
            "SELECT Name, DriverVersion, DriverDate, AdapterRAM FROM Win32_VideoController",
            logger,
            Id);

        // Win32_VideoController.AdapterRAM is a 32-bit field, so on anything with 4 GB or
        // more of graphics memory it wraps around and reports a small number. The real
        // figure lives in the driver's registry settings, keyed by the adapter's name.
        var driverMemory = ReadDisplayDriverMemory(logger);

        // One finding per controller row; names are matched against the registry dictionary, which
        // ignores case.
        foreach (var controller in controllers)
        {
            var name = CimQuery.GetString(controller, "Name") ?? "Unknown display adapter";
            var driverVersion = CimQuery.GetString(controller, "DriverVersion");
            var driverDate = CimQuery.GetDateTime(controller, "DriverDate");

            // Trust the driver's own figure over the WMI one whenever the driver reports it.
            driverMemory.TryGetValue(name, out var accurateRam);
            // A missing registry entry leaves accurateRam at 0. The WMI value is then used only
            // when strictly between 0 and uint.MaxValue, otherwise memory is omitted.
            var ram = accurateRam > 0
                ? (long?)accurateRam
                : CimQuery.GetInt64(controller, "AdapterRAM") is { } reported && reported is > 0 and < uint.MaxValue
                    ? reported
                    : null;

            var detail = $"Driver {driverVersion ?? "unknown"}"
                + (driverDate is DateTime d ? $", dated {d:d}" : "")
                + (ram is null or 0 ? "" : $", {ByteSize.Format(ram.Value)} memory");

            // A video driver over two years old is worth a mention.
            var stale = name.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("Remote Display", StringComparison.OrdinalIgnoreCase)
                ? false
                : driverDate is DateTime dd && (DateTime.Now - dd).TotalDays > 730;

            // Adapters named Virtual or Remote Display are never flagged. Others become a Warning
            // only when a driver date exists and is more than 730 days old.
            findings.Add(new Finding
            {
                Group = "Graphics",
                Label = "Display adapter",
                Value = name,
                Detail = detail,
                Severity = stale ? FindingSeverity.Warning : FindingSeverity.Info,
            });
        }

        // Checked after the loop so an empty query still yields a placeholder adapter finding.
        if (controllers.Count == 0)
        {
            findings.Add(new Finding { Group = "Graphics", Label = "Display adapter", Value = "Could not be read" });
        }
    }

    /// <summary>
    /// Reads each display driver's own record of its memory from the registry, keyed by
    /// the adapter's name.
    /// </summary>
    /// <remarks>
    /// Win32_VideoController.AdapterRAM simply wraps around above 4 GB. Read-only.
    /// </remarks>
    internal static Dictionary<string, long> ReadDisplayDriverMemory(ActionLogger logger)
    {
        // Keys ignore case, matching the lookup by WMI adapter name; any registry failure returns
        // whatever was gathered so far instead of throwing.
        var memoryByAdapter = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var classes = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // A missing class key simply yields an empty dictionary.
            if (classes is null) return memoryByAdapter;

            foreach (var sub in classes.GetSubKeyNames())
            {
                // Only subkeys whose names are exactly four digits are read; every other subkey
                // name is skipped.
                if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
                using var key = classes.OpenSubKey(sub);
                if (key is null) continue;

                // The driver description is the key, so a later subkey with the same description
                // overwrites an earlier one.
                var name = key.GetValue("DriverDesc") as string;
                if (string.IsNullOrWhiteSpace(name)) continue;

                // Not every driver writes this.
                long? bytes = key.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long l when l > 0 => l,
                    int i when i > 0 => i,
                    byte[] b when b.Length == 8 => BitConverter.ToInt64(b, 0),
                    _ => null,
                };

                // The switch above accepts a positive QWORD, a positive DWORD, or an 8-byte binary
                // value converted with BitConverter in host byte order; any other shape is null
                // and nothing is stored.
                if (bytes is > 0) memoryByAdapter[name] = bytes.Value;
            }
        }
        catch (Exception ex)
        {
            // Uses the literal tag because this static method has no Id to read.
            logger.Debug($"Could not read display driver memory: {ex.Message}", "system-snapshot");
        }

        return memoryByAdapter;
    }

    private void AddStorage(List<Finding> findings, List<string> warnings, ActionLogger logger)
    {
        // Physical disks come from the Storage WMI namespace rather than the default one.
        var disks = CimQuery.Query(
            "SELECT FriendlyName, MediaType, BusType, Size, SerialNumber FROM MSFT_PhysicalDisk",
            logger,
            Id,
            @"root\Microsoft\Windows\Storage");

        if (disks.Count == 0)
        {
            // No disk rows add a warning, but volume reading below still proceeds.
            warnings.Add("Could not read physical disk details on this version of Windows.");
        }

        foreach (var disk in disks)
        {
            var name = CimQuery.GetString(disk, "FriendlyName") ?? "Disk";
            var size = CimQuery.GetInt64(disk, "Size");
            // Media and bus codes are mapped to text here; unmapped media becomes "Unknown type"
            // and an unmapped bus is left out of the value.
            var mediaType = CimQuery.GetInt32(disk, "MediaType") switch
            {
                3 => "Hard drive",
                4 => "Solid state drive",
                5 => "Storage class memory",
                _ => "Unknown type",
            };
            var bus = CimQuery.GetInt32(disk, "BusType") switch
            {
                7 => "USB",
                8 => "RAID",
                11 => "SATA",
                17 => "NVMe",
                _ => null,
            };

            // Example value: "Disk (Solid state drive, NVMe)". Any disk classed as a hard drive is
            // marked as a Warning.
            findings.Add(new Finding
            {
                Group = "Storage",
                Label = "Disk",
                Value = $"{name} ({mediaType}{(bus is null ? "" : $", {bus}")})",
                Detail = size is null ? null : ByteSize.Format(size.Value),
                Severity = mediaType == "Hard drive" ? FindingSeverity.Warning : FindingSeverity.Info,
            });
        }

        // Volumes are filtered by DriveType in the query, so only that drive type appears.
        var volumes = CimQuery.Query(
            "SELECT DeviceID, VolumeName, Size, FreeSpace, FileSystem FROM Win32_LogicalDisk WHERE DriveType = 3",
            logger,
            Id);

        foreach (var volume in volumes)
        {
            var letter = CimQuery.GetString(volume, "DeviceID") ?? "?";
            var size = CimQuery.GetInt64(volume, "Size") ?? 0;
            var free = CimQuery.GetInt64(volume, "FreeSpace") ?? 0;
            var label = CimQuery.GetString(volume, "VolumeName");
            // Volumes with missing or zero size are skipped, which also keeps the percentage from
            // dividing by zero.
            if (size <= 0) continue;
            // Example: 50 GB free of 500 GB gives 10%, shown as "10%".
            var percent = free * 100.0 / size;

            // A nearly-full drive slows Windows down in ways that look like the computer
            // is simply old. The system drive gets the strongest wording.
            var system = DiskSpace.IsSystemDrive(letter);
            // Classification, severity and wording are delegated to DiskSpace, with the
            // system-drive flag passed so that drive is judged separately.
            var level = DiskSpace.Classify(free, size, system);

            findings.Add(new Finding
            {
                Group = "Storage",
                Label = $"Drive {letter}{(string.IsNullOrWhiteSpace(label) ? "" : $" ({label})")}",
                Value = $"{ByteSize.Format(free)} free of {ByteSize.Format(size)} ({percent:N0}%)",
                Severity = DiskSpace.SeverityOf(level),
                Detail = DiskSpace.Explain(level, system),
            });
        }
    }

    private void AddFirmware(List<Finding> findings, ActionLogger logger)
    {
        var bios = CimQuery.QueryFirst(
            "SELECT SMBIOSBIOSVersion, Manufacturer, ReleaseDate FROM Win32_BIOS",
            logger,
            Id);
        // The BIOS finding is added only when the query returns a row; a missing maker or release
        // date is filled or dropped.
        if (bios is not null)
        {
            var version = CimQuery.GetString(bios, "SMBIOSBIOSVersion") ?? "Unknown";
            var maker = CimQuery.GetString(bios, "Manufacturer");
            var released = CimQuery.GetDateTime(bios, "ReleaseDate");
            findings.Add(new Finding
            {
                Group = "Firmware",
                Label = "BIOS version",
                Value = version,
                Detail = $"{maker ?? "Unknown maker"}" + (released is null ? "" : $", released {released:d}"),
            });
        }

        var system = CimQuery.QueryFirst("SELECT Manufacturer, Model FROM Win32_ComputerSystem", logger, Id);
        if (system is not null)
        {
            findings.Add(new Finding
            {
                Group = "Firmware",
                Label = "Computer model",
                Value = $"{CimQuery.GetString(system, "Manufacturer")} {CimQuery.GetString(system, "Model")}".Trim(),
            });
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // 1 gives "On" and Good, 0 gives "Off", and a missing key, missing value or non-int
            // value falls to "Not available". A registry exception adds no Secure Boot finding at
            // all.
            var enabled = key?.GetValue("UEFISecureBootEnabled") as int?;
            findings.Add(new Finding
            {
                Group = "Firmware",
                Label = "Secure Boot",
                Value = enabled switch
                {
                    1 => "On",
                    0 => "Off",
                    _ => "Not available (legacy BIOS mode)",
                },
                Severity = enabled == 1 ? FindingSeverity.Good : FindingSeverity.Info,
            });
        }
        catch (Exception ex)
        {
            logger.Debug($"Could not read Secure Boot state: {ex.Message}", Id);
        }
    }

    private void AddActivation(List<Finding> findings, ActionLogger logger)
    {
        // Only the first licensing row with this application ID that has a partial product key is
        // used.
        var license = CimQuery.QueryFirst(
            "SELECT LicenseStatus, Description FROM SoftwareLicensingProduct " +
            "WHERE ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL",
            logger,
            Id);

        // No matching row gives a "Could not be read" finding instead of a warning.
        if (license is null)
        {
            findings.Add(new Finding { Group = "Windows", Label = "Activation", Value = "Could not be read" });
            return;
        }

        // Status codes 0 to 6 map to text and severity here; a missing or other code is "Unknown"
        // at Info.
        var (status, severity) = CimQuery.GetInt32(license, "LicenseStatus") switch
        {
            0 => ("Not activated", FindingSeverity.Problem),
            1 => ("Activated", FindingSeverity.Good),
            2 => ("In grace period", FindingSeverity.Warning),
            3 => ("In out of tolerance grace period", FindingSeverity.Warning),
            4 => ("Non genuine grace period", FindingSeverity.Problem),
            5 => ("Notification mode, not activated", FindingSeverity.Problem),
            6 => ("Extended grace period", FindingSeverity.Warning),
            _ => ("Unknown", FindingSeverity.Info),
        };

        findings.Add(new Finding
        {
            Group = "Windows",
            Label = "Activation",
            Value = status,
            Severity = severity,
            Detail = CimQuery.GetString(license, "Description"),
        });
    }

    private async Task AddBatteryAsync(List<Finding> findings, List<string> warnings, ActionLogger logger, CancellationToken cancellationToken)
    {
        var batteries = CimQuery.Query(
            "SELECT Name, EstimatedChargeRemaining FROM Win32_Battery",
            logger,
            Id);

        // No battery rows end the step early, so powercfg is never run on machines without one.
        if (batteries.Count == 0)
        {
            findings.Add(new Finding { Group = "Battery", Label = "Battery", Value = "No battery, this is a desktop" });
            return;
        }

        // Only the first battery's charge is reported, even when several are listed.
        var charge = CimQuery.GetInt32(batteries[0], "EstimatedChargeRemaining");
        if (charge is not null)
        {
            findings.Add(new Finding { Group = "Battery", Label = "Charge right now", Value = $"{charge}%" });
        }

        // powercfg gives the real wear figure the WMI battery class does not.
        var reportPath = TempFiles.Default.NewPath("battery", ".xml");
        try
        {
            // powercfg is taken from the system folder and asked for an XML report at the
            // temporary path, with a two-minute limit.
            var powercfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");
            var run = await ProcessRunner.RunAsync(
                    powercfg,
                    $"/batteryreport /output \"{reportPath}\" /xml",
                    logger,
                    Id,
                    timeout: TimeSpan.FromMinutes(2),
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // A failed run or missing file adds the same warning as an exception would; the
            // finally block still deletes the path.
            if (!run.Succeeded || !File.Exists(reportPath))
            {
                warnings.Add("Could not read detailed battery health.");
                return;
            }

            // Elements are matched by local name so namespaces in the report do not matter; each
            // Battery element yields at most one health finding.
            foreach (var battery in XDocument.Load(reportPath).Descendants().Where(e => e.Name.LocalName == "Battery").ToList())
            {
                // Reads a direct child element as a whole number; a missing element or non-numeric
                // text gives null.
                long? Read(string name) => long.TryParse(battery.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value, out var v) ? v : null;

                var design = Read("DesignCapacity");
                var full = Read("FullChargeCapacity");
                var cycles = Read("CycleCount");

                // Both capacities must be positive to compute health.
                if (design is > 0 && full is > 0)
                {
                    var health = full.Value * 100.0 / design.Value;
                    // Example: design 50000 and full 40000 give 80%, which is Good; 39000 gives
                    // 78% and a Warning, and under 60% is a Problem.
                    var severity = health < 60 ? FindingSeverity.Problem : health < 80 ? FindingSeverity.Warning : FindingSeverity.Good;
                    findings.Add(new Finding
                    {
                        Group = "Battery",
                        Label = "Battery health",
                        Value = $"{health:N0}% of original capacity",
                        Severity = severity,
                        Detail = $"Holds {full.Value:N0} mWh, was {design.Value:N0} mWh when new" +
                                 (cycles is > 0 ? $", {cycles} charge cycles" : ""),
                    });
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it rather than a battery warning.
            throw;
        }
        catch (Exception ex)
        {
            logger.Debug($"Battery report failed: {ex.Message}", Id);
            warnings.Add("Could not read detailed battery health.");
        }
        finally
        {
            // The report file is deleted on every path, including early return, failure and
            // cancellation.
            TempFiles.Default.Delete(reportPath);
        }
    }
}
