/*
 * Validates priced documents and moves a job's estimate and invoice through their states. Problems
 * is the shared check: Approve, InvoiceProblem, MarkSent and MarkPaid each stop on its first
 * message. An invoice starts as a copy of the estimate, and its status goes from Draft to Sent to
 * Paid. Paid can go back to Sent, and any invoice that is not already void can be voided. Every
 * state-changing method returns a message and leaves the object untouched when a check fails, or
 * returns null after setting its fields together.
 */
using System.Globalization;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Turns an estimate into a sendable invoice, and keeps the money straight from there.
/// </summary>
public static class JobBillingRules
{
    /// <summary>
    /// These limits are enforced here rather than by the data types, and lengths are always
    /// measured after trimming.
    /// </summary>
    public const int MaxDescriptionLength = 200;
    public const int MaxNameLength = 120;
    public const int MaxPaymentNoteLength = 60;
    /// <summary>
    /// ToInvoice clamps the shop's due-day setting to this, so a bad setting still gives a due date
    /// within a year of issue.
    /// </summary>
    public const int MaxDueDays = 365;

    /// <summary>
    /// The shop's rate is clamped to 0..BillingMath.MaxTaxRatePercent, so a shop rate of -5 starts
    /// the estimate at 0.
    /// </summary>
    public static JobEstimate NewEstimate(ShopProfile shop, DateOnly today) =>
        new()
        {
            CreatedOn = today,
            TaxRatePercent = Math.Clamp(shop.TaxRatePercent, 0m, BillingMath.MaxTaxRatePercent),
            CurrencyCode = shop.Currency,
        };

    /// <summary>
    /// A labor item priced at zero takes the shop's hourly rate, floored at zero. With a rate of
    /// 85, such a labor line costs 85, while a part priced at zero stays at 0.
    /// </summary>
    public static BillingLine LineFrom(PriceItem item, ShopProfile shop) =>
        new()
        {
            Description = item.Name.Trim(),
            Kind = item.Kind,
            Quantity = 1m,
            UnitPrice = item.Kind == BillingItemKind.Labor && item.DefaultPrice == 0m
                ? Math.Max(0m, shop.LaborRatePerHour)
                : item.DefaultPrice,
            Taxable = item.Taxable,
            PriceItemId = item.Id,
        };

    /// <summary>
    /// No PriceItemId is set. Kinds other than Labor and Part get an empty description, so Problems
    /// flags the line until someone types one.
    /// </summary>
    public static BillingLine FreeLine(BillingItemKind kind, ShopProfile shop) =>
        new()
        {
            Description = kind switch
            {
                BillingItemKind.Labor => "Labor",
                BillingItemKind.Part => "Part",
                _ => string.Empty,
            },
            Kind = kind,
            Quantity = 1m,
            UnitPrice = kind == BillingItemKind.Labor ? Math.Max(0m, shop.LaborRatePerHour) : 0m,
            Taxable = true,
        };

    /// <summary>What is missing before this can be sent, or an empty list.</summary>
    public static IReadOnlyList<string> Problems(PricedDocument document)
    {
        // Every issue is collected, but most callers take only the first, so the order of these
        // checks decides which message the user sees.
        var issues = new List<string>();

        if (document.Lines.Count == 0)
        {
            issues.Add("Add at least one line.");
        }

        if (document.Lines.Count > BillingMath.MaxLines)
        {
            issues.Add($"Up to {BillingMath.MaxLines} lines.");
        }

        if (document.Lines.Any(l => string.IsNullOrWhiteSpace(l.Description)))
        {
            issues.Add("Every line needs a description.");
        }

        // Trimming first means padding spaces never push a description over the limit.
        if (document.Lines.Any(l => l.Description.Trim().Length > MaxDescriptionLength))
        {
            issues.Add($"Line descriptions can be up to {MaxDescriptionLength} characters.");
        }

        // Both a quantity of zero or less and one above BillingMath.MaxQuantity add this message.
        if (document.Lines.Any(l => l.Quantity <= 0m || l.Quantity > BillingMath.MaxQuantity))
        {
            issues.Add("Every quantity must be more than zero.");
        }

        if (document.Lines.Any(l => l.UnitPrice < 0m || l.UnitPrice > BillingMath.MaxUnitPrice))
        {
            issues.Add("Prices cannot be below zero.");
        }

        // Both bounds are inclusive, so exactly 0 and exactly the maximum pass.
        if (document.TaxRatePercent < 0m || document.TaxRatePercent > BillingMath.MaxTaxRatePercent)
        {
            issues.Add("The tax rate must be from 0 to 100 percent.");
        }

        // Only percent discounts are capped at 100 here, and amount discounts are not compared
        // with the total.
        if (document.Discount?.Kind == DiscountKind.Percent && document.Discount.Value > 100m)
        {
            issues.Add("A discount cannot be more than 100 percent.");
        }

        if (document.Discount.Value < 0m)
        {
            issues.Add("A discount cannot be below zero.");
        }

        return issues;
    }

