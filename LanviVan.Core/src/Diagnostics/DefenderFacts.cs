using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Diagnostics;

/// <summary>One detection out of the Windows event log, before it is joined with live threat status.</summary>
/// <param name="ThreatId">The identifier recorded with Microsoft, used to join this row to the others about the same detection.</param>
/// <param name="Name">The detection's name, for example HackTool:Win32/Mimikatz.</param>
/// <param name="SeverityId">How serious Microsoft rated it: 1 low, 2 moderate, 4 high, 5 severe.</param>
/// <param name="DetectedUtc">When it was reported.</param>
/// <param name="StatusId">Where it stands: Unknown, Detected, Cleaned, Quarantined, Removed, Allowed, Blocked with its recovery.</param>
/// <param name="ActionSuccess">Whether the last action applied succeeded, where the row says.</param>
/// <param name="Resources">The file paths and process commands the row mentions.</param>
/// <param name="IsActive">Whether the threat is live and not yet handled, where the row says.</param>
public sealed record ThreatRecord(long ThreatId, string Name, int SeverityId, DateTime? DetectedUtc, int StatusId, bool? ActionSuccess, IReadOnlyList<string> Resources, bool? IsActive);

/// <summary>Pure decisions and reads for module 09: Microsoft Defender scan, exclusions and quarantine.</summary>
/// <remarks>
/// These are kept out of the adapter on purpose, because they decide what the client is told and
/// therefore must be right and must not depend on Windows to exercise.
/// A signature age that is negative or 100000 days or more reads as Never, not as a stale database.
/// RoleOf is where the rule for Defender's role lives in one place.
/// The threat join decides whether a quarantined item is something the client still needs to look at.
/// </remarks>
public static class DefenderFacts
{
    /// <summary>Normalises a signature-age reading: null for the never-a-moment values, otherwise whole days.</summary>
    /// <param name="raw">The source's reading, in days.</param>
    /// <returns>Days since the signatures were published, or null when Defender itself says the moment is unknown.</returns>
    public static int? Age(long? raw)
    {
        // A null reading, a negative one, or one of 100000 days or more means Defender has no
        // moment to measure from, so each becomes null and later reads as Never rather than as a
        // stale database.
        if (raw is null || raw is < 0 or >= 100000)
        {
            return null;
        }

        // The range check above leaves 0 to 99999 here, so the cast to int cannot overflow.
        return (int)raw.Value;
    }

    /// <summary>Reads which role Microsoft Defender holds, so the screen explains rather than jabs.</summary>
    /// <param name="runningMode">The cmdlet's own RunningMode string, which is what distinguishes passive, EDR and normal.</param>
    /// <param name="antivirusEnabled">Whether the antivirus engine is switched on.</param>
    /// <param name="classesPresent">Whether MSFT_MpComputerStatus exists at all, which is false when something denied the connection.</param>
    /// <returns>The role.</returns>
    public static DefenderRole RoleOf(string? runningMode, bool? antivirusEnabled, bool classesPresent)
    {
        // When the status class is absent nothing else can be read, so Missing wins over every
        // other input.
        if (!classesPresent)
        {
            return DefenderRole.Missing;
        }

        // A null or blank mode becomes empty, matches none of the branches below, and falls
        // through to the antivirus flag.
        var mode = runningMode?.Trim() ?? string.Empty;

        // Normal with the antivirus switched off is Defender switched off, which the normal branch catches.
        if (mode.Equals("Normal", StringComparison.OrdinalIgnoreCase))
        {
            // Only an explicit false means Off; a null flag under Normal still reads as Active.
            return antivirusEnabled == false ? DefenderRole.Off : DefenderRole.Active;
        }

        // EDR block mode is the hostile case, so it must be checked before plain passive.
        if (mode.Contains("EDR", StringComparison.OrdinalIgnoreCase))
        {
            return DefenderRole.EdrBlock;
        }

        if (mode.Contains("Passive", StringComparison.OrdinalIgnoreCase))
        {
            return DefenderRole.Passive;
        }

        // The wording checks below run only when the mode is not exactly Normal, so a mode such as
        // "Passive" never reaches the flag at the end.
        if (mode.Contains("Not running", StringComparison.OrdinalIgnoreCase))
        {
            return DefenderRole.Off;
        }

        // With no recognised mode the flag alone decides, and a null flag gives Unknown rather
        // than a guess.
        return antivirusEnabled switch { true => DefenderRole.Active, false => DefenderRole.Off, _ => DefenderRole.Unknown };
    }

