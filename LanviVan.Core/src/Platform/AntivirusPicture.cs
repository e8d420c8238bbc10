using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviVan.Core.Platform;

/// <summary>
/// Everything Security Center lists as antivirus, and whether it could be read at all.
/// </summary>
public sealed record AntivirusPicture(IReadOnlyList<AntivirusProduct> Products, bool Readable)
{
    public static AntivirusPicture Unavailable { get; } = new(Array.Empty<AntivirusProduct>(), false);

    /// <summary>
    /// Recomputed on every access; ActiveThirdParty and ThirdPartyNotWorking each filter the list
    /// again.
    /// </summary>
    public IReadOnlyList<AntivirusProduct> ThirdParty => Products.Where(p => !p.IsDefender).ToList();

    /// <summary>
    /// Where several third-party products work, the first in Security Center order is reported.
    /// </summary>
    public AntivirusProduct? ActiveThirdParty => ThirdParty.FirstOrDefault(p => p.IsWorking);

    /// <summary><c>true</c> when a third-party product is registered and working.</summary>
    public bool ThirdPartyInCharge => ActiveThirdParty != null;

    /// <summary>
    /// Includes products whose on/off state is unknown, since IsWorking needs Enabled to be true.
    /// </summary>
    public IReadOnlyList<AntivirusProduct> ThirdPartyNotWorking => ThirdParty.Where(p => !p.IsWorking).ToList();
}
