using System.Globalization;
using System.Text;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Space;

/// <summary>The space map's figures in words, and the plain-text summary it copies.</summary>
public static class SpaceSummaryText
{
    /// <summary>A count with its noun, grouped in thousands: "1 file", "3,120 files".</summary>
    public static string Count(long count, string one, string many)
        => count.ToString("N0", CultureInfo.CurrentCulture) + " " + (count == 1 ? one : many);

    /// <summary>
    /// <paramref name="part"/> as a whole percentage of <paramref name="whole"/>, between 0% and
    /// 100%. Something too small to reach 1% reads "&lt;1%" rather than a misleading "0%"; with no
    /// whole there is no share to give, so the text is blank.
    /// </summary>
    public static string Percent(long part, long whole)
    {
        if (whole <= 0) return string.Empty;
        var share = Math.Clamp(part * 100.0 / whole, 0, 100);
        if (part > 0 && share < 1) return "<1%";
        return Math.Round(share).ToString("0", CultureInfo.CurrentCulture) + "%";
    }

    /// <summary>
    /// The report as plain text for sending to someone: the headline, the drive's figures, the folder
    /// tree and the areas Windows keeps. Folder sizes only; no file is named.
    /// </summary>
    /// <param name="report">The report shown.</param>
    /// <param name="depth">How many levels of folders below the scanned one to list.</param>
    /// <param name="minShare">The smallest share of its parent a folder needs to be listed, such as 0.01 for 1%.</param>
    /// <param name="maxPerFolder">The most subfolders listed under any one folder.</param>
    public static string Build(SpaceReport report, int depth, double minShare, int maxPerFolder)
    {
        var scan = report.Scan;
        var text = new StringBuilder();

        text.AppendLine(report.IsWholeDrive
            ? $"Space in use on {scan.RootPath}: {ByteSize.Format(scan.Root.Allocated)}"
            : $"Space used by {scan.RootPath}: {ByteSize.Format(scan.Root.Allocated)}");
        text.AppendLine($"{Count(scan.Files, "file", "files")} in {Count(scan.Folders, "folder", "folders")}, " +
                        $"looked at {report.ScannedAt.ToLocalTime():yyyy-MM-dd HH:mm}.");
        if (report.Volume is { } drive)
            text.AppendLine($"The drive has {ByteSize.Format(drive.FreeBytes)} free of {ByteSize.Format(drive.TotalBytes)}.");
        if (report.UnseenBytes > 0)
            text.AppendLine($"{ByteSize.Format(report.UnseenBytes)} more is in use outside any folder that could be looked into.");
        if (scan.UnreadableFolders > 0)
            text.AppendLine($"{Count(scan.UnreadableFolders, "folder", "folders")} could not be read and are not counted.");

        text.AppendLine();
        text.AppendLine("Folders:");
        text.AppendLine($"{scan.RootPath}  {ByteSize.Format(scan.Root.Allocated)}");
        AddChildren(text, scan.Root, 1, Math.Max(0, depth), minShare, Math.Max(0, maxPerFolder));

        if (report.Areas.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Kept by Windows:");
            foreach (var area in report.Areas)
                text.AppendLine($"  {area.Title}  {(area.CouldNotRead ? "could not be read" : ByteSize.Format(area.Allocated))}");
        }

        return text.ToString();
    }

    /// <summary>
    /// Lists the subfolders that are big enough, largest first, then one line for the rest so the
    /// figures still add up.
    /// </summary>
    private static void AddChildren(StringBuilder text, SpaceNode node, int level, int depth, double minShare, int maxPerFolder)
    {
        if (level > depth || node.Children.Count == 0) return;
        var indent = new string(' ', level * 2);
        // Children are already largest first, so the listed ones are a prefix of them; folders
        // with nothing counted (links, cloud-only and unreadable ones) never reach a share.
        var shown = node.Children
            .Where(c => node.Allocated > 0 && c.Allocated >= node.Allocated * minShare && c.Allocated > 0)
            .Take(maxPerFolder)
            .ToList();
        foreach (var child in shown)
        {
            text.AppendLine($"{indent}{child.Name}  {ByteSize.Format(child.Allocated)}  {Percent(child.Allocated, node.Allocated)}");
            AddChildren(text, child, level + 1, depth, minShare, maxPerFolder);
        }

        var rest = node.Children.Count - shown.Count;
        if (rest > 0)
        {
            var restBytes = node.Children.Skip(shown.Count).Sum(c => c.Allocated);
            text.AppendLine($"{indent}and {Count(rest, "smaller folder", "smaller folders")}  {ByteSize.Format(restBytes)}");
        }
    }
}