    /// <summary>
    /// Records who approved the estimate. It must be sendable first, and the approval is
    /// then locked until it is cleared, so an approved estimate cannot quietly change.
    /// Returns what is wrong, or null when it worked.
    /// </summary>
    public static string? Approve(JobEstimate estimate, string name, DateOnly on)
    {
        // A name of only spaces trims to empty and is refused.
        var who = (name ?? string.Empty).Trim();
        if (who.Length == 0)
        {
            return "Type the name of the person who approved the estimate.";
        }

        if (who.Length > MaxNameLength)
        {
            return $"The name can be up to {MaxNameLength} characters.";
        }

        // The estimate's approval fields are only written once the name and every Problems check
        // have passed.
        var problem = Problems(estimate).FirstOrDefault();
        if (problem is not null)
        {
            return problem;
        }

        estimate.ApprovedBy = who;
        estimate.ApprovedOn = on;
        return null;
    }

    /// <summary>Clears the approval so the estimate can be edited again. Returns false when there was none.</summary>
    public static bool ClearApproval(JobEstimate estimate)
    {
        // An approval counts as present if either the date or the name is set, so a half-filled
        // approval is still cleared in full.
        if (estimate.ApprovedOn is null && estimate.ApprovedBy.Length == 0)
        {
            return false;
        }

        estimate.ApprovedOn = null;
        estimate.ApprovedBy = string.Empty;
        return true;
    }

    /// <summary>What stops an invoice being made, or null.</summary>
    public static string? InvoiceProblem(JobRecord job)
    {
        // The checks run in order: no estimate, then an existing current invoice, then the
        // estimate's first problem.
        var estimate = job.Estimate;
        if (estimate is null)
        {
            return "Make an estimate first. The invoice starts as a copy of it.";
        }

        if (job.CurrentInvoice is not null)
        {
            return "This job already has an invoice. Void it first to make a new one.";
        }

        return Problems(estimate).FirstOrDefault();
    }

    /// <summary>Builds the invoice from an estimate. The caller supplies the number, so it can be made unique.</summary>
    public static JobInvoice ToInvoice(JobEstimate estimate, string number, DateOnly today, ShopProfile shop) =>
        new()
        {
            Number = number,
            IssuedOn = today,
            DueOn = today.AddDays(Math.Clamp(shop.PaymentDueDays, 0, MaxDueDays)),
            PaymentTerms = (shop.PaymentTerms ?? string.Empty).Trim(),
            Lines = estimate.Lines.Select(l => l.Copy()).ToList(),
            Discount = estimate.Discount.Copy(),
            TaxRatePercent = estimate.TaxRatePercent,
            CurrencyCode = BillingCurrency.Normalize(estimate.CurrencyCode),
            Status = InvoiceStatus.Draft,
        };

    /// <summary>Changes the dates of a draft invoice. Returns what is wrong, or null.</summary>
    public static string? SetDates(JobInvoice invoice, DateOnly issuedOn, DateOnly dueOn)
    {
        // On refusal neither date changes.
        if (!invoice.IsEditable)
        {
            return "Only a draft invoice can be changed.";
        }

        // An invoice due on the day it is issued is allowed.
        if (dueOn < issuedOn)
        {
            return "The due date cannot be before the invoice date.";
        }

        invoice.IssuedOn = issuedOn;
        invoice.DueOn = dueOn;
        return null;
    }

