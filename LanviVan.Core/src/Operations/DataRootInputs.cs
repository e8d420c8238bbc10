namespace LanviVan.Core.Logging;

/// <summary>
/// Everything <see cref="DataRootResolver.Decide"/> needs, read once into plain values.
///
/// Gathering these - the registry keys, the marker file, the drive - is the part with Windows in it.
/// Keeping that apart means the PC-name sanitising, the drive refusals and the folder ordering all
/// run under test, without a registry or a drive to hand.
/// </summary>
public sealed record DataRootInputs
{
    /// <summary>The folder the running program is in.</summary>
    public required string ExeFolder { get; init; }

    /// <summary>
    /// Where records go when this copy was installed on a PC. Supplied rather than computed, so the
    /// resolver never reads the registry or this machine's drives.
    /// </summary>
    public required string InstalledRoot { get; init; }

    /// <summary>Whether a file called <c>brightfix.portable</c> sits next to the program.</summary>
    public bool MarkerExists { get; init; }

    /// <summary>The marker's contents, or null when it could not be read.</summary>
    public string? MarkerText { get; init; }

    /// <summary>What the program's drive is.</summary>
    public DriveDescription Drive { get; init; } = DriveDescription.Unknown;

    /// <summary>The Windows computer name this PC would use.</summary>
    public string? ComputerName { get; init; }

    /// <summary>The per-PC number Windows recorded at install, used to tell PCs with one name apart.</summary>
    public string? MachineGuid { get; init; }

    /// <summary>
    /// Whether a folder can actually be written. The caller supplies a real test.
    /// </summary>
    public Func<string, bool> CanWrite { get; init; } = _ => true;
}