    /// <summary>Whether the screen may offer a scan at all.</summary>
    /// <param name="role">The role Microsoft Defender holds.</param>
    /// <returns>True when a scan would produce results, which in passive mode they are.</returns>
    public static bool CanScan(DefenderRole role) => role is DefenderRole.Active or DefenderRole.Passive or DefenderRole.EdrBlock;

    /// <summary>Whether an offline scan is worth it rather than redundant.</summary>
    /// <remarks>
    /// Offline scanning is offered only when Microsoft Defender is in charge and no other
    /// antivirus holds the role.
    /// </remarks>
    /// <param name="role">The role.</param>
    /// <param name="thirdPartyInCharge">Whether something other than Microsoft holds the role.</param>
    /// <returns>True when booting to a clean environment adds something.</returns>
    public static bool CanRunOffline(DefenderRole role, bool thirdPartyInCharge) => role == DefenderRole.Active && !thirdPartyInCharge;

    /// <summary>The plain value shown for the role there.</summary>
    /// <param name="role">The role.</param>
    /// <returns>A label.</returns>
    public static string RoleValue(DefenderRole role) => role switch
    {
        DefenderRole.Active => "In charge of protection",
        DefenderRole.Passive => "Standing aside for another antivirus",
        DefenderRole.EdrBlock => "Standing aside, with blocking on",
        DefenderRole.Off => "Switched off",
        DefenderRole.Missing => "Not available",
        _ => "Could not tell",
    };

    /// <summary>The plain sentence saying what the role means.</summary>
    /// <param name="role">The role.</param>
    /// <param name="otherAntivirus">The other antivirus's name when there is one, for the sentence.</param>
    /// <returns>A sentence.</returns>
    public static string RoleNote(DefenderRole role, string? otherAntivirus) => role switch
    {
        DefenderRole.Active => "Microsoft Defender is the antivirus protecting this computer.",
        DefenderRole.Passive or DefenderRole.EdrBlock
            => (otherAntivirus ?? "Another antivirus") + " is protecting this computer, so Microsoft Defender has stepped aside, as designed. "
               + "That is normal and Alberio leaves it that way. Defender can still scan when asked, as a second opinion.",
        DefenderRole.Off => "Microsoft Defender is switched off. This tool does not change that. If nothing else protects this computer, Security Sweep can turn it back on.",
        DefenderRole.Missing => "Microsoft Defender is not available on this computer, so there is nothing to scan with.",
        _ => "Windows did not say whether Microsoft Defender is running.",
    };

    /// <summary>Rules out a Finding's own severity: old signatures are the warning, fresh is good.</summary>
    /// <param name="ageDays">Days since update.</param>
    /// <returns>Info when unknown, otherwise Good, Warning or Problem.</returns>
    public static FindingSeverity SignatureSeverity(int? ageDays) => ageDays switch
    {
        null => FindingSeverity.Info,
        <= 2 => FindingSeverity.Good,
        <= 7 => FindingSeverity.Warning,
        _ => FindingSeverity.Problem,
    };

    /// <summary>Words an age for a row.</summary>
    /// <param name="days">The age in days.</param>
    /// <param name="never">What to say when Defender has no date, since that is normal and not alarming.</param>
    /// <returns>A phrase.</returns>
    public static string AgeText(int? days, string never = "Never") => days switch
    {
        null => never,
        0 => "Today",
        1 => "Yesterday",
        _ => $"{days} days ago",
    };

