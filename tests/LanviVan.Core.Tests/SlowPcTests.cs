/*
 * Feeds SlowPcAdvisor and SlowPcSampler made-up measurements and checks what they conclude. Run
 * builds a SlowPcRun with one sample per second from a function of the second's index, always with
 * a requested 60 seconds and the disk instance "0 C:". SlowPcFacts adds fixed facts about the
 * machine. Causes ranks what held the PC up, Summarise turns that ranking into one sentence, and
 * Build lays out the findings. The sampler tests cover folding per-process counters, picking the
 * disk to watch and finding the busiest graphics engine.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.SlowPc;

namespace LanviVan.Core.Tests;

/// <summary>Why Is My PC Slow (slow-pc-check): causes, summary and findings from made-up runs.</summary>
public sealed class SlowPcTests
{
    /// <summary>
    /// Samples are indexed by second, so a function like i &lt; 20 ? 97 : 30 makes only the first
    /// 20 seconds busy.
    /// </summary>
    private static SlowPcRun Run(int seconds, Func<int, SlowPcSample> sample, bool stopped = false,
        IReadOnlyList<ProcessActivity>? processes = null) => new()
    {
        Samples = Enumerable.Range(0, seconds).Select(sample).ToList(),
        RequestedSeconds = 60,
        Stopped = stopped,
        Processes = processes ?? [],
        DiskInstance = "0 C:"
    };

    /// <summary>
    /// 8 GB of memory and a hard disk as the system drive, for the findings that depend on memory
    /// size and drive type.
    /// </summary>
    private static readonly SlowPcFacts EightGb = new() { MemoryBytes = 8L * 1024 * 1024 * 1024, SystemDiskIsHdd = true };

    [Fact]
    public void ABusyProcessorAndAThrashingMemoryAreNamedWorstFirst()
    {
        // Over 30 seconds the processor sits at 97 for the first 20, while memory is low with
        // heavy paging throughout. The disk stays mostly idle and fast, so it is not named. Memory
        // is expected to be ranked ahead of the processor.
        var run = Run(30, i => new SlowPcSample
        {
            CpuUtility = i < 20 ? 97 : 30,
            AvailableMb = 300,
            PagesInputPerSec = 500,
            DiskIdle = 60,
            DiskLatencyMs = 2
        }, processes: [new ProcessActivity("ContosoRender.exe", 180, 0)]);

        var causes = SlowPcAdvisor.Causes(run, EightGb);

        Assert.Equal(new[] { SlowCauseKind.Memory, SlowCauseKind.Processor }, causes.Select(c => c.Kind));
        Assert.Equal("What held your PC up most: memory, then the processor.", SlowPcAdvisor.Summarise(run, EightGb));
        var findings = SlowPcAdvisor.Build(run, EightGb);
        var processor = findings.Single(f => f.Label == "The processor was busy");
        Assert.Equal("Busy for 20 of 30 seconds", processor.Value);
        Assert.StartsWith("ContosoRender.exe used the most.", processor.Note);
        Assert.Equal("Kept up", findings.Single(f => f.Label == "Drive Windows runs from").Value);
        Assert.Equal("A hard disk", findings.Single(f => f.Label == "Windows runs from").Value);
    }

    [Theory]
    [InlineData(5, false)]
    [InlineData(6, true)]
    public void ASpeedLimitNeedsMoreThanAQuarterOfTheSeconds(int capped, bool named)
    {
        // Of 20 seconds, 5 capped is exactly a quarter and is not enough; 6 is more than a quarter
        // and names the speed limit.
        var run = Run(20, i => new SlowPcSample { MhzLimit = i < capped ? 1200u : 2800u, MaxMhz = 2800 });

        var causes = SlowPcAdvisor.Causes(run, SlowPcFacts.Unknown);

        Assert.Equal(named, causes.Any(c => c.Kind == SlowCauseKind.SpeedLimit));
    }

    [Fact]
    public void ADiskThatIsOnlyBusyForASpikeIsNotACause()
    {
        // The disk is busy and slow in 10 of 20 seconds and fine in the rest, which is expected to
        // pass as a spike rather than a cause.
        var run = Run(20, i => new SlowPcSample { DiskIdle = i < 10 ? 2 : 80, DiskLatencyMs = i < 10 ? 40 : 1 });

        Assert.Empty(SlowPcAdvisor.Causes(run, SlowPcFacts.Unknown));
        Assert.Equal(SlowPcWording.NothingStoodOut, SlowPcAdvisor.Summarise(run, SlowPcFacts.Unknown));
    }

    [Fact]
    public void ARunStoppedTooSoonOrWithNoNumbersIsNotJudged()
    {
        // Four seconds stopped early is too short to judge, even at 99 percent processor. A run of
        // default samples has no numbers at all, so each measured row reads Not measured instead
        // of claiming that nothing stood out.
        var tooSoon = Run(4, _ => new SlowPcSample { CpuUtility = 99 }, stopped: true);
        var silent = Run(30, _ => new SlowPcSample());

        Assert.Equal(SlowPcWording.StoppedTooSoon(4), SlowPcAdvisor.Summarise(tooSoon, SlowPcFacts.Unknown));
        Assert.Contains(SlowPcAdvisor.Build(tooSoon, SlowPcFacts.Unknown), f => f.Label == "Test stopped early");
        Assert.Equal(SlowPcWording.NothingMeasured, SlowPcAdvisor.Summarise(silent, SlowPcFacts.Unknown));
        Assert.DoesNotContain(SlowPcAdvisor.Build(silent, SlowPcFacts.Unknown), f => f.Label == "Nothing stood out");
        Assert.All(SlowPcAdvisor.Build(silent, SlowPcFacts.Unknown).Where(f => f.Group == "What was measured"),
            f => Assert.Equal("Not measured", f.Value));
    }

    [Fact]
    public void ProgramsSampledByInstanceAreFoldedUnderTheirFileNameSoBackgroundJobsAreRecognised()
    {
        var totals = new Dictionary<string, (double Cpu, double Io)>(StringComparer.OrdinalIgnoreCase);
        // Instance names such as chrome#1 fold into chrome.exe (10 + 15 = 25), and the _Total and
        // Idle rows are dropped. The two I/O lists add up per process: 4,000,000 + 1,000,000.
        SlowPcSampler.Fold(totals,
            [("MsMpEng", 30), ("chrome", 10), ("chrome#1", 15), ("_Total", 400), ("Idle", 300)],
            [("SearchIndexer", 4_000_000)],
            [("SearchIndexer", 1_000_000)]);

        Assert.Equal(new[] { "chrome.exe", "MsMpEng.exe", "SearchIndexer.exe" }, totals.Keys.Order(StringComparer.OrdinalIgnoreCase));
        Assert.Equal(25, totals["chrome.exe"].Cpu);
        Assert.Equal(5_000_000, totals["SearchIndexer.exe"].Io);

        var run = Run(10, _ => new SlowPcSample(), processes: totals.Select(p => new ProcessActivity(p.Key, p.Value.Cpu, p.Value.Io)).ToList());
        // With names folded to file names, TemporaryActivity can recognise known background jobs
        // and give each one its wording.
        var jobs = SlowPcAdvisor.TemporaryActivity(run).Select(a => SlowPcWording.TemporaryLabel(a.Process.Name)).ToList();
        Assert.Equal(new[] { "Microsoft Defender was checking files", "Windows was indexing files for search" }, jobs.Order());
    }

    [Theory]
    [InlineData(new[] { "0 C:", "1 D:", "_Total" }, "C:", "0 C:")]
    [InlineData(new[] { "0 D: C:", "_Total" }, "C:", "0 D: C:")]
    [InlineData(new[] { "0", "_Total" }, "C:", "_Total")]
    public void TheDiskWatchedIsTheOneHoldingWindows(string[] instances, string drive, string expected)
    {
        // Picks the instance whose name lists the drive, even among several letters, and falls
        // back to _Total when none does.
        Assert.Equal(expected, SlowPcSampler.DiskInstanceFor(instances, drive));
    }

    [Fact]
    public void TheBusiestGraphicsEngineAddsUpEveryProgramUsingIt()
    {
        // Entries that differ only in the process id are one engine, so the two 3D entries add up
        // to 55 and beat the video decode engine's 40. An empty list gives null.
        var busiest = SlowPcSampler.BusiestEngine(
        [
            ("pid_10_luid_0x0_0x1_phys_0_eng_0_engtype_3D", 30),
            ("pid_20_luid_0x0_0x1_phys_0_eng_0_engtype_3D", 25),
            ("pid_10_luid_0x0_0x1_phys_0_eng_1_engtype_VideoDecode", 40)
        ]);

        Assert.Equal(55, busiest);
        Assert.Null(SlowPcSampler.BusiestEngine([]));
    }

    [Fact]
    public void AGettingFullSystemDriveIsPointedAtTheSpaceTools()
    {
        // With 3 GB free and the level set to Low, the finding should say the drive is getting
        // full and mention space-map in its detail.
        var facts = new SlowPcFacts { SystemFreeBytes = 3L * 1024 * 1024 * 1024, SystemFreeLevel = FreeSpaceLevel.Low };

        var finding = SlowPcAdvisor.Build(Run(10, _ => new SlowPcSample { CpuUtility = 10 }), facts)
            .Single(f => f.Label == "Free space on C:");

        Assert.EndsWith("free, getting full", finding.Value);
        Assert.Contains("space-map", finding.Detail);
    }
}
