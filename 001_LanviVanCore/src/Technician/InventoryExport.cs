using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Technician;

//---------------------------------------------------------------------------
/// <summary>
/// Options controlling an inventory export.
/// </summary>
//---------------------------------------------------------------------------
public sealed record InventoryExportOptions(
    bool RedactUserName = false,
    bool RedactComputerName = false)
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// Default options — no redaction.
    /// </summary>
    //---------------------------------------------------------------------------
    public static InventoryExportOptions None { get; } = new();
}

//---------------------------------------------------------------------------
/// <summary>
/// Result of an inventory export.
/// </summary>
//---------------------------------------------------------------------------
public sealed record InventoryExportResult(
    string Folder,
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Errors)
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// True if the export wrote at least one file without errors.
    /// </summary>
    //---------------------------------------------------------------------------
    public bool Succeeded => Errors.Count == 0 && Files.Count > 0;
}

/// <summary>
/// Saves an inventory for a ticket: the whole report as JSON for tools, and the same findings the page shows as
/// plain text for a person. Each save goes into a folder of its own, so nothing earlier is overwritten.
/// </summary>
public static class InventoryExport
{
    /// <summary>Where saves go when the technician names no folder: the reports kept for this PC.</summary>
    public static string DefaultFolder => Path.Combine(LogPaths.Reports, "Inventory");

    /// <summary>Writes <paramref name="report"/> into a new dated folder under <paramref name="targetFolder"/>.</summary>
    public static InventoryExportResult Write(InventoryReport report, InventoryExportOptions options, ActionLogger logger,
        string? targetFolder = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(options);
        string folder = Path.Combine(targetFolder ?? DefaultFolder,
            "inventory-" + report.CollectedLocal.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        InventoryReport shown = Redact(report, options);
        var files = new List<string>();
        var errors = new List<string>();

        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new InventoryExportResult(folder, files, new[] { "The folder could not be made: " + ex.Message });
        }

        Save(Path.Combine(folder, "inventory.json"),
            JsonSerializer.Serialize(shown, new JsonSerializerOptions { WriteIndented = true }), files, errors);
        Save(Path.Combine(folder, "inventory.txt"), Text(shown), files, errors);

        logger.Action("Saved the system inventory", "system-inventory", folder,
            $"{files.Count} file(s); {InventoryExportWording.LeftOut(options)}", errors.Count == 0 ? 0 : 1);
        return new InventoryExportResult(folder, files, errors);
    }

    /// <summary>The report with the names the technician chose to leave out taken away.</summary>
    internal static InventoryReport Redact(InventoryReport report, InventoryExportOptions options)
        => report with
        {
            Windows = report.Windows with
            {
                UserName = options.RedactUserName ? null : report.Windows.UserName,
                ComputerName = options.RedactComputerName ? null : report.Windows.ComputerName,
            },
        };

    /// <summary>The findings the page shows, as lines a person can read in any text editor.</summary>
    internal static string Text(InventoryReport report)
    {
        var text = new StringBuilder();
        text.AppendLine(InventoryAdvisor.Summarise(report, DateTime.Now));
        string? group = null;
        foreach (var finding in InventoryAdvisor.Build(report, DateTime.Now))
        {
            if (finding.Group != group)
            {
                group = finding.Group;
                text.AppendLine().AppendLine(group ?? "General");
            }

            text.AppendLine($"  {finding.Label}: {finding.Value}");
            if (!string.IsNullOrWhiteSpace(finding.Detail))
            {
                foreach (string line in finding.Detail.Split('\n'))
                {
                    text.AppendLine("      " + line.TrimEnd('\r'));
                }
            }
        }

        return text.ToString();
    }

    private static void Save(string path, string content, List<string> files, List<string> errors)
    {
        try
        {
            File.WriteAllText(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            files.Add(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            errors.Add(Path.GetFileName(path) + " could not be written: " + ex.Message);
        }
    }
}
