using System.Runtime.InteropServices;

namespace LanviVan.Core.Hardware;

/// <summary>
/// One seed row: a platform generation's speed-limit pair for 2 vs 4 sticks.
/// Maker drives the profile noun (XMP vs EXPO vs generic).
/// </summary>
public sealed record PlatformMemoryLimit(
    string Platform,
    string Maker,
    int TwoStickMts,
    int FourStickMts)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so any other maker string, or different casing, falls
    /// back to the generic "XMP or EXPO".
    /// </summary>
    public string ProfileName => Maker switch
    {
        "AMD" => "EXPO",
        "Intel" => "XMP",
        _ => "XMP or EXPO"
    };
}
