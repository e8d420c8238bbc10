namespace LanviVan.Core.Progress;

/// <summary>
/// The hand-tuned "how long does this usually take" figures, in seconds, keyed
/// by milestone and step keys («analyze:»/«execute:»). An unknown key simply has
/// no typical duration. Undo packages ("undo:" keys) share one small figure.
///
/// Most phases are fixed tools or single actions; a key whose figure is per
/// unit of work is multiplied by the <c>units</c> that <see cref="For"/> takes.
/// </summary>
public static class TypicalDurations
{
    /// <summary>Undo packages — seconds for one (keys are "undo:&lt;label&gt;").</summary>
    private const double UndoSeconds = 5;

    /// <summary>
    /// Lookups ignore case. A key that differs only in case from an entry gets that entry's figure.
    /// </summary>
    private static readonly Dictionary<string, double> Seconds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["restore-point"] = 30,

        // Analysis phases.
        ["analyze:tune-up"] = 8,
        ["analyze:system-snapshot"] = 3,
        ["analyze:health-check"] = 6,
        ["analyze:temp-cleanup"] = 2,
        ["analyze:system-cleanup"] = 3,
        ["analyze:browser-cache"] = 2,
        ["analyze:deep-cleanup"] = 45,
        ["analyze:space-map"] = 40,
        ["analyze:startup-manager"] = 3,
        ["analyze:privacy-toggles"] = 1,
        ["analyze:security-sweep"] = 5,
        ["analyze:app-updates"] = 30,
        ["analyze:repair-common"] = 2,
        ["analyze:repair-network"] = 6,
        ["analyze:repair-start-menu"] = 4,
        ["analyze:repair-disk-check"] = 3,
        ["analyze:repair-system-files"] = 5,
        ["analyze:repair-windows-update"] = 3,
        ["analyze:update-doctor"] = 15,
        ["analyze:scam-shield"] = 5,
        ["analyze:memory-devices"] = 10,
        ["analyze:boot-check"] = 3,
        ["analyze:slow-pc-check"] = 65,
        ["analyze:power-settings"] = 4,
        ["analyze:drive-optimize"] = 10,
        ["execute:drive-optimize"] = 120,
        ["analyze:system-inventory"] = 20,
        ["analyze:drive-health"] = 6,
        ["analyze:battery-report"] = 15,
        ["analyze:network-diagnostics"] = 15,
        ["analyze:deep-startup"] = 15,
        ["analyze:crash-analyzer"] = 10,
        ["analyze:event-triage"] = 15,
        ["analyze:defender-scan"] = 5,
        ["analyze:whats-running"] = 6,
        ["analyze:browser-hijack"] = 10,
        ["analyze:new-pc-setup"] = 25,

        // Driver maintenance.
        ["analyze:driver-updates"] = 60,
        ["analyze:driver-inventory"] = 8,
        ["analyze:driver-backup"] = 1,
        ["analyze:maker-driver-tools"] = 3,

        // Execution durable step keys (distinct from analyze: keys).
        ["execute:temp-cleanup"] = 5,
        ["execute:system-cleanup"] = 10,
        ["execute:browser-cache"] = 5,
        ["execute:deep-cleanup"] = 600,
        ["execute:startup-manager"] = 2,
        ["execute:privacy-toggles"] = 2,
        ["execute:security-sweep"] = 15,
        ["execute:app-updates"] = 90,
        ["execute:repair-common"] = 20,
        ["execute:repair-network"] = 45,
        ["execute:repair-start-menu"] = 30,
        ["execute:repair-disk-check"] = 5,
        ["execute:repair-system-files"] = 1500,
        ["execute:repair-windows-update"] = 90,
        ["execute:update-doctor"] = 900,
        ["execute:memory-devices"] = 15,
        ["execute:power-settings"] = 10,
        ["execute:new-pc-setup"] = 120,
        ["execute:defender-scan"] = 600,
        ["execute:browser-hijack"] = 10,
        ["execute:driver-updates"] = 180,
        ["execute:driver-backup"] = 60,
        ["execute:maker-driver-tools"] = 600
    };

    /// <summary>
    /// The keys whose figure is <em>per unit of work</em>, not per phase.
    /// <see cref="For"/> multiplies their figure by the unit count.
    /// </summary>
    private static readonly HashSet<string> PerItemKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "execute:app-updates",
        "execute:new-pc-setup"
    };

    /// <summary>
    /// Whether a key's typical figure is per unit of work (see <see cref="PerItemKeys"/>).
    /// </summary>
    public static bool IsPerItem(string key) => PerItemKeys.Contains(key);

    /// <summary>
    /// How long a phase usually takes, scaled to <paramref name="units"/> (at
    /// least one) when its key is per unit of work. <see langword="null"/> when
    /// the key has no typical duration.
    /// </summary>
    public static TimeSpan? For(string key, int units = 1)
    {
        if (!Seconds.TryGetValue(key, out var secondsPerUnit))
        {
            // A key that is not in the table gets a figure only when it is an undo package, and
            // every undo package gets the same figure whatever its label.
            if (!key.StartsWith("undo:", StringComparison.OrdinalIgnoreCase))
                return null;

            secondsPerUnit = UndoSeconds;
        }

        if (IsPerItem(key))
            secondsPerUnit *= Math.Max(1, units);

        return TimeSpan.FromSeconds(secondsPerUnit);
    }
}
