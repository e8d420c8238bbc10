using LanviVan.Core.Abstractions;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Power;

namespace LanviVan.Core.Tests;

/// <summary>Power and Performance Settings: what it offers from the facts, and making and undoing a change.</summary>
public sealed class PowerTests : TempFolderTest
{
    private static readonly DateTimeOffset Now = new(2026, 3, 20, 9, 0, 0, TimeSpan.Zero);
    private const long Gb = 1024L * 1024 * 1024;

    /// <summary>A plugged-in desktop on Balanced with nothing to offer.</summary>
    private static PowerFacts Facts() => new()
    {
        Managed = false,
        ActiveScheme = PowerPlans.Balanced,
        BalancedExists = true,
        ProcessorMaxAc = 100,
        ProcessorMaxDc = 100,
        EffectiveMode = EffectivePowerMode.Balanced,
        OnAc = true,
        HasBattery = false,
        WindowsBuild = 22631,
        FastStartupOn = true,
        FastStartupByPolicy = false,
        HiberFilePresent = true,
        HibernateAvailable = true,
        FastStartupAvailable = true,
        HiberFile = HiberFileKind.Full,
        HiberFileBytes = 12 * Gb,
        SystemDriveFreeBytes = 200 * Gb,
        SystemDriveTotalBytes = 500 * Gb,
    };

    private static IEnumerable<PowerChangeKind> Offered(PowerFacts facts)
        => PowerAdvisor.Build(facts, Now).Changes.Select(c => ((PowerChange)c.State!).Kind);

    [Fact]
    public async Task PowerSettingsSwitchAPowerSaverPlanToBalancedAndUndoPutsItBack()
    {
        var machine = new Machine(Facts() with { ActiveScheme = PowerPlans.PowerSaver, ProcessorMaxAc = 50 });
        var module = new PowerSettingsModule(machine, () => Now);

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);
        Assert.Equal([PowerChangeKind.UseBalanced, PowerChangeKind.FullProcessor], analysis.Changes.Select(c => ((PowerChange)c.State!).Kind));
        Assert.All(analysis.Changes, c => Assert.False(c.Selected));

        analysis.Changes[0].Selected = true;
        var done = await module.ExecuteAsync(Context(), analysis, CancellationToken.None);
        Assert.Equal("Balanced is now your power plan.", done.Summary);
        Assert.Equal(PowerPlans.Balanced, machine.Active);

