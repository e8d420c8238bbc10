using LanviVan.Core.Abstractions;
using LanviVan.Core.SlowPc;

namespace LanviVan.Core.Modules;

/// <summary>
/// Why Is My PC Slow: watches the PC once a second for about a minute while the person does what
/// feels slow, then says which load held it up and which tool or simple step helps. It only
/// looks, so there is nothing to apply or undo.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SlowPcCheckModule : IToolModule, IReadOnlyTool
{
    /// <summary>How many seconds to watch: a minute, as the description promises.</summary>
    private const int Seconds = 60;

    public string Id => "slow-pc-check";
    public string Name => SlowPcWording.ToolName;
    public ToolCategory Category => ToolCategory.Performance;
    public string Description => SlowPcWording.ToolDescription;
    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    /// <summary>Reading performance counters needs no elevation, so it is always available.</summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    /// <summary>
    /// Reads the PC's standing facts, watches for a minute, and judges the run.
    /// Cancelling during the watch stops it early; what ran is still judged, and the result says
    /// the test was stopped.
    /// </summary>
    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Report(Id, SlowPcWording.StartingMessage, 0);
        var facts = await Task.Run(() => SlowPcSampler.ReadFacts(context.Logger), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        context.Report(Id, SlowPcWording.WatchingMessage, 2);
        var run = await SlowPcSampler.WatchAsync(Seconds, facts.SystemDrive,
            done => context.Report(Id, SlowPcWording.WatchingMessage, 2 + 96.0 * done / Seconds, $"{done} of {Seconds} seconds"),
            cancellationToken).ConfigureAwait(false);

        var findings = SlowPcAdvisor.Build(run, facts);
        var summary = SlowPcAdvisor.Summarise(run, facts);
        context.Logger.Info($"{Name}: {run.Samples.Count} of {Seconds} seconds sampled"
            + (run.Stopped ? " (stopped early)" : "") + $" on PhysicalDisk({run.DiskInstance}). {summary}", Id);
        if (run.NotAdded.Count > 0)
            context.Logger.Debug("Counters Windows would not add: " + string.Join(", ", run.NotAdded), Id);
        context.Report(Id, SlowPcWording.DoneMessage, 100);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = summary,
            Findings = findings
        };
    }

    /// <summary>Nothing is ever planned, so running reports success with nothing done.</summary>
    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
        => Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = $"{Name} only looks, so there was nothing to run."
        });

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(Id, $"{Name} only looks, so there is nothing to undo."));
}
