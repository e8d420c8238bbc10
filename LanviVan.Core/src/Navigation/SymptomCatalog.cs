using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Navigation;

/// <summary>
/// The plain-language path for a PC that "just feels different": a people word, which module
/// answers it, and what a change cost the person. Catalogue data, not code, so wording can move
/// without a build.
/// </summary>
public static class SymptomCatalog
{
    /// <summary>
    /// Symptoms whose module is registered. The path only promises what it can deliver: an entry
    /// for a module that is not here would click through to nothing.
    /// </summary>
    public static IReadOnlyList<Symptom> Available(IEnumerable<string> registeredModuleIds)
    {
        // Ids compare ignoring case, so a module registered as "Repair-Common" still unlocks
        // entries that name "repair-common". Duplicate ids collapse in the set and change nothing;
        // an empty list leaves the path empty.
        var ids = new HashSet<string>(registeredModuleIds, StringComparer.OrdinalIgnoreCase);
        // Keeps catalogue order, so the page writes the symptoms in the order of All whatever
        // order the modules registered in.
        return All.Where(s => ids.Contains(s.ModuleId)).ToList();
    }

    /// <summary>
    /// Whether a planned change was the one a <see cref="ChangeHint"/> names. Matches on the words
    /// the module already wrote for the person, rather than on a new structured field that would
    /// have to be kept in step with every module.
    /// </summary>
    public static bool IsMatch(ChangeHint hint, PlannedChange change)
    {
        // Only the change is checked; the hint is an enum and cannot be null.
        ArgumentNullException.ThrowIfNull(change);
        if (change.Kind == PlannedChangeKind.None)
        {
            // A change of kind None never matches, even when its description or target happens to
            // hold one of the words below.
            return false; // Nothing is said to have been changed.
        }

        // Either the description or the target is enough. The target test uses a backslash on each
        // side, so a path segment named exactly "spool" matches, and a longer folder name that
        // only starts with "spool" does not. ChangeHint.None and any hint without an arm here
        // never match.
        return hint switch
        {
            ChangeHint.PrintQueue => Has(change.Description, "print queue") || Has(change.Target, @"\spool\"),
            ChangeHint.IconCache => Has(change.Description, "icon cache") || Has(change.Target, "iconcache"),
            _ => false,
        };
    }

    /// <summary>
    /// A null description or target counts as "not found" rather than throwing, since either field
    /// may be missing on a planned change. Case is ignored, so "Print Queue" and "PRINT QUEUE" both
    /// match.
    /// </summary>
    private static bool Has(string? text, string part) =>
        text is not null && text.Contains(part, StringComparison.OrdinalIgnoreCase);

    /// <summary>The whole catalogue, in the order the page writes it.</summary>
    public static IReadOnlyList<Symptom> All { get; } =
    [
        new Symptom(
            "printer",
            "My printer is stuck",
            "Clears the documents stuck waiting to print and restarts the print service. "
                + "Anything still waiting will need printing again.",
            "repair-common",
            "Under a minute",
            RestartNeed.No,
            ChangeHint.PrintQueue),

        new Symptom(
            "icons",
            "Icons are blank or show the wrong picture",
            "Rebuilds the pictures Windows keeps for icons. Any File Explorer windows close "
                + "and the taskbar blinks once. Nothing is lost.",
            "repair-common",
            "Under a minute",
            RestartNeed.No,
            ChangeHint.IconCache),

        new Symptom(
            "start-menu",
            "The Start menu or search will not open",
            "Offers the standard fixes for a Start menu or search box that will not open. "
                + "You see each one before anything changes.",
            "repair-start-menu",
            "Under a minute",
            RestartNeed.No,
            ChangeHint.None),

        new Symptom(
            "internet",
            "The internet is not working",
            "Looks at how this PC connects and offers the standard network fixes. "
                + "You see each one before anything changes.",
            "repair-network",
            "About a minute",
            RestartNeed.Maybe,
            ChangeHint.None),

        new Symptom(
            "windows-update",
            "Windows Update will not install",
            "Clears out Windows Update's working files and lets Windows build them again, "
                + "so updates can download. Installed updates are not removed.",
            "repair-windows-update",
            "A couple of minutes",
            RestartNeed.Maybe,
            ChangeHint.None),

        new Symptom(
            "acting-strange",
            "Windows is acting strange or showing errors",
            "Checks Windows' own files for damage and repairs anything it finds. "
                + "Your files and settings are not touched. Start it when you can leave the PC alone.",
            "repair-system-files",
            "About 30 minutes",
            RestartNeed.Maybe,
            ChangeHint.None),

        new Symptom(
            "after-update",
            "My PC broke after an update",
            "Checks whether a recent Windows update is behind the trouble, explains any update errors, "
                + "and can remove the last update if it is the cause.",
            "update-doctor",
            "10 to 20 minutes",
            RestartNeed.Yes,
            ChangeHint.None),

        new Symptom(
            "disk",
            "Files go missing or the PC freezes",
            "Books Windows to check the main drive for errors the next time the PC starts. "
                + "The check runs during that restart and can take a while.",
            "repair-disk-check",
            "Runs at the next restart",
            RestartNeed.Yes,
            ChangeHint.None),
    ];
}
