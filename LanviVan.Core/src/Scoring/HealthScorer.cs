namespace LanviVan.Core.Scoring;

using System;
using System.Collections.Generic;
using System.Linq;
using LanviVan.Core.Abstractions;

/// <summary>
/// Turns a machine's findings into one 0-100 number, and says exactly why it is not higher.
///
/// Every scored finding is listed in <see cref="HealthScore.Deductions"/>, with what caused it
/// and what to do. Housekeeping (caches, temporary files, startup programmes, privacy settings,
/// memory speed) does not touch the score at all, however many the tool found.
/// </summary>
public static class HealthScorer
{
    // Bands, fixed rather than adjustable: 90 and 70 are the two places the number becomes something
    // people act on, and a setting for these would make the same machine change its mind.
    internal const int HealthyFrom = 90;
    /// <summary>
    /// A score of 70 to 89 needs attention; below 70 it depends on whether a decisive problem was
    /// found.
    /// </summary>
    internal const int AttentionFrom = 70;

    // Counted as a scored key and as assessing the firewall, though no rule takes points for it.
    internal const string FirewallProductKey = "fw.product";

    /// <summary>
    /// This text is kept in step with the rules by hand; changing a rule or its cap group means
    /// changing this too.
    /// </summary>
    public const string Coverage =
        "The score covers antivirus, the firewall, Windows Update, drive health, free space, " +
        "pending restarts, damage in Windows' own files, Windows' own stability record and, by a " +
        "few points at most, devices that are not working. Temporary files, caches, startup " +
        "programs, privacy settings, memory speed and event log errors never affect it.";

    /// <summary>
    /// The key prefix every device-problem finding carries.
    /// </summary>
    public const string DeviceProblemPrefix = "devices.problem.";

    /// <summary>
    /// The device-problem findings among <paramref name="findings"/>.
    /// </summary>
    public static IReadOnlyList<Finding> FromOtherTools(IEnumerable<Finding> findings)
        => findings?.Where(f => f.Key?.StartsWith(DeviceProblemPrefix, StringComparison.Ordinal) == true)
                    .ToList() ?? [];

    /// <summary>
    /// Anything outside these three severities means the check did not produce an answer.
    /// </summary>
    private static bool IsAssessed(FindingSeverity s)
        => s is FindingSeverity.Ok or FindingSeverity.Warning or FindingSeverity.Problem;

    // ---------------------------------------------------------------------------------------
    // Scoring
    // ---------------------------------------------------------------------------------------

