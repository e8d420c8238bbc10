namespace LanviVan.Core.SlowPc;

/// <summary>
/// What one process cost while the observation ran: the CPU it burned, and
/// the input/output traffic it generated.
/// </summary>
/// <param name="Name">The process name, without the <c>.exe</c>.</param>
/// <param name="CpuPercent">
/// The CPU it burned, of one core — so a process using two and a half cores
/// reads 250. Every core, not a share of what it uses.
/// </param>
/// <param name="IoBytesPerSec">Reads, writes and other I/O together, in bytes a second.</param>
public sealed record ProcessActivity(string Name, double CpuPercent, double IoBytesPerSec);
