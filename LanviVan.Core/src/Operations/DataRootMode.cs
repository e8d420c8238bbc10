namespace LanviVan.Core.Logging;

/// <summary>
/// Where the program keeps its records for this run, as decided by <see cref="DataRootResolver.Decide"/>.
/// </summary>
public enum DataRootMode
{
    /// <summary>Records in the installed data root on this PC; nothing to warn about.</summary>
    Installed,

    /// <summary>A portable marker was found and its data folder on the program's drive is usable.</summary>
    Portable,

    /// <summary>
    /// A portable marker was found but its data folder could not be used, so records fall back to
    /// the installed root for now. Settings are not saved in this mode.
    /// </summary>
    PortableFallback,

    /// <summary>
    /// The App's name for the plain in-account mode. The same value as <see cref="Installed"/>, so
    /// it is never taken for a portable copy.
    /// </summary>
    PlainInAccount = Installed,
}
