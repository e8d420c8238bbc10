using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Progress;

namespace LanviVan.Core;

/// <summary>
/// Everything a Tune Up needs so the button can do most of the work on its own:
/// which tools are safe to include in one click, what they are expected to do, and running them
/// in the right order behind one restore point.
/// </summary>
/// <remarks>
/// Eligibility is deliberately decided by the tool itself. A tool declares
/// <see cref="IToolModule.IncludeInTuneUp" /> and its own risk level; this class only reads
/// those facts, so a tool cannot join a one-click run by accident.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class TuneUpRunner
{
    private readonly ToolkitSession _session;

    private const string LogId = "tune-up";

    /// <summary>The phase name for examining tools, so the wizard can label a bar it has not run yet.</summary>
    public static string CheckPhaseKey => PhaseKeys.Analyze(LogId);

    /// <summary>
    /// How many tools are examined at once. Examining a tool only reads, so running a few side by
    /// side is safe, but too many workers read from the same folders at the same time and end up
    /// slower than doing them one at a time.
    /// </summary>
    private const int ChecksAtOnce = 3;

    public TuneUpRunner(ToolkitSession session) => _session = session;

    /// <summary>
    /// Works out what a Tune Up would do, without changing anything, and reports on the way so
    /// the wizard can show tools being examined rather than sitting still.
    /// </summary>
    public async Task<TuneUpPlan> PlanAsync(IProgress<ToolProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var candidates = ModuleRegistry.TuneUpModules();
        _session.Logger.Info($"Checking {candidates.Count} things for a Tune Up. Nothing is being changed yet.", LogId);

        // Answers are written into fixed slots, one per candidate, so the steps come out in the
        // same order however the work overlapped.
        var skipped = new string?[candidates.Count];
        var analyses = new AnalysisResult?[candidates.Count];
        var runnable = new List<int>();

        for (var i = 0; i < candidates.Count; i++)
        {
            // Tools that cannot run here are recorded with their reason and never examined, so
            // they take no slot in the combined progress bar.
            if (candidates[i].IsAvailable(out var why))
            {
                runnable.Add(i);
            }
            else
            {
                skipped[i] = $"{candidates[i].Name}: {why}";
            }
        }

        // Progress slots are numbered by position in the runnable list, not by candidate index, so
        // slot and module index are two different numbers inside the loop below.
        var combined = new CombinedProgress(progress, runnable.Select(i => candidates[i].Name).ToList());
        using var gate = new SemaphoreSlim(ChecksAtOnce);

        // Every task is started at once and the semaphore limits how many analyse at the same
        // time; each writes only its own array entry, so no lock is needed on the results.
        await Task.WhenAll(runnable.Select(async (moduleIndex, slot) =>
        {
            // If cancellation fires while waiting, the release in the finally never runs for this
            // task because the wait is outside the try.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                combined.Started(slot);
                analyses[moduleIndex] = await _session
                    .AnalyzeAsync(candidates[moduleIndex], combined.For(slot), cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Finished always sets the slot to 100, even after a failure or cancellation, so
                // the combined bar still reaches the end.
                combined.Finished(slot);
                gate.Release();
            }
        })).ConfigureAwait(false);

        // Cancellation that arrived after the last analysis finished still stops planning here
        // rather than returning a partial plan.
        cancellationToken.ThrowIfCancellationRequested();

        var steps = new List<TuneUpStep>();
        var skippedReasons = new List<string>();

        for (var i = 0; i < candidates.Count; i++)
        {
            if (skipped[i] is { } reason)
            {
                skippedReasons.Add(reason);
                continue;
            }

            // A runnable candidate with no analysis result is dropped without a reason.
            if (analyses[i] is not { } analysis)
            {
                continue;
            }

            // Blocked is not the same as nothing to do: deleting something not set up to come
            // back would hand the user a cleaner PC and a broken recovery at the same time.
            if (analysis.BlockedReason != null)
            {
                skippedReasons.Add($"{candidates[i].Name}: {analysis.BlockedReason}");
                continue;
            }

            steps.Add(new TuneUpStep(candidates[i], analysis));
        }

        return new TuneUpPlan(steps, skippedReasons);
    }

    /// <summary>The one decision the button is allowed to make about whether a tool may run alone.</summary>
    public static bool IsEligible(IToolModule module)
        => module.IncludeInTuneUp && module.RiskLevel == RiskLevel.Low;

    /// <summary>Runs the whole plan behind a single restore point and writes one combined action log.</summary>
    public async Task<TuneUpOutcome> RunAsync(
        TuneUpPlan plan,
        ExecutePreconditions preconditions,
        IProgress<ToolProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A plan may hold a tool that is not allowed in a one-click run; nothing runs then.
        var ineligible = plan.Steps.Where(s => !IsEligible(s.Module)).Select(s => s.Module.Id).ToList();
        if (ineligible.Count > 0)
        {
            var names = string.Join(", ", ineligible);
            _session.Logger.Error($"Refused to run a Tune Up containing {names}, which is not eligible for a one-click run.", LogId);
            // The refusal is reported as stopped early with no restore point, so a caller treats
            // it like a run that never started.
            return new TuneUpOutcome(Array.Empty<TuneUpModuleOutcome>(), null, true,
                $"Nothing was run. {names} is not something a one-click Tune Up is allowed to do.");
        }

        var outcomes = new List<TuneUpModuleOutcome>();
        RestorePointResult? restorePoint = null;
        var stoppedEarly = false;

        // Steps with no selected changes are left out before counting, so the progress figures and
        // the tool count refer only to work actually done.
        var doing = plan.Steps.Where(s => s.SelectedChanges > 0).ToList();
        if (doing.Count == 0)
        {
            return new TuneUpOutcome(outcomes, null, false, "Everything looks tidy already. Nothing needed changing.");
        }

        _session.Logger.Info($"Starting a Tune Up across {doing.Count} tools.", LogId);

        for (var i = 0; i < doing.Count; i++)
        {
            // Cancellation is checked only between tools; a tool already running finishes or
            // cancels itself through the token.
            if (cancellationToken.IsCancellationRequested)
            {
                stoppedEarly = true;
                _session.Logger.Info("The Tune Up was stopped by the user.", LogId);
                break;
            }

            var step = doing[i];
            progress?.Report(new ToolProgress
            {
                ModuleId = LogId,
                Message = $"{step.Module.Name} ({i + 1} of {doing.Count})",
                PercentComplete = i * 100d / doing.Count
            });

            var outcome = await _session.ExecuteAsync(
                step.Module, step.Analysis, preconditions, progress, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Only the first restore point returned is kept, since the whole run is meant to sit
            // behind one.
            restorePoint ??= outcome.RestorePoint;
            outcomes.Add(new TuneUpModuleOutcome(step.Module.Id, step.Module.Name, outcome.Result) { UndoFile = outcome.UndoFile });

            // A step blocked by safety is still recorded in the outcomes before stopping, so its
            // result appears in the summary.
            if (outcome.BlockedBySafety)
            {
                stoppedEarly = true;
                _session.Logger.Warning("The Tune Up stopped because no restore point could be made.", LogId);
                break;
            }

            if (outcome.Result.WasCancelled)
            {
                stoppedEarly = true;
                break;
            }
        }

        progress?.Report(new ToolProgress
        {
            ModuleId = LogId,
            Message = "Done",
            PercentComplete = 100
        });

        var changesApplied = outcomes.Sum(o => o.Result.ChangesApplied);
        var freed = outcomes.Sum(o => o.Result.BytesReclaimed);
        // Cancelled or blocked steps count as not finishing cleanly if their result is not marked
        // successful, and that note is added to any of the three messages.
        var unclean = outcomes.Count(o => !o.Result.Succeeded);

        var message = stoppedEarly
            ? $"The Tune Up stopped early. {changesApplied} {(changesApplied == 1 ? "change was" : "changes were")} made before it did."
            : freed > 0
                ? $"Tune Up finished. Freed {Platform.ByteSize.Format(freed)} across {outcomes.Count} tools."
                : $"Tune Up finished. {changesApplied} {(changesApplied == 1 ? "change" : "changes")} made.";

        if (unclean > 0)
        {
            message += $" {unclean} did not finish cleanly, see the details.";
        }

        _session.Logger.Info(message, LogId);
        return new TuneUpOutcome(outcomes, restorePoint, stoppedEarly, message);
    }

    /// <summary>
    /// Combines the progress of tools that are being examined at the same time into one bar that
    /// never moves backwards, and names the tools still being worked on.
    /// </summary>
    private sealed class CombinedProgress
    {
        private readonly IProgress<ToolProgress>? _outer;
        private readonly IReadOnlyList<string> _names;
        private readonly double[] _percent;
        private readonly bool[] _running;
        private readonly bool[] _done;
        private readonly object _gate = new();

        public CombinedProgress(IProgress<ToolProgress>? outer, IReadOnlyList<string> names)
        {
            _outer = outer;
            _names = names;
            _percent = new double[names.Count];
            _running = new bool[names.Count];
            _done = new bool[names.Count];
        }

        /// <summary>The receiver to hand to one tool's analysis.</summary>
        public IProgress<ToolProgress>? For(int slot)
            => _outer == null ? null : new InlineProgress<ToolProgress>(p =>
            {
                // Tools report from different threads, so every update to the shared arrays and
                // every send happens under the one lock.
                lock (_gate)
                {
                    // Missing, NaN or infinite percentages are ignored but the message still goes
                    // out, so a text-only update is not lost.
                    if (p.PercentComplete is { } value && double.IsFinite(value))
                    {
                        // Taking the maximum keeps each slot from moving backwards, and with it
                        // the combined bar.
                        _percent[slot] = Math.Max(_percent[slot], Math.Clamp(value, 0, 100));
                    }
                    // The tool's own timestamp is passed on, while started and finished use the
                    // current time.
                    Send(p.At);
                }
            });

        public void Started(int slot)
        {
            lock (_gate)
            {
                _running[slot] = true;
                Send(DateTimeOffset.Now);
            }
        }

        public void Finished(int slot)
        {
            lock (_gate)
            {
                _running[slot] = false;
                _done[slot] = true;
                _percent[slot] = 100;
                Send(DateTimeOffset.Now);
            }
        }

        private void Send(DateTimeOffset at)
        {
            // With no runnable tools the average below would divide by zero, so nothing is sent.
            if (_outer == null || _names.Count == 0)
            {
                return;
            }

            var active = Enumerable.Range(0, _names.Count).Where(i => _running[i]).Select(i => _names[i]).ToList();
            var message = active.Count switch
            {
                0 => "Checking",
                1 => "Checking " + active[0],
                2 => "Checking " + active[0] + " and " + active[1],
                _ => $"Checking {active[0]} and {active.Count - 1} more"
            };

            _outer.Report(new ToolProgress
            {
                ModuleId = LogId,
                Message = message,
                PercentComplete = _percent.Sum() / _names.Count,
                Stage = ProgressStage.Analyze,
                At = at
            });
        }
    }
}
