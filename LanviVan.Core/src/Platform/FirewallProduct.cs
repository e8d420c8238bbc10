namespace LanviVan.Core.Platform;

/// <summary>
/// A firewall product as the Windows Security Center reports it.
/// </summary>
/// <param name="Name">The product's display name.</param>
/// <param name="State">The center's product state.</param>
/// <param name="ProgramFound">Whether the product's program was found, where that was checked.</param>
public sealed record FirewallProduct(string Name, int State, bool? ProgramFound = null)
{
    /// <summary>
    /// <c>true</c> if the center reports the product as enabled, <c>false</c> if not, and
    /// <c>null</c> where its state does not say.
    /// </summary>
    public bool? Enabled => SecurityCenter.IsEnabled(State);

    /// <summary>Whether the product is enabled and its program was not found missing.</summary>
    public bool IsWorking => Enabled == true && ProgramFound != false;
}
