namespace LanviVan.Core.Modules;

/// <summary>
/// One upgradable package as the screen lays it out. JSON-free on purpose: the JSON shape lives
/// in the leaf and is mapped at its edge, so the core works without parsing and can be built by a
/// test without one.
/// </summary>
internal sealed record UpgradeRow(
    string Name,
    string PackageId,
    string CurrentVersion,
    string AvailableVersion,
    string Source);

/// <summary>
/// Everything needed to lay the table out, decided together so the two lists and the warning
/// strip could never disagree about a fact.
/// </summary>
internal sealed record UpgradeTable(
    IReadOnlyList<UpgradeRow> Upgradable,
    IReadOnlyList<UpgradeRow> NeedsExplicitTarget,
    IReadOnlyList<string> Warnings);

/// <summary>
/// The outcome of upgrading one package, as an app-update character turns it into a sentence.
/// </summary>
internal sealed record AppUpdatePackageResult(
    UpgradeRow Row,
    AppUpdatePackageState State,
    string Words,
    int? ExitCode);
