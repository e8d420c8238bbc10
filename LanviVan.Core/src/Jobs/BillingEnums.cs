namespace LanviVan.Core.Jobs;

// These enums are saved by name inside job files and the price list (JsonStringEnumConverter), so a
// member must never be renamed; a new name for an old value is added as an alias instead.

/// <summary>What a billing line or price list item charges for.</summary>
public enum BillingItemKind
{
    /// <summary>A fixed-price piece of work. Zero, so it is the default.</summary>
    Service = 0,

    /// <summary>Time; a zero price takes the shop's hourly rate.</summary>
    Labor,

    /// <summary>A part supplied.</summary>
    Part,

    /// <summary>Anything else; shown as a service.</summary>
    Other,
}

/// <summary>How a discount is worked out.</summary>
public enum DiscountKind
{
    /// <summary>No discount. Zero, so a new discount is off.</summary>
    None = 0,

    /// <summary>A flat amount in the document's currency.</summary>
    Amount,

    /// <summary>A percentage of the subtotal.</summary>
    Percent,

    /// <summary>The App's name for <see cref="Amount"/>.</summary>
    Money = Amount,
}

/// <summary>Where an invoice stands in its life.</summary>
public enum InvoiceStatus
{
    /// <summary>Still editable. Zero, so a new invoice is a draft.</summary>
    Draft = 0,

    /// <summary>Sent to the customer and locked.</summary>
    Sent,

    /// <summary>Paid in full.</summary>
    Paid,

    /// <summary>Cancelled; it keeps its number.</summary>
    Void,
}

/// <summary>How the customer paid.</summary>
public enum PaymentMethod
{
    Cash,
    Card,
    Check,

    /// <summary>Any other way, named in a short note.</summary>
    Other,
}

/// <summary>Which billing page is made: the estimate or the invoice.</summary>
public enum BillingDocumentKind
{
    Estimate,
    Invoice,
}

/// <summary>A billing step the App records with its own log line when it is reached.</summary>
public enum BillingMilestone
{
    /// <summary>The invoice was marked as paid.</summary>
    Paid,
}