    /// <summary>The word Microsoft uses for a severity ID.</summary>
    /// <param name="id">The ID.</param>
    /// <returns>Low, Moderate, High, Severe, or Unknown for anything else.</returns>
    public static string SeverityWord(int id) => id switch { 1 => "Low", 2 => "Moderate", 4 => "High", 5 => "Severe", _ => "Unknown" };

    /// <summary>The word for where a detection stands.</summary>
    /// <param name="status">ThreatStatusID.</param>
    /// <returns>A word a person can read.</returns>
    public static string StatusWord(int status) => status switch
    {
        1 => "Found, not yet dealt with",
        2 => "Cleaned",
        3 => "Quarantined",
        4 => "Removed",
        5 => "Allowed",
        6 => "Blocked",
        102 => "Quarantine failed",
        103 => "Removal failed",
        104 => "Allow failed",
        105 => "Abandoned",
        107 => "Block failed",
        _ => "Unknown",
    };

    /// <summary>Whether a row still needs a person, as opposed to being someone else's houseclean.</summary>
    /// <remarks>
    /// A row that is no longer live, whose action succeeded, and whose status is not one of the
    /// failure family is evidence and nothing more.
    /// </remarks>
    /// <param name="t">The row.</param>
    /// <returns>True when the threat is present and not yet handled.</returns>
    public static bool NeedsAttention(ThreatRecord t) =>
        t.IsActive == true || t.ActionSuccess == false || t.StatusId is 1 or 102 or 103 or 105 or 107;

    /// <summary>The severity to quote for one row.</summary>
    /// <param name="t">The row.</param>
    /// <returns>Problem when it needs attention, Warning when it was allowed, otherwise Info.</returns>
    public static FindingSeverity ThreatSeverity(ThreatRecord t)
        => NeedsAttention(t) ? FindingSeverity.Problem
        : t.StatusId == 5 ? FindingSeverity.Warning
        : FindingSeverity.Info;

    /// <summary>Keeps only threats that came after a scan began.</summary>
    /// <remarks>
    /// The threat list has no row per scan, so "what this scan found" is approximated by everything
    /// the list holds that was not there before, or whose detection time falls after the scan started.
    /// A row already known before the scan and carrying no detection time is dropped.
    /// </remarks>
    /// <param name="before">The threat list before the scan, keyed by ID.</param>
    /// <param name="after">The threat list now.</param>
    /// <param name="scanStartUtc">When the scan began.</param>
    /// <returns>The rows the scan is called responsible for.</returns>
    public static IReadOnlyList<ThreatRecord> NewSince(IReadOnlyCollection<ThreatRecord> before, IEnumerable<ThreatRecord> after, DateTime scanStartUtc)
    {
        // The key is the pair of ID and detection time, so the same ID seen again with a different
        // time counts as a new row.
        var known = before.Select(t => (t.ThreatId, t.DetectedUtc)).ToHashSet();
        // One minute of allowance before the scan start.
        return after.Where(t => known.Contains((t.ThreatId, t.DetectedUtc)) is false || t.DetectedUtc >= scanStartUtc.AddMinutes(-1)).ToList();
    }

    /// <summary>Keeps the number the method handed back, for the client and for the tech on the call.</summary>
    /// <param name="raw">The ReturnValue from InvokeMethodOptions.</param>
    /// <returns>0 on success or when nothing was handed back; any other value is Defender's error code.</returns>
    public static uint ReturnValueFrom(object? raw) => raw is null ? 0u : Convert.ToUInt32(raw, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Words a scan command's return value honestly.</summary>
    /// <param name="returnValue">The value, or null when the method answered nothing.</param>
    /// <returns>A line for the step detail.</returns>
    public static string ResultText(uint? returnValue) => returnValue switch
    {
        0u => "Finished",
        null => "No answer from Microsoft Defender",
        var n => $"Microsoft Defender returned 0x{n:X8}",
    };
}
