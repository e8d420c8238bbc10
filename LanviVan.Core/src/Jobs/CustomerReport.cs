/*
 * Builds the customer's HTML service report for one job as a single string, and saves it as a file
 * in a reports folder. Render writes a fixed run of sections into one StringBuilder, passing it to
 * private helpers that each append their own section. All job, shop and note text goes through E,
 * which HTML-encodes it. Save takes the finished HTML, refuses a redirected folder, and tries up
 * to twenty file names without ever overwriting. FileSafe shapes the job number for those names,
 * and IsOwnReport recognises a path that follows the same folder and naming scheme.
 */
using System.Globalization;
using System.Net;
using System.Text;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Reporting;

namespace LanviVan.Core.Jobs;

/// <summary>
/// The receipt a customer carries away: what the job was, what was seen, what
/// was done, how the computer looked before and after, and when to come back.
///
/// <para>
/// One self-contained HTML page, rendered entirely in memory. Measured values are
/// used exactly as they came off the computer: nothing here rounds, bands, trends
/// or restates a number.
/// </para>
///
/// <para>
/// Dates go through <c>ToLocalTime()</c>, so what is printed is the local wall
/// clock as read back off this computer, not whatever offset the moment happened
/// to carry when it was stored.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class CustomerReport
{
    /// <summary>
    /// Tag passed with every logger call in Save.
    /// </summary>
    private const string LogId = "jobs";

    // Appended after the shared report styles inside this report's <style> block.
    internal const string Css =
"""
header.shop { display: flex; align-items: center; gap: 18px; padding-bottom: 14px; border-bottom: 2px solid var(--line); }
header.shop .logo { max-height: 72px; max-width: 220px; object-fit: contain; }
.shop-name { margin: 0; font-size: 22px; font-weight: 600; }
.shop-contact { margin: 2px 0 0; color: var(--muted); font-size: 13px; }
.shop-contact .sep { color: var(--line); }
section.job h1 { margin: 0 0 10px; font-size: 22px; }
ul.lines { margin: 6px 0 0; padding-left: 20px; }
ul.lines li { margin: 2px 0; }
.mono { font-family: Consolas, "Cascadia Mono", monospace; font-size: 12px; }
details.tech summary { margin-bottom: 8px; }
footer.shop-footer { text-align: left; border-top: 2px solid var(--line); padding-top: 12px; }
footer.shop-footer p { margin: 4px 0; }
@page { margin: 16mm 14mm; }
@media print {
  :root {
    color-scheme: light;
    --bg: #ffffff; --card: #ffffff; --text: #000000; --muted: #444444; --line: #bbbbbb;
    --good: #1f6f47; --good-bg: #ffffff; --attention: #7a5200; --attention-bg: #ffffff;
    --risk: #9b322c; --risk-bg: #ffffff; --unchecked: #333333; --unchecked-bg: #ffffff;
  }
  main { max-width: none; padding: 0; }
  section, details { border: none; border-radius: 0; padding: 8px 0; margin-top: 8px; }
  h2 { border-bottom: 1px solid var(--line); padding-bottom: 3px; }
  header.shop, table, ul.items li { break-inside: avoid; }
  h2, h3 { break-after: avoid; }
}
""";

    /// <summary>Renders the whole report. A pure function of its inputs: no IO, no clock.</summary>
    public static string Render(JobRecord job, ShopProfile shop, string? logoDataUri,
        CustomerReportOptions options, DateTimeOffset now, string toolVersion)
    {
        // Dates and the billing block follow the calling thread's culture, so "D" prints that
        // culture's long date pattern.
        var culture = CultureInfo.CurrentCulture;
        // Starting capacity of 24K characters, which the builder grows past if the report is
        // longer.
        var sb = new StringBuilder(24 * 1024);

        sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        // The policy string is appended as it is, not encoded, because it sits in an attribute
        // this code writes itself.
        sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"")
          .Append(HtmlReportWriter.ReportCsp).Append("\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        sb.Append("<meta name=\"referrer\" content=\"no-referrer\">\n");
        // Encoded because a job number could hold characters such as '<' or '&'.
        sb.Append("<title>").Append(E("Service report " + job.Number)).Append("</title>\n");
        // The shared styles come first, so rules in Css win over them when specificity is equal,
        // including the print-only colours.
        sb.Append("<style>\n").Append(HtmlReportWriter.ReportPageCss).Append(Css).Append("</style>\n");
        sb.Append("</head>\n<body>\n<main>\n");

        AppendShopHeader(sb, shop, logoDataUri);

        sb.Append("<section class=\"job\">\n<h1>Service report</h1>\n<table>\n<tbody>\n");
        Row(sb, "Job number", job.Number);
        // The report date comes from the now passed in, not from any time stored on the job.
        Row(sb, "Date", now.ToLocalTime().ToString("D", culture));
        Row(sb, "Customer", job.Customer.Name);
        // Optional rows are left out when the value is null, empty or only whitespace. Customer is
        // always written, even when the name is empty.
        if (!string.IsNullOrWhiteSpace(job.Customer.Phone)) Row(sb, "Phone", job.Customer.Phone);
        if (!string.IsNullOrWhiteSpace(job.Customer.Email)) Row(sb, "Email", job.Customer.Email);
        // Fallback also trims, so "  Laptop " prints as "Laptop".
        Row(sb, "Computer", Fallback(job.Device.Description, "Not recorded"));
        if (!string.IsNullOrWhiteSpace(job.Device.SerialNumber)) Row(sb, "Serial number", job.Device.SerialNumber);
        if (!string.IsNullOrWhiteSpace(job.Device.WindowsVersion)) Row(sb, "Windows", job.Device.WindowsVersion);
        if (!string.IsNullOrWhiteSpace(job.TechnicianName)) Row(sb, "Technician", job.TechnicianName);
        sb.Append("</tbody>\n</table>\n</section>\n");

        // What the customer said, and the state it arrived in, verbatim. This is the
        // first thing anyone needs when they come back to a computer.
        sb.Append("<section>\n<h2>What you told us</h2>\n");
        // Paragraphs turns each non-blank line into its own paragraph, so the customer's line
        // breaks survive.
        Paragraphs(sb, Fallback(job.ReportedProblem, "No problem was written down when the computer came in."));
        if (!string.IsNullOrWhiteSpace(job.IntakeNotes))
        {
            sb.Append("<h3>Condition when it came in</h3>\n");
            Paragraphs(sb, job.IntakeNotes!);
        }
        sb.Append("</section>\n");

        // What was looked at. Read-only: a check never changes anything, and the
        // report says so rather than leaving that to be assumed.
        sb.Append("<section>\n<h2>What we checked</h2>\n");
        // Distinct uses the default case-sensitive comparer and keeps the first occurrence in
        // order, so "Disk check" and "disk check" both appear, while a repeated name appears once.
        var checkedWhat = job.Checks.Select(static c => c.Name).Where(static n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (checkedWhat.Count == 0)
        {
            sb.Append("<p>No checks were recorded for this job.</p>\n");
        }
        else
        {
            sb.Append("<ul>\n");
            foreach (var name in checkedWhat)
            {
                sb.Append("<li>").Append(E(name)).Append("</li>\n");
            }
            sb.Append("</ul>\n<p class=\"note\">A check only looks. It changes nothing on the computer.</p>\n");
        }
        sb.Append("</section>\n");

        // What was changed, in the order it was done.
        sb.Append("<section>\n<h2>What we did</h2>\n");
        // The runs come out sorted by time, whatever order the record holds them in.
        AppendRuns(sb, job);
        sb.Append("</section>\n");

        sb.Append("<section>\n<h2>Before and after</h2>\n");
        AppendBeforeAfter(sb, job);
        sb.Append("</section>\n");

        // Notes the technician chose to share, in the order they were written.
        var shared = job.Notes
            .Where(static n => n.IncludeInReport && !string.IsNullOrWhiteSpace(n.Text))
            .OrderBy(static n => n.When)
            .ToList();
        // Unlike the other sections, this one is left out entirely when nothing is shared, rather
        // than printing a placeholder.
        if (shared.Count > 0)
        {
            sb.Append("<section>\n<h2>Notes from your technician</h2>\n<ul class=\"items\">\n");
            foreach (var note in shared)
            {
                sb.Append("<li>");
                Paragraphs(sb, note.Text);
                sb.Append("</li>\n");
            }
            sb.Append("</ul>\n</section>\n");
        }

        sb.Append("<section>\n<h2>What we recommend</h2>\n");
        AppendRecommendations(sb, job);
        sb.Append("</section>\n");

        // Only when the caller asked for it, and ahead of the consent block.
        if (options.IncludeAmountDue)
        {
            // The billing block is written by JobBillingReport into the same builder, with the
            // same culture.
            JobBillingReport.AppendAmountDue(sb, job, culture);
        }

        sb.Append("<section>\n<h2>What you agreed to</h2>\n<ul>\n");
        // A false consent flag prints as "Not recorded", never as a refusal.
        Agreed(sb, job.Consent.WorkOnComputer, "Work on this computer.");
        Agreed(sb, job.Consent.RestorePointAndChanges, "A Windows restore point, and changes to settings and programs.");
        Agreed(sb, job.Consent.DataResponsibilityExplained, "You were told that your files are your responsibility, and offered a backup before work started.");
        sb.Append("</ul>\n");
        // Only printed when a time was stored. "g" gives the culture's short date and short time.
        if (job.Consent.RecordedAt is { } recorded)
        {
            sb.Append("<p class=\"note\">")
              .Append(E("Recorded " + recorded.ToLocalTime().ToString("g", culture) + "."))
              .Append("</p>\n");
        }
        sb.Append("<p class=\"note\">Brightfix, the program used for this work, does not open, read or list your personal files.</p>\n");
        sb.Append("</section>\n");

        if (options.IncludeTechnicianDetails)
        {
            // The same "g" local format as the consent time is passed in, so every timestamp in
            // the details reads alike.
            AppendTechnicianDetails(sb, job, toolVersion, when: t => t.ToLocalTime().ToString("g", culture));
        }

        sb.Append("<footer class=\"shop-footer\">\n");
        if (!string.IsNullOrWhiteSpace(shop.FooterText))
        {
            Paragraphs(sb, shop.FooterText!);
        }
        // The name is trimmed, and the "by" clause is dropped when there is no name. For a
        // technician stored as " Sam ", the line ends "by Sam.".
        var signed = string.IsNullOrWhiteSpace(job.TechnicianName)
            ? "Report made " + now.ToLocalTime().ToString("D", culture) + "."
            : $"Report made {now.ToLocalTime().ToString("D", culture)} by {job.TechnicianName.Trim()}.";
        sb.Append("<p>").Append(E(signed)).Append("</p>\n");
        // The tool version is encoded like any other text, since it is built into the sentence.
        sb.Append("<p class=\"note\">").Append(E($"Made with {ProgramBrand.ToolName} {toolVersion}. Saved on this computer and not sent anywhere.")).Append("</p>\n");
        sb.Append("</footer>\n");

        sb.Append("</main>\n</body>\n</html>\n");
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Sections
    // ------------------------------------------------------------------

    internal static void AppendShopHeader(StringBuilder sb, ShopProfile shop, string? logoDataUri)
    {
        // Internal rather than private, so other report code in the assembly can reuse this
        // header.
        sb.Append("<header class=\"shop\">\n");
        if (logoDataUri is not null)
        {
            // Only embedded PNG or JPEG data. Anything else is dropped rather than
            // embedded: a remote image would be a tracking beacon.
            if (logoDataUri.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
                || logoDataUri.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal))
            {
                // The alt text is the trimmed shop name, or "Shop logo" when there is none. The
                // prefix checks above are ordinal and case-sensitive, so "data:image/PNG;base64,"
                // is dropped.
                sb.Append("<img class=\"logo\" alt=\"").Append(E(Fallback(shop.Name, "Shop logo")))
                  .Append("\" src=\"").Append(E(logoDataUri)).Append("\">\n");
            }
        }
        sb.Append("<div class=\"shop-text\">\n");
        // With no shop name, the tool's own name heads the page.
        sb.Append("<p class=\"shop-name\">").Append(E(Fallback(shop.Name, ProgramBrand.ToolName))).Append("</p>\n");
        // Contact parts keep a fixed order (address, phone, email, website); blanks are dropped
        // and the rest trimmed.
        var contact = new[] { shop.Address, shop.Phone, shop.Email, shop.Website }
            .Where(static s => !string.IsNullOrWhiteSpace(s)).Select(static s => s!.Trim()).ToList();
        if (contact.Count > 0)
        {
            sb.Append("<p class=\"shop-contact\">");
            for (var i = 0; i < contact.Count; i++)
            {
                // Separators go only between parts: three parts give two bars. They are hidden
                // from screen readers.
                if (i > 0) sb.Append("<span class=\"sep\" aria-hidden=\"true\"> | </span>");
                sb.Append("<span>").Append(E(contact[i])).Append("</span>");
            }
            sb.Append("</p>\n");
        }
        sb.Append("</div>\n</header>\n");
    }

    /// <summary>
    /// OrderBy is stable, so runs with equal times keep the order they have in the record.
    /// </summary>
    private static void AppendRuns(StringBuilder sb, JobRecord job)
    {
        var runs = job.Runs.OrderBy(static r => r.When).ToList();
        if (runs.Count == 0)
        {
            sb.Append("<p>Nothing on the computer was changed during this job.</p>\n");
            return;
        }

        sb.Append("<ul class=\"items\">\n");
        foreach (var run in runs)
        {
            // Undo runs are reworded around the title of the run they reverse. A title of "Startup
            // cleanup" reads "Put back what Startup cleanup changed".
            var title = run.Kind == JobRunKind.Undo ? "Put back what " + run.Title + " changed" : run.Title;
            sb.Append("<li><div class=\"item-label\">").Append(E(title)).Append("</div>");
            if (!string.IsNullOrWhiteSpace(run.Summary))
            {
                sb.Append("<p class=\"advice\">").Append(E(run.Summary)).Append("</p>");
            }
            if (run.Lines.Count > 0)
            {
                sb.Append("<ul class=\"lines\">");
                foreach (var line in run.Lines)
                {
                    sb.Append("<li>").Append(E(line)).Append("</li>");
                }
                sb.Append("</ul>");
            }
            // A failed run is still listed with its summary and lines, followed by a warning that
            // it may be partial.
            if (!run.Succeeded)
            {
                sb.Append("<p class=\"error\">This did not finish. Part of it may not have been done.</p>");
            }
            sb.Append("</li>\n");
        }
        sb.Append("</ul>\n");
    }

    /// <summary>
    /// Each cell is built by ScoreText, DiskText or StartupText, which supply wording for a missing
    /// snapshot or value.
    /// </summary>
    private static void AppendBeforeAfter(StringBuilder sb, JobRecord job)
    {
        var before = job.Before;
        var after = job.After;
        // The table appears as soon as either snapshot exists. The missing side then reads "Not
        // checked" or "Not measured".
        if (before is null && after is null)
        {
            sb.Append("<p>The computer was not measured during this job.</p>\n");
            return;
        }

        sb.Append("<table>\n<thead><tr><th></th><th>Before</th><th>After</th></tr></thead>\n<tbody>\n");
        sb.Append("<tr><th scope=\"row\">Health score</th><td>").Append(E(ScoreText(before))).Append("</td><td>")
          .Append(E(ScoreText(after))).Append("</td></tr>\n");
        sb.Append("<tr><th scope=\"row\">Space on the Windows drive</th><td>").Append(E(DiskText(before))).Append("</td><td>")
          .Append(E(DiskText(after))).Append("</td></tr>\n");
        sb.Append("<tr><th scope=\"row\">Programs that start with Windows</th><td>").Append(E(StartupText(before))).Append("</td><td>")
          .Append(E(StartupText(after))).Append("</td></tr>\n");
        sb.Append("</tbody>\n</table>\n");
        // Fixed wording that explains what the score measures, and why the two columns may differ
        // for reasons other than this job.
        sb.Append("<p class=\"note\">")
          .Append(E("The score covers antivirus, the firewall, Windows Update, drive health, free space, pending restarts, damage in Windows' own files, Windows' own stability record and, by a few points at most, devices that are not working. Temporary files, caches, startup programs, privacy settings, memory speed and event log errors never affect it. Windows keeps working in the background, so not every difference between the two columns comes from this job."))
          .Append("</p>\n");
    }

    /// <summary>
    /// The after snapshot is used only if it holds a score. Otherwise the before snapshot is used
    /// if it holds one. A snapshot without HealthPoints is treated as one where Health Check did
    /// not run.
    /// </summary>
    private static void AppendRecommendations(StringBuilder sb, JobRecord job)
    {
        // Newest Health Check first, whenever one ran on this job.
        var snapshot = job.After?.HealthPoints is not null ? job.After : job.Before?.HealthPoints is not null ? job.Before : null;
        // Reached when neither snapshot has a score, including when both are null.
        if (snapshot is null)
        {
            sb.Append("<p>Health Check did not run during this job, so there is nothing to recommend from it.</p>\n");
            return;
        }
        // An empty list of open items gets its own sentence, so the section is never left blank.
        if (snapshot.OpenItems.Count == 0)
        {
            sb.Append("<p>Nothing else needs attention right now.</p>\n");
            return;
        }

        sb.Append("<ul class=\"items\">\n");
        // Items keep the snapshot's own order. The value line is always written, even when it is
        // empty.
        foreach (var item in snapshot.OpenItems)
        {
            sb.Append("<li><div class=\"item-label\">").Append(E(item.Label)).Append("</div>")
              .Append("<div class=\"muted\">").Append(E(item.Value)).Append("</div>");
            if (!string.IsNullOrWhiteSpace(item.Advice))
            {
                sb.Append("<p class=\"advice\">").Append(E(item.Advice)).Append("</p>");
            }
            sb.Append("</li>\n");
        }
        sb.Append("</ul>\n");
    }

    /// <summary>
    /// Every time in this block goes through when, so this method never formats a date itself.
    /// </summary>
    private static void AppendTechnicianDetails(StringBuilder sb, JobRecord job, string toolVersion, Func<DateTimeOffset, string> when)
    {
        // Open, because the caller asked for them. A <details> rather than a heading,
        // so the part a customer barely reads stays easy to skim past.
        sb.Append("<details open class=\"tech\">\n<summary>Technician details</summary>\n<table>\n<tbody>\n");
        Row(sb, "Job number", job.Number);
        // The status wording comes from JobList.StatusText, so it matches the job list.
        Row(sb, "Status", JobList.StatusText(job.Status));
        Row(sb, "Started", when(job.CreatedAt));
        // The Closed row is written only once the job has a close time.
        if (job.ClosedAt is { } closed) Row(sb, "Closed", when(closed));
        // Maker and Model rows are always written, even when blank, unlike the optional rows at
        // the top of the report.
        Row(sb, "Maker", job.Device.Maker);
        Row(sb, "Model", job.Device.Model);
        Row(sb, "Brightfix version", toolVersion);
        sb.Append("</tbody>\n</table>\n");

        if (job.Checks.Count > 0)
        {
            sb.Append("<h3>Checks</h3>\n<table>\n<thead><tr><th>When</th><th>Tool</th><th>Id</th></tr></thead>\n<tbody>\n");
            // Sorted by time here too. Unlike the customer list, every check is shown, duplicates
            // included.
            foreach (var check in job.Checks.OrderBy(static c => c.When))
            {
                sb.Append("<tr><td>").Append(E(when(check.When))).Append("</td><td>").Append(E(check.Name))
                  .Append("</td><td>").Append(E(check.ModuleId)).Append("</td></tr>\n");
            }
            sb.Append("</tbody>\n</table>\n");
        }

        if (job.Runs.Count > 0)
        {
            sb.Append("<h3>Runs</h3>\n<table>\n<thead><tr><th>When</th><th>Tool</th><th>Result</th><th>History id</th></tr></thead>\n<tbody>\n");
            foreach (var run in job.Runs.OrderBy(static r => r.When))
            {
                var result = run.Succeeded ? "Finished" : "Did not finish";
                // The freed amount is added only when it is positive. A finished run that freed
                // space reads "Finished, " followed by the ByteSize text and "freed".
                if (run.BytesReclaimed > 0) result += ", " + ByteSize.Format(run.BytesReclaimed) + " freed";
                // The module id sits in brackets after the title, so runs that share a title can
                // still be told apart.
                sb.Append("<tr><td>").Append(E(when(run.When))).Append("</td><td>").Append(E(run.Title + " (" + run.ModuleId + ")"))
                  .Append("</td><td>").Append(E(result)).Append("</td><td class=\"mono\">").Append(E(run.HistoryId)).Append("</td></tr>\n");
            }
            sb.Append("</tbody>\n</table>\n");
        }

        // Includes notes kept for the shop only, and labels each one with its audience.
        var allNotes = job.Notes.Where(static n => !string.IsNullOrWhiteSpace(n.Text)).OrderBy(static n => n.When).ToList();
        if (allNotes.Count > 0)
        {
            sb.Append("<h3>All technician notes</h3>\n<ul class=\"items\">\n");
            foreach (var note in allNotes)
            {
                sb.Append("<li><div class=\"muted\">")
                  .Append(E(when(note.When) + (note.IncludeInReport ? ", shown to the customer" : ", for the shop only")))
                  .Append("</div>");
                Paragraphs(sb, note.Text);
                sb.Append("</li>\n");
            }
            sb.Append("</ul>\n");
        }

        sb.Append("</details>\n");
    }

    /// <summary>
    /// Builds the prefix and text first and encodes them as one string.
    /// </summary>
    private static void Agreed(StringBuilder sb, bool agreed, string text)
    {
        sb.Append("<li>").Append(E((agreed ? "Yes: " : "Not recorded: ") + text)).Append("</li>\n");
    }

    /// <summary>
    /// Both label and value are encoded. A null value becomes an empty cell through E.
    /// </summary>
    private static void Row(StringBuilder sb, string label, string value)
    {
        sb.Append("<tr><th scope=\"row\">").Append(E(label)).Append("</th><td>").Append(E(value)).Append("</td></tr>\n");
    }

    private static void Paragraphs(StringBuilder sb, string text)
    {
        // CRLF is turned into LF before splitting, and a stray CR at the end of a line is removed
        // by Trim. "Slow\r\n\r\nFan loud" gives two paragraphs, because blank lines are skipped.
        foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            sb.Append("<p>").Append(E(line.Trim())).Append("</p>\n");
        }
    }

    /// <summary>
    /// Used wherever a missing value needs readable wording instead of an empty cell.
    /// </summary>
    private static string Fallback(string? text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();

    /// <summary>
    /// Null becomes an empty string. '&lt;', '&gt;', '&amp;' and quotes are turned into entities,
    /// so text can go into element content and into quoted attributes.
    /// </summary>
    private static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

    // How the score, disk and startup cells read, whether or not a value is present.
    internal static string ScoreText(JobSnapshot? s) =>
        s?.HealthPoints is { } p ? $"{p} out of 100{(string.IsNullOrWhiteSpace(s.HealthBand) ? "" : ", " + s.HealthBand)}" : "Not checked";

    /// <summary>
    /// Has three outcomes: no free space reads "Not measured", free space without a total reads "…
    /// free", and both read "… free of …". ScoreText works the same way: 82 with band "Good" gives
    /// "82 out of 100, Good".
    /// </summary>
    internal static string DiskText(JobSnapshot? s) =>
        s?.FreeBytes is not { } free ? "Not measured"
        : s.TotalBytes is not { } total ? ByteSize.Format(free) + " free"
        : ByteSize.Format(free) + " free of " + ByteSize.Format(total);

    /// <summary>
    /// A count of zero prints "0". Only a missing count reads "Not checked".
    /// </summary>
    internal static string StartupText(JobSnapshot? s) =>
        s?.StartupCount is { } n ? n.ToString(CultureInfo.CurrentCulture) : "Not checked";

    // ------------------------------------------------------------------
    // Where it is kept on disk
    // ------------------------------------------------------------------

    /// <summary>Writes the rendered report and returns the full path it was written to.</summary>
    public static string Save(string html, JobRecord job, DateTimeOffset now, ActionLogger logger, string? folder = null)
    {
        // With no folder given, the report goes to the app's standard reports location.
        folder ??= LogPaths.Reports;
        // Does nothing if the folder already exists, so the redirect check below always sees an
        // existing path.
        Directory.CreateDirectory(folder);

        // A link planted at the reports path would have this report's fixed name
        // follow it, overwriting whatever the link points at. Checked once the folder
        // exists, which a link also satisfies.
        if (HtmlReportWriter.IsRedirected(folder))
        {
            // The warning is logged before throwing, so the refusal is recorded even if the caller
            // only catches the exception.
            logger.Warning("The reports folder is a link to somewhere else, so the customer report was not saved.", LogId, folder);
            throw new InvalidOperationException("The reports folder points somewhere else, so the report was not saved there.");
        }

        // Invariant culture keeps the stamp to plain digits: eight for the date, a hyphen, then
        // six for a 24-hour local time.
        var stamp = now.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // Cleaned so a job number cannot add path separators or odd characters to the name.
        var number = FileSafe(job.Number);

        // Names run stamp.html, then stamp-2.html up to stamp-20.html for reports made in the same
        // second for the same job.
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            var suffix = attempt == 1 ? string.Empty : "-" + attempt;
            var name = $"{ProgramBrand.FilePrefix}-Job-{number}-{stamp}{suffix}.html";
            var path = Path.Combine(folder, name);
            try
            {
                // CreateNew fails if anything is already at the path, so an existing file is never
                // replaced. The catch below swallows only an IOException when something now exists
                // there; any other IO failure reaches the caller.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // UTF-8 without a byte order mark, matching the charset the page declares.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(html);
                // The path is returned from inside the using scope, so the writer and stream are
                // closed on the way out.
                logger.Action("Saved the customer report for " + job.Title, LogId, null, path);
                return path;
            }
            catch (IOException) when (File.Exists(path) || Directory.Exists(path))
            {
                // Same second, same job: bump the name rather than overwrite.
            }
        }
        // Reached only after all twenty names were already taken.
        throw new IOException("Could not find a free file name for the customer report.");
    }

    /// <summary>A job number kept to letters, digits, '-', '.' and '_', so it can sit in a filename.</summary>
    internal static string FileSafe(string? number)
    {
        // Each character outside ASCII letters, digits, '-', '.' and '_' becomes '-', including
        // non-ASCII letters. " A/12 " becomes "A-12", and "A//1" becomes "A--1".
        var raw = new string((number ?? string.Empty).Trim().Select(static ch =>
            char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '-').ToArray());
        // Only the ends are trimmed, so a number such as "../" ends up empty and is replaced by
        // "job".
        var trimmed = raw.Trim('-', '.');
        return trimmed.Length > 0 ? trimmed : "job";
    }

    /// <summary>True for a file in the app's own reports folder with its name.</summary>
    public static bool IsOwnReport(string path, string? folder = null)
    {
        // Paths that cannot be parsed are answered with false instead of an exception.
        try
        {
            // Both paths are made absolute, so ".." segments are resolved before comparing. Only
            // files directly in the folder match, not files in its subfolders. The folder, prefix
            // and extension checks all ignore case.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder ?? LogPaths.Reports));
            var full = Path.GetFullPath(path);
            return string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(full).StartsWith($"{ProgramBrand.FilePrefix}-Job-", StringComparison.OrdinalIgnoreCase)
                && full.EndsWith(".html", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Covers malformed, unsupported or over-long paths.
            return false;
        }
    }
}
