using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Boot;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Reads how long Windows takes to start and what slowed it down.
///
/// It only looks. No registry write, no service change, no disable command, and the run gives
/// nothing back.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BootCheckModule : IToolModule, IReadOnlyTool
{
    /// <summary>
    /// Stored as a delegate so another reader can be passed in through the internal constructor;
    /// the public constructor binds the Windows event reader.
    /// </summary>
    private readonly Func<CancellationToken, BootTimes> _read;
    private readonly Func<StartupHistory?> _history;

    /// <summary>
    /// Reads with the tool's own id and no extra filters, and uses the saved startup history of
    /// this PC.
    /// </summary>
    public BootCheckModule()
        : this(token => BootEventReader.Read(null, null, "boot-check", token), ReadHistory)
    {
    }

    internal BootCheckModule(Func<CancellationToken, BootTimes> read, Func<StartupHistory?> history)
    {
        _read = read;
        _history = history;
    }

    public string Id => "boot-check";
    public string Name => "Startup Time Check";

    public ToolCategory Category => ToolCategory.Performance;

    public string Description =>
        "Shows how long this PC takes to start, as Windows measured it, and what slowed it down most often. "
        + "It only looks.";

    public RiskLevel RiskLevel => RiskLevel.Low;

    /// <summary>
    /// This tool only reports, so it is not part of the Tune Up.
    /// </summary>
    public bool IncludeInTuneUp => false;

    /// <summary>Nothing was changed, so there is nothing to give back, and there must not be an 'Undo last change' offered over it.</summary>
    public bool SupportsUndo => false;

    /// <summary>
    /// Refuses to run without elevation instead of letting the read fail part way through.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        // Windows' startup times can only be read by an elevated process.
        if (!ElevationService.IsElevated())
        {
            unavailableReason =
                "Alberio needs to run as administrator to read Windows' startup times.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        context.Report(Id, "Reading Windows' startup times", 10);
        // The read is synchronous and it can take a few seconds on a long history, so it is taken
        // off the caller's thread on the caller's cancellation.
        var times = await Task.Run(() => _read(cancellationToken), cancellationToken).ConfigureAwait(false);
        // Called after the read finishes; null when nothing has been saved for this PC, and the
        // advisor takes that null.
        var history = _history();
        context.Report(Id, "Done", 100);

        // The logged count comes from the combined records, while the startup-history clause
        // appears only when the history has at least one boot.
        var records = BootTimeAdvisor.Combined(times, history);
        context.Logger.Info(
            $"Startup Time Check: {records.Count} measured startups"
                + (history is { Boots.Count: > 0 } ? $", {history.Boots.Count} in the startup history" : string.Empty)
                + (times.Problem is { } note ? $". {note}" : "."),
            Id);

        // The findings are dated against the current local time, so the same history can give
        // different findings on another day.
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = BootTimeAdvisor.Summarise(times, history),
            Findings = BootTimeAdvisor.Build(times, history, DateTimeOffset.Now)
        };
    }

    /// <summary>
    /// Reports success with no changes, so a caller that runs every module sees nothing fail here.
    /// </summary>
    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // There is no fix for any of this, so running it changes nothing.
        return Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "Startup Time Check only looks, so there was nothing to run."
        });
    }

    /// <summary>
    /// Blocked rather than succeeded, because there was never a change to give back.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(
            Id, "Startup Time Check only looks, so there is nothing to undo."));

    private static StartupHistory? ReadHistory()
    {
        var store = StartupHistoryStore.ForThisPc();
        // A missing store gives null instead of an empty history, which the summary and findings
        // take to mean none was recorded.
        return store.Exists ? store.Load() : null;
    }
}
