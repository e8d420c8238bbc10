using LanviVan.Core.History;
using LanviVan.Core.Platform;
using LanviVan.Core.Reporting;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Background;

/// <summary>
/// Every sentence Autopilot shows, so the wording is decided, and tested, in one place.
/// </summary>
/// <remarks>
/// Autopilot announces itself: a notification from Brightfix, a line in History and undo, a row on the
/// Dashboard. Those sentences are the whole of what most people ever read of what it did.
/// </remarks>
public static class AutopilotWording
{
    /// <summary>The name it is known by, when the sentence has to stand on its own.</summary>
    public const string Name = "Autopilot";

    /// <summary>The <see cref="HistoryEntry.ModuleId">module id</see> on its History line.</summary>
    public const string ModuleId = "autopilot";

    /// <summary>The restore point it makes, wrapping everything its run does.</summary>
    public const string RestorePointDescription = "Brightfix before Autopilot";

    /// <summary>
    /// The notification's own heading.
    /// </summary>
    public const string NotificationTitle = "Brightfix";

    /// <summary>
    /// The action on the post-run notification.
    /// </summary>
    public const string SeeWhatChangedButton = "See what changed";

    /// <summary>
    /// The sentence about a restart that would finish installing updates.
    /// </summary>
    public const string RestartSentence = "A restart would finish installing updates. Use Restart, not Shut down.";

    /// <summary>
    /// What Autopilot reports when it found nothing to clear up.
    /// </summary>
    public const string NothingToDo = "Autopilot found nothing to tidy up. Everything already looked fine.";

    /// <summary>
    /// The one <see cref="TuneUpModuleOutcome.ModuleId">module id</see> whose outcome is counted in
    /// startup apps rather than bytes.
    /// </summary>
    internal const string StartupModuleId = "startup-manager";

    /// <summary>
    /// What Autopilot reports when Windows would not make its restore point, so it changed nothing.
    /// </summary>
    /// <remarks>
    /// That is not a failure and not a 'done' — nothing ran. What Windows said is kept as the second line,
    /// because that is where the actual reason lives.
    /// </remarks>
    public static string NoRestorePoint(string? why)
    {
        // Blank or null reasons add nothing, so the sentence never ends in a stray space.
        return "Autopilot changed nothing because Windows could not make a restore point first. It will try again next time."
             + (string.IsNullOrWhiteSpace(why) ? string.Empty : " " + Words.Sentence(why));
    }

