/*
 * Builds the plain-text summary of a job as a fixed run of sections: heading and dates, customer
 * and computer, the reported problem, checks, runs, before and after numbers, open items, then
 * notes. Every value is read straight from the record. Three static helpers shape the fields: Join
 * for lists of details, Numbers for snapshots and Indent for multi-line text. The result always
 * ends with exactly one newline.
 */
using LanviVan.Core.Platform;

namespace LanviVan.Core.Jobs;

/// <summary>
/// The plain-text account of a job, without the markup the printed version carries.
/// </summary>
public static class JobSummaryText
{
    /// <summary>
    /// What a tech would say out loud about this job. Read from the record itself, so it stays right
    /// for a closed job and for one finished elsewhere.
    /// </summary>
    public static string Build(JobRecord job)
    {
        // Dates are written in the current culture.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Converts to local time and uses the culture's general short date and time pattern, so
        // every date in the summary reads the same way.
        string When(System.DateTimeOffset when) => when.ToLocalTime().ToString("g", culture);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{job.Title} ({JobList.StatusText(job.Status)})");
        // The closed date is appended only when ClosedAt has a value, so an open job shows just
        // its start.
        sb.AppendLine($"Started: {When(job.CreatedAt)}" + (job.ClosedAt is { } closed ? ". Closed: " + When(closed) : ""));
        sb.AppendLine($"Customer: {Join(job.Customer.Name, job.Customer.Phone, job.Customer.Email)}");
        // A blank serial becomes null rather than "serial ", so Join drops it along with the other
        // blank parts.
        sb.AppendLine($"Computer: {Join(job.Device.Description, string.IsNullOrWhiteSpace(job.Device.SerialNumber) ? null : "serial " + job.Device.SerialNumber.Trim(), job.Device.WindowsVersion)}");
        if (!string.IsNullOrWhiteSpace(job.TechnicianName))
        {
            sb.AppendLine($"Technician: {job.TechnicianName.Trim()}");
        }

        sb.AppendLine();
        sb.AppendLine("Reported problem:");
        // A blank problem prints "Not recorded". Otherwise Indent trims each line and drops the
        // empty ones.
        sb.AppendLine(Indent(string.IsNullOrWhiteSpace(job.ReportedProblem) ? "Not recorded" : job.ReportedProblem));
        if (!string.IsNullOrWhiteSpace(job.IntakeNotes))
        {
            sb.AppendLine("Condition when it came in:");
            sb.AppendLine(Indent(job.IntakeNotes));
        }

        if (job.Checks.Count > 0)
        {
            sb.AppendLine();
            // Distinct lists a check that ran more than once a single time.
            sb.AppendLine("Checked: " + string.Join(", ", job.Checks.Select(c => c.Name).Distinct()));
        }

        sb.AppendLine();
        sb.AppendLine("Done:");
        // The "Done:" heading is always written. With no runs, this line stands in for the empty
        // list below it.
        if (job.Runs.Count == 0)
        {
            sb.AppendLine("  Nothing was changed.");
        }
        foreach (var run in job.Runs.OrderBy(r => r.When))
        {
            // An undo does not repeat its own name here, because its summary already says
            // "Undone: Clean temporary files. ...", which would read "Put back Clean temporary files:
            // Undone: ...".
            var label = run.Kind == JobRunKind.Undo ? "Put back " + run.Title : run.Title;
            sb.AppendLine($"- {label}: {Words.Sentence(run.Summary)}"
                + (run.Succeeded ? "" : " Did not finish."));
            foreach (var line in run.Lines)
            {
                sb.AppendLine($"    {line}");
            }
        }

        sb.AppendLine();
        sb.AppendLine($"Before: {Numbers(job.Before)}");
        sb.AppendLine($"After: {Numbers(job.After)}");

        var leftover = (job.After?.HealthPoints is not null ? job.After : job.Before)?.OpenItems;
        if (leftover is { Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine("Still open:");
            foreach (var item in (job.After?.HealthPoints is not null ? job.After! : job.Before!).OpenItems)
            {
                sb.AppendLine($"- {item.Label}: {item.Value}");
            }
        }

        var notes = job.Notes.Where(n => !string.IsNullOrWhiteSpace(n.Text)).OrderBy(n => n.When).ToList();
        if (notes.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Notes:");
            foreach (var note in notes)
            {
                // Line breaks are flattened to spaces so each note stays on one bullet line.
                var text = note.Text.Trim().Replace("\r\n", " ", System.StringComparison.Ordinal).Replace('\n', ' ');
                sb.AppendLine($"- {When(note.When)}{(note.IncludeInReport ? " (in report)" : "")}: {text}");
            }
        }

        // TrimEnd removes the trailing blank lines, and then a single newline is added back.
        return sb.ToString().TrimEnd() + System.Environment.NewLine;
    }

    private static string Join(params string?[] parts)
    {
        // Blank parts are skipped and the rest are trimmed, so ("x", null, " y ") gives "x, y". If
        // every part is blank, the result is "Not recorded".
        var joined = string.Join(", ", parts.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        return joined.Length == 0 ? "Not recorded" : joined;
    }

    private static string Numbers(JobSnapshot? s)
    {
        if (s is null)
        {
            return "not measured";
        }
        // Each of the three measures shows either its value or its own "not checked" wording, so a
        // partly filled snapshot still gives three parts.
        return string.Join(", ", new[]
        {
            s.HealthPoints is { } score ? $"health score {score}" : "health score not checked",
            s.FreeBytes is { } free ? ByteSize.Format(free) + " free" : "free space not measured",
            s.StartupCount is { } n ? Words.Count(n, "startup program", "startup programs") : "startup programs not checked",
        });
    }

    /// <summary>
    /// CRLF is turned into LF before splitting, so Windows line endings do not leave stray carriage
    /// returns.
    /// </summary>
    private static string Indent(string text) => string.Join(
        System.Environment.NewLine,
        text.Replace("\r\n", "\n", System.StringComparison.Ordinal).Split('\n')
            .Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => "  " + l.Trim()));
}
