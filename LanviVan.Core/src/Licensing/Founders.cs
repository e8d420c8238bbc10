namespace LanviVan.Core.Licensing;

/// <summary>Where one copy stands with the founders offer.</summary>
public sealed record FoundersState(
    FoundersStatus Status,
    DateOnly? EndsOn = null,
    int DaysLeft = 0,
    DateOnly? ClaimBy = null,
    bool ClockLooksWrong = false)
{
    /// <summary>This copy does not take part in the offer.</summary>
    public static FoundersState NotOnThisCopy { get; } = new(FoundersStatus.NotOnThisCopy);

    /// <summary>Claimed and counting down.</summary>
    public bool IsActive => Status == FoundersStatus.Active;

    /// <summary>Eligible and still unclaimed.</summary>
    public bool CanClaim => Status == FoundersStatus.Available;
}

/// <summary>
/// What the on-disk file and the registry together make of this copy.
/// </summary>
/// <remarks>
/// Whenever either slot holds a valid record the two are merged, so
/// reinstalling changes nothing, and the flags say which slot needs
/// rewriting to match.
/// </remarks>
public sealed record FoundersResolution(
    FoundersState State,
    FoundersRecord? Record,
    bool WriteFile,
    bool WriteRegistry);

/// <summary>
/// How a founders record is written down.
/// </summary>
/// <remarks>
/// One string:
/// <c>v1|firstSeen|claimedAt|lastSeen|checksum</c>, dates in the round-trip
/// form, the claim date as <c>-</c> until there is one.
///
/// The checksum is the first sixteen hex characters of SHA-256 over the
/// salted string. It catches damage and careless edits, not a determined
/// one.
/// </remarks>
public static class FoundersCodec
{
    const string Prefix = "v1";
    const string Salt = "brightfix-founders-v1";
    const string NotClaimed = "-";

    /// <summary>Writes a record out, checksum on the end.</summary>
    public static string Encode(FoundersRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var body = string.Join('|',
            Prefix,
            Stamp(record.FirstSeen),
            record.ClaimedAt is { } claimedAt ? Stamp(claimedAt) : NotClaimed,
            Stamp(record.LastSeen));

        return $"{body}|{Check(body)}";
    }

    /// <summary>
    /// Reads a record back out of a line
    /// </summary>
    /// <remarks>
    /// Returns <see cref="TrialSlot.Missing"/> when there is no text, and
    /// <see cref="TrialSlot.Damaged"/>, rather than a record, when the line
    /// is malformed or the checksum does not add up.
    /// </remarks>
    public static (TrialSlot Slot, FoundersRecord? Record) Decode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return (TrialSlot.Missing, null);
        }

        var parts = text.Trim().Split('|');
        if (parts.Length != 5 || parts[0] != Prefix)
        {
            return (TrialSlot.Damaged, null);
        }

        // The checksum covers only the first four fields. Rejoining them with '|' rebuilds exactly
        // the body that Encode hashed.
        if (!string.Equals(Check(string.Join('|', parts.Take(4))), parts[4], StringComparison.Ordinal))
        {
            return (TrialSlot.Damaged, null);
        }

        // Dates are parsed only after the checksum passes. An unparseable stamp still counts as
        // damage, not as a missing record.
        if (!TryStamp(parts[1], out var firstSeen) ||
            !TryStamp(parts[3], out var lastSeen))
        {
            return (TrialSlot.Damaged, null);
        }

        DateTimeOffset? claimedAt = null;
        if (parts[2] != NotClaimed)
        {
            if (!TryStamp(parts[2], out var stamped))
            {
                return (TrialSlot.Damaged, null);
            }

            claimedAt = stamped;
        }

        return (TrialSlot.Valid, new FoundersRecord(firstSeen, claimedAt, lastSeen));
    }

    /// <summary>
    /// Stamps are always written in UTC, so the same instant encodes the same way whatever the
    /// machine's offset. That keeps the slot comparison in Resolve stable.
    /// </summary>
    internal static string Stamp(DateTimeOffset when) =>
        when.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    internal static bool TryStamp(string text, out DateTimeOffset when) =>
        DateTimeOffset.TryParseExact(
            text,
            "O",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out when);

    /// <summary>
    /// The salt is prepended with a '|' and the hex is lowercased. Sixteen characters is the first
    /// eight bytes of the hash.
    /// </summary>
    static string Check(string body) =>
        Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(Salt + "|" + body)))
            [..16].ToLowerInvariant();
}

/// <summary>The founders year: eligibility, claiming and the countdown.</summary>
public static class FoundersYear
{
    /// <summary>How long a claimed year lasts, in months.</summary>
    public const int Months = 12;

    /// <summary>
    /// Anywhere from this many days before the end, the last-week nudge is
    /// eligible.
    /// </summary>
    public const int LastWeekDays = 7;

    /// <summary>
    /// Copies first seen on or after this day are not eligible.
    /// </summary>
    public static readonly DateOnly Cutoff = new(2027, 1, 6);

    /// <summary>The first day on which an unclaimed copy can no longer claim.</summary>
    public static readonly DateOnly ClaimDeadline = new(2027, 4, 6);

