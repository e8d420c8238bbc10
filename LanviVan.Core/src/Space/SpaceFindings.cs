/*
 * Turns a finished space report into the flat list of Finding rows the report page shows. Build
 * writes the scan's totals under SummaryGroup first. It adds rows for closed folders, links,
 * cloud-only files and unseen bytes only when that figure is above zero. Then it adds one row per
 * known area under AreasGroup, in the order report.Areas already holds. Sizes go through
 * ByteSize.Format, and counts are written with thousands separators.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Space;

/// Puts a report into the report page's own words.
public static class SpaceFindings
{
    /// Group of the scan's own totals.
    public const string SummaryGroup = "What was found";

    /// Group of the areas and nothing else.
    public const string AreasGroup = "Windows itself";

    /// The summary first, then each area.
    public static IReadOnlyList<Finding> Build(SpaceReport report)
    {
        // Every summary figure except UnseenBytes is read from this scan, and the first row uses
        // the root node's totals.
        var scan = report.Scan;
        var list = new List<Finding>();

        // Space on disk, with the size, cluster size and scan time behind it in the detail.
        list.Add(new Finding
        {
            Label = "Space used here",
            Value = ByteSize.Format(scan.Root.Allocated),
            Group = SummaryGroup,
            Detail = $"{ByteSize.Format(scan.Root.Logical)} in size; clusters of {ByteSize.Format(scan.ClusterSize)}; took {scan.Elapsed.TotalSeconds:0.0} s",
        });
        // "N0" means group separators and no decimals, so 1234567 shows as 1,234,567 under an
        // English culture.
        list.Add(new Finding { Label = "Files",   Value = scan.Files.ToString("N0"),   Group = SummaryGroup });
        list.Add(new Finding { Label = "Folders", Value = scan.Folders.ToString("N0"), Group = SummaryGroup });

        // A zero count adds no row, so the summary grows only when the scan actually met closed
        // folders.
        if (scan.UnreadableFolders > 0)
            list.Add(new Finding
            {
                Label = "Folders Windows keeps closed",
                Value = scan.UnreadableFolders.ToString("N0"),
                Group = SummaryGroup,
                Note  = "Windows does not let anyone look inside these, not even an administrator. Their size is not counted.",
            });

        // Links are counted but not followed. The note tells the reader their targets are counted
        // where they really are.
        if (scan.Links > 0)
            list.Add(new Finding
            {
                Label  = "Shortcuts to other folders",
                Value  = scan.Links.ToString("N0"),
                Group  = SummaryGroup,
                Note   = "Each one points at a folder that is counted where it really is, so it is not counted twice.",
                Detail = "Junctions, symbolic links and mounted drives (name surrogate reparse points), not followed.",
            });

        // Value is the number of files. The bytes they would take once downloaded come from
        // CloudOnlyLogical and appear only in the note.
        if (scan.CloudOnlyFiles > 0)
            list.Add(new Finding
            {
                Label  = "Files only in the cloud",
                Value  = scan.CloudOnlyFiles.ToString("N0"),
                Group  = SummaryGroup,
                Note   = $"They take no room on this PC. Together they would take {ByteSize.Format(scan.CloudOnlyLogical)} if downloaded.",
            });

        // This figure lives on the report, not on the scan.
        if (report.UnseenBytes > 0)
            list.Add(new Finding
            {
                Label  = "Used, but not in any folder Brightfix could see",
                Value  = ByteSize.Format(report.UnseenBytes),
                Group  = SummaryGroup,
                Note   = "Space Windows keeps for itself, such as restore points and the drive's own records.",
            });

        // An area marked CouldNotRead shows a phrase instead of a size, so a zero is not mistaken
        // for an empty area. Detail joins the technician note and the area's paths with
        // semicolons. Link and LinkText stay null when the area has no settings page.
        foreach (var a in report.Areas)
            list.Add(new Finding
            {
                Label    = a.Title,
                Value    = a.CouldNotRead ? "Could not be read" : ByteSize.Format(a.Allocated),
                Group    = AreasGroup,
                Note     = a.Explanation,
                Detail   = $"{a.TechnicianNote} {string.Join("; ", a.Paths)}",
                Link     = a.SettingsLink,
                LinkText = a.SettingsText,
            });

        // Rows come back in the order they were added: the summary first, then the areas.
        return list;
    }
}
