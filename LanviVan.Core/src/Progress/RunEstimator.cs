namespace LanviVan.Core.Progress;

/// <summary>
/// Turns a run plan plus how long each phase is expected to take into "how far
/// along, and how long left". One per run.
///
/// It never counts steps: the passed part of the run is the time its finished
/// phases took, and the rest is the current phase's estimate plus the expected
/// durations of the phases still ahead. The current phase's estimate is its
/// planned duration, or, once it has reported some progress and run for a
/// moment, a projection from its rate (blended with the plan when there is one).
///
/// The reading stays honest, in three ways:
/// - it never reaches 100 until the run ends (it shows at most <see cref="Ceiling"/>);
/// - when a phase outlives its estimate, <see cref="RunEstimate.IsOverrunning"/>
///   flips on and the time left becomes a guess at it;
/// - it only goes up.
/// </summary>
public sealed class RunEstimator
{
    /// <summary>The most the bar shows before the run has really finished.</summary>
    public const double Ceiling = 0.97;

    /// <summary>
    /// Rate-based projection waits for at least 1.5s of phase time and at least
    /// 2% reported.
    /// </summary>
    private const double RateAfterSeconds = 1.5;
    private const double RateFromFraction = 0.02;

    private readonly Func<string, TimeSpan?> _expectedFor;
    private readonly DateTimeOffset _started;
    private readonly List<Phase> _phases = [];

    /// <summary>-1 until the first phase is entered.</summary>
    private int _current = -1;

    /// <summary>
    /// The last reading shown. Only ever raised — re-entering a phase or a late
    /// report must not pull the bar back down. The step fraction resets at each
    /// phase change instead, since it is a different bar.
    /// </summary>
    private double _shownFraction;
    private double _shownStepFraction;
    private bool _finished;

    /// <param name="plan">The phases the run will actually go through, in order.</param>
    /// <param name="started">When the run began, for the elapsed-time figure.</param>
    /// <param name="expectedFor">
    /// How long a phase the plan doesn't know is expected to take — in
    /// practice <see cref="TypicalDurations.For"/>. Null counts the phase as
    /// unknown.
    /// </param>
    public RunEstimator(
        IEnumerable<PlannedPhase> plan,
        DateTimeOffset started,
        Func<string, TimeSpan?>? expectedFor = null)
    {
        _started = started;
        _expectedFor = expectedFor ?? (_ => null);
        foreach (var phase in plan)
            _phases.Add(new Phase(phase.Key, phase.Expected));
    }

    /// <summary>The key of the phase the run is in now, or null before it starts.</summary>
    public string? CurrentKey => _current < 0 ? null : _phases[_current].Key;

    /// <summary>
    /// The run has moved to <paramref name="key"/>. A planned key later in the
    /// plan marks the phases between as skipped; a key the plan doesn't know
    /// is inserted right after the current phase.
    /// </summary>
    public void Enter(string key, DateTimeOffset now)
    {
        if (_finished || CurrentKey == key)
            return;

        // A key that already ran or was skipped is never entered again, so a late report for an
        // earlier phase cannot move the run backwards or restart a phase.
        if (_phases.Any(p => p.Key == key && (p.Started is not null || p.Skipped)))
            return;

        // Clamps a clock that went backwards, so the phase being left never gets a negative
        // duration and the new phase never starts before the old one.
        if (_current >= 0 && now < _phases[_current].Started!.Value)
            now = _phases[_current].Started!.Value;

        EndCurrent(now);

        // The search starts after the current phase, so only a planned phase still ahead can
        // match. Every phase before the match is marked skipped.
        var next = _phases.FindIndex(_current + 1, p => p.Key == key && p.Started is null && !p.Skipped);
        if (next < 0)
        {
            next = _current + 1;
            // An unplanned key becomes the next phase, with its duration taken from the lookup.
            // Phases planned after it keep their order.
            _phases.Insert(next, new Phase(key, _expectedFor(key)));
        }
        else
        {
            for (var i = _current + 1; i < next; i++)
                _phases[i].Skipped = true;
        }

        _current = next;
        _phases[next].Started = now;
        // The step bar belongs to the new phase, so it starts from zero even though the overall
        // bar keeps its value.
        _shownStepFraction = 0;
    }

