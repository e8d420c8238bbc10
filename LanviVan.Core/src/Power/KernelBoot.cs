namespace LanviVan.Core.Power;

/// <summary>
/// One boot as the Kernel-General boot event logged it: when it happened and what kind of start it was.
/// </summary>
/// <param name="When">When the boot was logged.</param>
/// <param name="BootType">The event's BootType, which tells a full boot from a fast start.</param>
public sealed record KernelBoot(DateTimeOffset When, KernelBoot.BootKind BootType)
{
    /// <summary>The Kernel-General BootType values, kept at their logged numbers so the reader can cast.</summary>
    public enum BootKind
    {
        /// <summary>A full (cold) boot.</summary>
        Full = 0,

        /// <summary>A fast start, resumed from the hibernated kernel.</summary>
        Fast = 1,

        /// <summary>A resume from hibernation.</summary>
        Resume = 2,
    }
}
