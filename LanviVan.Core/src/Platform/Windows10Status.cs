namespace LanviVan.Core.Platform;

/// <summary>Where a Windows 10 build stands against the 22H2 lifecycle, from <see cref="WindowsLifecycle.Classify"/>.</summary>
public enum Windows10Status
{
    /// <summary>The build or edition could not be read.</summary>
    CouldNotCheck,

    /// <summary>Not Windows 10 at all (older Windows, Windows 11 or a server).</summary>
    NotWindows10,

    /// <summary>A Windows 10 version before 22H2, which no longer gets updates.</summary>
    OlderThan22H2,

    /// <summary>Windows 10 22H2, the last version.</summary>
    Version22H2,

    /// <summary>A long-term servicing (LTSC) edition, which has its own dates.</summary>
    LongTermServicing,
}