    /// <summary>
    /// The run reported progress. The key decides where in the plan: a step that
    /// reports the same number as the last one is still a new phase, so the
    /// number cannot serve that job. <paramref name="percent"/> is the step's
    /// own 0..100 — absent for steps that have nothing to measure, which the
    /// time-based estimate covers instead.
    /// </summary>
    public void Report(string key, double? percent, DateTimeOffset now)
    {
        if (_finished)
            return;

        Enter(key, now);
        // Enter may have ignored the key (finished, already run, or skipped). In that case the
        // percentage belongs to a phase that is not current and is dropped.
        if (CurrentKey != key)
            return;

        if (percent is { } value && double.IsFinite(value))
        {
            var phase = _phases[_current];
            // Reported progress only goes up, and anything outside 0..100 is clamped. For example,
            // a report of 40 after 55 leaves 0.55.
            phase.Fraction = Math.Max(phase.Fraction ?? 0.0, Math.Clamp(value / 100.0, 0.0, 1.0));
        }
    }

    /// <summary>The reading to show at <paramref name="now"/>, monotonic.</summary>
    public RunEstimate Estimate(DateTimeOffset now)
    {
        var elapsed = now > _started ? now - _started : TimeSpan.Zero;

        if (_finished)
            return new RunEstimate(1.0, 1.0, TimeSpan.Zero, false, false, elapsed);

        var elapsedPassed = 0.0;
        for (var i = 0; i < _current; i++)
        {
            var phase = _phases[i];
            if (phase.Started is { } started && phase.Ended is { } ended)
                elapsedPassed += Math.Max(0.0, (ended - started).TotalSeconds);
        }

        var elapsedCurrent = 0.0;
        double? estimatedCurrent = 0.0;
        double? fraction = null;
        double? expectedCurrent = null;
        bool overrunning = false;
        if (_current >= 0)
        {
            var current = _phases[_current];
            elapsedCurrent = Math.Max(0.0, (now - current.Started!.Value).TotalSeconds);
            fraction = current.Fraction;
            expectedCurrent = current.Expected?.TotalSeconds;

            // Once the phase has reported enough progress over enough time, its
            // actual rate decides the estimate, blended with the planned value
            // when there is one.
            if (fraction is { } f && f >= RateFromFraction && elapsedCurrent >= RateAfterSeconds)
            {
                // Seconds per whole phase at the observed pace. With 6s elapsed at 0.25, rate is
                // 24s. With a planned 40s, the blend is 0.25*24 + 0.75*40 = 36s.
                var rate = elapsedCurrent / f;
                estimatedCurrent = expectedCurrent is { } e
                    ? (f * rate) + ((1.0 - f) * e)
                    : rate;
            }
            else
            {
                estimatedCurrent = expectedCurrent;
            }

            if (estimatedCurrent is { } estimate && estimate < elapsedCurrent)
            {
                // Past the estimate. Overrunning says so — unless reported
                // progress is at 99% or more, which gets one last second instead.
                bool reachable = fraction >= 0.99;
                overrunning = !reachable;
                // The estimate is pushed past the time already spent, by 10% of it with at least
                // 2s. At 50s elapsed it becomes 55s, so the time left never reads zero while the
                // phase runs.
                estimatedCurrent = elapsedCurrent + (reachable ? 1.0 : Math.Max(2.0, 0.1 * elapsedCurrent));
            }
        }

        var remainingExpected = 0.0;
        var remainingKnown = true;
        for (var i = _current + 1; i < _phases.Count; i++)
        {
            var phase = _phases[i];
            // Skipped phases add no time. One unknown duration ahead makes the whole remaining
            // time unknown.
            if (phase.Skipped)
                continue;

            if (phase.Expected is { } expected)
                remainingExpected += expected.TotalSeconds;
            else
                remainingKnown = false;
        }

        TimeSpan? remaining = null;
        bool indeterminate = false;
        double fractionValue;
        double stepFraction;

        if (estimatedCurrent is { } estimatedValue && remainingKnown)
        {
            remaining = TimeSpan.FromSeconds(Math.Max(0.0, estimatedValue - elapsedCurrent) + remainingExpected);
            if (_current >= 0)
                remaining = TimeSpan.FromSeconds(Math.Max(remaining.Value.TotalSeconds, 1.0));

            var estimatedTotal = elapsedPassed + elapsedCurrent + remaining.Value.TotalSeconds;
            // The fraction is time spent over time spent plus time left. For example, 30s passed,
            // 10s in the current phase and 60s left gives 40/100 = 0.4.
            fractionValue = estimatedTotal <= 0 ? 0.0 : (elapsedPassed + elapsedCurrent) / estimatedTotal;
            stepFraction = estimatedValue <= 0 ? 0.0 : elapsedCurrent / estimatedValue;
        }
        else if (fraction is { } onlyPhaseFraction)
        {
            // No time estimate for the rest of the run: fall back to the
            // position among the phases that are not skipped.
            var consideredPhases = _phases.Where(p => !p.Skipped).ToList();
            // The position counts only phases that are not skipped. For example, the third of five
            // at 0.5 reported gives (2 + 0.5) / 5 = 0.5. The Max keeps an empty list from dividing
            // by zero.
            fractionValue = (consideredPhases.IndexOf(_phases[_current]) + onlyPhaseFraction)
                / Math.Max(1, consideredPhases.Count);
            stepFraction = fraction is { } step ? step : 0.0;
            remaining = null;
        }
        else
        {
            // With neither times nor a percentage, the last shown values are repeated and the
            // reading is marked indeterminate.
            fractionValue = _shownFraction;
            stepFraction = _shownStepFraction;
            remaining = null;
            indeterminate = true;
        }

        // The Max makes both bars only rise, and Ceiling caps them below full until Finish. The
        // overall bar never drops even when the estimate grows.
        _shownFraction = Math.Max(_shownFraction, Math.Min(fractionValue, Ceiling));
        _shownStepFraction = Math.Max(_shownStepFraction, Math.Min(stepFraction, Ceiling));

        return new RunEstimate(
            _shownFraction,
            _shownStepFraction,
            remaining,
            indeterminate,
            overrunning,
            elapsed);
    }

