namespace LanviVan.Core.DriveOptimize;

/// <summary>
/// One thing the drive optimiser can do. The order is the order changes run in: the module sorts
/// by it so schedule and TRIM settings come before retrims and defrags.
/// </summary>
public enum DriveAction
{
    /// <summary>Switch the weekly "Optimize drives" schedule back on.</summary>
    EnableSchedule,

    /// <summary>Turn TRIM (delete notifications) back on.</summary>
    TrimOn,

    /// <summary>Send a retrim to an SSD.</summary>
    Retrim,

    /// <summary>Defragment a hard disk.</summary>
    Defrag,
}
