using System.Globalization;
using System.Text;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Startup;

/// <summary>
/// Turns one row the Windows inventory already collected into a plain
/// verdict, offline.
///
/// The order is the contract:
/// 1. Protected, then done. Nothing below ever overrides protection.
/// 2. A start-up point whose program is gone is suggested for switching
///    off; it is filed ahead of the publisher list because a missing
///    program has nothing to keep working, whoever made it.
/// 3. Without a checked publisher there is no suggestion. Unknown is said
///    for what it is, never guessed.
/// 4. A rule that names another way the same program starts only applies
///    when that other way is seen on this PC, so Brightfix never switches
///    off the one start-up point a program has left.
/// Whatever else was said, a start-up point with a recent slow start noted
/// for it in Windows' startup diagnostics says so, with the date and how
/// much slower it was.
///
/// Every “No suggestion” line names its own reason.
/// </summary>
public static class StartupAdvisor
{
    /// <summary>
    /// The reason a start-up point whose program is gone is suggested for
    /// switching off.
    /// </summary>
    public const string MissingReason = "The program it starts is no longer on this PC.";

    public static StartupAdvice Advise(
        StartupEntry entry,
        StartupFacts facts,
        DateTime? nowLocal = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(facts);

        var path = entry.ImagePath;
        var now = nowLocal ?? DateTime.Now;
        var protectedDescription = ProtectedStartupItems.Describe(path);
        // Protection is checked before anything else, even before the missing-program check, so a
        // protected path is kept on whether or not its file exists.
        if (protectedDescription is not null)
        {
            return new StartupAdvice(
                StartupVerdict.KeepOn,
                $"Keeps {protectedDescription} working.",
                "Brightfix never switches this off (safety rule 6).",
                "protected");
        }

        // A blank path never reads as missing, so it falls through to the "could not tell which
        // program" line below rather than being suggested off.
        if (IsMissing(path, facts))
        {
            // The program it starts is gone. Filed ahead of the
            // publisher list: a missing program has nothing to keep working,
            // whoever made it.
            return new StartupAdvice(
                StartupVerdict.SuggestOff,
                MissingReason,
                $"It points at {path}, which is not there, so nothing starts from it.",
                "missing-program");
        }

        // The slow-start lookup is exact on the path text; the dictionary from ReadSlowStarts
        // ignores case, but a path written differently (quoted, with arguments) finds no note.
        SlowStartNote? slow = null;
        if (path is not null && facts.SlowStarts.TryGetValue(path, out var found))
        {
            slow = found;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            return AddSlowStart(
                new StartupAdvice(
                    StartupVerdict.UpToYou,
                    null,
                    "No suggestion: Brightfix could not tell which program this starts.",
                    "unknown-program"),
                slow, now);
        }

        // An unsigned file gets no suggestion even when a rule's file and value name would match,
        // because rules are keyed first on a checked publisher.
        if (!entry.Signature.IsSigned)
        {
            return AddSlowStart(
                new StartupAdvice(
                    StartupVerdict.UpToYou,
                    null,
                    "No suggestion: Windows could not confirm who made this file, " +
                    "and Brightfix only goes by publishers Windows has checked.",
                    "unverified"),
                slow, now);
        }

        var signers = SignerNames(entry.Signature.Subject);
        // By this point path is non-blank, so file is only null if GetFileName returns null, and
        // rules that list files then cannot match.
        var file = path is null ? null : Path.GetFileName(path);
        // Rules are tried in the order StartupRules.All lists them and the first match wins, so a
        // more specific rule must come before a broader one for the same publisher.
        foreach (var rule in StartupRules.All)
        {
            if (!Matches(rule, signers, file, entry.Name))
            {
                continue;
            }

            var other = rule.OnlyIf;
            // A rule whose other updater cannot be confirmed is skipped, not failed, so a later,
            // more general rule for the same program can still apply.
            if (other is not null && !Holds(other, facts))
            {
                continue;
            }

            var detail = new StringBuilder();
            if (rule.Detail is not null)
            {
                detail.Append(rule.Detail).Append(' ');
            }

            // Falls back to the entry's value name when the path has no file name.
            detail.Append(Words.Sentence(
                $"Matched rule {rule.Id}: {file ?? entry.Name}, signed by {entry.Signature.FriendlyName}"));
            if (other is not null)
            {
                detail.Append($" Found {other.Description} on this PC.");
            }

            detail.Append($" Source: {rule.Source}");

            return AddSlowStart(
                new StartupAdvice(rule.Verdict, rule.Reason, detail.ToString(), rule.Id),
                slow, now);
        }

        // A null rule id marks "no checked information", unlike the named ids the other outcomes
        // carry.
        return AddSlowStart(
            new StartupAdvice(
                StartupVerdict.UpToYou,
                null,
                "No suggestion: Brightfix has no checked information about this program.",
                null),
            slow, now);
    }

