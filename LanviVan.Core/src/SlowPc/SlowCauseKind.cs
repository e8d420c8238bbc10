namespace LanviVan.Core.SlowPc;

/// <summary>
/// Which load a slowness is put down to. The order is the order the rules add causes in and the
/// tie-break when two causes have the same share, so the same PC gives the same answer twice.
/// </summary>
public enum SlowCauseKind
{
    /// <summary>Free memory ran low while Windows paged, or the commit ceiling was nearly full.</summary>
    Memory,

    /// <summary>The system drive was rarely idle or slow to answer.</summary>
    Disk,

    /// <summary>The processor was busy most of the test.</summary>
    Processor,

    /// <summary>Windows or the firmware held the processor below its top speed.</summary>
    SpeedLimit
}
