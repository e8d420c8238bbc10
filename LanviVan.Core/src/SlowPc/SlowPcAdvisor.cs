/*
 * Turns a run of one second performance samples, plus a few facts about the PC, into plain
 * language findings about why it felt slow. Four detectors (memory, disk, processor, speed limit)
 * each test their own counters. Each returns a SlowCause carrying the share of seconds its rule
 * held, or null, and Causes keeps the worst three. Build and Summarise both start from Causes, and
 * Build then adds busy processes, one row per measured area and the PC facts, in that order. Null
 * counter values are skipped rather than read as zero, and most wording comes from SlowPcWording.
 */
using System.Globalization;

namespace LanviVan.Core.SlowPc;

public static class SlowPcAdvisor
{
    // How many samples the tests need before they say anything.
    public const int MinSamples = 10;

    /// <summary>
    /// Processor Utility strictly above this counts a second as busy. Processor needs that in more
    /// than half of the seconds that have a value.
    /// </summary>
    public const double CpuBusyPercent = 85;
    /// <summary>
    /// Disk % Idle Time strictly below this counts a second as busy for the idle rule in Disk.
    /// </summary>
    public const double DiskIdleBelow = 10;
    /// <summary>
    /// A second counts as slow only when it is strictly above this. The latency rule also needs the
    /// run's average above it.
    /// </summary>
    public const double DiskLatencyMs = 15;
    /// <summary>
    /// This is a fraction of total physical memory. With 8192 MB installed, a second counts as
    /// short when Available MBytes is under 819.2 and paging is high at the same time.
    /// </summary>
    public const double AvailableBelowShare = 0.10;
    /// <summary>
    /// Pages Input/sec at or above this marks a second as short of memory, but only together with
    /// low available memory.
    /// </summary>
    public const double PagesInputHigh = 100;
    /// <summary>
    /// Committed Bytes In Use strictly above this counts a second. More than half of such seconds
    /// is enough for a memory cause on its own.
    /// </summary>
    public const double CommitAbove = 90;
    /// <summary>
    /// Thermal Zone % Passive Limit strictly below this counts a second as held back. Speed limit
    /// rules need only more than a quarter of the seconds.
    /// </summary>
    public const double PassiveBelow = 100;
    /// <summary>
    /// TemporaryActivity keeps a process whose average processor percentage is at or above this, or
    /// whose reads and writes reach ActivityIoBytes.
    /// </summary>
    public const double ActivityCpuPercent = 5;
    /// <summary>
    /// Compared with ProcessActivity.IoBytesPerSec using &gt;=, so a process at exactly 2,097,152
    /// bytes a second qualifies.
    /// </summary>
    public const double ActivityIoBytes = 2 * 1_048_576.0;   // 2 MB a second.
    /// <summary>
    /// Four detectors can fire, so at most one cause is ever dropped by this cap.
    /// </summary>
    public const int MaxCauses = 3;

    /// <summary>
    /// Runs the detectors in a fixed order and drops the nulls. Below MinSamples it returns an
    /// empty list, so no rule fires on a short run. Shares are rounded to three places before
    /// sorting, so 0.6001 and 0.6004 count as equal and the kind order decides.
    /// </summary>
    public static IReadOnlyList<SlowCause> Causes(SlowPcRun run, SlowPcFacts facts)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(facts);
        if (run.Samples.Count < MinSamples) return Array.Empty<SlowCause>();

        var causes = new List<SlowCause>();

        var memory = Memory(run.Samples, facts);
        if (memory is not null) causes.Add(memory);

        var disk = Disk(run.Samples);
        if (disk is not null) causes.Add(disk);

        var processor = Processor(run.Samples);
        if (processor is not null) causes.Add(processor);

        var speedLimit = SpeedLimit(run.Samples);
        if (speedLimit is not null) causes.Add(speedLimit);