    public static string? MarkSent(JobInvoice invoice, DateOnly on)
    {
        // The invoice's own copied lines are checked, not the estimate's.
        if (invoice.Status != InvoiceStatus.Draft)
        {
            return "Only a draft invoice can be marked as sent.";
        }

        var problem = Problems(invoice).FirstOrDefault();
        if (problem is not null)
        {
            return problem;
        }

        invoice.Status = InvoiceStatus.Sent;
        invoice.SentOn = on;
        return null;
    }

    public static string? MarkPaid(JobInvoice invoice, PaymentMethod method, string? note, DateOnly on)
    {
        // Paying straight from Draft is allowed, and in that case SentOn is not filled in.
        if (invoice.Status is not (InvoiceStatus.Draft or InvoiceStatus.Sent))
        {
            return "Only a draft or sent invoice can be marked as paid.";
        }

        // This refuses integers cast to PaymentMethod that name no member.
        if (!Enum.IsDefined(method))
        {
            return "Choose how the customer paid.";
        }

        var problem = Problems(invoice).FirstOrDefault();
        if (problem is not null)
        {
            return problem;
        }

        // Only "Other" carries a note. The note field is deliberately tiny so it can
        // never become a place where someone types a card number, and a card number is
        // specifically refused rather than merely discouraged.
        var cleanedNote = method == PaymentMethod.Other ? (note ?? string.Empty).Trim() : string.Empty;
        // For Cash, Card and Check the note is thrown away, so the remaining note checks pass
        // trivially on an empty string.
        if (method == PaymentMethod.Other && cleanedNote.Length == 0)
        {
            return "Say how the customer paid, such as Bank transfer.";
        }

        // The length is counted on the trimmed note.
        if (cleanedNote.Length > MaxPaymentNoteLength)
        {
            return $"Keep it to {MaxPaymentNoteLength} characters.";
        }

        if (LooksLikeCardOrAccountNumber(cleanedNote))
        {
            return "Do not type card or account numbers. Write only how they paid, such as Bank transfer.";
        }

        // All four payment fields are written together, only after every check has passed.
        invoice.Status = InvoiceStatus.Paid;
        invoice.PaidOn = on;
        invoice.PaidBy = method;
        invoice.PaymentNote = cleanedNote;
        return null;
    }

    public static string? MarkUnpaid(JobInvoice invoice)
    {
        if (invoice.Status != InvoiceStatus.Paid)
        {
            return "Only a paid invoice can be marked as not paid.";
        }

        // Payment is undone back to Sent, not Draft. SentOn keeps its value if it has one;
        // otherwise it takes the paid date, and the issue date if that is missing too, so an
        // invoice paid from draft still shows a sent date afterwards.
        invoice.Status = InvoiceStatus.Sent;
        invoice.SentOn ??= invoice.PaidOn ?? invoice.IssuedOn;
        invoice.PaidOn = null;
        invoice.PaidBy = null;
        invoice.PaymentNote = string.Empty;
        return null;
    }

    public static string? Void(JobInvoice invoice, string? reason, DateOnly on)
    {
        // Any other status, Paid included, can be voided.
        if (invoice.IsVoid)
        {
            return "This invoice is already void.";
        }

        // The reason is optional, and an empty reason is stored as an empty string.
        var why = (reason ?? string.Empty).Trim();
        if (why.Length > MaxDescriptionLength)
        {
            return $"Keep the reason to {MaxDescriptionLength} characters.";
        }

        invoice.Status = InvoiceStatus.Void;
        invoice.VoidedOn = on;
        invoice.VoidReason = why;
        return null;
    }

