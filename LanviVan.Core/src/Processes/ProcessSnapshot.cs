using System.Collections;

namespace LanviVan.Core.Processes;

/// <summary>
/// One reading of the machine's programs — taken fast, then completed.
/// Programs, services, processor, and memory appear as soon as Windows
/// answers; CPU and the network complete behind from their own immediate
/// second reading. RAM everywhere, CPU per process, network per process.
/// </summary>
public sealed class ProcessSnapshot
{
    public required DateTimeOffset Taken { get; init; }

    public required IReadOnlyList<ProcessInfo> Processes { get; init; }

    /// <summary>Warnings, each readable in a line.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Processor threads on this machine (for per-core alarms).</summary>
    public int ProcessorCount { get; init; } = Environment.ProcessorCount;

    public bool HasCpu { get; init; }
    public bool ConnectionsRead { get; init; }
    public bool ServicesRead { get; init; }

    /// <summary>Processes whose signature has not been checked yet.</summary>
    public int SignaturesPending { get; init; }

    /// <summary>Machine-wide processor load — what Task Manager's Performance tab shows.</summary>
    public double TotalCpuPercent => Processes.Where(p => !p.IsIdle).Sum(p => p.CpuPercent ?? 0);

    /// <summary>Every running process except the idle one.</summary>
    public IEnumerable<ProcessInfo> Programs => Processes.Where(p => !p.IsIdle);

    /// <summary>
    /// Processes is init-only, so the cached lookup never needs rebuilding.
    /// </summary>
    private Dictionary<int, ProcessInfo>? _byPid;

    public ProcessInfo? Find(int pid)
    {
        // Built on first lookup and reused; if two entries share a process number, the first
        // listed wins.
        _byPid ??= Processes.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
        return _byPid.TryGetValue(pid, out var process) ? process : null;
    }

    /// <summary>Process → its parent → its parent, from the process itself up to the top.</summary>
    public IReadOnlyList<ProcessInfo> ParentChain(ProcessInfo process)
    {
        var chain = new List<ProcessInfo>();
        var seen = new HashSet<int>();
        ProcessInfo? current = process;

        // Stops at a process number already in the chain, so a parent loop (a process listing
        // itself or a descendant as parent) cannot run forever.
        while (current != null && seen.Add(current.Pid))
        {
            chain.Add(current);
            // A parent that is missing from this reading ends the chain there.
            current = current.ParentPid is int parent ? Find(parent) : null;
        }
        return chain;
    }

    /// <summary>
    /// Excludes the process itself, since a process can name its own number as parent.
    /// </summary>
    public IReadOnlyList<ProcessInfo> ChildrenOf(ProcessInfo process) =>
        Processes.Where(p => p.ParentPid == process.Pid && p.Pid != process.Pid).ToList();
}
