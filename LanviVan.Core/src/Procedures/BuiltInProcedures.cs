using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Procedures;

/// <summary>
/// The sequences Brightfix ships with. They are part of the tool: never saved to disk, always
/// available, and shown first so somebody following a website's instructions finds them.
/// </summary>
/// <remarks>
/// <para><c>Quick check</c> changes nothing: it only lets the checks run and conclude, including
/// the crash and event-log checks when they are present. <c>Standard tune-up</c> clears caches and
/// temporary files and turns off suggested startup programs. <c>After a virus</c> looks for what
/// scams leave behind and for a browser that was taken over, updates and scans with Defender, and
/// tidies up. <c>Repair Windows</c> repairs system files and checks Windows Update.</para>
/// <para>Windows Update is reached through checks rather than its repair here: the check says
/// whether a repair is worthwhile and the repair is on the preview list when it is, so one
/// procedure can both alert and act without changing anything anywhere else.</para>
/// </remarks>
public static class BuiltInProcedures
{
    /// <summary>
    /// Every built-in id starts with this prefix, and IsBuiltInId depends on it, so a new built-in
    /// id has to be built from it too.
    /// </summary>
    public const string IdPrefix = "builtin-";
    public const string QuickCheckId = IdPrefix + "quick-check";
    public const string StandardTuneUpId = IdPrefix + "standard-tune-up";
    public const string AfterAVirusId = IdPrefix + "after-a-virus";
    public const string RepairWindowsId = IdPrefix + "repair-windows";

    // Module ids the built-in procedures name beyond Home's own check list.
    public const string CrashAnalyzer = "crash-analyzer";
    /// <summary>
    /// Not in HomeCheckModuleIds. Quick check adds this one and crash-analyzer after Home's list,
    /// so they run last.
    /// </summary>
    public const string EventTriage = "event-triage";
    public const string DefenderScan = "defender-scan";

    /// <summary>The modules Home's check looks at, in the order they run there.</summary>
    public static IReadOnlyList<string> HomeCheckModuleIds { get; } =
    [
        "system-snapshot", "health-check", "temp-cleanup", "system-cleanup", "browser-cache", "startup-manager",
        "memory-devices", "repair-common", "repair-network", "repair-start-menu", "update-doctor",
        "repair-windows-update", "repair-system-files", "repair-disk-check",
        "security-sweep", "scam-shield", "browser-hijack", "privacy-toggles", "app-updates",
    ];

    /// <summary>
    /// The words the Defender step matches: its quick scan and its virus definitions update, so
    /// the step ticks both of them.
    /// </summary>
    public static IReadOnlyList<string> DefenderMatch { get; } = ["quick scan", "virus definitions"];

    /// <summary>
    /// Built once when the class is first used. The order here is the order the procedures are
    /// shown in.
    /// </summary>
    public static IReadOnlyList<Procedure> All { get; } = [QuickCheck(), StandardTuneUp(), AfterAVirus(), RepairWindows()];

    /// <summary>True for the procedures that ship with Brightfix.</summary>
    public static bool IsBuiltInId(string id) =>
        id is not null && id.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A step that only lets the module run and conclude. Ticks never returns true for CheckOnly,
    /// so it changes nothing.
    /// </summary>
    private static ProcedureStep Check(string id) => new() { ModuleId = id, Selection = ChangeSelection.CheckOnly };

    /// <summary>
    /// Ticks whatever the module or the change itself suggests, but high risk still stays unticked
    /// unless the step asks for it.
    /// </summary>
    private static ProcedureStep Suggested(string id) => new() { ModuleId = id, Selection = ChangeSelection.AllSuggested };

    /// <summary>
    /// The Home check modules first in their Home order, then crash-analyzer and event-triage: 21
    /// check-only steps.
    /// </summary>
    private static Procedure QuickCheck() => new()
    {
        Id = QuickCheckId,
        Name = "Quick check",
        Description = "Looks at everything Home's check looks at, plus crash and event log checks when they are here. Changes nothing.",
        IsBuiltIn = true,
        Steps = [.. HomeCheckModuleIds.Concat([CrashAnalyzer, EventTriage]).Select(Check)],
    };

    private static Procedure StandardTuneUp() => new()
    {
        Id = StandardTuneUpId,
        Name = "Standard tune-up",
        Description = "Clears temporary files, Windows caches and browser caches, and turns off the startup programs Brightfix suggests turning off.",
        IsBuiltIn = true,
        Steps = [Suggested("temp-cleanup"), Suggested("system-cleanup"), Suggested("browser-cache"), Suggested("startup-manager")],
    };

    /// <summary>
    /// Defender is the only Matching step. It ticks the changes whose text holds a word from
    /// DefenderMatch, not every change the module suggests.
    /// </summary>
    private static Procedure AfterAVirus() => new()
    {
        Id = AfterAVirusId,
        Name = "After a virus",
        Description = "Looks for what scams leave behind and for a browser that was taken over, updates Microsoft Defender and runs its quick scan, clears browser caches and temporary files, turns off suggested startup programs, and checks the privacy settings without changing them.",
        IsBuiltIn = true,
        Steps =
        [
            Check("scam-shield"), Check("browser-hijack"),
            new ProcedureStep { ModuleId = DefenderScan, Selection = ChangeSelection.Matching, Match = DefenderMatch },
            Suggested("browser-cache"), Suggested("temp-cleanup"), Suggested("startup-manager"),
            Check("privacy-toggles"),
        ],
    };

    /// <summary>
    /// repair-windows-update is only checked here, so its repairs appear in the preview unticked.
    /// </summary>
    private static Procedure RepairWindows() => new()
    {
        Id = RepairWindowsId,
        Name = "Repair Windows",
        Description = "Repairs Windows system files, then checks Windows Update without changing it. Tick the Windows Update repairs in the preview if you want them.",
        IsBuiltIn = true,
        Steps =
        [
            Suggested("repair-system-files"),
            Check("repair-windows-update"), Check("update-doctor"),
        ],
    };
}
