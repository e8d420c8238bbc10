namespace LanviVan.Core.Hardware;

/// <summary>How the page file is set up, as <see cref="MemoryDevicesAdvisor.JudgePageFile"/> reads it.</summary>
public enum PageFileState
{
    /// <summary>The page file settings could not be read.</summary>
    Unknown,

    /// <summary>Windows manages the page file for every drive.</summary>
    Automatic,

    /// <summary>A drive's page file is set to "system managed" (0 and 0).</summary>
    PerDriveAutomatic,

    /// <summary>Sizes were set by hand.</summary>
    Custom,

    /// <summary>No page file at all.</summary>
    NoPageFile,

    /// <summary>Every page file is capped below 1 GB.</summary>
    TinyFixed,
}
