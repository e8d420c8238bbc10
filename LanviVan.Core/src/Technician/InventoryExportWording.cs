namespace LanviVan.Core.Technician;

/// <summary>
///     The words shown to the technician around the inventory save.
/// </summary>
/// <remarks>
///     Saving the inventory takes about 20 seconds, so the technician must see that Brightfix is
///     working and must not see two answers at once. The copy lives here, in plain text placed
///     through <c>ReportSurface</c>, so it reaches the summary pane and the log's plain-text form
///     with every other line, and later the product forms change wording in one
///     place. Nothing here is allowed to say <c>scan</c>, <c>export</c>, <c>bundle</c>,
///     <c>serial</c> or <c>hardware ID</c>.
/// </remarks>
public static class InventoryExportWording
{
    /// <summary>Shown at once, before the reading begins. This is the slow part.</summary>
    public const string NotReadYet = "Reading the inventory first. This takes about 20 seconds.";

    /// <summary>Shown when the survey could not produce anything worth saving. Nothing is written.</summary>
    public const string CouldNotRead = "The inventory could not be read, so nothing was saved.";

    /// <summary>Shown when the technician chooses the inventory while Brightfix is already busy.</summary>
    public const string Busy = "Brightfix is busy. Try again when it has finished.";

    /// <summary>The closing line after a save is tried, and whether it worked.</summary>
    public static string Result(InventoryExportResult result)
    {
        // A null result throws here rather than being shown as a failure.
        ArgumentNullException.ThrowIfNull(result);

        // A success reports only the count and folder; any errors on a successful result are not
        // shown.
        if (result.Succeeded)
        {
            // Only a count of exactly one takes the singular; zero or several files both use
            // "files".
            return result.Files.Count == 1
                ? $"Saved 1 file in {result.Folder}."
                : $"Saved {result.Files.Count} files in {result.Folder}.";
        }

        // Each error loses its trailing periods and gets exactly one, so "Disk full." and "Disk
        // full" both read "Disk full."; with no errors the line ends after "not saved."
        var reasons = result.Errors.Count > 0
            ? " " + string.Join(" ", result.Errors.Select(e => e.TrimEnd('.') + "."))
            : string.Empty;

        // The fixed opening is always present, so a failure with no listed errors still gets a
        // complete sentence.
        return "The inventory was not saved." + reasons;
    }

    /// <summary>
    ///     The second line, so the technician is never left wondering what has been left out.
    /// </summary>
    public static string LeftOut(InventoryExportOptions options) =>
        (options.RedactUserName, options.RedactComputerName) switch
        {
            (true, true) => "The user name and the computer name are left out.",
            (true, false) => "The user name is left out.",
            (false, true) => "The computer name is left out.",
            _ => "Nothing is left out.",
        };
}