    /// <summary>
    /// One sentence saying what a run did, for History and undo and the saved report.
    /// </summary>
    /// <remarks>
    /// It says how much was cleared up, how many startup apps were turned off, and how many other changes
    /// were made — each only when there are any. "Tidied up: 412 MB cleared, 2 startup apps turned off,
    /// 9 other changes made." beats a count of checkboxes nobody asked for.
    /// </remarks>
    public static string Summary(TuneUpOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // Only modules that applied something decide the wording; modules that reported nothing
        // are left out of the counts.
        var applied = outcome.Outcomes.Where(o => o.Result.ChangesApplied > 0).ToList();
        if (applied.Count == 0)
        {
            // A restore point skipped by the frequency limit is not treated as a refusal, so it
            // falls through to the stopped or nothing-to-do wording.
            if (outcome.RestorePoint is { IsSuccess: false } restorePoint
                && restorePoint.Outcome != RestorePointOutcome.SuppressedByFrequencyLimit)
            {
                return NoRestorePoint(restorePoint.Message);
            }

            return outcome.StoppedEarly
                ? "Autopilot stopped before it changed anything."
                : outcome.Succeeded
                    ? NothingToDo
                    : "Autopilot changed nothing because part of it did not finish, see History and undo.";
        }

        var observed = new List<string>();

        // Bytes come from the whole outcome rather than from the applied list.
        var reclaimed = outcome.BytesReclaimed;
        if (reclaimed > 0)
        {
            observed.Add(ByteSize.Format(reclaimed) + " cleared");
        }

        var startups = applied.Where(o => o.ModuleId == StartupModuleId).Sum(o => o.Result.ChangesApplied);
        if (startups > 0)
        {
            observed.Add(Words.Count(startups, "startup app", "startup apps") + " turned off");
        }

        // Modules that reclaimed bytes are left out, because the MB figure already covers them.
        // This makes the count "other changes" once something else is listed, e.g. "3 other
        // changes made" after "412 MB cleared".
        var otherChanges = applied.Where(o => o.ModuleId != StartupModuleId && o.Result.BytesReclaimed == 0)
            .Sum(o => o.Result.ChangesApplied);
        if (otherChanges > 0)
        {
            observed.Add(Words.Count(otherChanges, observed.Count > 0 ? "other change" : "change",
                observed.Count > 0 ? "other changes" : "changes") + " made");
        }

        var what = "Brightfix tidied up: " + string.Join(", ", observed) + ".";

        // The undo sentence has to match what the modules that changed something can actually give back.
        var undoable = applied.Count(o => o.UndoFile is not null);
        // Checked first, so a run where every changed module left an undo file gets the strongest
        // claim.
        if (undoable == applied.Count)
        {
            what += " Everything can be undone.";
        }
        else if (undoable > 0)
        {
            what += " Some of it can be undone in History and undo.";
        }
        else if (outcome.RestorePoint is { IsSuccess: true })
        {
            what += " A restore point was made first.";
        }

        if (outcome.StoppedEarly)
        {
            what += " It stopped before the end and will finish next time.";
        }

        // Said plainly rather than folded into the line above, so somebody who notices a hiccup can find it.
        var notDone = outcome.Outcomes.Count(o => !o.Result.Succeeded && !o.Result.WasCancelled);
        // Cancelled parts are left out of this count, because stopping early is already said
        // above.
        if (notDone > 0)
        {
            what += " " + Words.Count(notDone, "part", "parts") + " did not finish, see History and undo.";
        }

        return what;
    }

    /// <summary>
    /// What the notification after a run says, or <see langword="null" /> when there is nothing to tell.
    /// </summary>
    /// <remarks>
    /// Only a run that changed something or did not succeed is worth a notification.
    /// </remarks>
    public static string? Notification(TuneUpOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        var changed = outcome.ChangesApplied > 0;
        var failed = !outcome.Succeeded;
        // Matches the executor's condition for writing History, so a notification always has a
        // History line behind it.
        return changed || failed ? Summary(outcome) : null;
    }

    /// <summary>
    /// What a tile shows for the last run: when it was, plainly.
    /// </summary>
    /// <remarks>
    /// A skipped attempt newer than the last run, with a reason, is shown instead of that run.
    /// </remarks>
    public static string LastRunLine(AutopilotRunRecord? last, DateTimeOffset? skippedAt, string? skippedWhy)
    {
        // A skip only replaces the last run when it is newer and has a reason; a skip with no
        // reason never hides the last run.
        if (skippedAt is { } skipped
            && (last is null || skipped > last.When)
            && !string.IsNullOrWhiteSpace(skippedWhy))
        {
            return "Last tried " + When(skipped) + ": " + Words.Sentence(skippedWhy);
        }

        if (last is not null)
        {
            return "Last run " + When(last.When) + ": " + last.Summary;
        }

        return "Autopilot has not run yet.";
    }

    /// <summary>A timestamp in plain words — the day it was, and the time.</summary>
    public static string When(DateTimeOffset when)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Converted to local time before the day is taken, so a run just after local midnight
        // shows the right day.
        return $"{culture.DateTimeFormat.GetDayName(when.ToLocalTime().DayOfWeek)} "
             + $"{when.ToLocalTime().ToString("d MMM", culture)} at {when.ToLocalTime().ToString("t", culture)}";
    }
}
