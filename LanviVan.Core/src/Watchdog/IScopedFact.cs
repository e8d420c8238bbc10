namespace LanviVan.Core.Watchdog;

/// <summary>A watched fact, keyed by scope ("machine" or a user's) and id, whose value later scans compare.</summary>
internal interface IScopedFact
{
    string Scope { get; }

    string Id { get; }

    string Value { get; }
}
