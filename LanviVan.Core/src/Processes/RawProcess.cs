using System.Diagnostics.CodeAnalysis;

namespace LanviVan.Core.Processes;

/// <summary>One process as read from the operating system, before paths or services are looked up.</summary>
public sealed record RawProcess
{
    public required int Pid { get; init; }
    public int ParentPid { get; init; }
    public required string Name { get; init; }
    public int SessionId { get; init; }
    public long CreateTime { get; init; }
    public long CpuTime { get; init; }
    public long PrivateBytes { get; init; }
    public long WorkingSet { get; init; }
    public long PrivateWorkingSet { get; init; }
    public int HandleCount { get; init; }
    public int ThreadCount { get; init; }
    public long ReadBytes { get; init; }
    public long WriteBytes { get; init; }
}
