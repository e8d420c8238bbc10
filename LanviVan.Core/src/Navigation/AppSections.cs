/*
 * Maps section ids, tool categories and module ids to navigation choices: a section's title, the
 * section a tool belongs to, and whether a tool is shown in search or run in the home check.
 * Diagnostics is the only technician-only category, and that rule feeds both InHomeCheck and
 * ShowInSearch.
 */
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Navigation;

public static class AppSections
{
    /// <summary>
    /// These lowercase ids are the keys TitleOf expects and the ids page search entries carry.
    /// </summary>
    public const string Home = "home";
    public const string Space = "space";
    public const string Speed = "speed";
    public const string Fix = "fix";
    public const string Protect = "protect";
    public const string History = "history";
    public const string Technician = "technician";
    public const string Settings = "settings";
    public const string Help = "help";

    /// <summary>
    /// Any id not listed, including Home, null or a mistyped one, falls to the discard arm and
    /// reads "Home".
    /// </summary>
    public static string TitleOf(string sectionId) => sectionId switch
    {
        Space => "Free up space",
        Speed => "Speed up",
        Fix => "Fix a problem",
        Protect => "Protect",
        History => "History and undo",
        Technician => "Technician",
        Settings => "Settings",
        Help => "Help",
        _ => "Home"
    };

    /// <summary>
    /// Security and Privacy share the Protect section, and categories not listed fall back to Home.
    /// </summary>
    public static string SectionFor(ToolCategory category) => category switch
    {
        ToolCategory.Cleanup => Space,
        ToolCategory.Performance => Speed,
        ToolCategory.Repair => Fix,
        ToolCategory.Security or ToolCategory.Privacy => Protect,
        ToolCategory.Diagnostics => Technician,
        _ => Home
    };

    public static bool IsTechnicianOnly(ToolCategory category)
        => category == ToolCategory.Diagnostics;

    /// <summary>
    /// Ids are compared case-insensitively. A module is left out if its id is in this set or its
    /// category is Diagnostics, so "Space-Map" in Cleanup is excluded while other Cleanup modules
    /// stay in.
    /// </summary>
    public static bool InHomeCheck(string moduleId, ToolCategory category)
        => !string.Equals(moduleId, "deep-cleanup", System.StringComparison.OrdinalIgnoreCase)
           && !string.Equals(moduleId, "defender-scan", System.StringComparison.OrdinalIgnoreCase)
           && !string.Equals(moduleId, "space-map", System.StringComparison.OrdinalIgnoreCase)
           && !string.Equals(moduleId, "new-pc-setup", System.StringComparison.OrdinalIgnoreCase)
           && !string.Equals(moduleId, "driver-updates", System.StringComparison.OrdinalIgnoreCase)
           && !string.Equals(moduleId, "boot-check", System.StringComparison.OrdinalIgnoreCase)
           && !string.Equals(moduleId, "power-settings", System.StringComparison.OrdinalIgnoreCase)
           && !string.Equals(moduleId, "slow-pc-check", System.StringComparison.OrdinalIgnoreCase)
           && !string.Equals(moduleId, "drive-optimize", System.StringComparison.OrdinalIgnoreCase)
           && !IsTechnicianOnly(category);

    /// <summary>
    /// Technician mode shows every category; otherwise only Diagnostics tools are hidden.
    /// </summary>
    public static bool ShowInSearch(ToolCategory category, bool technicianMode)
        => technicianMode || !IsTechnicianOnly(category);

    /// <summary>
    /// Only "app-updates", in any casing, is renamed; every other module keeps the name it was
    /// given.
    /// </summary>
    public static string DisplayName(string moduleId, string name)
        => string.Equals(moduleId, "app-updates", System.StringComparison.OrdinalIgnoreCase)
            ? "Update your programs"
            : name;
}