    public static HealthScore Score(IEnumerable<Finding> findings)
    {
        var all = findings?.ToList() ?? [];

        // Rule keys must be unique, or building this dictionary throws.
        var rulesByKey = Rules.ToDictionary(r => r.Key, StringComparer.Ordinal);
        var prefixRules = Rules.Where(r => r.KeyIsPrefix).ToList();

        // Pair each finding with its rule, keeping the findings that actually cost something.
        var costing = new List<(ScoreRule Rule, Finding Finding, int Points)>();

        foreach (var f in all)
        {
            // Findings without a key can never match a rule, and are also ignored when working out
            // what was not checked.
            if (f.Key is null)
            {
                continue;
            }

            // An exact key claims the finding first; only otherwise are the prefix rules tried.
            var exact = rulesByKey.GetValueOrDefault(f.Key);
            // A rule registered under an exact key that is itself a prefix rule does not claim the
            // finding here; it is reached only through the prefix scan, so an exact non-prefix key
            // always wins over any prefix.
            var rule = exact is { KeyIsPrefix: false } ? exact : prefixRules.FirstOrDefault(r => r.Matches(f.Key));
            if (rule is null)
            {
                continue;
            }

            // A problem never costs less than a warning for the same rule, even where a rule lists
            // a smaller problem figure. Ok, unknown or any other severity costs nothing.
            var points = f.Severity switch
            {
                FindingSeverity.Warning => rule.WarningPoints,
                FindingSeverity.Problem => Math.Max(rule.ProblemPoints, rule.WarningPoints),
                _ => 0,
            };

            if (points > 0)
            {
                costing.Add((rule, f, points));
            }
        }

        // Apply caps: no cap group may cost more than its largest cap.
        var deductions = new List<ScoreDeduction>();

        foreach (var group in costing.GroupBy(c => c.Rule.CapGroup))
        {
            // Rules sharing a group can carry different caps; the largest one governs the whole
            // group. For example, firewall rules cap at 35, so public (25) plus private (12) gives
            // 25 and then 10 of the 12.
            var cap = group.Max(c => c.Rule.CapPoints);
            var spent = 0;

            // Bigger cuts are charged against the cap first, with label and key as tie-breaks, so
            // which finding gets reduced is the same on every run with the same findings.
            foreach (var c in group.OrderByDescending(c => c.Points)
                                   .ThenBy(c => c.Finding.Label, StringComparer.Ordinal)
                                   .ThenBy(c => c.Rule.Key, StringComparer.Ordinal))
            {
                // Once the cap is spent, later findings in the group are still listed with zero
                // points and marked reduced, so the reader sees them without them counting.
                var applied = Math.Max(0, Math.Min(c.Points, cap - spent));
                spent += applied;

                deductions.Add(new ScoreDeduction(
                    c.Rule.Key,
                    c.Finding.Label,
                    c.Finding.Value,
                    c.Finding.Severity,
                    applied,
                    c.Rule.Reason,
                    c.Rule.Advice,
                    AlreadyCounted: applied < c.Points));
            }
        }

        // Largest cut first, then rule order, then label, so the list reads most important
        // first and never reshuffles between nights.
        var ruleOrder = Rules.Select((r, i) => (r.Key, i)).ToDictionary(x => x.Key, x => x.i, StringComparer.Ordinal);
        // Every deduction key comes from a rule, so the lookup into the rule order cannot miss.
        // For prefix rules the key is the prefix, not the finding's own key.
        deductions = deductions
            .OrderByDescending(d => d.Points)
            .ThenBy(d => ruleOrder[d.Key])
            .ThenBy(d => d.Label, StringComparer.Ordinal)
            .ToList();

        // Caps bound each group, but the sum across groups can still exceed 100, hence the clamp
        // at zero.
        var total = Math.Clamp(100 - deductions.Sum(d => d.Points), 0, 100);

        // A core check with no assessed finding is listed as not checked.
        var notAssessed = CoreChecks
            .Where(core => !all.Any(f => f.Key is not null
                                         && core.Keys.Contains(f.Key, StringComparer.Ordinal)
                                         && IsAssessed(f.Severity)))
            .Select(core => core.Question)
            .ToList();

        // A decisive problem: something that stops the machine being safe to use. This is what
        // holds a green score back, without making any single housekeeping item bite that hard.
        var decisive = deductions.Any(d => d.Severity == FindingSeverity.Problem && rulesByKey[d.Key].Serious);

        // Below 70 the band drops to needs some work only when a decisive problem exists;
        // otherwise a low score stays at needs attention, so housekeeping alone cannot push it
        // lower.
        var band = total >= HealthyFrom ? HealthBand.Healthy
            : total >= AttentionFrom ? HealthBand.NeedsAttention
            : decisive ? HealthBand.NeedsSomeWork
            : HealthBand.NeedsAttention;

        // If a core check was not assessed, the number may still be high, but we do not call the
        // picture healthy: say what has not been looked at.
        if (notAssessed.Count > 0 && band == HealthBand.Healthy)
        {
            // Only a healthy band is replaced; an unchecked core area does not change a band that
            // is already below healthy.
            band = HealthBand.NotFullyChecked;
        }

        return new HealthScore(total, band, deductions, notAssessed);
    }

    // ---------------------------------------------------------------------------------------
    // Comparing two nights
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// What changed between two scores.
    /// </summary>
    public static ScoreChange Compare(HealthScore before, HealthScore after)
    {
        // A deduction is identified by rule key and label together, so two devices under the same
        // prefix rule are told apart. Zero-point entries are ignored on both sides, so one hidden
        // by a cap neither fixes nor introduces anything.
        var beforeIds = before.Deductions.Where(d => d.Points > 0).Select(d => d.Key + "|" + d.Label).ToHashSet(StringComparer.Ordinal);
        var afterIds = after.Deductions.Where(d => d.Points > 0).Select(d => d.Key + "|" + d.Label).ToHashSet(StringComparer.Ordinal);

        return new ScoreChange(
            before.Points,
            after.Points,
            Resolved: before.Deductions.Where(d => d.Points > 0 && !afterIds.Contains(d.Key + "|" + d.Label)).ToList(),
            Appeared: after.Deductions.Where(d => d.Points > 0 && !beforeIds.Contains(d.Key + "|" + d.Label)).ToList());
    }

    // ---------------------------------------------------------------------------------------
    // Advice
    // ---------------------------------------------------------------------------------------

    public static string Summarise(HealthScore score)
    {
        // Deductions are already ordered largest cut first, so the first costing entry is the main
        // one.
        var costing = score.Deductions.Where(d => d.Points > 0).ToList();

        if (costing.Count == 0)
        {
            // With nothing costing points, the message depends only on how many core checks went
            // unassessed.
            return score.NotChecked.Count switch
            {
                0 => "Nothing important needs attention.",
                1 => $"Nothing wrong found, but Brightfix could not check {score.NotChecked[0]}.",
                _ => $"Nothing wrong found, but {score.NotChecked.Count} things could not be checked.",
            };
        }

        var top = costing[0];
        var heading = $"Main thing to look at: {top.Label} ({top.Value}).";

        return costing.Count switch
        {
            1 => heading,
            2 => heading + " There is 1 more thing worth a look.",
            _ => heading + $" There are {costing.Count - 1} more things worth a look.",
        };
    }

    /// <summary>
    /// Whether a finding with this key can count towards the score.
    /// </summary>
    public static bool IsScoredKey(string? key)
        => key is not null && (key == FirewallProductKey || Rules.Any(r => r.Matches(key)));

