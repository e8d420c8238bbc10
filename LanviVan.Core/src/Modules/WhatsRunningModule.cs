using LanviVan.Core.Abstractions;
using LanviVan.Core.Processes;

namespace LanviVan.Core.Modules;

/// <summary>
/// Shows what is running right now, in the layout most people ask about: the programs
/// they use, what they cost, and how much of the computer each needs.
///
/// It opens what is actually running right now so a normal user can see which programs
/// are using their computer's resources, how much CPU and memory each one needs, and
/// which ones are safe to close.
///
/// <para>It is read-only. Nothing it does changes the computer or closes anything, so
/// there is nothing here to run, undo, log back, or gate behind an elevation check.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WhatsRunningModule : IToolModule, IReadOnlyTool
{
    /// <summary>Reused between runs so the CPU reading is always measured, never guessed.</summary>
    private ProcessSampler? _sampler;

    public string Id => "whats-running";
    public string Name => "What's Running";
    public ToolCategory Category => ToolCategory.Diagnostics;

    public string Description =>
        "Lists every program running right now: how much processor and memory each uses, who made it, what started it and what it is connected to, with anything worth a second look pointed out. Checking only looks.";

    public RiskLevel RiskLevel => RiskLevel.Low;

    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    /// <summary>Created the first time it is needed, so constructing this module stays free.</summary>
    public ProcessSampler Sampler => LazyInitializer.EnsureInitialized(ref _sampler, () => new ProcessSampler());

    /// <summary>The most recent listing, kept so the two pages can show the same numbers.</summary>
    public ProcessSnapshot? LastSnapshot { get; private set; }

    /// <summary>
    /// Always available: reading the process list needs no elevation, so there is no condition to
    /// report.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // Progress jumps from 10 straight to 100 because the one-second measurement is the only
        // real wait and it reports nothing in between.
        context.Report(Id, "Looking at what is running", 10);

        // Two readings of the CPU over one second means the numbers mean something. One
        // reading does not, because Task Manager only remembers the running total.
        ProcessSnapshot snapshot = await Sampler
            .MeasureAsync(ProcessCaptureOptions.Full, TimeSpan.FromSeconds(1), cancellationToken)
            .ConfigureAwait(false);
        // Kept after the call completes so another page can read the same snapshot without
        // sampling again; it is replaced on every run, never merged.
        LastSnapshot = snapshot;

        context.Report(Id, "Done", 100);

        // Flagged programs are only logged, each with its reasons joined by spaces; nothing here
        // acts on a flag. A program with no path is logged as "unknown path".
        foreach (ProcessInfo process in snapshot.Programs.Where(p => p.IsFlagged))
        {
            context.Logger.Info(
                $"What's Running: {process.Name} (PID {process.Pid}) at {process.Path ?? "unknown path"}: " +
                string.Join(" ", process.Flags.Select(f => f.Reason)),
                Id);
        }

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = ProcessWording.Summary(snapshot),
            Findings = ProcessWording.Findings(snapshot),
            Warnings = snapshot.Warnings
        };
    }

    /// <summary>
    /// There is no planned change to apply, so this reports success whatever the analysis holds.
    /// </summary>
    public Task<ExecutionResult> ExecuteAsync(
        ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        return Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "What's Running only looks, so there was nothing to run."
        });
    }

    public Task<ExecutionResult> UndoAsync(
        ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        // Blocked rather than succeeded, since SupportsUndo is false and no undo token from this
        // module can refer to a change.
        return Task.FromResult(ExecutionResult.Blocked(
            Id, "What's Running only looks, so there is nothing to undo."));
    }
}
