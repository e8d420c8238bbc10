namespace LanviVan.Core.Boot;

// One startup item that slowed startup down: how often it was seen and its average delay.
public sealed record BootSlowSummary(BootSlowKind Kind, string Name, int Times, long AverageDelayMs)
{
    // Delay weighted by how often it happens.
    public long Weight => Times * AverageDelayMs;
}