        // Worst share first. Causes of the same kind are already one row each,
        // so the kind order is only a tie break to keep the same PC giving the
        // same answer twice.
        return causes.OrderByDescending(c => Math.Round(c.Share, 3))
            .ThenBy(c => (int)c.Kind)
            .Take(MaxCauses)
            .ToList();
    }

    // Busy means more than half the seconds were above the limit.
    // One busy window is not why the PC feels slow.
    internal static SlowCause? Processor(IReadOnlyList<SlowPcSample> samples)
    {
        // Only seconds with a value count, so the denominator is the number of measured seconds,
        // not the run length.
        var values = samples.Select(s => s.CpuUtility).OfType<double>().ToList();
        if (values.Count == 0) return null;

        int busy = values.Count(v => v > CpuBusyPercent);
        // Strictly more than half is needed. With 20 measured seconds, 10 busy returns null and 11
        // gives a share of 0.55.
        if (busy * 2 <= values.Count) return null;

        // The share is the fraction of measured seconds that were busy. CauseFinding later turns
        // it back into a count of seconds.
        return new SlowCause(SlowCauseKind.Processor, (double)busy / values.Count,
            $"% Processor Utility above {Num(CpuBusyPercent)} in {busy} of {values.Count} seconds, " +
            $"average {Num(values.Average())}.");
    }

    /// <summary>
    /// Two independent rules, either of which can raise the cause. The reported share is the larger
    /// of the two.
    /// </summary>
    internal static SlowCause? Disk(IReadOnlyList<SlowPcSample> samples)
    {
        var idle = samples.Select(s => s.DiskIdle).OfType<double>().ToList();
        var latency = samples.Select(s => s.DiskLatencyMs).OfType<double>().ToList();

        int idleBelow = idle.Count(v => v < DiskIdleBelow);
        // Idle rule: more than half of the idle readings must be below DiskIdleBelow. Otherwise
        // the share is 0, so it cannot win Math.Max.
        double byIdle = idle.Count > 0 && idleBelow * 2 > idle.Count
            ? (double)idleBelow / idle.Count : 0;

        int slow = latency.Count(v => v > DiskLatencyMs);
        // The latency rule also needs the average above the limit. For example, 7 of 12 seconds
        // above 15 ms with an average of 12 ms gives 0.
        double byLatency = latency.Count > 0 && slow * 2 > latency.Count && latency.Average() > DiskLatencyMs
            ? (double)slow / latency.Count : 0;

        if (byIdle == 0 && byLatency == 0) return null;

        // The detail lists every counter that had values, including any whose rule did not hold,
        // so both sets of evidence appear.
        var bits = new List<string>();
        if (idle.Count > 0)
            bits.Add($"% Idle Time below {Num(DiskIdleBelow)} in {idleBelow} of {idle.Count} seconds, average {Num(idle.Average())}");
        if (latency.Count > 0)
            bits.Add($"Avg. Disk sec/Transfer above {Num(DiskLatencyMs)} ms in {slow} of {latency.Count} seconds, average {Num(latency.Average())} ms");
        // Queue length only feeds the detail text; no rule tests it.
        var queue = samples.Select(s => s.DiskQueue).OfType<double>().ToList();
        if (queue.Count > 0)
            bits.Add("Current Disk Queue Length average " + Num(queue.Average()));

        return new SlowCause(SlowCauseKind.Disk, Math.Max(byIdle, byLatency), string.Join(". ", bits) + ".");
    }

    /// <summary>
    /// Raises a memory cause when either rule holds for more than half of its seconds: low memory
    /// together with heavy paging, or high commit. The share is the larger of the two.
    /// </summary>
    internal static SlowCause? Memory(IReadOnlyList<SlowPcSample> samples, SlowPcFacts facts)
    {
        double share = 0;
        var notes = new List<string>();

        // Windows starts paging well before memory is gone, so the straitened
        // span is the honest condition: free memory down with the pager working
        // hard. A PC that simply keeps free memory to hand is healthy.
        if (facts.MemoryBytes is { } total and > 0)
        {
            // Converted with 1,048,576 bytes per MB so the total can be compared with AvailableMb.
            double totalMb = total / 1_048_576.0;
            // Only seconds where both counters returned a value take part, so a null in either is
            // never read as zero.
            var straitened = samples
                .Where(s => s.AvailableMb is not null && s.PagesInputPerSec is not null)
                .ToList();
            if (straitened.Count > 0)
            {
                // A second counts only when both conditions hold at once. Low free memory with
                // little paging does not count, and neither does heavy paging with plenty free.
                int n = straitened.Count(s => s.AvailableMb < totalMb * AvailableBelowShare
                    && s.PagesInputPerSec >= PagesInputHigh);
                if (n * 2 > straitened.Count) share = Math.Max(share, (double)n / straitened.Count);
                // The note is added even when the rule did not hold, giving the averages as
                // evidence.
                notes.Add($"Available MBytes under {Num(AvailableBelowShare * 100)}% of {Num(totalMb)} MB with Pages Input/sec at {Num(PagesInputHigh)} or more " +
                    $"in {n} of {straitened.Count} seconds (average {Num(straitened.Average(s => s.AvailableMb!.Value))} MB available, {Num(straitened.Average(s => s.PagesInputPerSec!.Value))} pages in a second)");
            }
        }

        // The commit rule does not use the memory total, so it still runs when MemoryBytes is
        // unknown or zero.
        var commit = samples.Select(s => s.CommitPercent).OfType<double>().ToList();
        if (commit.Count > 0)
        {
            int full = commit.Count(v => v > CommitAbove);
            if (full * 2 > commit.Count) share = Math.Max(share, (double)full / commit.Count);
            notes.Add($"% Committed Bytes In Use above {Num(CommitAbove)} in {full} of {commit.Count} seconds, average {Num(commit.Average())}");
        }

        // Share stays 0 when neither rule held, and in that case the gathered notes are discarded.
        if (share <= 0) return null;
        return new SlowCause(SlowCauseKind.Memory, share, string.Join(". ", notes) + ".");
    }

    /// <summary>
    /// Uses a lower bar than the other detectors: more than a quarter of the seconds. Either the
    /// power information rule or the thermal rule can raise it.
    /// </summary>
    internal static SlowCause? SpeedLimit(IReadOnlyList<SlowPcSample> samples)
    {
        double share = 0;
        var notes = new List<string>();

        // Seconds without a SpeedCapped value are left out of the denominator.
        var capped = samples.Select(s => s.SpeedCapped).OfType<bool>().ToList();
        if (capped.Count > 0)
        {
            int n = capped.Count(c => c);
            // With 40 seconds measured, 10 capped gives 40, which is not above 40, so it fails. 11
            // capped gives a share of 0.275.
            if (n * 4 > capped.Count) share = Math.Max(share, (double)n / capped.Count);
            // The lowest limit and rated speed come from seconds that reported a MhzLimit. These
            // need not be the same seconds as those in the capped count.
            var seen = samples.Where(s => s.MhzLimit is not null).ToList();
            notes.Add($"CallNtPowerInformation MhzLimit below MaxMhz in {n} of {capped.Count} seconds " +
                $"(lowest limit {seen.Min(s => s.MhzLimit)} MHz, rated {seen.Max(s => s.MaxMhz)} MHz)");
        }

        var passive = samples.Select(s => s.PassiveLimit).OfType<double>().ToList();
        if (passive.Count > 0)
        {
            // The same quarter rule, applied to the thermal passive limit.
            int n = passive.Count(v => v < PassiveBelow);
            if (n * 4 > passive.Count) share = Math.Max(share, (double)n / passive.Count);
            notes.Add($"Thermal Zone % Passive Limit below {Num(PassiveBelow)} in {n} of {passive.Count} seconds, lowest {Num(passive.Min())}");
        }

        if (share <= 0) return null;
        return new SlowCause(SlowCauseKind.SpeedLimit, share, string.Join(". ", notes) + ".");
    }

    // Processes that showed real activity, where the note says only what the
    // run can say: that this program was running while the PC struggled. Not
    // what the program usually does, nor that it is why.
    public static IReadOnlyList<(ProcessActivity Process, string Note)> TemporaryActivity(SlowPcRun run)
    {
        // A process qualifies on either threshold, and processes whose TemporaryNote is null are
        // dropped. Grouping keeps the first process in run.Processes order for each note, so two
        // processes sharing a note give a single row.
        ArgumentNullException.ThrowIfNull(run);
        // One row per distinct note.
        return run.Processes
            .Where(p => p.CpuPercent >= ActivityCpuPercent || p.IoBytesPerSec >= ActivityIoBytes)
            .Select(p => (Process: p, Note: SlowPcWording.TemporaryNote(p.Name)))
            .Where(x => x.Note is not null)
            .GroupBy(x => x.Note!)
            .Select(g => (g.First().Process, g.Key))
            .ToList();
    }

    /// <summary>
    /// Returns one sentence for the run. Below MinSamples, a stopped run is reported by its sample
    /// count, while a run that was not stopped gets the not-measured message.
    /// </summary>
    public static string Summarise(SlowPcRun run, SlowPcFacts facts)
    {
        ArgumentNullException.ThrowIfNull(run);
        int n = run.Samples.Count;

        // Too few samples: the PC was not judged.
        if (n < MinSamples)
            return run.Stopped
                ? SlowPcWording.StoppedTooSoon(n)
                : "Windows did not share its performance numbers on this PC, so nothing could be measured.";

        // Enough samples but no counter value in any of them is treated the same as getting no
        // numbers.
        if (!AnyMeasured(run)) return "Windows did not share its performance numbers on this PC, so nothing could be measured.";

        var causes = Causes(run, facts);
        // A stopped run with enough samples is still judged, with the StoppedEarly sentence in
        // front.
        string lead = run.Stopped ? SlowPcWording.StoppedEarly(n) + " " : string.Empty;
        return lead + (causes.Count == 0
            ? "Nothing stood out during the test."
            : SlowPcWording.StoodOut(causes.Select(c => SlowPcWording.ShortName(c.Kind)).ToList()));
    }

    /// <summary>
    /// Findings come out in a fixed order: the stopped notice, then the causes or a single
    /// all-clear, then busy processes, the four measured parts and facts about the PC. The Group
    /// text sorts them into sections.
    /// </summary>
    public static IReadOnlyList<LanviVan.Core.Abstractions.Finding> Build(SlowPcRun run, SlowPcFacts facts)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(facts);
        var findings = new List<LanviVan.Core.Abstractions.Finding>();
        int n = run.Samples.Count;

        // Added whatever the sample count; its note depends on whether the run reached MinSamples.
        if (run.Stopped)
            findings.Add(new LanviVan.Core.Abstractions.Finding
            {
                Label = "Test stopped early",
                Value = SlowPcWording.StoppedValue(n, run.RequestedSeconds),
                Note = n < MinSamples
                    ? "That was too short to say what held your PC up. Run it again and let it finish."
                    : "What follows covers only the part that ran.",
                Group = "What stood out",
                Detail = $"{n} of {run.RequestedSeconds} one second samples taken before the test was stopped.",
            });

        // Causes is already empty below MinSamples. The extra AnyMeasured test keeps the all-clear
        // from appearing when no counter gave a value.
        var causes = Causes(run, facts);
        if (n >= MinSamples && AnyMeasured(run))
        {
            if (causes.Count == 0)
                findings.Add(new LanviVan.Core.Abstractions.Finding
                {
                    Label = "Nothing stood out",
                    Value = "Your PC kept up during the test",
                    Note = "If it still feels slow, run the test again while you do the slow thing, " +
                        "or try Startup Programs to turn off programs you do not need at startup.",
                    Severity = LanviVan.Core.Abstractions.FindingSeverity.Good,
                    Group = "What stood out",
                    Detail = $"{n} one second samples. No rule held for more than half of them " +
                        "(a quarter for the processor speed limit).",
                });

            // Causes arrive already sorted worst first and capped at MaxCauses.
            foreach (var cause in causes) findings.Add(CauseFinding(cause, run, facts, n));
        }

        // Busy processes come from run.Processes, not the samples, so they are listed even on
        // short or unmeasured runs.
        foreach (var (p, note) in TemporaryActivity(run))
            findings.Add(new LanviVan.Core.Abstractions.Finding
            {
                Label = SlowPcWording.TemporaryLabel(p.Name),
                Value = p.Name,
                Note = note,
                Group = "What else was going on",
                Detail = $"Average {Num(p.CpuPercent)}% of the processor and " +
                    $"{LanviVan.Core.Platform.ByteSize.Format((long)p.IoBytesPerSec)} a second of reads and writes.",
            });

        findings.AddRange(Measured(run, causes));
        findings.AddRange(Facts(facts));

        return findings;
    }

    // Handled by section lists the doctor that does the fixing with the
    // evidence behind it, not a bare instruction.
    private static LanviVan.Core.Abstractions.Finding CauseFinding(SlowCause cause, SlowPcRun run,
        SlowPcFacts facts, int n)
    {
        // Turns the share back into whole seconds for the value text. For example, a share of 0.55
        // over 20 samples gives 11.
        int seconds = (int)Math.Round(cause.Share * n);
        string note;
        string handled;
        switch (cause.Kind)
        {
            case SlowCauseKind.Disk:
                // The process with the most reads and writes, ignoring those at zero. It is null
                // when none had any, and then a null name and note are passed on.
                var busiest = run.Processes.Where(p => p.IoBytesPerSec > 0).MaxBy(p => p.IoBytesPerSec);
                // SystemDiskIsHdd == true treats an unknown drive type as not a hard disk.
                note = SlowPcWording.DiskNote(facts.SystemDiskIsHdd == true, seconds, n,
                    busiest?.Name, busiest is null ? null : SlowPcWording.TemporaryNote(busiest.Name),
                    facts.SystemFreeLevel is LanviVan.Core.Platform.FreeSpaceLevel.Low
                        or LanviVan.Core.Platform.FreeSpaceLevel.Critical);
                // Low or Critical free space adds the space tools to the list, using the same test
                // as the flag passed to DiskNote.
                handled = facts.SystemFreeLevel is LanviVan.Core.Platform.FreeSpaceLevel.Low
                        or LanviVan.Core.Platform.FreeSpaceLevel.Critical
                    ? "startup-manager, space-map, system-cleanup" : "startup-manager";
                if (busiest is not null)
                    handled += $". Most reads and writes: {busiest.Name}, {LanviVan.Core.Platform.ByteSize.Format((long)busiest.IoBytesPerSec)} a second";
                if (facts.SystemDiskIsHdd == true)
                    handled += ". " + "Source: Principled Technologies study commissioned by Microsoft, SSD vs HDD laptops: apps launched 3.3 to 4.7 times faster on the SSD laptops.".TrimEnd('.');
                break;

            case SlowCauseKind.Memory:
                note = "Windows had to keep moving things between memory and the drive. " +
                    "Closing programs and browser tabs you are not using frees memory now. " +
                    "Memory and Devices shows what uses it and whether adding more memory would help, " +
                    "and Startup Programs can stop programs that sit in memory from the moment Windows starts.";
                handled = "memory-devices, startup-manager";
                break;

            case SlowCauseKind.Processor:
                // The busiest process by processor share, ignoring processes at zero. It is null
                // when none used any processor.
                var cpu = run.Processes.Where(p => p.CpuPercent > 0).MaxBy(p => p.CpuPercent);
                note = SlowPcWording.ProcessorNote(cpu?.Name, cpu is null ? null : SlowPcWording.TemporaryNote(cpu.Name));
                handled = "startup-manager";
                if (cpu is not null) handled += $". Busiest program: {cpu.Name}, average {Num(cpu.CpuPercent)}% of the processor";
                break;

            // Covers SpeedLimit and any other kind, so its advice and handled text are fixed.
            default:
                note = "Windows runs the processor below its top speed on battery, in a power saving mode, " +
                    "or when the PC is warm. Plug in the charger, choose Balanced or Best performance under " +
                    "Power mode in Settings, System, Power, and keep the air vents clear of dust and soft surfaces.";
                handled = "a manual step (charger, power mode, vents)";
                break;
        }

        // Every cause finding is a warning. Its detail joins the detector's evidence with the
        // handled-by list.
        return new LanviVan.Core.Abstractions.Finding
        {
            Label = SlowPcWording.CauseLabel(cause.Kind),
            Value = SlowPcWording.CauseValue(cause.Kind, seconds, n),
            Note = note,
            Severity = LanviVan.Core.Abstractions.FindingSeverity.Warning,
            Group = "What stood out",
            Detail = cause.Detail + " Handled by " + handled + ".",
        };
    }

    /// <summary>
    /// Yields the four parts in a fixed order. Each part sits in its own block so local names can
    /// repeat. A verdict comes from whether that kind is in the cause list passed in, which Causes
    /// has capped at MaxCauses; the rule is not run again.
    /// </summary>
    private static IEnumerable<LanviVan.Core.Abstractions.Finding> Measured(SlowPcRun run, IReadOnlyList<SlowCause> causes)
    {
        var samples = run.Samples;

        // A figure Windows will not give is shown as not measured, not as a zero.
        {
            var cpu = samples.Select(s => s.CpuUtility).OfType<double>().ToList();
            var perf = samples.Select(s => s.CpuPerformance).OfType<double>().ToList();
            var gpu = samples.Select(s => s.GpuBusiest).OfType<double>().ToList();
            // Only utility decides whether the processor counts as measured. Performance and
            // graphics readings are extras in the detail.
            bool measured = cpu.Count > 0;
            yield return Part("Processor", measured ? (causes.Any(c => c.Kind == SlowCauseKind.Processor) ? "Busy most of the test" : "Had room to spare") : null,
                measured
                    ? $"% Processor Utility average {Num(cpu.Average())}, highest {Num(cpu.Max())}."
                        + (perf.Count > 0 ? " % Processor Performance average " + Num(perf.Average()) + "." : string.Empty)
                        + (gpu.Count > 0 ? " Busiest graphics engine average " + Num(gpu.Average()) + "%." : " Graphics engines not measured.")
                    : Missing(run, "Processor Information"));
        }
        {
            var idle = samples.Select(s => s.DiskIdle).OfType<double>().ToList();
            var latency = samples.Select(s => s.DiskLatencyMs).OfType<double>().ToList();
            // Either disk counter is enough for the drive to count as measured.
            bool measured = idle.Count > 0 || latency.Count > 0;
            // The instance name falls back to the word unknown when DiskInstance is null.
            yield return Part("Drive Windows runs from", measured ? (causes.Any(c => c.Kind == SlowCauseKind.Disk) ? "Busy most of the test" : "Kept up") : null,
                measured
                    ? $"PhysicalDisk({run.DiskInstance ?? "unknown"})." + (idle.Count > 0 ? $" % Idle Time average {Num(idle.Average())}, lowest {Num(idle.Min())}." : string.Empty) +
                      (latency.Count > 0 ? $" Avg. Disk sec/Transfer average {Num(latency.Average())} ms, highest {Num(latency.Max())} ms." : string.Empty)
                    : Missing(run, "PhysicalDisk"));
        }
        {
            var avail = samples.Select(s => s.AvailableMb).OfType<double>().ToList();
            var paging = samples.Select(s => s.PagesInputPerSec).OfType<double>().ToList();
            var commit = samples.Select(s => s.CommitPercent).OfType<double>().ToList();
            // Pages Input/sec alone does not make memory count as measured.
            bool measured = avail.Count > 0 || commit.Count > 0;
            yield return Part("Memory", measured ? (causes.Any(c => c.Kind == SlowCauseKind.Memory) ? "Ran short most of the test" : "Had room to spare") : null,
                measured
                    ? (avail.Count > 0 ? $"Available MBytes average {Num(avail.Average())}, lowest {Num(avail.Min())}." : string.Empty)
                      + (paging.Count > 0 ? $" Pages Input/sec average {Num(paging.Average())}, highest {Num(paging.Max())}." : string.Empty)
                      + (commit.Count > 0 ? " % Committed Bytes In Use average " + Num(commit.Average()) + "." : string.Empty)
                    : Missing(run, "Memory"));
        }
        {
            // Whole samples are kept here, because the detail also reads MhzLimit and MaxMhz from
            // them.
            var capped = samples.Where(s => s.SpeedCapped is not null).ToList();
            var passive = samples.Select(s => s.PassiveLimit).OfType<double>().ToList();
            bool measured = capped.Count > 0 || passive.Count > 0;
            yield return Part("Processor speed limit",
                measured ? (causes.Any(c => c.Kind == SlowCauseKind.SpeedLimit) ? "Held back for part of the test" : "Not held back") : null,
                measured
                    ? (capped.Count > 0 ? $"MhzLimit below MaxMhz in {capped.Count(s => s.SpeedCapped == true)} of {capped.Count} seconds, " +
                        $"lowest limit {capped.Min(s => s.MhzLimit)} MHz of {capped.Max(s => s.MaxMhz)} MHz." : "CallNtPowerInformation gave nothing.")
                      + (passive.Count > 0 ? " % Passive Limit lowest " + Num(passive.Min()) + "." : " Thermal Zone Information not present.")
                    : "CallNtPowerInformation(ProcessorInformation) and Thermal Zone Information gave nothing.");
        }
    }

    /// <summary>
    /// A null value means the area was not measured. It then shows as Not measured with an
    /// explanatory note, while a measured part gets no note.
    /// </summary>
    private static LanviVan.Core.Abstractions.Finding Part(string label, string? value, string detail) => new()
    {
        Label = label,
        Value = value ?? "Not measured",
        Note = value is null ? "Windows did not give this number on this PC, so this part was left out." : null,
        Group = "What was measured",
        Detail = detail,
    };

    /// <summary>
    /// Picks the counter paths Windows refused that contain the set name, ignoring case, so Memory
    /// matches any refused path with memory in it. When none match, the detail says no values came
    /// back.
    /// </summary>
    private static string Missing(SlowPcRun run, string counterSet)
    {
        var refused = run.NotAdded.Where(p => p.Contains(counterSet, StringComparison.OrdinalIgnoreCase)).ToList();
        return refused.Count > 0
            ? "Windows would not add " + string.Join(", ", refused) + "."
            : "No values came back from " + counterSet + ".";
    }

    /// <summary>
    /// Each fact is yielded only when it is known or applies, so this gives anywhere from zero to
    /// four findings.
    /// </summary>
    private static IEnumerable<LanviVan.Core.Abstractions.Finding> Facts(SlowPcFacts facts)
    {
        // The MediaType number in the detail comes from the hdd flag: 3 for a hard disk, 4 for an
        // SSD.
        if (facts.SystemDiskIsHdd is { } hdd)
            yield return new LanviVan.Core.Abstractions.Finding
            {
                Label = "Windows runs from",
                Value = hdd ? "A hard disk" : "An SSD",
                Note = hdd ? "Hard disks are much slower than SSDs at opening programs and files." : null,
                Group = "About this PC",
                Detail = $"MSFT_PhysicalDisk.MediaType {(hdd ? 3 : 4)} for the disk holding {facts.SystemDrive}." +
                    (hdd ? " Source: Principled Technologies study commissioned by Microsoft, SSD vs HDD laptops: apps launched 3.3 to 4.7 times faster on the SSD laptops." : string.Empty),
            };

        if (facts.MemoryBytes is { } bytes)
            yield return new LanviVan.Core.Abstractions.Finding
            {
                Label = "Memory",
                Value = LanviVan.Core.Platform.ByteSize.Format(bytes),
                Group = "About this PC",
                Detail = "GlobalMemoryStatusEx.ullTotalPhys (what Windows can use).",
            };

        if (facts.RestartPending)
            yield return new LanviVan.Core.Abstractions.Finding
            {
                Label = "Restart",
                Value = "Waiting for one",
                Note = "Windows is waiting for a restart to finish updating. Restarting when you can lets it settle.",
                Group = "About this PC",
                Detail = "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired, " +
                    "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending. Handled by update-doctor if updates keep failing.",
            };

        // Only the Low and Critical free space levels are shown. When the free byte count is
        // unknown, the value falls back to Getting full.
        if (facts.SystemFreeLevel is LanviVan.Core.Platform.FreeSpaceLevel.Low or LanviVan.Core.Platform.FreeSpaceLevel.Critical)
            yield return new LanviVan.Core.Abstractions.Finding
            {
                Label = SlowPcWording.FreeSpaceLabel(facts.SystemDrive),
                Value = SlowPcWording.FreeSpaceValue(facts.SystemFreeBytes is { } free ? LanviVan.Core.Platform.ByteSize.Format(free) : "Getting full"),
                Note = "Windows works best with room to spare on its own drive. What's Taking Up Space shows what fills it, and Windows Caches clears space Windows can rebuild.",
                Group = "About this PC",
                Detail = $"DiskSpace level {facts.SystemFreeLevel}. Handled by space-map and system-cleanup.",
            };
    }

    /// <summary>
    /// True when at least one sample reports that it has any counter value.
    /// </summary>
    private static bool AnyMeasured(SlowPcRun run) => run.Samples.Any(s => s.AnyMeasured);

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark. From 100 up there are no decimals, and
    /// below that at most one: 85 gives 85, 12.34 gives 12.3 and 1234.6 gives 1235.
    /// </summary>
    private static string Num(double value) => value.ToString(value >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture);
}
