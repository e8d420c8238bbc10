using System.Globalization;

namespace LanviVan.Core.Jobs;

/// <summary>Invoice numbers: a prefix and a running count, never the same one twice.</summary>
public static class InvoiceNumbers
{
    /// <summary>The longest prefix accepted.</summary>
    private const int MaxPrefixLength = 20;

    /// <summary>Characters a prefix may hold besides letters and digits.</summary>
    private const string PrefixPunctuation = "-_/.#";

    /// <summary>
    /// The number for count <paramref name="number"/>, such as <c>INV-0042</c>: at least four
    /// digits, so the numbers sort in order.
    /// </summary>
    public static string Format(string prefix, int number) =>
        (prefix ?? string.Empty).Trim() + number.ToString("0000", CultureInfo.InvariantCulture);

    /// <summary>
    /// The first number from <paramref name="next"/> on that is not in <paramref name="used"/>,
    /// and the count to start from next time.
    /// </summary>
    public static (string Number, int Next) Assign(string prefix, int next, IEnumerable<string> used)
    {
        var taken = new HashSet<string>(
            used.Where(number => !string.IsNullOrWhiteSpace(number)).Select(number => number.Trim()),
            StringComparer.OrdinalIgnoreCase);
        // A counter below one was never set; counting starts at one.
        var count = Math.Max(1, next);
        while (taken.Contains(Format(prefix, count)))
        {
            count++;
        }
        return (Format(prefix, count), count + 1);
    }

    /// <summary>What is wrong with a prefix, or null when it will do. A blank prefix is allowed.</summary>
    public static string? PrefixProblem(string? prefix)
    {
        var trimmed = (prefix ?? string.Empty).Trim();
        if (trimmed.Length > MaxPrefixLength)
        {
            return $"The invoice prefix can be up to {MaxPrefixLength} characters.";
        }

        // The number is printed, exported to a spreadsheet and matched by a bookkeeper, so it
        // keeps to characters that survive all three.
        return trimmed.All(ch => char.IsAsciiLetterOrDigit(ch) || PrefixPunctuation.Contains(ch))
            ? null
            : "The invoice prefix can hold letters, digits and - _ / . # only.";
    }
}