    /// <summary>
    /// Brings together whatever the two slots said into one consistent
    /// story, and says which of them needs writing down again
    /// </summary>
    /// <remarks>
    /// <paramref name="earliestEvidence"/> stands in for the first-seen date
    /// when neither slot holds a record. It is only believed when it lies
    /// before <paramref name="now"/>.
    /// </remarks>
    public static FoundersResolution Resolve(
        string? fileText,
        string? registryText,
        DateTimeOffset now,
        DateTimeOffset? earliestEvidence,
        bool canRecord)
    {
        // A copy that cannot record takes no part and writes nothing. Neither slot is decoded.
        if (!canRecord)
        {
            return new FoundersResolution(FoundersState.NotOnThisCopy, null, false, false);
        }

        var file = FoundersCodec.Decode(fileText);
        var registry = FoundersCodec.Decode(registryText);

        // Only Valid slots feed the merge. A damaged slot next to a valid one is rewritten from
        // the valid one.
        var decoded = new[] { file, registry }
            .Where(slot => slot.Slot == TrialSlot.Valid)
            .Select(slot => slot.Record!)
            .ToList();

        FoundersRecord record;
        if (decoded.Count > 0)
        {
            // The earliest claim from either slot stands.
            var claims = decoded.Where(found => found.ClaimedAt is not null).Select(found => found.ClaimedAt!.Value).ToList();
            // The merge keeps the earliest first-seen and the latest last-seen. Wiping one slot
            // therefore cannot make a copy look newer or roll its clock back.
            record = new FoundersRecord(
                decoded.Min(found => found.FirstSeen),
                claims.Count > 0 ? claims.Min() : null,
                decoded.Max(found => found.LastSeen));
        }
        else if (file.Slot == TrialSlot.Damaged || registry.Slot == TrialSlot.Damaged)
        {
            // When something is present but nothing is readable, the offer is treated as over and
            // neither slot is rewritten. Deleting both slots is the only way back to a fresh
            // record.
            return new FoundersResolution(
                new FoundersState(FoundersStatus.Ended),
                null,
                false,
                false);
        }
        else
        {
            // Evidence from the future is ignored, so a forward-set clock cannot push first-seen
            // past now.
            var first = earliestEvidence is { } evidence && evidence < now
                ? evidence
                : now;

            record = new FoundersRecord(first, null, now);
        }

        var observed = Observe(record, now);
        var encoded = FoundersCodec.Encode(observed);

        // Each flag is true when that slot's trimmed text differs from the fresh encoding. A
        // missing slot always differs, so it gets written.
        return new FoundersResolution(
            StateOf(observed, now),
            observed,
            !string.Equals(fileText?.Trim(), encoded, StringComparison.Ordinal),
            !string.Equals(registryText?.Trim(), encoded, StringComparison.Ordinal));
    }

    /// <summary>
    /// Moves the last-seen date forward once the write interval has passed,
    /// so the record is not rewritten for nothing
    /// </summary>
    public static FoundersRecord Observe(FoundersRecord record, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Last-seen only moves once a full write interval has passed. A launch moments after the
        // last one produces the same encoding, and nothing is rewritten.
        return now - record.LastSeen >= TrialLogic.WriteInterval
            ? record with { LastSeen = now }
            : record;
    }

    /// <summary>What stands at <paramref name="now"/>.</summary>
    public static FoundersState StateOf(FoundersRecord record, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);

        // The later of now and last-seen is used as today, so a clock set backwards cannot win
        // back days.
        var latest = now > record.LastSeen ? now : record.LastSeen;
        // The clock is flagged only when now trails last-seen by more than the slack. Small drift
        // goes unflagged.
        var wrong = now < record.LastSeen - TrialLogic.ClockSlack;
        var today = LocalDay(latest, now);

        if (record.ClaimedAt is { } claimedAt)
        {
            // The end date is the local claim day plus twelve months. For example, a claim on
            // 2027-03-31 ends on 2028-03-31, and DaysLeft counts whole local days up to it.
            var ends = LocalDay(claimedAt, now).AddMonths(Months);
            return today >= ends
                ? new FoundersState(FoundersStatus.Ended, ends, 0, null, wrong)
                : new FoundersState(FoundersStatus.Active, ends, ends.DayNumber - today.DayNumber, null, wrong);
        }

        // Ineligibility is tested before the deadline. A copy first seen after the cutoff reads
        // NotEligible, never Missed.
        return (LocalDay(record.FirstSeen, now) >= Cutoff, today >= ClaimDeadline) switch
        {
            (true, _) => new FoundersState(FoundersStatus.NotEligible, ClockLooksWrong: wrong),
            (_, true) => new FoundersState(FoundersStatus.Missed, ClockLooksWrong: wrong),
            _ => new FoundersState(FoundersStatus.Available, ClaimBy: ClaimDeadline.AddDays(-1), ClockLooksWrong: wrong),
        };
    }

    /// <summary>
    /// The button. <c>null</c> where claiming would not apply
    /// </summary>
    public static FoundersRecord? Claim(FoundersRecord record, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);

        if (!StateOf(record, now).CanClaim)
        {
            return null;
        }

        // The claim date is never earlier than last-seen, so a backdated clock cannot start the
        // year early.
        var claimedAt = now > record.LastSeen ? now : record.LastSeen;
        return record with { ClaimedAt = claimedAt, LastSeen = claimedAt };
    }

    /// <summary>
    /// Both dates are shifted into now's offset before the day is taken, so every comparison uses
    /// the user's current local calendar.
    /// </summary>
    internal static DateOnly LocalDay(DateTimeOffset when, DateTimeOffset now) =>
        DateOnly.FromDateTime(when.ToOffset(now.Offset).DateTime);
}
