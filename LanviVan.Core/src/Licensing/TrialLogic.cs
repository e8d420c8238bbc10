namespace LanviVan.Core.Licensing;

/// <summary>
/// What the trial file and the registry value together make of the trial, and which of the two
/// needs writing again. It mirrors <see cref="FoundersResolution"/>.
/// </summary>
public sealed record TrialResolution(
    TrialState State,
    TrialRecord? Record,
    bool WriteFile,
    bool WriteRegistry);

/// <summary>The Technician mode trial: starting it, counting it down, and merging its two stored copies.</summary>
public static class TrialLogic
{
    /// <summary>
    /// Last-seen only moves once this much time has passed, so a launch moments after the last one
    /// rewrites nothing.
    /// </summary>
    public static readonly TimeSpan WriteInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// How far the clock may read behind a moment already seen before it is called wrong. A day,
    /// because a PC that shares its hardware clock with another system can start up hours off until
    /// it syncs, and that is not someone winding the clock back.
    /// </summary>
    public static readonly TimeSpan ClockSlack = TimeSpan.FromDays(1);

    /// <summary>
    /// Merges the two stored copies into one record and reads the trial from it at
    /// <paramref name="now"/>.
    /// </summary>
    /// <remarks>
    /// Valid copies merge to the earliest first use and the latest last-seen, so wiping one copy or
    /// winding the clock back cannot make the trial younger. A copy that is present but unreadable,
    /// with no readable one beside it, counts as a trial already used; so does a PC that holds
    /// Technician records but no trial record at all. Neither case writes anything.
    /// </remarks>
    public static TrialResolution Resolve(string? fileText, string? registryText, bool hasTechnicianRecords, DateTimeOffset now)
    {
        var file = TrialCodec.Decode(fileText);
        var registry = TrialCodec.Decode(registryText);
        var decoded = new[] { file, registry }
            .Where(slot => slot.Slot == TrialSlot.Valid)
            .Select(slot => slot.Record!)
            .ToList();

        if (decoded.Count == 0)
        {
            if (file.Slot == TrialSlot.Damaged || registry.Slot == TrialSlot.Damaged)
            {
                return new TrialResolution(
                    new TrialState(TrialStatus.Ended, EndReason: TrialEndReason.AlreadyUsedHere), null, false, false);
            }

            // Jobs and procedures are only made in Technician mode, so finding them with no trial
            // record means the record was removed.
            return hasTechnicianRecords
                ? new TrialResolution(
                    new TrialState(TrialStatus.Ended, EndReason: TrialEndReason.InstallationHint), null, false, false)
                : new TrialResolution(TrialState.NotStarted, null, false, false);
        }

        var merged = new TrialRecord(
            decoded.Min(found => found.FirstUse),
            decoded.Max(found => found.LastSeen),
            decoded.Max(found => found.LastDay),
            decoded.Max(found => found.DaysSeen));
        var observed = Observe(merged, now);
        var encoded = TrialCodec.Encode(observed);

        // A slot is rewritten when its trimmed text differs from the fresh encoding, which includes
        // a missing or damaged slot beside a valid one.
        return new TrialResolution(
            StateOf(observed, now),
            observed,
            !string.Equals(fileText?.Trim(), encoded, StringComparison.Ordinal),
            !string.Equals(registryText?.Trim(), encoded, StringComparison.Ordinal));
    }

    /// <summary>A fresh record for a trial starting at <paramref name="now"/>, its first day counted.</summary>
    public static TrialRecord Start(DateTimeOffset now) => new(now, now, FoundersYear.LocalDay(now, now), 1);

    /// <summary>
    /// Moves last-seen forward once the write interval has passed, and counts a new local day the
    /// first time it is seen. A clock behind last-seen moves nothing.
    /// </summary>
    static TrialRecord Observe(TrialRecord record, DateTimeOffset now)
    {
        var observed = now - record.LastSeen >= WriteInterval ? record with { LastSeen = now } : record;
        var today = FoundersYear.LocalDay(now, now);
        return today > observed.LastDay
            ? observed with { LastDay = today, DaysSeen = observed.DaysSeen + 1 }
            : observed;
    }

    /// <summary>
    /// The trial at <paramref name="now"/>: it covers <see cref="Editions.TrialDays"/> local days
    /// from the day of first use, counted against the later of now and last-seen.
    /// </summary>
    static TrialState StateOf(TrialRecord record, DateTimeOffset now)
    {
        var latest = now > record.LastSeen ? now : record.LastSeen;
        var wrong = now < record.LastSeen - ClockSlack;
        var today = FoundersYear.LocalDay(latest, now);
        var ends = FoundersYear.LocalDay(record.FirstUse, now).AddDays(Editions.TrialDays);

        return today >= ends
            ? new TrialState(TrialStatus.Ended, 0, ends, TrialEndReason.TimeUp, record.LastSeen, wrong)
            : new TrialState(TrialStatus.Active, ends.DayNumber - today.DayNumber, ends, null, record.LastSeen, wrong);
    }
}
