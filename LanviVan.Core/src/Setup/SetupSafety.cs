using System.Collections.Generic;

namespace LanviVan.Core.Setup;

/// <summary>
/// One app the setup tool offers to install, with the group it is listed under, its
/// publisher, and where it installs from.
/// </summary>
public sealed record InstallOffer(
    string Id,
    string Name,
    string Group,
    string Publisher,
    InstallSource Source,
    string? AlsoInstalledAs = null,
    string? StoreFamily = null)
{
    /// <summary>The winget source name: winget or msstore.</summary>
    public string SourceName => Source == InstallSource.Winget
        ? "winget"
        : "msstore";
}

/// <summary>
/// One removable Store app: its package family name, shown name, publisher, and the
/// Store product id its Store page link is built from. <see cref="IdentityName"/> and
/// <see cref="PublisherId"/> are the parts of <see cref="FamilyName"/> before and after
/// its last '_'.
/// </summary>
public sealed record RemovalOffer(
    string FamilyName,
    string Name,
    string Publisher,
    string StoreProductId)
{
    /// <summary>
    /// FamilyName must contain a '_'. Without one, LastIndexOf returns -1 and this range throws.
    /// With "A_B_c", this gives "A_B".
    /// </summary>
    public string IdentityName => FamilyName[..FamilyName.LastIndexOf('_')];
    /// <summary>
    /// This takes everything after the last '_', so with "A_B_c" it gives "c". IdentityName keeps
    /// any earlier underscores.
    /// </summary>
    public string PublisherId => FamilyName[(FamilyName.LastIndexOf('_') + 1)..];

    /// <summary>
    /// StoreProductId is appended unencoded, so it must already be in a form that is valid in a URL
    /// path.
    /// </summary>
    public string StoreLink => "https://apps.microsoft.com/detail/" + StoreProductId;
}

/// <summary>
/// A desktop program's name and the publishers it may be listed under.
/// </summary>
public sealed record DesktopTrial(string Name, IReadOnlyList<string> Publishers);