    /// <summary>Whether a piece of payment note looks like a card or account number.</summary>
    public static bool LooksLikeCardOrAccountNumber(string? text)
    {
        // The run counts digits since the last character that is neither a digit nor a separator.
        // "1234-5678-9012" reaches 12 on its last digit and returns true, while "Paid 2 of 3"
        // never gets past 1.
        var run = 0;
        foreach (var ch in text ?? string.Empty)
        {
            if (char.IsDigit(ch))
            {
                // Twelve digits in a row is never a note someone would write deliberately,
                // but it is exactly what a card or account number looks like.
                if (++run >= 12)
                {
                    return true;
                }
            }
            else if (ch is ' ' or '-' or '.')
            {
                // Separators inside a number do not break the run.
            }
            else
            {
                // Letters and any other symbols reset the run, so digit groups split by words
                // never add up.
                run = 0;
            }
        }

        return false;
    }

    /// <summary>Every invoice number already on a job, for keeping new ones unique.</summary>
    public static IEnumerable<string> UsedInvoiceNumbers(IEnumerable<JobRecord> jobs) =>
        jobs.SelectMany(j => j.Invoices).Select(i => i.Number).Where(n => !string.IsNullOrWhiteSpace(n));

    /// <summary>The record's one-line billing state, for the overview.</summary>
    public static string StatusText(InvoiceStatus status) =>
        status switch
        {
            InvoiceStatus.Draft => "Draft",
            InvoiceStatus.Sent => "Sent",
            InvoiceStatus.Paid => "Paid",
            InvoiceStatus.Void => "Void",
            _ => status.ToString(),
        };

    /// <summary>
    /// Only Other shows the stored note, falling back to "Other" when it is blank. A null or
    /// unknown method gives an empty string.
    /// </summary>
    public static string MethodText(PaymentMethod? method, string? note) =>
        method switch
        {
            PaymentMethod.Cash => "Cash",
            PaymentMethod.Card => "Card",
            PaymentMethod.Check => "Check",
            PaymentMethod.Other => string.IsNullOrWhiteSpace(note) ? "Other" : note.Trim(),
            _ => string.Empty,
        };

    /// <summary>
    /// Any kind other than Labor or Part reads as "Service".
    /// </summary>
    public static string KindText(BillingItemKind kind) =>
        kind switch
        {
            BillingItemKind.Labor => "Labor",
            BillingItemKind.Part => "Part",
            _ => "Service",
        };

    /// <summary>
    /// The third value is a tone word, "Good", "Warning" or "Info", chosen from the billing state.
    /// </summary>
    public static JobBillingSummary Summary(JobRecord job, DateOnly today, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        var invoice = job.CurrentInvoice;

        if (invoice is not null)
        {
            var total = BillingCurrency.Format(invoice.Totals.Total, invoice.CurrencyCode, culture);
            // A sent invoice is overdue only when DueOn is strictly before today, so one due today
            // still reads "sent". Draft and any other status fall through to the draft label.
            return invoice.Status switch
            {
                InvoiceStatus.Paid => new($"Invoice {invoice.Number}, paid", total, "Good"),
                InvoiceStatus.Sent when invoice.DueOn < today => new($"Invoice {invoice.Number}, overdue", total, "Warning"),
                InvoiceStatus.Sent => new($"Invoice {invoice.Number}, sent", total, "Info"),
                _ => new($"Invoice {invoice.Number}, draft", total, "Info"),
            };
        }

        // When there is no current invoice but the job holds invoices, the last one in the list is
        // shown as void, with no total.
        if (job.Invoices.Count > 0)
        {
            var voided = job.Invoices[^1];
            return new($"Invoice {voided.Number}, void", string.Empty, "Warning");
        }

        // With no invoices at all, the estimate's total is shown, and the label notes whether it
        // has been approved.
        if (job.Estimate is { } estimate)
        {
            var total = BillingCurrency.Format(estimate.Totals.Total, estimate.CurrencyCode, culture);
            return estimate.IsApproved
                ? new("Estimate, approved", total, "Good")
                : new("Estimate", total, "Info");
        }

        // A job with nothing priced yet gets empty text and a neutral tone.
        return new(string.Empty, string.Empty, "Info");
    }
}
