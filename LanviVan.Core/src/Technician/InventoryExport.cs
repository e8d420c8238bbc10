using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Reporting;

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
/// Saves an inventory for a ticket: the whole report as JSON for tools, the same findings the page shows as
/// plain text and as a web page for a person, and the installed programs and drivers as CSV files. Each save
/// goes into a folder of its own, so nothing earlier is overwritten.
/// </summary>
public static class InventoryExport
{
    /// <summary>Where saves go when the technician names no folder: the reports kept for this PC.</summary>
    public static string DefaultFolder => Path.Combine(LogPaths.Reports, "Inventory");

    /// <summary>Writes <paramref name="report"/> into a new folder under <paramref name="targetFolder"/>, dated when it is saved.</summary>
    public static InventoryExportResult Write(InventoryReport report, InventoryExportOptions options, ActionLogger logger,
        string? targetFolder = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(options);
        string folder = Path.Combine(targetFolder ?? DefaultFolder,
            "inventory-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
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
        Save(Path.Combine(folder, "inventory.html"), Html(shown), files, errors);
        Save(Path.Combine(folder, "programs.csv"), Csv("Name,Version,Publisher,Installed,Size (bytes),Scope", shown.Programs,
            p => [p.Name, p.Version, p.Publisher, p.InstallDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? p.InstallDateText,
                p.SizeBytes?.ToString(CultureInfo.InvariantCulture), p.Scope]), files, errors);
        Save(Path.Combine(folder, "drivers.csv"), Csv("Device,Class,Provider,Version,Date,Signer,Signed,INF", shown.Drivers,
            d => [d.Device, d.DeviceClass, d.Provider, d.Version, d.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), d.Signer,
                d.IsSigned switch { true => "Yes", false => "No", null => null }, d.InfName]), files, errors);

        logger.Action("Saved the system inventory", "system-inventory",
            result: $"{files.Count} file(s); {InventoryExportWording.LeftOut(options)}", exitCode: errors.Count == 0 ? 0 : 1, path: folder);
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

    /// <summary>The same findings as <see cref="Text"/>, as a page in the look of the program's other saved reports.</summary>
    internal static string Html(InventoryReport report)
    {
        static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        html.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"").Append(HtmlReportWriter.ReportCsp).Append("\">\n");
        html.Append("<title>System inventory</title>\n<style>\n").Append(HtmlReportWriter.ReportPageCss).Append("</style>\n");
        html.Append("</head>\n<body>\n<main>\n<h1>System inventory</h1>\n<p class=\"meta\">")
            .Append(E(InventoryAdvisor.Summarise(report, DateTime.Now))).Append("</p>\n");
        foreach (var group in InventoryAdvisor.Build(report, DateTime.Now).GroupBy(f => f.Group ?? "General"))
        {
            html.Append("<section>\n<h2>").Append(E(group.Key)).Append("</h2>\n<table>\n<tbody>\n");
            foreach (var finding in group)
            {
                html.Append("<tr><th>").Append(E(finding.Label)).Append("</th><td>").Append(E(finding.Value));
                if (!string.IsNullOrWhiteSpace(finding.Detail))
                    html.Append("<div class=\"note\">").Append(E(finding.Detail.Replace("\r", "")).Replace("\n", "<br>")).Append("</div>");
                html.Append("</td></tr>\n");
            }
            html.Append("</tbody>\n</table>\n</section>\n");
        }
        return html.Append("</main>\n</body>\n</html>\n").ToString();
    }

    /// <summary>One of the report's long lists as a spreadsheet: the heading row, then one quoted row for each item.</summary>
    private static string Csv<T>(string heading, IEnumerable<T> rows, Func<T, string?[]> fields)
    {
        // CRLF row endings, as spreadsheet programs expect and as the driver inventory's own CSV writes them.
        var csv = new StringBuilder(heading).Append("\r\n");
        foreach (T row in rows)
            csv.Append(string.Join(",", fields(row).Select(DriverInventoryModule.Quote))).Append("\r\n");
        return csv.ToString();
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
