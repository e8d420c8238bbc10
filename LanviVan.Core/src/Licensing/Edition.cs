namespace LanviVan.Core.Licensing;

/// <summary>
/// The products a licence can buy, ranked: <see cref="Editions.Includes"/> reads a higher edition
/// as covering every one below it, so the order of the members is the order of what they unlock.
/// </summary>
public enum Edition
{
    /// <summary>The free program. Zero, so "no valid key" defaults to it.</summary>
    Home = 0,

    /// <summary>Autopilot, Watchdog and the other background features.</summary>
    Plus = 1,

    /// <summary>Technician mode. Ranked above Plus because a Technician key includes Plus.</summary>
    Technician = 2,

    /// <summary>Technician mode for a shop with several seats; the highest rank.</summary>
    Business = 3,

    /// <summary>
    /// The shop floor's own modules: the free tier, under the name ToolkitSession checks so such
    /// modules are never blocked. The same value as <see cref="Home"/>, because no licence names it
    /// and it must not rank above any paid edition.
    /// </summary>
    ShopFloor = Home,
}
