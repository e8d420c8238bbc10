namespace LanviVan.Core.DriveOptimize;

/// <summary>Which single pass MSFT_Volume.Optimize is asked to make.</summary>
public enum OptimizeMode
{
    /// <summary>Defragment (hard disks).</summary>
    Defrag,

    /// <summary>Retrim (SSDs).</summary>
    Retrim,

    /// <summary>
    /// The module's name for a retrim. It must be the same value as <see cref="Retrim"/>, because the
    /// Windows side sets ReTrim only when the mode equals Retrim; a separate value would send neither pass.
    /// </summary>
    ParallelRetrim = Retrim,
}
