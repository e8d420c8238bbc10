using LanviVan.Core.Abstractions;
using LanviVan.Core.Navigation;

namespace LanviVan.Core.Licensing;

/// <summary>
/// <para>Which edition each licensed feature needs, and whether an access grants it.</para>
/// <para>This answers which product a page or feature belongs to;
/// <see cref="Allows(TechnicianAccess, Feature)"/> is what actually grants.</para>
/// <para>What a page is, or whether one is shown, stays in
/// <see cref="LanviVan.Core.Navigation.AppSections"/>.</para>
/// </summary>
public static class Editions
{
    /// <summary>Length of the trial, in days.</summary>
    public const int TrialDays = 14;

    /// <summary>How many months of updates a licence includes.</summary>
    public const int UpdateMonths = 12;

    /// <summary>Edition names as a signed licence carries them.</summary>
    public const string TechnicianEditionName = "technician";
    public const string PlusEditionName = "plus";
    public const string BusinessEditionName = "business";

    /// <summary>
    /// Days past a plan's own end before it counts as ended.
    /// </summary>
    public const int PlanGraceDays = 14;

    /// <summary>
    /// How far ahead, in days, a dated end is said to be near.
    /// </summary>
    public const int EndingSoonDays = 30;

    /// <summary>
    /// Where to get each licence, and where to read about them.
    /// </summary>
    public const string GetLicenseUrl   = "https://product.example/technician";
    public const string GetPlusUrl      = "https://product.example/plus";
    public const string GetBusinessUrl  = "https://product.example/technician#pricing";
    public const string PricingUrl      = "https://product.example/pricing";
    public const string LearnAboutPlusUrl = "https://product.example/plus";

    /// <summary>
    /// Features that are not listed here fall back to Home in EditionFor, so leaving a feature out
    /// quietly makes it free.
    /// </summary>
    private static readonly IReadOnlyDictionary<Feature, Edition> Needs = new Dictionary<Feature, Edition>
    {
        [Feature.TechnicianMode]     = Edition.Technician,
        [Feature.NewJobs]            = Edition.Technician,
        [Feature.Procedures]         = Edition.Technician,

        [Feature.DiagnosticsTools]   = Edition.Technician,
        [Feature.PortableMode]       = Edition.Technician,
        [Feature.CliProcedures]      = Edition.Technician,
        [Feature.Invoices]           = Edition.Technician,
        [Feature.Autopilot]          = Edition.Plus,
        [Feature.Watchdog]           = Edition.Plus,
        [Feature.ReportArchive]      = Edition.Plus,
        [Feature.AppAutoUpdates]     = Edition.Plus,
        [Feature.StartupHistory]     = Edition.Plus,
        [Feature.JobRecords]         = Edition.Home,
    };

    /// <summary>
    /// The edition a feature needs; Home when it is not listed.
    /// </summary>
    public static Edition EditionFor(Feature feature)
        => Needs.TryGetValue(feature, out var edition) ? edition : Edition.Home;

    /// <summary>
    /// Every technician-only category follows the DiagnosticsTools entry, so changing that entry
    /// moves them all.
    /// </summary>
    public static Edition EditionFor(ToolCategory category)
        => AppSections.IsTechnicianOnly(category) ? EditionFor(Feature.DiagnosticsTools) : Edition.Home;

    /// <summary>
    /// Only the exact, case-sensitive "technician" section id needs a licence; every other section
    /// is Home.
    /// </summary>
    public static Edition EditionForSection(string sectionId)
        => string.Equals(sectionId, TechnicianEditionName, StringComparison.Ordinal)
            ? EditionFor(Feature.TechnicianMode)
            : Edition.Home;

    /// <summary>
    /// The edition a signed license names, tolerant of case and padding. An unknown
    /// name is null rather than a guess — a licence that does not say what it buys
    /// buys nothing, and a typo must not read as a Plus PC.
    /// </summary>
    public static Edition? ParseLicenseEdition(string? name)
    {
        // Null, blank or unknown names all fall through to null.
        if (string.Equals(name?.Trim(), TechnicianEditionName, StringComparison.OrdinalIgnoreCase))
            return Edition.Technician;

        if (string.Equals(name?.Trim(), PlusEditionName, StringComparison.OrdinalIgnoreCase))
            return Edition.Plus;

        if (string.Equals(name?.Trim(), BusinessEditionName, StringComparison.OrdinalIgnoreCase))
            return Edition.Business;

        return null;
    }

    /// <summary>The name a signed license carries for one of these PCs; the inverse of
    /// <see cref="ParseLicenseEdition"/>, used when minting.</summary>
    public static string LicenseEditionName(Edition edition) => edition switch
    {
        Edition.Technician => TechnicianEditionName,
        Edition.Plus => PlusEditionName,
        Edition.Business => BusinessEditionName,
        _                  => throw new ArgumentOutOfRangeException(nameof(edition), "Home needs no license."),
    };

    /// <summary>A licensed edition covers every edition ranked at or below it.</summary>
    public static bool Includes(Edition licensed, Edition needed)
        => licensed >= needed;

    /// <summary>
    /// Access is checked for null here because the private overload dereferences it.
    /// </summary>
    public static bool Allows(TechnicianAccess access, Feature feature)
    {
        ArgumentNullException.ThrowIfNull(access);
        return Allows(access, EditionFor(feature));
    }

    public static bool Allows(TechnicianAccess access, ToolCategory category)
    {
        ArgumentNullException.ThrowIfNull(access);
        return Allows(access, EditionFor(category));
    }

    /// <summary>
    /// Business and Technician are both checked by CanUseTechnicianFeatures. Plus is checked only
    /// by its own flag, not by rank, so Includes plays no part here.
    /// </summary>
    private static bool Allows(TechnicianAccess access, Edition needed)
    {
        // Home is for anyone.
        if (needed == Edition.Home) return true;
        if (needed == Edition.Plus) return access.CanUsePlusFeatures;

        return access.CanUseTechnicianFeatures;
    }

    /// <summary>
    /// Why something is off, for its tooltip. <c>null</c> when it is allowed.
    /// </summary>
    public static string? BlockedReason(TechnicianAccess access, ToolCategory category)
        => !Allows(access, category) ? LicenseWording.NeedsLicenseNote(access) : null;

    /// <summary>
    /// <para>The decision behind the CLI's <c>technician</c> command, kept here so the
    /// rule has one place to be correct.</para>
    /// <para>Technician mode may be turned on when it is already on, when the licence
    /// allows technician features, before the trial has started, or when the PC already
    /// holds technician records.</para>
    /// </summary>
    public static bool CanTurnOnTechnicianMode(TechnicianAccess access, bool isOn, bool hasTechnicianRecords)
    {
        ArgumentNullException.ThrowIfNull(access);
        // Any one of these is enough. Allowing the trial-not-started case and existing records
        // lets the command start a trial or reopen earlier work instead of locking it away.
        return isOn
               || access.CanUseTechnicianFeatures
               || access.Kind == AccessKind.TrialNotStarted
               || hasTechnicianRecords;
    }
}
