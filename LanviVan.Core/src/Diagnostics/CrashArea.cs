namespace LanviVan.Core.Diagnostics;

/// <summary>
/// The part of the machine a crash points at, so the stop-code notes and the next steps can be
/// grouped the way a person thinks about them.
/// </summary>
public enum CrashArea
{
    /// <summary>Windows itself, and the fallback when a stop code is not in the table.</summary>
    System,

    /// <summary>A device driver.</summary>
    Driver,

    /// <summary>The memory (RAM).</summary>
    Memory,

    /// <summary>The drive or the file system on it.</summary>
    Disk,

    /// <summary>The hardware in general, as reported by WHEA.</summary>
    Hardware,

    /// <summary>The graphics card or its driver.</summary>
    Graphics,

    /// <summary>The power supply or power management (sleep, unexpected power loss).</summary>
    Power,
}
