using System.Globalization;

namespace LanviVan.Core.Jobs;

/// <summary>Job numbers: the next free one for a new job, and what is wrong with a typed one.</summary>
public static class JobNumbers
{
    /// <summary>The longest job number accepted.</summary>
    private const int MaxLength = 40;

    /// <summary>
    /// The day's first free number, such as <c>20250303-01</c>: the date the job came in, then a
    /// count for that day. Numbers already used are skipped, whatever their case or spacing.
    /// </summary>
    public static string Next(IEnumerable<string> usedNumbers, DateTimeOffset now)
    {
        var used = new HashSet<string>(
            usedNumbers.Where(number => !string.IsNullOrWhiteSpace(number)).Select(number => number.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // The set is finite, so a free count is always found.
        for (var count = 1; ; count++)
        {
            var candidate = day + "-" + count.ToString("00", CultureInfo.InvariantCulture);
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// What is wrong with <paramref name="number"/> for the job <paramref name="ownId"/>, or null
    /// when it will do. The job's own saved number does not count as taken.
    /// </summary>
    public static string? Problem(string number, IEnumerable<JobRecord> jobs, string? ownId)
    {
        var trimmed = (number ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return "Give the job a number.";
        }

        if (trimmed.Length > MaxLength)
        {
            return $"Job numbers can be up to {MaxLength} characters.";
        }

        // The number heads the report and names its file, so a line break or control character
        // in it would break both.
        if (trimmed.Any(char.IsControl))
        {
            return "A job number must be on one line.";
        }

        var taken = jobs.Any(job =>
            !string.Equals(job.Id, ownId, StringComparison.Ordinal)
            && string.Equals(job.Number?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
        return taken ? $"There is already a job {trimmed}. Use another number." : null;
    }
}