    /// <summary>
    /// Asks the caller's facts instead of the disk so this stays testable,
    /// and treats an unanswerable path as present: a folder it cannot see
    /// or a name that is not a valid path must never read as corruption.
    /// </summary>
    public static bool IsMissing(string? path, StartupFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Null or blank paths count as present; Advise handles them as "unknown-program" instead.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            return !facts.FileExists(path);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or System.Security.SecurityException)
        {
            // Only these exception types mean "cannot tell"; any other exception from the caller's
            // FileExists propagates out of Advise.
            return false;
        }
    }

    /// <summary>
    /// Publisher and file are both checked, case-insensitively, because
    /// both are matched against text another program wrote.
    /// </summary>
    internal static bool Matches(
        StartupRule rule,
        IReadOnlyCollection<string> signers,
        string? file,
        string entryName)
    {
        // A rule must name at least one publisher that is among the signer names; a rule with an
        // empty publisher list never matches.
        if (!rule.Publishers.Any(p =>
            signers.Contains(p, StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Empty Files, ValueNames or a null prefix mean "any"; every filter that is set must hold.
        if (rule.Files.Length > 0 &&
            (file is null || !rule.Files.Contains(file, StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (rule.ValueNames.Length > 0 &&
            !rule.ValueNames.Contains(entryName, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var prefix = rule.ValueNamePrefix;
        if (prefix is not null &&
            !entryName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private static bool Holds(OtherUpdater other, StartupFacts facts)
    {
        // Either a scheduled task or a service counts as the other updater being present; a rule
        // naming neither never holds.
        return (other.ScheduledTask is not null && Ask(facts.ScheduledTaskExists, other.ScheduledTask)) ||
               (other.Service is not null && Ask(facts.ServiceExists, other.Service));
    }

    // A lookup that cannot be answered means the other updater was not seen
    // on this PC, so such a rule does not match and nothing is suggested off
    // on the basis of an unanswered question.
    private static bool Ask(Func<string, bool> check, string value)
    {
        try
        {
            return check(value);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or InvalidOperationException or
                System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds what Windows' startup diagnostics say about this start-up point
    /// when it slowed Windows down recently. The verdict is
    /// not touched: the note is evidence, not a suggestion.
    /// </summary>
    private static StartupAdvice AddSlowStart(StartupAdvice advice, SlowStartNote? slow, DateTime now)
    {
        if (slow is null)
        {
            return advice;
        }

        // For example, with now in 2026 a note from 2025 reads "Feb 5 2025" in en-US, while one
        // from 2026 reads "Feb 5".
        var when = ShortDate(slow.WhenLocal, now);
        var note = $"Windows noted it slowed down startup on {when}.";
        var detail = $"Windows' startup diagnostics (Diagnostics-Performance event 101) on " +
                     $"{when}: {slow.SlowerBy.TotalSeconds:0.0} seconds slower than usual.";
        detail = advice.Detail is null ? detail : $"{advice.Detail} {detail}";

        // KeepOn keeps its reason untouched so the slow note never reads as a reason to switch a
        // kept item off; UpToYou with no reason gets the note as its reason.
        return advice.Verdict switch
        {
            StartupVerdict.KeepOn => advice with { Detail = detail },
            StartupVerdict.SuggestOff => advice with
            {
                Reason = $"{advice.Reason} {note}",
                Detail = detail
            },
            _ => advice with
            {
                Reason = advice.Reason is null ? note : $"{advice.Reason} {note}",
                Detail = detail
            }
        };
    }

    /// <summary>
    /// Locale-correct month and day, with the month abbreviated and the year
    /// added only when it is not the current one, rather than "2/5/2026",
    /// which reads differently depending on where the reader was living.
    /// </summary>
    internal static string ShortDate(DateTime when, DateTime now, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // Turns the full month name into an abbreviation, for example "MMMM d" becomes "MMM d" in
        // en-US.
        var pattern = culture.DateTimeFormat.MonthDayPattern.Replace(
            "MMMM", "MMM", StringComparison.Ordinal);
        var daymonth = when.ToString(pattern, culture);
        return when.Year == now.Year
            ? daymonth
            : $"{daymonth} {when.ToString("yyyy", culture)}";
    }

    /// <summary>
    /// The readable CN/O names of an X.509 subject line, honouring quoted
    /// values that contain commas.
    /// </summary>
    internal static IReadOnlyList<string> SignerNames(string subject)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        foreach (var c in subject)
        {
            // The quote itself is still appended, and the Trim('"') below strips it from the
            // value.
            if (c == '"')
            {
                inQuotes = !inQuotes;
            }

            // Splitting only on commas outside quotes keeps O="Example, Inc." as one part.
            if (c == ',' && !inQuotes)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        parts.Add(current.ToString());

        var names = new List<string>();
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            var index = trimmed.IndexOf('=');
            // An index of 0 means the part starts with '=', which has no key, so it is skipped the
            // same as a part with no '='.
            if (index <= 0)
            {
                continue;
            }

            var key = trimmed[..index].Trim();
            if (!key.Equals("CN", StringComparison.OrdinalIgnoreCase) &&
                !key.Equals("O", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Both CN and O go in, so a rule may name either; for "CN=A, O=\"B, Inc.\"" the result
            // is ["A", "B, Inc."].
            var value = trimmed[(index + 1)..].Trim().Trim('"').Trim();
            if (value.Length > 0)
            {
                names.Add(value);
            }
        }

        return names;
    }
}
