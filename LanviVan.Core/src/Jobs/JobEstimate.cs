using System.Text.Json.Serialization;

namespace LanviVan.Core.Jobs;

/// <summary>One chargeable line on a job's estimate or invoice.</summary>
/// <remarks>
/// A line may be one-off or created from the pricebook; either way the text and rate are held as
/// typed, so a later change to the pricebook does not rewrite work already quoted.
/// </remarks>
public sealed class BillingLine
{
    /// <summary>Stable identifier for the line.</summary>
    public string Id { get; set; } = JobRecord.NewId();

    /// <summary>The catalogue entry this line came from, or null for a one-off line.</summary>
    public string? PriceItemId { get; set; }

    /// <summary>What the line is charging for.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>How the line is worked out.</summary>
    public BillingItemKind Kind { get; set; } = BillingItemKind.Service;

    /// <summary>The quantity in the line's unit.</summary>
    public decimal Quantity { get; set; } = 1m;

    /// <summary>The rate per unit in the document's currency.</summary>
    public decimal UnitPrice { get; set; }

    /// <summary>Whether sales tax is charged on the line.</summary>
    public bool Taxable { get; set; } = true;

    /// <summary>A copy under a new identifier, for the copy-and-edit buttons.</summary>
    public BillingLine Copy()
    {
        // MemberwiseClone copies the fields one by one; here every field is a value or an
        // immutable string, so the copy shares nothing that could change under it.
        var copy = (BillingLine)MemberwiseClone();
        // The copy gets a new identifier so it never shares one with the line it came from.
        copy.Id = JobRecord.NewId();
        return copy;
    }
}

/// <summary>A discount, percentage or flat, with the words it is shown under.</summary>
public sealed class BillingDiscount
{
    /// <summary>How the discount is worked out.</summary>
    public DiscountKind Kind { get; set; }

    /// <summary>The percentage, or the flat amount in the document's currency.</summary>
    public decimal Value { get; set; }

    /// <summary>The words shown beside the deducted amount.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Whether a discount is in force at all.</summary>
    [JsonIgnore]
    public bool IsSet => Kind != DiscountKind.None && Value > 0m;

    /// <summary>A copy, for the copy-and-edit buttons.</summary>
    public BillingDiscount Copy() => (BillingDiscount)MemberwiseClone();
}

/// <summary>Lines, a discount and a tax rate: everything an estimate or invoice is priced from.</summary>
/// <remarks>
/// The estimate and invoice are one document dressed two ways, so the model is shared and each
/// keeps its own sales tax rate.
/// </remarks>
public abstract class PricedDocument
{
    /// <summary>The sales tax rate charged on the document, as a percentage.</summary>
    public decimal TaxRatePercent { get; set; }

    /// <summary>The priced work, in the order it is shown.</summary>
    public List<BillingLine> Lines { get; set; } = [];

    /// <summary>The reduction taken off the document before tax.</summary>
    public BillingDiscount Discount { get; set; } = new();

    /// <summary>The ISO currency the figures are printed in.</summary>
    public string CurrencyCode { get; set; } = "USD";

    /// <summary>The totals, computed on demand so they never fall out of step with the lines.</summary>
    [JsonIgnore]
    public BillingTotals Totals => BillingMath.Totals(this);

    /// <summary>Fills any list the document inherits as null and fixes the currency's shape.</summary>
    internal void Normalize()
    {
        // A document read from JSON may carry a null list or discount despite the defaults. These
        // lines restore them so later code can walk the lines and read the discount without null
        // checks.
        Lines ??= [];
        Discount ??= new();
        // The currency is reshaped here so that Totals and the export format against the same
        // code.
        CurrencyCode = BillingCurrency.Normalize(CurrencyCode);
    }
}

/// <summary>The job's estimate: what the work is thought to cost before it starts.</summary>
public sealed class JobEstimate : PricedDocument
{
    /// <summary>When it was drawn up.</summary>
    public DateOnly CreatedOn { get; set; }

    /// <summary>When the client said yes, or none while it is still only out.</summary>
    public DateOnly? ApprovedOn { get; set; }

    /// <summary>Who approved it.</summary>
    public string ApprovedBy { get; set; } = string.Empty;

    /// <summary>Whether the estimate has been approved.</summary>
    [JsonIgnore]
    public bool IsApproved => ApprovedOn is not null && !string.IsNullOrWhiteSpace(ApprovedBy);
}

/// <summary>One invoice on a job.</summary>
public sealed class JobInvoice : PricedDocument
{
    /// <summary>The invoice number, or empty before it has been given one.</summary>
    public string Number { get; set; } = string.Empty;

    /// <summary>When it went to the client.</summary>
    public DateOnly IssuedOn { get; set; }

    /// <summary>When the customer agreed to pay by.</summary>
    public DateOnly DueOn { get; set; }

    /// <summary>The words the customer is asked to pay against.</summary>
    public string PaymentTerms { get; set; } = string.Empty;

    /// <summary>Where the invoice stands in its life.</summary>
    public InvoiceStatus Status { get; set; }

    /// <summary>When it was marked sent to the client, once it has been.</summary>
    public DateOnly? SentOn { get; set; }

    /// <summary>When it was marked paid in full, once it has been.</summary>
    public DateOnly? PaidOn { get; set; }

    /// <summary>How the payment reached the business, where the customer said.</summary>
    public PaymentMethod? PaidBy { get; set; }

    /// <summary>Any note recorded with the payment.</summary>
    public string PaymentNote { get; set; } = string.Empty;

    /// <summary>When it was cancelled, once it has been.</summary>
    public DateOnly? VoidedOn { get; set; }

    /// <summary>Why it was cancelled.</summary>
    public string VoidReason { get; set; } = string.Empty;

    /// <summary>Whether it has been cancelled.</summary>
    [JsonIgnore]
    public bool IsVoid => Status == InvoiceStatus.Void;

    /// <summary>Whether it has been marked paid.</summary>
    [JsonIgnore]
    public bool IsPaid => Status == InvoiceStatus.Paid;

    /// <summary>Whether anything may still be typed onto it.</summary>
    [JsonIgnore]
    public bool IsEditable => Status == InvoiceStatus.Draft;
}
