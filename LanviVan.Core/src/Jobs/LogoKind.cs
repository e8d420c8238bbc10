namespace LanviVan.Core.Jobs;

/// <summary>What <see cref="ShopLogo.Detect"/> found the first bytes of a file to be.</summary>
public enum LogoKind
{
    /// <summary>Not an image the report embeds.</summary>
    None,

    Png,
    Jpeg,
}
