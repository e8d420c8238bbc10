/*
 * Gathers what Windows knows about the machine's batteries. It reads power capabilities through
 * powrprof, per-battery wear and static data through WMI, and the current charge. It then runs
 * powercfg for a battery report and, only when Modern Standby is in use and the process is
 * elevated, a sleep study, handing the XML to BatteryReportRules for parsing. ReadAsync drives the
 * sequence, while RunReportAsync owns each temporary report file from creation to deletion and
 * turns every failure into a readable problem message.
 */
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using LanviVan.Core.Hardware;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Technician;

/// <summary>
/// The battery module's access to Windows.  The pure half is <see cref="BatteryReportRules"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class BatteryProbe
{
    private const string WmiNamespace = @"root\wmi";

    /// <summary>Reads the machine's power system state — cheap, no subprocess.</summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetPwrCapabilities(byte[] capabilities);

    /// <summary>
    /// Buffers shorter than 32 bytes give null because index 31 is the highest byte read; any
    /// nonzero byte counts as true, so a byte 30 holding 1 sets BatteriesPresent.
    /// </summary>
    internal static PowerCapabilities? ParseCapabilities(byte[] caps)
    {
        return caps.Length < 32
            ? null
            : new PowerCapabilities(
                BatteriesPresent: caps[30] != 0,
                BatteriesAreShortTerm: caps[31] != 0,
                ModernStandby: caps[20] != 0);
    }

    public static PowerCapabilities? ReadCapabilities()
    {
        try
        {
            // The SYSTEM_POWER_CAPABILITIES structure is 76 bytes on Windows.
            byte[] caps = new byte[76];
            // A false return from the native call gives null instead of parsing a buffer that was
            // never filled.
            return GetPwrCapabilities(caps) ? ParseCapabilities(caps) : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing DLL or entry point is absorbed, so callers can treat capabilities as
            // optional; other exceptions propagate.
            return null;
        }
    }

    // ---------- reports -------------------------------------------------

    internal static string PowerCfgPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");

    /// <summary>
    /// Each piece that cannot be had comes back as null beside a problem sentence, so the caller
    /// can explain gaps; progress runs 10, 30, 65.
    /// </summary>
    public static async Task<BatteryFacts> ReadAsync(ActionLogger logger, string moduleId,
        Action<string, double>? progress, CancellationToken ct)
    {
        progress?.Invoke("Reading the battery", 10);

        PowerCapabilities? caps = ReadCapabilities();
        // Static rows are keyed case-insensitively by InstanceName; rows without one are dropped,
        // and duplicate names keep their first row.
        IReadOnlyList<Hardware.BatteryWear> wear = HardwareProbe.ReadBatteries(logger, moduleId);

        // BatteryStaticData carries the chemistry and the maker.
        Dictionary<string, ManagementBaseObject> extra = CimQuery
            .Query("SELECT InstanceName, Chemistry, ManufactureName FROM BatteryStaticData",
                logger, moduleId, WmiNamespace)
            .Where(r => CimQuery.GetString(r, "InstanceName") is not null)
            .GroupBy(r => CimQuery.GetString(r, "InstanceName")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(),
                StringComparer.OrdinalIgnoreCase);

        var batteries = wear.Select(w =>
        {
            // A battery with no matching static row gets a null maker and a chemistry worked out
            // from a null code.
            extra.TryGetValue(w.Name, out ManagementBaseObject? e);
            return new BatteryDetails(w.Name,
                e is null ? null : CimQuery.GetString(e, "ManufactureName"),
                BatteryReportRules.ChemistryFromCode(
                    e is null ? null : CimQuery.GetInt64(e, "Chemistry")),
                w.DesignCapacity, w.FullChargeCapacity, w.CycleCount);
        }).ToList();

        ManagementBaseObject? chargeRow = CimQuery
            .QueryFirst("SELECT EstimatedChargeRemaining FROM Win32_Battery", logger, moduleId, @"root\cimv2");
        // The charge stays null when Win32_Battery returns no row.
        int? charge = chargeRow is null ? null : CimQuery.GetInt32(chargeRow, "EstimatedChargeRemaining");

        // Cancellation is checked before each powercfg run, since those are the slow steps.
        ct.ThrowIfCancellationRequested();
        progress?.Invoke("Asking Windows for the battery report", 30);
        (string? report, string? reportProblem) =
            await RunReportAsync("/batteryreport", logger, moduleId, ct).ConfigureAwait(false);

        BatteryReportData? reportData = report is null ? null : BatteryReportRules.ParseBatteryReport(report);
        // This separates a report that ran but did not parse from one that never ran, replacing
        // any earlier problem.
        if (report is not null && reportData is null)
        {
            // powercfg ran and wrote a report, but the report cannot be read.
            reportProblem = "Windows' battery report could not be read.";
        }

        // Either source is enough; unreadable capabilities or report count as not Modern Standby.
        bool modernStandby = caps?.ModernStandby == true || reportData?.ConnectedStandby == true;
        SleepDrain? drain = null;
        string? drainProblem = null;

        if (!modernStandby)
        {
            drainProblem = "This computer uses ordinary sleep, not Modern Standby, so there is no sleep study to read.";
        }
        else if (!ElevationService.IsElevated())
        {
            drainProblem = "The sleep study needs administrator rights.";
        }
        else
        {
            ct.ThrowIfCancellationRequested();
            progress?.Invoke("Asking Windows for the sleep study", 65);
            (string? xml, string? studyProblem) = await RunReportAsync("/sleepstudy", logger, moduleId, ct).ConfigureAwait(false);
            drain = xml is null ? null : BatteryReportRules.ParseSleepStudy(xml);
            // A parsed study clears the problem; otherwise powercfg's own problem wins, and the
            // generic no-sessions sentence covers XML that parsed to nothing.
            drainProblem = drain is not null ? null : studyProblem ?? "The sleep study has no standby sessions on battery to add up yet.";
        }

        return new BatteryFacts
        {
            Batteries = batteries,
            Report = reportData,
            ReportProblem = reportProblem,
            ModernStandby = modernStandby,
            Sleep = drain,
            SleepProblem = drainProblem,
            ChargePercent = charge,
        };
    }

    private static async Task<(string? Text, string? Problem)> RunReportAsync(string report,
        ActionLogger logger, string moduleId, CancellationToken ct)
    {
        // The tool is looked for only in the system folder.
        if (!File.Exists(PowerCfgPath))
        {
            return (null, "powercfg is not on this computer.");
        }

        // The file name comes from the switch without its slash, so "/batteryreport" gives
        // "batteryreport".
        string path = TempFiles.Default.NewPath(report.TrimStart('/'), ".xml");
        try
        {
            // Both reports write their data into the file as XML.
            string arguments = $"{report} /output \"{path}\" /xml";
            ProcessResult result = await ProcessRunner
                .RunAsync(PowerCfgPath, arguments, logger, moduleId,
                    timeout: TimeSpan.FromMinutes(2), cancellationToken: ct)
                .ConfigureAwait(false);

            // Success with no output file is still a failure, reported with the exit code.
            if (!result.Succeeded || !File.Exists(path))
            {
                return (null, $"Windows could not make its {(report == "/sleepstudy" ? "sleep study" : "battery report")} (powercfg exit code {result.ExitCode}).");
            }

            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader reader = new(stream);
            // FileShare.ReadWrite lets the read succeed even if another handle on the file is
            // still open.
            string text = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
            return (text, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are turned into a problem; anything else propagates after
            // the finally block.
            logger.Debug($"Could not read the {report} output: {ex.Message}", moduleId);
            return (null, "Windows' report could not be read.");
        }
        finally
        {
            // Nothing else wants to find the report lying around afterwards.
            bool existed = File.Exists(path);
            TempFiles.Default.Delete(path);

            // Existence is checked again after deletion, so a warning means the file really
            // survived, and the debug line only logs files that were there to delete.
            if (File.Exists(path))
            {
                // The deletion can fail while something still has the file open;
                // the temporary root is swept again when Brightfix closes.
                logger.Warning($"Could not delete the temporary report {path}", moduleId,
                    "It is tried again when Brightfix closes.");
            }
            else if (existed)
            {
                logger.Debug($"Deleted the temporary report {path}", moduleId);
            }
        }
    }
}
