namespace LanviVan.Core.Platform;

/// <summary>
/// The firewalls other than Windows Firewall that Security Center lists.
/// </summary>
/// <param name="Products">Third-party firewalls, in Security Center order.</param>
public sealed record FirewallPicture(IReadOnlyList<FirewallProduct> Products)
{
    /// <summary>Security Center could not be read.</summary>
    public static FirewallPicture Unavailable { get; } = new(Array.Empty<FirewallProduct>());

    /// <summary>
    /// The first firewall that is switched on and whose program is there; null when none is in
    /// charge, so Windows Firewall's own profiles decide.
    /// </summary>
    public FirewallProduct? ActiveProduct => Products.FirstOrDefault(p => p.IsWorking);
}
