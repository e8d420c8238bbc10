/*
 * Turns finished module scans into four overview cards (Space, Speed, Problems, Protection) plus
 * the one-click tune-up figures. Build reads the input once and hands the same list to each card
 * method. Each card method picks its modules by id through Find, which skips modules whose
 * analysis is missing or blocked, and turns warning-or-worse findings and planned changes into
 * items. Health-check findings go to one area through AreaForHealthFinding, and memory-devices
 * findings are split between Speed and Problems by IsMemoryFinding, so such a finding appears on
 * at most one card.
 */
namespace LanviVan.Core.Navigation;

using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

/// <summary>Builds the Check overview from finished module states.</summary>
/// <remarks>
/// This is the only place that decides what the four cards say, so a
/// change to the wording can never make one card disagree with the
/// card above it. Every input is a finished scan: nothing here reads
/// the machine.
/// </remarks>
public static class CheckOverviewBuilder
{
    /// <summary>Five hundred megabytes. Below this, the card calls what is left to clear normal.</summary>
    public const long SpaceWorthALookBytes = 500L * 1024 * 1024;

    /// <summary>Builds the cards from a full scan.</summary>
    /// <returns>The cards in fixed order plus the one-click figures.</returns>
    public static CheckOverview Build(IEnumerable<ModuleCheckState> modules)
    {
        ArgumentNullException.ThrowIfNull(modules);

        // Materialised once because every card method scans the list several times, and a lazy
        // sequence would be re-enumerated on each scan.
        var all = modules.ToList();
        // The card order is fixed here and does not depend on the input order.
        var cards = new[] { Space(all), Speed(all), Problems(all), Protection(all) };

        // Checked comes before Selected in this chain, so a module whose Analysis is null is
        // dropped before Selected dereferences it.
        var quickFix = all
            .Where(m =>
                m.IncludeInTuneUp
                && m.RiskLevel == RiskLevel.Safe
                && !m.IsReadOnly
                && m.Category is not (ToolCategory.Health or ToolCategory.Cleanup)
                && Checked(m)
                && Selected(m.Analysis).Any())
            .ToList();

        // The count, the summed bytes of selected changes and the ids all come from the same
        // filtered list, in input order.
        return new CheckOverview(
            cards,
            quickFix.Count,
            quickFix.Sum(m => SelectedBytes(m.Analysis)),
            quickFix.Select(m => m.Id).ToList());
    }

