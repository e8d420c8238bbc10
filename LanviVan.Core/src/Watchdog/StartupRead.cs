/*
 * Bundles one startup read: its autostart facts, the scopes read and partial groups.
 */
namespace LanviVan.Core.Watchdog;

internal sealed record StartupRead(
    IReadOnlyList<StartupFact> Facts, IReadOnlyList<string> Scopes,
    IReadOnlyCollection<string> PartialGroups
);
