/*
 * Bundles one browser read: a managed flag, its facts, the scopes read and partial groups.
 */
namespace LanviVan.Core.Watchdog;

internal sealed record BrowserRead(
    bool Managed, IReadOnlyList<BrowserFact> Facts,
    IReadOnlyList<string> Scopes, IReadOnlyCollection<string> PartialGroups
);
