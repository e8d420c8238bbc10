using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Reads the maker, model, serial number and Windows version of this computer for a job.
/// </summary>
public static class DeviceFacts
{
    /// <summary>
    /// Values a machine reports when the maker never set them. Letting one through would
    /// record a confident wrong serial number on the job.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "To be filled by O.E.M.",
        "To Be Filled By O.E.M",
        "Default string",
        "System Serial Number",
        "Chassis Serial Number",
        "Base Board Serial Number",
        "Not Specified",
        "Not Applicable",
        "None",
        "N/A",
        "NA",
        "Unknown",
        "Invalid",
        "0123456789",
        "123456789",
        "Serial Number",
        "SerialNumber",
        "System Product Name",
        "System manufacturer",
        "System Version",
        "OEM",
        "O.E.M.",
    };

    /// <summary>
    /// Empty when there is nothing worth keeping. Real serials are alphanumeric; a value is
    /// also refused when every character is the same, which no maker writes on purpose.
    /// </summary>
    public static string CleanSerial(string? raw)
    {
        // Placeholders are matched after trimming and ignoring case, so padded values are caught
        // as well.
        var value = (raw ?? string.Empty).Trim();
        if (value.Length == 0 || Placeholders.Contains(value))
        {
            return string.Empty;
        }

        // A single character is let through by this check. "0000" or "XXXX" are refused.
        if (value.Length > 1 && value.All(ch => ch == value[0]))
        {
            return string.Empty;
        }

        // At least one ASCII letter or digit is needed. Punctuation alone, such as "----" or
        // "...", is refused.
        return Regex.IsMatch(value, "[A-Za-z0-9]") ? value : string.Empty;
    }

    /// <summary>
    /// Builds a record from values already read, taking the Windows version, and the model when
    /// none was read, from a snapshot's findings. Kept apart from the WMI read so the matching
    /// can be tested without WMI.
    /// </summary>
    public static JobDevice From(
        string? maker,
        string? model,
        string? serial,
        IEnumerable<Finding> snapshotFindings,
        string osFallback)
    {
        // A null findings list is treated as empty, so the lookups below return nothing rather
        // than throw.
        var findings = snapshotFindings?.ToList() ?? [];
        var windows = findings.FirstOrDefault(f => f.Label == "Windows version")?.Value;

        var device = new JobDevice
        {
            Maker = Clean(maker),
            Model = Clean(model),
            SerialNumber = CleanSerial(serial),
            WindowsVersion = string.IsNullOrWhiteSpace(windows) ? (osFallback ?? string.Empty).Trim() : windows.Trim(),
        };

        // Falls back to the snapshot's model, so a failed read still leaves one.
        if (device.Maker.Length == 0 && device.Model.Length == 0)
        {
            var computerModel = findings.FirstOrDefault(f => f.Label == "Computer model")?.Value;
            if (!string.IsNullOrEmpty(computerModel))
            {
                device.Model = computerModel.Trim();
            }
        }

        return device;
    }

    private static string Clean(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        return Placeholders.Contains(value) || value.Length == 0 ? string.Empty : value;
    }

    /// <param name="snapshotFindings">The overview's findings, used for the model and Windows version. May be null.</param>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static JobDevice Read(IEnumerable<Finding>? snapshotFindings, ActionLogger logger)
    {
        // Either query may return null. Each value then goes to From as null and is handled there.
        const string cimv2 = @"root\cimv2";
        const string op = "jobs";

        var system = CimQuery.QueryFirst(
            "SELECT Manufacturer, Model FROM Win32_ComputerSystem", logger, op, cimv2);
        var bios = CimQuery.QueryFirst(
            "SELECT SerialNumber FROM Win32_BIOS", logger, op, cimv2);

        return From(
            system is null ? null : CimQuery.GetString(system, "Manufacturer"),
            system is null ? null : CimQuery.GetString(system, "Model"),
            bios is null ? null : CimQuery.GetString(bios, "SerialNumber"),
            snapshotFindings ?? [],
            RuntimeInformation.OSDescription);
    }
}
