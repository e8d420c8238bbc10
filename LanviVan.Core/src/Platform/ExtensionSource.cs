namespace LanviVan.Core.Platform;

/// <summary>How a browser extension got onto the PC, read from the browser's own install location.</summary>
public enum ExtensionSource
{
    /// <summary>The location code was not one the readers know.</summary>
    Unknown,

    /// <summary>Installed from the browser's web store.</summary>
    Store,

    /// <summary>Installed by an organisation's policy.</summary>
    Organization,

    /// <summary>Put there by another program on the PC.</summary>
    OtherProgram,

    /// <summary>Loaded by hand (developer mode or unpacked).</summary>
    LoadedByHand,

    /// <summary>Claims to be from the store, but the evidence does not confirm it.</summary>
    Uncertain,
}