    // ---------------------------------------------------------------------------------------
    // The rules
    // ---------------------------------------------------------------------------------------

    internal static readonly IReadOnlyList<ScoreRule> Rules =
    [
        new("av.protection", 0, 40, "antivirus", 40, Serious: true,
            Reason: "Nothing is scanning for viruses, so harmful files could run unchecked.",
            Advice: "If another antivirus is installed, open it and turn protection on, or uninstall it so Microsoft Defender takes over. If not, Security Sweep can switch Defender back on."),
        new("av.realtime", 0, 40, "antivirus", 40, Serious: true,
            Reason: "Files are not being scanned as they are opened.",
            Advice: "Security Sweep can switch it back on, unless your organisation manages this setting."),
        new("av.tamper", 5, 5, "tamper", 5, Serious: true,
            Reason: "Other software could switch the antivirus off without asking.",
            Advice: "Turn it on in Windows Security, under Virus and threat protection settings."),
        new("fw.public", 0, 25, "firewall", 35, Serious: true,
            Reason: "On public networks, such as cafes and airports, other devices can reach this computer.",
            Advice: "Security Sweep can switch it back on, unless your organisation manages it."),
        new("fw.private", 0, 12, "firewall", 35, Serious: true,
            Reason: "On your home network, other devices can reach this computer.",
            Advice: "Security Sweep can switch it back on, unless your organisation manages it."),
        new("fw.domain", 0, 12, "firewall", 35, Serious: true,
            Reason: "On your work network, other devices can reach this computer.",
            Advice: "Security Sweep can switch it back on, unless your organisation manages it."),

        new("av.definitions", 5, 15, "catch-up", 15, Serious: true,
            Reason: "Virus definitions that are out of date can miss newer threats.",
            Advice: "Connect to the internet, then open Windows Security and check for updates."),
        new("av.quickscan", 2, 2, "catch-up", 2, Serious: true,
            Reason: "A routine virus scan is overdue.",
            Advice: "Run a quick scan from Windows Security."),

        new("wu.lastinstall", 8, 20, "catch-up", 20, Serious: true,
            Reason: "Updates have not been installed recently, so security fixes may be missing.",
            Advice: "Open Settings, then Windows Update, and install what is waiting."),
        new("wu.lastsearch", 8, 20, "catch-up", 20, Serious: true,
            Reason: "Windows has not checked for updates recently.",
            Advice: "Open Settings, then Windows Update, and check. Windows Update Repair can help if it is stuck."),

        new("wu.service", 0, 35, "catch-up", 35, Serious: true,
            Reason: "Windows Update is switched off, so security fixes are not arriving.",
            Advice: "Worth finding out why before turning it back on. Some workplaces manage updates centrally."),

        new("disk.health", 15, 40, "disk-health", 40, Serious: true,
            Reason: "A drive that reports problems is more likely to fail.",
            Advice: "Back up anything important, then have the drive checked. It may need replacing."),
        new("disk.free", 5, 12, "upkeep", 15, Serious: false,
            Reason: "Large Windows updates need free space to install.",
            Advice: "Deep Cleanup can free more space, or move large files to another drive."),

        new("restart.pending", 5, 5, "upkeep", 15, Serious: false,
            Reason: "Some updates and repairs only finish after a restart.",
            Advice: "Restart the computer when it suits you."),

        new("stability.index", 3, 3, "upkeep", 15, Serious: false,
            Reason: "Windows' own reliability record shows frequent crashes or failures.",
            Advice: "Reliability Monitor in Windows shows exactly what has been failing."),

        // Damage in Windows' own files.
        new("win.image", 12, 15, "upkeep", 15, Serious: false,
            Reason: "Windows has found damage in its own files, which can stop updates and features from installing.",
            Advice: "System File Repair can fix it. It takes 10 to 30 minutes."),

        // A device that is not working. The only prefix rule, in its own cap group.
        new("devices.problem", 2, 2, "devices", 4, Serious: false,
            Reason: "A device that is not working can stop something on this computer from working, such as sound, Wi-Fi or a printer.",
            Advice: "Memory and Devices names each one and says what to try. Brightfix never installs drivers.", KeyIsPrefix: true),
    ];

    /// <summary>
    /// Each core check is assessed if any of its keys has an assessed finding; the firewall counts
    /// as checked by any one profile or by the product key alone.
    /// </summary>
    internal static readonly IReadOnlyList<CoreCheck> CoreChecks =
    [
        new("whether anything is protecting against viruses", ["av.protection"]),
        new("whether the firewall is on", ["fw.public", "fw.private", "fw.domain", "fw.product"]),
        new("whether Windows Update is working", ["wu.service"]),
        new("whether the drives are healthy", ["disk.health"]),
        new("how much free space there is", ["disk.free"]),
    ];

    /// <summary>
    /// Same identity as used in comparing two scores: rule key joined to label with a bar.
    /// </summary>
    internal static string Id(ScoreDeduction d) => d.Key + "|" + d.Label;
}
