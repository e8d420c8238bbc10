using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviVan.Core.Watchdog;

/// <summary>
/// Decides, from what the watchdog found and what it has reported before, which findings are new
/// enough to say, which are known and unchanged, and which are known but worth mentioning again.
/// </summary>
/// <remarks>
/// Pure, so the contract that matters most is directly testable: an acknowledged alert must not
/// come back until the problem itself changes, because an alert someone has dealt with that
/// reappears every ten minutes is an alert that gets switched off.
/// </remarks>
internal static class WatchdogDedupe
{
    /// <summary>
    /// Applies the ledger to this run's findings, updating it in place and returning what should
    /// actually be reported.
    /// </summary>
    /// <remarks>
    /// A finding of a kind this run did not check is left alone rather than forgotten: switching
    /// a feature off for a day must not erase the memory of a problem that is still real when the
    /// kind comes back.
    /// </remarks>
    public static IReadOnlyList<WatchdogAlert> Apply(
        Dictionary<string, AlertState> state,
        IReadOnlyList<AlertCandidate> candidates,
        IReadOnlyCollection<string> checkedKinds,
        DateTime nowUtc,
        WatchdogOptions options)
    {
        var reported = new List<WatchdogAlert>();

        // One alert per problem however many sources report it, so a cleared one cannot read as
        // reappearing just because something else said the same thing.
        var present = new HashSet<string>(StringComparer.Ordinal);

        // A negative setting is clamped to no gap at all.
        var minimumGap = TimeSpan.FromHours(Math.Max(0, options.MinimumHoursBetweenSameAlert));
        // Zero or negative days turns reminders off entirely.
        TimeSpan? repeat = options.RepeatAfterDays > 0 ? TimeSpan.FromDays(options.RepeatAfterDays) : null;

        foreach (var candidate in candidates)
        {
            var alert = candidate.Alert;
            // A duplicate key is skipped after the first, so only the first candidate's severity
            // and fingerprint count in this run.
            if (!options.IsEnabled(alert.Kind) || !present.Add(alert.DedupeKey))
            {
                continue;
            }

            if (!state.TryGetValue(alert.DedupeKey, out var known))
            {
                reported.Add(alert with { DetectedUtc = nowUtc });
                state[alert.DedupeKey] = new AlertState
                {
                    Kind = alert.Kind,
                    Fingerprint = alert.Fingerprint,
                    Severity = alert.Severity,
                    FirstAlertedUtc = nowUtc,
                    LastAlertedUtc = nowUtc,
                    Repeats = candidate.Repeats
                };
                continue;
            }

            // With a clock put back by less than a day, the gap is negative and stays under any
            // positive minimum, so the alert waits.
            var sinceLast = nowUtc - known.LastAlertedUtc;

            // A clock put back by more than a day would otherwise hold every alert back until it
            // caught up; treat the gap as long past instead.
            if (sinceLast < TimeSpan.FromDays(-1))
            {
                // TimeSpan.MaxValue passes every gap and reminder check below.
                sinceLast = TimeSpan.MaxValue;
            }

            if (!string.Equals(known.Fingerprint, alert.Fingerprint, StringComparison.Ordinal))
            {
                // Rate-limited: report only when the gap has passed or the problem got strictly
                // worse. Otherwise keep the older fingerprint, so the eventual report says what
                // changed across the whole window rather than only since this run.
                if (sinceLast >= minimumGap || alert.Severity > known.Severity)
                {
                    reported.Add(alert with { DetectedUtc = nowUtc });
                    known.Fingerprint = alert.Fingerprint;
                    known.Severity = alert.Severity;
                    known.LastAlertedUtc = nowUtc;
                    known.Repeats = candidate.Repeats;
                    // A changed problem clears acknowledgement, which is the only thing that
                    // brings an acknowledged alert back.
                    known.Acknowledged = false;
                }

                continue;
            }

            // A quiet run still takes the candidate's current repeat choice, so the ledger follows
            // the latest finding.
            known.Repeats = candidate.Repeats;

            // Same problem still there. Repeat only kinds that ask for it, and never one someone
            // has already dismissed.
            if (candidate.Repeats && !known.Acknowledged && repeat is { } reminder
                && sinceLast >= reminder && sinceLast >= minimumGap)
            {
                reported.Add(alert with { DetectedUtc = nowUtc, IsReminder = true });
                known.LastAlertedUtc = nowUtc;
            }
        }

        // Something that stops being a problem by being fixed may start again later, and that
        // later problem is new. Only for kinds this run actually checked.
        foreach (var key in state.Keys.ToList())
        {
            // Entries for kinds not checked this run, including disabled ones, are kept unchanged.
            if (!present.Contains(key) && checkedKinds.Contains(state[key].Kind, StringComparer.Ordinal))
            {
                state.Remove(key);
            }
        }

        return reported;
    }

    /// <summary>
    /// Marks ledger entries as seen, returning how many were found. A key that names no entry is
    /// ignored, so acknowledging something that has since been fixed does nothing rather than
    /// silently suppressing the same problem's next appearance.
    /// </summary>
    public static int Acknowledge(Dictionary<string, AlertState> state, IEnumerable<string> keys)
    {
        var acknowledged = 0;

        foreach (var key in keys)
        {
            // Duplicate keys in the input are counted each time they appear.
            if (state.TryGetValue(key, out var known))
            {
                known.Acknowledged = true;
                acknowledged++;
            }
        }

        return acknowledged;
    }
}