    /// <summary>
    /// Where a health finding belongs on the overview.
    /// </summary>
    /// <returns>
    /// Space for free space, Protection for the firewall and virus
    /// protection, and Problems for everything else.
    /// </returns>
    public static OverviewArea AreaForHealthFinding(Finding finding)
    {
        // A null key becomes empty, which matches no prefix and so falls through to Problems.
        var key = finding.Key ?? string.Empty;

        if (key.StartsWith("disk.free", StringComparison.OrdinalIgnoreCase))
        {
            return OverviewArea.Space;
        }

        // The trailing dot keeps keys such as "avatar" out; "fw.status" or "AV.defs" go to
        // Protection because matching ignores case.
        if (key.StartsWith("av.", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("fw.", StringComparison.OrdinalIgnoreCase))
        {
            return OverviewArea.Protection;
        }

        return OverviewArea.Problems;
    }

    /// <summary>Whether a finding is about memory itself rather than another device.</summary>
    public static bool IsMemoryFinding(Finding finding) =>
        Mentions(finding.Key, "memory") || Mentions(finding.Group, "memory")
        || Mentions(finding.Label, "memory") || IsWord(finding.Key, "ram")
        || IsWord(finding.Label, "RAM") || IsWord(finding.Group, "RAM");

    private static OverviewCard Space(IReadOnlyList<ModuleCheckState> all)
    {
        // High-risk cleanup and the deep-cleanup and space-map modules are left out, so their
        // bytes never reach the amount.
        var cleanup = all.Where(m =>
            m.Category == ToolCategory.Cleanup
            && m.RiskLevel != RiskLevel.High
            && !Is(m, "deep-cleanup")
            && !Is(m, "space-map")
            && Checked(m))
            .ToList();

        var health = Find(all, "health-check");

        var finds = health is null
            ? new List<OverviewItem>()
            : Notable(health)
                .Where(f => AreaForHealthFinding(f) == OverviewArea.Space)
                .Select(f => Item(health, f))
                .ToList();

        // Returns NotChecked only when no usable cleanup module and no usable health check exist;
        // finds is already empty in that case.
        if (cleanup.Count == 0 && health is null)
        {
            return NotChecked(OverviewArea.Space, "Space", "space");
        }

        var bytes = cleanup.Sum(m => SelectedBytes(m.Analysis));
        // Zero or a negative sum both show as "0 MB" rather than going through ByteSize.
        var amount = bytes > 0 ? ByteSize.Format(bytes) : "0 MB";

        // SpaceWorthALookBytes is 524,288,000 bytes. With no findings, 600 MB to clear gives
        // WorthALookAt and 100 MB gives Good; any Problem finding wins over the byte rule.
        var status = finds.Any(i => i.Severity == FindingSeverity.Problem)
            ? OverviewStatus.NeedsAttention
            : finds.Count > 0 || bytes >= SpaceWorthALookBytes
                ? OverviewStatus.WorthALookAt
                : OverviewStatus.Good;

        // Findings decide the wording first, then the byte threshold. Cleanup.Count separates a
        // cleanup scan that found nothing from a health-only scan.
        var reason = finds.Count > 0
            ? bytes > 0
                ? $"The main drive is running low on space. {amount} can be cleared safely."
                : "The main drive is running low on space."
            : bytes >= SpaceWorthALookBytes
                ? "Temporary files and caches that Windows rebuilds by itself. Your own files are not touched."
                : bytes > 0
                    ? "Only a little to clear, which is normal."
                    : cleanup.Count > 0 ? "Nothing to clear right now." : "There is enough free space.";

        return new OverviewCard(OverviewArea.Space, "Space", status, amount, "can be cleared", reason, finds, "space");
    }

    private static OverviewCard Speed(IReadOnlyList<ModuleCheckState> all)
    {
        var startup = Find(all, "startup-manager");
        var memory = Find(all, "memory-devices");

        if (startup is null && memory is null)
        {
            return NotChecked(OverviewArea.Speed, "Speed", "speed");
        }

        // Only suggested startup changes count. Each is a Warning, and its title falls back to
        // Description when Subject is null.
        var bloat = startup is null
            ? new List<OverviewItem>()
            : Selectable(startup.Analysis)
                .Where(c => c.Suggested)
                .Select(c => new OverviewItem(startup.Id, c.Subject ?? c.Description, c.Description, FindingSeverity.Warning))
                .ToList();

        var sticks = memory is null
            ? new List<OverviewItem>()
            : Notable(memory).Where(IsMemoryFinding).Select(f => Item(memory, f)).ToList();

        var finds = bloat.Concat(sticks).ToList();

        // Startup items are always Warning, so only a memory finding can raise this card to
        // NeedsAttention.
        var status = sticks.Any(i => i.Severity == FindingSeverity.Problem)
            ? OverviewStatus.NeedsAttention
            : finds.Count > 0 ? OverviewStatus.WorthALookAt : OverviewStatus.Good;

        var parts = new List<string>();

        if (bloat.Count > 0)
        {
            parts.Add($"{Words.Count(bloat.Count, "program starts", "programs start")} with Windows that you may not need.");
        }

        if (sticks.Count > 0)
        {
            parts.Add(sticks.Count == 1 ? sticks[0].Title + "." : $"{sticks.Count} things about memory are worth a look.");
        }

        if (parts.Count == 0)
        {
            // Reaching here with startup null means memory was found, since the all-null case
            // returned earlier.
            parts.Add(startup is not null ? "Nothing extra is slowing down the start." : "Memory looks fine.");
        }

        return new OverviewCard(
            OverviewArea.Speed,
            "Speed",
            status,
            Number(finds.Count),
            "to look at",
            string.Join(" ", parts),
            finds,
            "speed");
    }

    private static OverviewCard Problems(IReadOnlyList<ModuleCheckState> all)
    {
        var health = Find(all, "health-check");
        var devices = Find(all, "memory-devices");
        var doctor = Find(all, "update-doctor");

        if (health is null && devices is null && doctor is null)
        {
            return NotChecked(OverviewArea.Problems, "Problems", "fix");
        }

        var finds = new List<OverviewItem>();

        if (health is not null)
        {
            finds.AddRange(Notable(health)
                .Where(f => AreaForHealthFinding(f) == OverviewArea.Problems)
                .Select(f => Item(health, f)));
        }

        if (devices is not null)
        {
            // Takes exactly the device findings that Speed rejects, so one finding is never
            // counted on both cards.
            finds.AddRange(Notable(devices).Where(f => !IsMemoryFinding(f)).Select(f => Item(devices, f)));
        }

        if (doctor is not null)
        {
            finds.AddRange(Notable(doctor).Select(f => Item(doctor, f)));
        }

        // The sort is stable, so findings of equal severity keep the health, devices, doctor
        // order. The reason below then names the most severe one.
        finds = finds.OrderByDescending(i => i.Severity).ToList();

        var status = finds.Any(i => i.Severity == FindingSeverity.Problem)
            ? OverviewStatus.NeedsAttention
            : finds.Count > 0 ? OverviewStatus.WorthALookAt : OverviewStatus.Good;

        // With three findings the text is the first title, ", and ", then Words.Count(2, ...) for
        // the rest.
        var reason = finds.Count switch
        {
            0 => "Nothing looks broken.",
            1 => finds[0].Title + ".",
            var many => finds[0].Title + ", and " + Words.Count(many - 1, "other thing", "other things") + ".",
        };

        return new OverviewCard(
            OverviewArea.Problems,
            "Problems",
            status,
            Number(finds.Count),
            "to look at",
            reason,
            finds,
            "fix");
    }

    private static OverviewCard Protection(IReadOnlyList<ModuleCheckState> all)
    {
        var security = Find(all, "security-sweep");
        var scam = Find(all, "scam-shield");
        var updates = Find(all, "app-updates");
        var privacy = Find(all, "privacy-toggles");
        var health = Find(all, "health-check");

        var finds = new List<OverviewItem>();

        if (security is not null)
        {
            finds.AddRange(Notable(security).Select(f => Item(security, f)));
        }

        // Health protection findings are used only when security-sweep is absent or blocked. With
        // the sweep present, they show on no card.
        var fallback = security is null && health is not null
            ? Notable(health)
                .Where(f => AreaForHealthFinding(f) == OverviewArea.Protection)
                .Select(f => Item(health, f))
                .ToList()
            : new List<OverviewItem>();

        finds.AddRange(fallback);

        if (scam is not null)
        {
            finds.AddRange(Notable(scam).Select(f => Item(scam, f)));
        }

        // Updates are Info items kept out of finds, so they add to the count but never to
        // NeedsAttention.
        var outdated = updates is null
            ? new List<OverviewItem>()
            : Selectable(updates.Analysis)
                .Select(c => new OverviewItem(updates.Id, c.Subject ?? c.Description, c.Description, FindingSeverity.Info))
                .ToList();

        // The privacy count only adds a closing sentence. It affects neither the card count nor
        // the status.
        var setting = privacy is null
            ? 0
            : Selectable(privacy.Analysis).Count();

        // A health check with no protection findings does not on its own stop the card being
        // NotChecked.
        if (security is null && scam is null && updates is null && privacy is null && fallback.Count == 0)
        {
            return NotChecked(OverviewArea.Protection, "Protection", "protect");
        }

        finds = finds.OrderByDescending(i => i.Severity).ToList();

        // Sorted findings come first and update items follow, unsorted.
        var toLookAt = finds.Concat(outdated).ToList();

        var status = finds.Any(i => i.Severity == FindingSeverity.Problem)
            ? OverviewStatus.NeedsAttention
            : toLookAt.Count > 0 ? OverviewStatus.WorthALookAt : OverviewStatus.Good;

        var parts = new List<string>();

        if (finds.Count == 1)
        {
            parts.Add(finds[0].Title + ".");
        }
        else if (finds.Count > 1)
        {
            parts.Add($"{finds.Count} things about your protection are worth a look.");
        }

        if (outdated.Count == 1)
        {
            parts.Add("1 program has an update.");
        }
        else if (outdated.Count > 1)
        {
            parts.Add($"{outdated.Count} programs have updates.");
        }

        if (parts.Count == 0)
        {
            // The reassuring sentence needs both the sweep and the update scan to be present.
            parts.Add(security is not null && updates is not null
                ? "Protection is on and your programs are up to date."
                : "Nothing here needs fixing.");
        }

        if (setting > 0)
        {
            // Added after any other sentence, including the default one, so the card can say
            // nothing needs fixing and still offer settings.
            parts.Add("You can also turn off " + Words.Count(setting, "ads and tips setting", "ads and tips settings") + ".");
        }

        return new OverviewCard(
            OverviewArea.Protection,
            "Protection",
            status,
            Number(toLookAt.Count),
            "to look at",
            string.Join(" ", parts),
            toLookAt,
            "protect");
    }

    /// <summary>
    /// NotChecked cards show "--" with an empty caption and no items, but keep their section so
    /// navigation still works.
    /// </summary>
    private static OverviewCard NotChecked(OverviewArea area, string title, string section) =>
        new(area, title, OverviewStatus.NotChecked, "--", string.Empty, "Brightfix could not check this on this PC.", [], section);

    /// <summary>
    /// Formatted with the current culture, so digit shapes follow the user's locale.
    /// </summary>
    private static string Number(int count) => count.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// False both when Analysis is null and when the analysis carries a BlockedReason.
    /// </summary>
    private static bool Checked(ModuleCheckState module) =>
        module.Analysis is { BlockedReason: null };

    private static bool Is(ModuleCheckState module, string id) =>
        string.Equals(module.Id, id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ids match case-insensitively, and a blocked module is skipped in favour of a later usable
    /// one with the same id.
    /// </summary>
    private static ModuleCheckState? Find(IReadOnlyList<ModuleCheckState> all, string id) =>
        all.FirstOrDefault(m => Is(m, id) && Checked(m));

    /// <summary>
    /// Relies on the severity enum's order, so Warning and every value above it count.
    /// </summary>
    private static IEnumerable<Finding> Notable(ModuleCheckState module) =>
        module.Analysis.Findings.Where(f => f.Severity >= FindingSeverity.Warning);

    /// <summary>
    /// The title is "Label: Value", and the same text ends the Problems and Protection sentences.
    /// </summary>
    private static OverviewItem Item(ModuleCheckState module, Finding finding) =>
        new(module.Id, finding.Label + ": " + finding.Value, finding.Detail, finding.Severity);

    /// <summary>
    /// NoChange entries are never offered, so they are never counted or summed.
    /// </summary>
    private static IEnumerable<PlannedChange> Selectable(AnalysisResult analysis) =>
        analysis.Changes.Where(c => c.Kind != PlannedChangeKind.NoChange);

    private static IEnumerable<PlannedChange> Selected(AnalysisResult analysis) =>
        Selectable(analysis).Where(c => c.Selected);

    private static long SelectedBytes(AnalysisResult analysis) =>
        Selected(analysis).Sum(c => c.BytesReclaimed);

    /// <summary>
    /// Substring match, so "Memory slot 2" and "memorycheck" both match.
    /// </summary>
    private static bool Mentions(string? text, string word) =>
        text is not null && text.Contains(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whole-token match after splitting on the listed separators. "RAM (DDR4)" yields "RAM" and
    /// matches, while "Program" contains "ram" but is not a token.
    /// </summary>
    private static bool IsWord(string? text, string word) =>
        text is not null
        && text.Split([' ', ',', '(', ')', ':', '.', '-', '_'], StringSplitOptions.RemoveEmptyEntries)
            .Any(w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase));
}
