namespace LanviVan.Core.Space;

/// <summary>The places Windows keeps for its own use; the order is the tie-break between equal areas.</summary>
public enum KnownAreaKind
{
    Hibernation,
    PageFile,
    SwapFile,
    ComponentStore,
    WindowsUpdate,
    RestorePoints,
    RecycleBin,
    PreviousWindows,
    TempFiles,
    BrowserCaches,
}