    /// <summary>
    /// The run has ended. When <paramref name="completed"/> is true the current
    /// phase ends at <paramref name="now"/>; otherwise it is left out of the
    /// recap. Returns one entry per phase that ran to its end, in order, for
    /// the closing recap.
    /// </summary>
    public IReadOnlyList<MeasuredPhase> Finish(DateTimeOffset now, bool completed)
    {
        if (!_finished)
        {
            if (completed)
                EndCurrent(now);
            _finished = true;
        }

        // Only phases with both a start and an end are listed. An uncompleted run leaves its
        // current phase open, so that phase is not in the recap. A second Finish returns the same
        // list.
        return _phases
            .Where(p => p.Started is not null && p.Ended is not null)
            .Select(p => new MeasuredPhase(p.Key, p.Ended!.Value - p.Started!.Value))
            .ToList();
    }

    private void EndCurrent(DateTimeOffset now)
    {
        if (_current < 0)
            return;

        var phase = _phases[_current];
        // The ??= keeps an end time that is already set.
        phase.Ended ??= now;
    }

    /// <summary>
    /// One planned stage, with the bookkeeping the run adds while it goes: when
    /// it started and ended, the last fraction a step reported for it, and
    /// whether it was left out (work the run could have done but didn't).
    /// </summary>
    private sealed class Phase(string key, TimeSpan? expected)
    {
        public string Key { get; } = key;
        public TimeSpan? Expected { get; } = expected;
        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? Ended { get; set; }
        public double? Fraction { get; set; }
        public bool Skipped { get; set; }
    }
}
