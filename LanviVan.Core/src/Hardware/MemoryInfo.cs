/*
 * Immutable records for a machine's memory and page-file facts: MemoryFacts gathers modules,
 * capacity, commit figures, event counts, top processes and a nested PageFileFacts, which holds
 * the page-file setting and in-use lists.
 */
namespace LanviVan.Core.Hardware;

public sealed record PageFileSettingInfo(string Name, int InitialMb, int MaximumMb);

public sealed record PageFileInUse(string Name, int AllocatedMb);

/// <summary>
/// AutomaticManaged is a nullable bool, so null is a third state apart from true and false.
/// </summary>
public sealed record PageFileFacts(
    bool? AutomaticManaged,
    IReadOnlyList<PageFileSettingInfo> Settings,
    IReadOnlyList<PageFileInUse> InUse,
    long? SystemDriveFreeBytes);

public sealed record ProcessMemory(string Name, int Processes, long PrivateBytes);

public sealed record MemoryTestResult(DateTime When, bool ErrorsFound);

public sealed record MemoryFacts
{
    /// <summary>
    /// Both lists start as an empty array, so they read as non-null unless an initializer sets null
    /// explicitly.
    /// </summary>
    public IReadOnlyList<DimmInfo> Dimms { get; init; } = Array.Empty<DimmInfo>();
    public int? Slots { get; init; }
    public string? ProcessorName { get; init; }
    public bool IsVirtualMachine { get; init; }
    public long? InstalledBytes { get; init; }
    public long? UsableBytes { get; init; }
    public MemoryTestResult? LastMemoryTest { get; init; }
    public int? HardwareErrorEvents { get; init; }
    public long? CommitBytes { get; init; }
    public long? CommitLimitBytes { get; init; }
    public int? LowMemoryEvents { get; init; }
    public IReadOnlyList<ProcessMemory> TopPrograms { get; init; } = Array.Empty<ProcessMemory>();
    public PageFileFacts? PageFile { get; init; }
    public bool? Compression { get; init; }
    public bool SysMainDisabled { get; init; }
}
