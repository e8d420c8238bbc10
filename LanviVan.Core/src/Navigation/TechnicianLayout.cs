using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Navigation;

/// <summary>
/// One group of tools as the Technician's Tools page shows it: a heading and the tools that belong
/// under it. Carries the <b>section identifier</b> rather than the category itself because one
/// category does not map to one section, and a heading keyed by category would have to invent
/// names for groups the catalogue never used.
/// </summary>
public sealed record ToolGroup<T>(
    string SectionId,
    string Title,
    IReadOnlyList<T> Tools);

/// <summary>
/// How the Technician's Tools page is laid out on screen, kept here rather than in the page so the
/// decision "which tool goes under which heading" has a name and can be tested, instead of living
/// as a bit of arithmetic inside a view.
/// </summary>
public static class TechnicianLayout
{
    /// <summary>
    /// The heading the page gives the technician group. Named here so the page and anything that
    /// looks the group up by its heading agree on it.
    /// </summary>
    public const string TechnicianToolsTitle = "Technician tools";

    /// <summary>
    /// The order the page shows its groups in, kept so the page does not reshuffle under
    /// someone who had learned it.
    /// </summary>
    private static readonly string[] SectionOrder =
    [
        "technician",
        "home",
        "space",
        "speed",
        "fix",
        "protect",
    ];

    /// <summary>
    /// Groups the tools by the section their category belongs to. The known sections come first in
    /// their fixed order; any other section follows, sorted by its identifier.
    /// </summary>
    public static IReadOnlyList<ToolGroup<T>> Group<T>(IEnumerable<T> tools, Func<T, ToolCategory> categoryOf)
    {
        // Both are checked before anything runs, because the LINQ below would otherwise only fail
        // when the sequence is first enumerated.
        ArgumentNullException.ThrowIfNull(tools);
        ArgumentNullException.ThrowIfNull(categoryOf);

        // One section can collect tools of several categories, so grouping is by section rather
        // than by category. The dictionary key is the section id compared ordinally, matching the
        // ordering below.
        var bySection = tools
            .GroupBy(t => AppSections.SectionFor(categoryOf(t)))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<T>)g.ToList(), StringComparer.Ordinal);

        // A group with no tools is not shown at all. Ordinal, because these identifiers are
        // internal names.
        return SectionOrder
            .Concat(bySection.Keys
                .Where(k => !SectionOrder.Contains(k))
                .OrderBy(k => k, StringComparer.Ordinal))
            .Where(bySection.ContainsKey)
            .Select(id => new ToolGroup<T>(id, TitleOf(id), bySection[id]))
            .ToList();
    }

    /// <summary>
    /// The heading a group is shown under, and the key the page gives the group in its
    /// <c>ModuleCardGroup</c> and <c>AppListGroup</c> markup so the help drawer can find it.
    /// </summary>
    public static string TitleOf(string sectionId)
    {
        // Only the technician section overrides its title here; every other id takes its heading
        // from AppSections, so a new section needs no entry in this method.
        if (sectionId == "technician")
        {
            return TechnicianToolsTitle;
        }
        return AppSections.TitleOf(sectionId);
    }
}
