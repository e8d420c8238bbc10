using System.Globalization;
using System.Net;
using System.Text;
using LanviVan.Core.Logging;
using LanviVan.Core.Reporting;

namespace LanviVan.Core.Jobs;

/// <summary>
/// The estimate and invoice pages a customer is handed, and the amount-due block of the customer
/// report.
///
/// <para>
/// Each page is one self-contained HTML file in the customer report's own style: the same
/// content policy, stylesheet and shop header, rendered in memory from the job and the shop. The
/// figures are the document's own <see cref="PricedDocument.Totals"/>, so the page shows exactly
/// what the job screen and the export show.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class JobBillingReport
{
    private const string LogId = "jobs";

    // Appended after the customer report's styles.
    private const string Css =
"""
table.lines td.num, table.lines th.num, table.totals td { text-align: right; white-space: nowrap; }
table.totals { margin-left: auto; width: auto; min-width: 280px; }
table.totals tr.total th, table.totals tr.total td { font-weight: 600; border-top: 2px solid var(--line); }
.void-banner { border: 2px solid var(--risk); color: var(--risk); background: var(--risk-bg); padding: 10px 14px; font-weight: 600; }
.paid-banner { border: 2px solid var(--good); color: var(--good); background: var(--good-bg); padding: 10px 14px; font-weight: 600; }
""";

    /// <summary>
    /// The customer report's "Amount due" section: the live invoice, or failing that the
    /// estimate. Nothing is added when nothing is billed, or when every invoice was voided, so the
    /// report never states an amount that is not owed.
    /// </summary>
    public static void AppendAmountDue(StringBuilder sb, JobRecord job, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(job);
        var invoice = job.CurrentInvoice;
        string text;
        if (invoice is not null)
        {
            var total = Money(invoice.Totals.Total, invoice, culture);
            text = invoice.IsPaid && invoice.PaidOn is { } paidOn
                ? $"Invoice {invoice.Number}: {total}, paid on {Day(paidOn, culture)}. Thank you."
                : $"Invoice {invoice.Number}: {total}, due by {Day(invoice.DueOn, culture)}.";
        }
        else if (job.Invoices.Count == 0 && job.Estimate is { } estimate)
        {
            var total = Money(estimate.Totals.Total, estimate, culture);
            text = estimate.IsApproved
                ? $"Estimate: {total}, approved on {Day(estimate.ApprovedOn!.Value, culture)}."
                : $"Estimate: {total}. This is not a bill.";
        }
        else
        {
            return;
        }

        sb.Append("<section>\n<h2>Amount due</h2>\n<p>").Append(E(text)).Append("</p>\n");
        if (invoice is { IsPaid: false } && !string.IsNullOrWhiteSpace(invoice.PaymentTerms))
        {
            sb.Append("<p class=\"note\">").Append(E(invoice.PaymentTerms.Trim())).Append("</p>\n");
        }
        sb.Append("</section>\n");
    }

    /// <summary>The estimate page. A pure function of its inputs: no IO, no clock.</summary>
    public static string RenderEstimate(JobRecord job, ShopProfile shop, string? logoDataUri, DateTimeOffset now, string toolVersion)
    {
        ArgumentNullException.ThrowIfNull(job);
        var estimate = job.Estimate ?? throw new ArgumentException("The job has no estimate.", nameof(job));
        var culture = CultureInfo.CurrentCulture;
        var sb = new StringBuilder(16 * 1024);

        Open(sb, "Estimate " + job.Number, shop, logoDataUri);
        sb.Append("<section class=\"job\">\n<h1>Estimate</h1>\n<table>\n<tbody>\n");
        Row(sb, "Job number", job.Number);
        Row(sb, "Date", Day(estimate.CreatedOn, culture));
        AppendCustomer(sb, job);
        sb.Append("</tbody>\n</table>\n</section>\n");

        AppendLines(sb, estimate, culture);

        sb.Append("<section>\n");
        sb.Append(estimate.IsApproved
            ? "<p>" + E($"Approved by {estimate.ApprovedBy.Trim()} on {Day(estimate.ApprovedOn!.Value, culture)}.") + "</p>\n"
            : "<p>Not approved yet.</p>\n");
        sb.Append("<p class=\"note\">This is an estimate, not a bill. If the work turns out different, we will talk to you before the price changes.</p>\n");
        sb.Append("</section>\n");

        Close(sb, shop, now, toolVersion, culture);
        return sb.ToString();
    }

    /// <summary>The invoice page. A pure function of its inputs: no IO, no clock.</summary>
    public static string RenderInvoice(JobRecord job, JobInvoice invoice, ShopProfile shop, string? logoDataUri, DateTimeOffset now, string toolVersion)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(invoice);
        var culture = CultureInfo.CurrentCulture;
        var sb = new StringBuilder(16 * 1024);

        Open(sb, "Invoice " + invoice.Number, shop, logoDataUri);

        // A void invoice says so before anything else, so a printed copy cannot be paid by mistake.
        if (invoice.IsVoid)
        {
            var why = string.IsNullOrWhiteSpace(invoice.VoidReason) ? string.Empty : " " + invoice.VoidReason.Trim();
            var when = invoice.VoidedOn is { } voided ? $" on {Day(voided, culture)}" : string.Empty;
            sb.Append("<p class=\"void-banner\">").Append(E($"Void{when}. Nothing is owed on this invoice.{why}")).Append("</p>\n");
        }

        sb.Append("<section class=\"job\">\n<h1>").Append(E("Invoice " + invoice.Number)).Append("</h1>\n<table>\n<tbody>\n");
        Row(sb, "Invoice number", invoice.Number);
        Row(sb, "Invoice date", Day(invoice.IssuedOn, culture));
        Row(sb, "Due date", Day(invoice.DueOn, culture));
        Row(sb, "Job number", job.Number);
        AppendCustomer(sb, job);
        if (!string.IsNullOrWhiteSpace(invoice.PaymentTerms)) Row(sb, "Payment terms", invoice.PaymentTerms.Trim());
        sb.Append("</tbody>\n</table>\n</section>\n");

        AppendLines(sb, invoice, culture);

        if (invoice.IsPaid)
        {
            var how = JobBillingRules.MethodText(invoice.PaidBy, invoice.PaymentNote);
            var paid = invoice.PaidOn is { } paidOn ? $"Paid on {Day(paidOn, culture)}" : "Paid";
            sb.Append("<p class=\"paid-banner\">")
              .Append(E(how.Length == 0 ? paid + ". Thank you." : $"{paid} by {how}. Thank you."))
              .Append("</p>\n");
        }
        else if (!invoice.IsVoid)
        {
            sb.Append("<section>\n<p>")
              .Append(E($"Amount due: {Money(invoice.Totals.Total, invoice, culture)} by {Day(invoice.DueOn, culture)}."))
              .Append("</p>\n</section>\n");
        }

        Close(sb, shop, now, toolVersion, culture);
        return sb.ToString();
    }

    /// <summary>Writes a rendered page into the reports folder and returns the full path.</summary>
    /// <remarks>
    /// The name starts like the customer report's, so <see cref="CustomerReport.IsOwnReport"/>
    /// knows it as the program's own and deleting the job deletes it too. An existing file is never
    /// overwritten: a name taken in the same second gets a numbered suffix.
    /// </remarks>
    public static string Save(string html, JobRecord job, BillingDocumentKind kind, DateTimeOffset now, ActionLogger logger, string? folder = null)
    {
        folder ??= LogPaths.Reports;
        Directory.CreateDirectory(folder);
        if (HtmlReportWriter.IsRedirected(folder))
        {
            logger.Warning("The reports folder is a link to somewhere else, so the page was not saved.", LogId, folder);
            throw new InvalidOperationException("The reports folder points somewhere else, so the page was not saved there.");
        }

        var word = kind == BillingDocumentKind.Invoice ? "Invoice" : "Estimate";
        var stamp = now.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var number = CustomerReport.FileSafe(job.Number);
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            var suffix = attempt == 1 ? string.Empty : "-" + attempt;
            var path = Path.Combine(folder, $"{ProgramBrand.FilePrefix}-Job-{number}-{word}-{stamp}{suffix}.html");
            try
            {
                // CreateNew claims the name and writes in one step.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(html);
                logger.Action($"Saved the {word.ToLowerInvariant()} page for {job.Title}", LogId, null, path);
                return path;
            }
            catch (IOException) when (File.Exists(path) || Directory.Exists(path))
            {
                // Same second, same job: the next name is tried.
            }
        }
        throw new IOException($"Could not find a free file name for the {word.ToLowerInvariant()} page.");
    }

    // ------------------------------------------------------------------
    // Parts
    // ------------------------------------------------------------------

    private static void Open(StringBuilder sb, string title, ShopProfile shop, string? logoDataUri)
    {
        sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"").Append(HtmlReportWriter.ReportCsp).Append("\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        sb.Append("<meta name=\"referrer\" content=\"no-referrer\">\n");
        sb.Append("<title>").Append(E(title)).Append("</title>\n");
        sb.Append("<style>\n").Append(HtmlReportWriter.ReportPageCss).Append(CustomerReport.Css).Append(Css).Append("</style>\n");
        sb.Append("</head>\n<body>\n<main>\n");
        CustomerReport.AppendShopHeader(sb, shop, logoDataUri);
    }

    private static void AppendCustomer(StringBuilder sb, JobRecord job)
    {
        Row(sb, "Customer", job.Customer.Name);
        if (!string.IsNullOrWhiteSpace(job.Customer.Phone)) Row(sb, "Phone", job.Customer.Phone);
        if (!string.IsNullOrWhiteSpace(job.Customer.Email)) Row(sb, "Email", job.Customer.Email);
        if (!string.IsNullOrWhiteSpace(job.Device.Description)) Row(sb, "Computer", job.Device.Description);
    }

    private static void AppendLines(StringBuilder sb, PricedDocument document, CultureInfo culture)
    {
        var totals = document.Totals;
        // Only worth marking which lines carry no tax when the document charges tax at all.
        var markUntaxed = document.TaxRatePercent > 0m && document.Lines.Any(static l => !l.Taxable);

        sb.Append("<section>\n<table class=\"lines\">\n<thead><tr><th>Description</th><th>Type</th>")
          .Append("<th class=\"num\">Quantity</th><th class=\"num\">Price</th><th class=\"num\">Amount</th></tr></thead>\n<tbody>\n");
        foreach (var line in document.Lines)
        {
            var description = markUntaxed && !line.Taxable ? line.Description.Trim() + " (no tax)" : line.Description.Trim();
            sb.Append("<tr><td>").Append(E(description))
              .Append("</td><td>").Append(E(JobBillingRules.KindText(line.Kind)))
              .Append("</td><td class=\"num\">").Append(E(line.Quantity.ToString("0.####", culture)))
              .Append("</td><td class=\"num\">").Append(E(Money(line.UnitPrice, document, culture)))
              .Append("</td><td class=\"num\">").Append(E(Money(BillingMath.LineAmount(line, totals.Digits), document, culture)))
              .Append("</td></tr>\n");
        }
        sb.Append("</tbody>\n</table>\n");

        sb.Append("<table class=\"totals\">\n<tbody>\n");
        Row(sb, "Subtotal", Money(totals.Subtotal, document, culture));
        if (totals.Discount > 0m)
        {
            var label = string.IsNullOrWhiteSpace(document.Discount.Description)
                ? document.Discount.Kind == DiscountKind.Percent
                    ? $"Discount ({document.Discount.Value.ToString("0.####", culture)}%)"
                    : "Discount"
                : document.Discount.Description.Trim();
            Row(sb, label, "-" + Money(totals.Discount, document, culture));
        }
        if (document.TaxRatePercent > 0m)
        {
            Row(sb, $"Tax ({document.TaxRatePercent.ToString("0.####", culture)}%)", Money(totals.Tax, document, culture));
        }
        sb.Append("<tr class=\"total\"><th scope=\"row\">Total</th><td>").Append(E(Money(totals.Total, document, culture))).Append("</td></tr>\n");
        sb.Append("</tbody>\n</table>\n</section>\n");
    }

    private static void Close(StringBuilder sb, ShopProfile shop, DateTimeOffset now, string toolVersion, CultureInfo culture)
    {
        sb.Append("<footer class=\"shop-footer\">\n");
        if (!string.IsNullOrWhiteSpace(shop.TaxIdLine))
        {
            sb.Append("<p>").Append(E(shop.TaxIdLine.Trim())).Append("</p>\n");
        }
        if (!string.IsNullOrWhiteSpace(shop.FooterText))
        {
            foreach (var line in shop.FooterText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(line)) sb.Append("<p>").Append(E(line.Trim())).Append("</p>\n");
            }
        }
        sb.Append("<p class=\"note\">")
          .Append(E($"Made {now.ToLocalTime().ToString("D", culture)} with {ProgramBrand.ToolName} {toolVersion}. Saved on this computer and not sent anywhere."))
          .Append("</p>\n");
        sb.Append("</footer>\n</main>\n</body>\n</html>\n");
    }

    private static void Row(StringBuilder sb, string label, string value) =>
        sb.Append("<tr><th scope=\"row\">").Append(E(label)).Append("</th><td>").Append(E(value)).Append("</td></tr>\n");

    private static string Money(decimal amount, PricedDocument document, CultureInfo culture) =>
        BillingCurrency.Format(amount, document.CurrencyCode, culture);

    private static string Day(DateOnly date, CultureInfo culture) => date.ToString("D", culture);

    /// <summary>Every piece of text is encoded before it reaches the page.</summary>
    private static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
