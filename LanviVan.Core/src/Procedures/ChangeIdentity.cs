using System.Text.RegularExpressions;
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Procedures;

/// <summary>
/// What makes two planned changes "the same change" for a learned procedure.
/// </summary>
/// <remarks>
/// A description cannot simply be compared as text, because modules write the same change
/// differently depending on what they found: removing an update carries its date, KB number,
/// title and size in brackets, and a count of restore points differs from run to run. Bracketed
/// details are dropped and numbers folded to <c>#</c>, so a step recognises the same change on
/// another machine or on another day.
/// </remarks>
public static class ChangeIdentity
{
    /// <summary>The separator the identity is joined with; one that cannot appear in the fields.</summary>
    private const char Separator = '\u001F';

    /// <summary>
    /// The change's identity: what it does, where, to what, and what it says it does.
    /// </summary>
    public static string Of(PlannedChange change)
    {
        ArgumentNullException.ThrowIfNull(change);

        // Kind, target, group and subject are compared exactly and only the description is
        // normalised. A null field and an empty one give the same identity.
        return string.Join(Separator,
            change.Kind,
            change.Target ?? string.Empty,
            change.Group ?? string.Empty,
            change.Subject ?? string.Empty,
            Normalise(change.Description));
    }

    /// <summary>
    /// What a description means, with the things that change run to run taken out.
    /// </summary>
    internal static string Normalise(string? description)
    {
        if (string.IsNullOrWhiteSpace(description)) return string.Empty;

        // Brackets are removed before numbers are folded, so a bracketed size or date leaves no #.
        // Only innermost pairs match, so "(a (b) c)" keeps its outer text.
        string text = Bracketed.Replace(description, " ");
        // "Remove update 12.5 MB" becomes "Remove update #". The unit is dropped only when it
        // follows a number.
        text = Numbers.Replace(text, "#");
        text = Spaces.Replace(text, " ").Trim();
        // Lower-cased at the end, so a step still recognises a change whose wording differs only
        // in case.
        return text.ToLowerInvariant();
    }

    /// <summary>Everything inside one pair of brackets - the part of a sentence that varies.</summary>
    private static readonly Regex Bracketed = new(@"\([^()]*\)", RegexOptions.CultureInvariant);

    /// <summary>
    /// A number and the separators a number is written with, with any size unit after it.
    /// Folded to <c>#</c>.
    /// </summary>
    private static readonly Regex Numbers = new(@"\d[\d.,:/]*(\s*(bytes|KB|MB|GB|TB|B)\b)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);
}
