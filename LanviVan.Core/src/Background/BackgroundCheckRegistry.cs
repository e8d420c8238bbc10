using System.Runtime.Versioning;
using LanviVan.Core.Boot;
using LanviVan.Core.Licensing;
using LanviVan.Core.Watchdog;

namespace LanviVan.Core.Background;

/// <summary>
/// The set of checks one app's installation carries. The running app uses
/// <see cref="CreateDefault"/>.
///
/// This registry never scans: a check may touch the network, the drive or the logs, so an
/// untrusted folder must not be able to add one.
/// </summary>
public sealed class BackgroundCheckRegistry
{
    /// <summary>
    /// Ids are case-insensitive here, so "Watchdog" and "watchdog" are the same check and the later
    /// one replaces the earlier.
    /// </summary>
    private readonly Dictionary<string, IBackgroundCheck> _checks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every registered check, in id order, so a run always goes through them the same way.</summary>
    public IReadOnlyList<IBackgroundCheck> All => [.. _checks.Values.OrderBy(c => c.Id, StringComparer.Ordinal)];

    /// <summary>How many checks are registered.</summary>
    public int Count => _checks.Count;

    /// <summary>Adds a check, replacing an earlier one with the same id.</summary>
    public BackgroundCheckRegistry Register(IBackgroundCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);
        if (string.IsNullOrWhiteSpace(check.Id))
        {
            throw new ArgumentException("A background check needs an id.", nameof(check));
        }

        // The indexer overwrites rather than throwing, which is what lets a later registration
        // replace an earlier one.
        _checks[check.Id] = check;
        // Returns itself so registrations can be chained.
        return this;
    }

    /// <summary>Looks up one check by its id.</summary>
    public IBackgroundCheck? Find(string id) => _checks.TryGetValue(id, out var check) ? check : null;

    /// <summary>
    /// The checks that belong to one feature, in id order.
    /// </summary>
    public IReadOnlyList<IBackgroundCheck> For(Feature feature)
        => [.. All.Where(c => c.Feature == feature)];

    /// <summary>The checks the default distribution carries: the Watchdog's pass and the startup history.</summary>
    [SupportedOSPlatform("windows")]
    public static BackgroundCheckRegistry CreateDefault()
    {
        var registry = new BackgroundCheckRegistry();
        registry.Register(new WatchdogBackgroundCheck());
        registry.Register(new StartupHistoryCheck());
        return registry;
    }
}