        var undo = await module.UndoAsync(Context(), done.Undo!, CancellationToken.None);
        Assert.Equal("Power saver is your power plan again.", undo.Summary);
        Assert.Equal(PowerPlans.PowerSaver, machine.Active);
    }

    [Fact]
    public async Task APlanChangedSinceTheCheckIsLeftAloneAndAPolicyRefusesEverything()
    {
        var machine = new Machine(Facts() with { ActiveScheme = PowerPlans.PowerSaver });
        var module = new PowerSettingsModule(machine, () => Now);
        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);
        analysis.Changes[0].Selected = true;

        machine.Active = PowerPlans.HighPerformance;
        var moved = await module.ExecuteAsync(Context(), analysis, CancellationToken.None);
        Assert.Equal("The power plan had already changed, so it was left as it is.", Assert.Single(moved.Warnings));
        Assert.Equal(PowerPlans.HighPerformance, machine.Active);

        machine.Managed = true;
        var refused = await module.ExecuteAsync(Context(), analysis, CancellationToken.None);
        Assert.False(refused.Succeeded);
    }

    [Fact]
    public async Task AStopAfterTheFirstChangeStillReturnsItsUndo()
    {
        using var stop = new CancellationTokenSource();
        var machine = new Machine(Facts() with { ActiveScheme = PowerPlans.PowerSaver, ProcessorMaxAc = 50 }) { StopOnWrite = stop };
        var module = new PowerSettingsModule(machine, () => Now);
        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);
        foreach (var change in analysis.Changes) change.Selected = true;

        var stopped = await module.ExecuteAsync(Context(), analysis, stop.Token);

        Assert.True(stopped.WasCancelled);
        Assert.Equal(PowerPlans.PowerSaver, machine.Active);
        Assert.NotNull(stopped.Undo);
    }

    [Fact]
    public void NothingIsOfferedOnAHealthyPlanOrUnderPolicy()
    {
        Assert.Empty(Offered(Facts()));
        Assert.Empty(Offered(Facts() with { Managed = true, ActiveScheme = PowerPlans.PowerSaver, ProcessorMaxAc = 20 }));
        Assert.Empty(Offered(Facts() with { ActiveScheme = PowerPlans.PowerSaver, OnAc = false, HasBattery = true }));
    }

    [Fact]
    public void FastStartupIsOfferedOffOnlyWhenItKeepsThePcFromAFullRestart()
    {
        var fastOnly = Enumerable.Range(1, 20).Select(d => new KernelBoot(Now.AddDays(-d), KernelBoot.BootKind.Fast)).ToList();
        var waiting = Facts() with { Restart = new RestartState(true, false), RestartPendingSince = Now.AddDays(-3) };

        Assert.Equal(FastStartupEvidence.NoFullRestart, PowerRules.FastStartup(Facts() with { Boots = fastOnly }, Now));
        Assert.Equal(FastStartupEvidence.RestartWaiting, PowerRules.FastStartup(waiting, Now));
        Assert.Equal([PowerChangeKind.FastStartupOff], Offered(waiting));
        Assert.Empty(Offered(waiting with { FastStartupByPolicy = true }));
        Assert.Empty(Offered(Facts() with { Boots = [.. fastOnly, new KernelBoot(Now.AddDays(-1).AddHours(1), KernelBoot.BootKind.Full)] }));
    }

    [Fact]
    public void AFullHibernationFileIsOfferedSmallerOnlyWhenTheWindowsDriveIsLow()
    {
        var low = Facts() with { SystemDriveFreeBytes = 15 * Gb };

        var change = Assert.Single(PowerAdvisor.Build(low, Now).Changes);
        Assert.Equal((PowerChangeKind.SmallerHiberFile, 6 * Gb), (((PowerChange)change.State!).Kind, change.BytesReclaimed));
        Assert.Empty(Offered(low with { HiberFile = HiberFileKind.Reduced }));
    }

    [Theory]
    [InlineData(3L, 16L, HiberFileKind.Reduced)]
    [InlineData(12L, 16L, HiberFileKind.Full)]
    [InlineData(null, 16L, HiberFileKind.Unknown)]
    public void TheHibernationFileKindComesFromItsSizeAgainstMemory(long? fileGb, long memoryGb, HiberFileKind expected)
    {
        Assert.Equal(expected, PowerRules.GuessKind(fileGb * Gb, memoryGb * Gb));
    }

    [Theory]
    [InlineData("<Event><EventData><Data Name='BootType'>1</Data></EventData></Event>", 1)]
    [InlineData("<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><EventData><Data Name='BootType'> 0 </Data></EventData></Event>", 0)]
    [InlineData("<Event><EventData><Data Name='Other'>1</Data></EventData></Event>", null)]
    [InlineData("<Event", null)]
    public void TheBootTypeIsReadFromTheKernelBootEvent(string xml, int? expected)
    {
        Assert.Equal(expected, PowerRules.ParseBootType(xml));
    }

    /// <summary>A PC whose power plans the test holds.</summary>
    private sealed class Machine(PowerFacts facts) : IPowerPlatform
    {
        public Guid? Active { get; set; } = facts.ActiveScheme;
        public bool Managed { get; set; }
        public CancellationTokenSource? StopOnWrite { get; init; }
        private int _processorMax = facts.ProcessorMaxAc ?? 100;
        private int? _hiberboot = facts.FastStartupOn is { } on ? (on ? 1 : 0) : null;

        public PowerFacts Read(ModuleContext context, string moduleId, CancellationToken cancellationToken) => facts;
        public bool IsManaged() => Managed;
        public Guid? ActiveScheme() => Active;

        public uint SetActiveScheme(Guid scheme)
        {
            Active = scheme;
            return 0;
        }

        public uint ReadProcessorMaxAc(Guid scheme, out int value)
        {
            value = _processorMax;
            return 0;
        }

        public uint WriteProcessorMaxAc(Guid scheme, int value)
        {
            _processorMax = value;
            StopOnWrite?.Cancel();
            return 0;
        }

        public bool FastStartupByPolicy() => facts.FastStartupByPolicy;
        public int? ReadHiberboot() => _hiberboot;
        public void WriteHiberboot(int? value) => _hiberboot = value;
        public HiberFileKind ReadHiberFileType() => facts.HiberFile;

        public Task<ProcessResult> SetHiberFileTypeAsync(ModuleContext context, string moduleId, bool reduced, CancellationToken cancellationToken)
            => Task.FromResult(new ProcessResult(0, "", "", TimedOut: false));

        public Task<(ProcessResult Result, string? Path)> ExportSchemeAsync(ModuleContext context, string moduleId, Guid scheme, CancellationToken cancellationToken)
            => Task.FromResult<(ProcessResult, string?)>((new ProcessResult(0, "", "", TimedOut: false), null));

        public Task<(bool BackedUp, string? Path)> BackupRegistryKeyAsync(ModuleContext context, string moduleId, string key, CancellationToken cancellationToken)
            => Task.FromResult<(bool, string?)>((true, null));
    }
}
