using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using LanviVan.Core.Logging;
using LanviVan.Core.Reporting;

namespace LanviVan.Core.Jobs;

/// <summary>Flattens issued invoices into an export a spreadsheet opens as it stands.</summary>
/// <remarks>
/// The bookkeeper who pulls the month's invoices into her reconciliation does not want a report
/// she must parse. So the invoices become a plain spreadsheet: the invoice number and date, the
/// job, the customer by name, the totals, the currency, and the state it ended in.
///
/// One row per invoice, and an invoice that was voided or never paid still has its row, because the
/// bookkeeper who reconciles the month needs to see that it is not income. Only unnumbered copies
/// are left out, since one nobody has issued has no number and would reconcile as nothing at all.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class InvoiceExport
{
    private const string LogId = "jobs";

    /// <summary>The columns, in the order they are written, which is also the order a spreadsheet reads them.</summary>
    /// <remarks>One name per field, in the order the bookkeeper reads the row: the number she
    /// matches against the books, the date it is dated, the job and the customer it belongs to,
    /// then what it came to and what became of it.</remarks>
    public static readonly IReadOnlyList<string> Columns =
    [
        "Invoice number", "Invoice date", "Job number", "Customer name", "Subtotal", "Discount",
        "Tax", "Total", "Currency", "Status", "Paid date",
    ];

    /// <summary>Every numbered invoice of every job whose date falls inside the range.</summary>
    /// <param name="jobs">The jobs the export walks for their invoices.</param>
    /// <param name="from">The first day to count, whichever way round the two arrive.</param>
    /// <param name="to">The last day to count, whichever way round the two arrive.</param>
    /// <returns>Every numbered invoice dated inside the range, the oldest first.</returns>
    /// <remarks>
    /// A copy nobody has numbered yet would reconcile as nothing at all, so it is left out. The
    /// range runs against the invoice date rather than the job's, because that is the date the
    /// income is booked against.
    /// </remarks>
    public static IReadOnlyList<(JobRecord Job, JobInvoice Invoice)> InRange(IEnumerable<JobRecord> jobs, DateOnly from, DateOnly to)
    {
        // The two dates are swapped rather than refused, so a range picked backwards still exports
        // the same days. Both ends are inclusive.
        if (to < from)
        {
            (from, to) = (to, from);
        }

        // Sorting by date, then by number without regard to case, gives a stable order when
        // several invoices share a day. An empty job list yields an empty list, not an error.
        return
        [
            .. jobs
                .SelectMany(j => j.Invoices.Select(i => (Job: j, Invoice: i)))
                .Where(x => !string.IsNullOrWhiteSpace(x.Invoice.Number) && x.Invoice.IssuedOn >= from && x.Invoice.IssuedOn <= to)
                .OrderBy(x => x.Invoice.IssuedOn)
                .ThenBy(x => x.Invoice.Number, StringComparer.OrdinalIgnoreCase),
        ];
    }

    /// <summary>Renders the invoices as a comma-separated file the bookkeeper's spreadsheet opens.</summary>
    /// <param name="rows">The invoices, with the job each came from.</param>
    /// <returns>The file, with a heading line and one line for each invoice.</returns>
    /// <remarks>
    /// Every sum is written to its cent, the way the invoice itself cuts it, so the column the
    /// bookkeeper adds up has no rounding left in it. The customer is named rather than numbered.
    /// The paid date is only written for an invoice that is marked paid.
    /// </remarks>
    public static string Csv(IEnumerable<(JobRecord Job, JobInvoice Invoice)> rows)
    {
        var csv = new StringBuilder();
        // The heading runs through the same quoting as the data, so a column name is never treated
        // differently from a cell. Lines end in CRLF, the break the comma-separated format
        // expects.
        _ = csv.Append(string.Join(",", Columns.Select(Field))).Append("\r\n");
        foreach ((JobRecord job, JobInvoice invoice) in rows)
        {
            // Totals are computed afresh on every read, so they are taken once per row and the
            // four sums come from one calculation.
            BillingTotals totals = invoice.Totals;
            string currency = invoice.CurrencyCode;
            string[] fields =
            [
                invoice.Number,
                Date(invoice.IssuedOn),
                job.Number,
                job.Customer.Name,
                BillingCurrency.Plain(totals.Subtotal, currency),
                BillingCurrency.Plain(totals.Discount, currency),
                BillingCurrency.Plain(totals.Tax, currency),
                BillingCurrency.Plain(totals.Total, currency),
                BillingCurrency.Normalize(currency),
                JobBillingRules.StatusText(invoice.Status),
                invoice.IsPaid && invoice.PaidOn is DateOnly paidOn ? Date(paidOn) : string.Empty,
            ];
            _ = csv.Append(string.Join(",", fields.Select(Field))).Append("\r\n");
        }

        return csv.ToString();
    }

    /// <summary>Writes the file into the reports folder, under a name that does not collide.</summary>
    /// <param name="csv">The file to write.</param>
    /// <param name="count">How many invoices it holds, for the log line.</param>
    /// <param name="from">The first day it covers, named in the file so the bookkeeper can tell months apart.</param>
    /// <param name="to">The last day it covers.</param>
    /// <param name="now">The instant it is stamped with, so two exports never share one name.</param>
    /// <param name="logger">The logger that records what was saved.</param>
    /// <param name="folder">Where it is saved, defaulting to the reports folder; it is created if missing, and a redirected one is refused outright.</param>
    /// <returns>The path the export was written to.</returns>
    /// <remarks>
    /// The stamp goes down to the second, because the bookkeeper may export the same month again
    /// after a payment lands. A second still collides, so the file is created and refused rather
    /// than probed for (a check and then a create would let another copy run in between); on a
    /// collision the next numbered name is tried before giving up.
    /// </remarks>
    public static string Save(
        string csv,
        int count,
        DateOnly from,
        DateOnly to,
        DateTimeOffset now,
        ActionLogger logger,
        string? folder = null
    )
    {
        folder ??= LogPaths.Reports;
        // The folder is created before the link check, so a missing folder is made first and then
        // tested like any other.
        _ = Directory.CreateDirectory(folder);
        if (HtmlReportWriter.IsRedirected(folder))
        {
            logger.Warning("The reports folder is a link to somewhere else, so the invoice export was not saved.", LogId, folder);
            throw new InvalidOperationException("The reports folder points somewhere else, so the export was not saved there.");
        }

        // This is swapped the same way as in InRange, so the file name always reads earliest day
        // first.
        if (to < from)
        {
            (from, to) = (to, from);
        }

        // The stamp uses local time, so the name matches the clock the bookkeeper sees. For
        // example, 14:05:09 on 3 March 2025 gives 20250303-140509.
        string stamp = now.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string range = from.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-" + to.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // The first attempt has no suffix and later ones end in -2 through -20. After twenty
        // collisions the export gives up with an IOException.
        for (int attempt = 1; attempt <= 20; attempt++)
        {
            string name = attempt == 1
                ? $"Alberio-Invoices-{range}-{stamp}.csv"
                : $"Alberio-Invoices-{range}-{stamp}-{attempt}.csv";
            string path = Path.Combine(folder, name);
            try
            {
                // CreateNew fails if the file already exists, so claiming the name and writing to
                // it is a single step that no other export can slip into.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // The byte-order mark lets a spreadsheet recognise UTF-8, so accented names are
                // not misread.
                using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                writer.Write(csv);
                logger.Action($"Exported {count} invoice{(count == 1 ? "" : "s")} to a spreadsheet file", LogId, path: path);
                return path;
            }
            catch (IOException) when (File.Exists(path) || Directory.Exists(path))
            {
                // Taken by a copy written a moment earlier: the next name is tried before giving up.
            }
        }

        // This is reached only when every numbered name already exists. Any other IO failure has
        // already propagated from inside the loop.
        throw new IOException("Could not find a free file name for the invoice export.");
    }

    /// <summary>Quotes one field the way the comma-separated format expects, and stops a name reading as a formula.</summary>
    internal static string Field(string value)
    {
        // A customer's name is free text, so it can open with any of these. Left as it stands it
        // would read as a formula the moment a spreadsheet opens the file. The apostrophe keeps it
        // reading as the text it is.
        string sanitized = (value ?? string.Empty).Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\n', ' ').Replace('\r', ' ');
        // Only the first character is checked, after line breaks are flattened, so a name like "-5
        // Main St" becomes "'-5 Main St". A leading tab counts too.
        if (sanitized.Length > 0 && sanitized[0] is '=' or '+' or '-' or '@' or '\t')
        {
            sanitized = "'" + sanitized;
        }

        // A field is quoted when it holds a comma, a quote or a semicolon, or has spaces at either
        // end that a reader would trim. Inner quotes are doubled, so a"b is written as "a""b".
        return sanitized.IndexOfAny([',', '"', ';']) < 0 && sanitized == sanitized.Trim()
            ? sanitized
            : "\"" + sanitized.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
