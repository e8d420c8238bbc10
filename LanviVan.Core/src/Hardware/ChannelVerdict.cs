namespace LanviVan.Core.Hardware;

/// <summary>
/// Whether the memory looks like it runs in dual channel, from <see cref="MemorySpeed.JudgeChannels"/>.
/// </summary>
public enum ChannelVerdict
{
    /// <summary>No modules, or labels that say nothing about the channels.</summary>
    Unknown,

    /// <summary>The modules sit in at least two different channels.</summary>
    LikelyDual,

    /// <summary>One module in a board with two or more slots: single channel, and a second stick would help.</summary>
    LikelySingleOneStick,

    /// <summary>Several modules, all in the same channel.</summary>
    LikelySingleSameChannel,

    /// <summary>One module in the only slot there is.</summary>
    OnlyOneSlot,
}
