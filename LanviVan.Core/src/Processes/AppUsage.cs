namespace LanviVan.Core.Processes;

/// <summary>
/// One program, with all its copies added together: processor share,
/// memory, number of copies, and the program's path when known.
/// </summary>
public sealed record AppUsage(string Name, double CpuPercent, long Memory, int Count, string? Path);
