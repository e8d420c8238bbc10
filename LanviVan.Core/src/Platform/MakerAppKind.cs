namespace LanviVan.Core.Platform;

/// <summary>How a maker's own app is started: a Store app by its AUMID, a desktop program by its exe path.</summary>
public enum MakerAppKind
{
    Packaged,
    Desktop,

    /// <summary>The App's name for <see cref="Packaged"/>.</summary>
    StoreApp = Packaged,

    /// <summary>The App's name for <see cref="Desktop"/>.</summary>
    Program = Desktop,
}
