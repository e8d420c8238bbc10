namespace LanviVan.Core.Jobs;

/// <summary>
/// The businesses own details, kept apart from the jobs themselves so that starting a fresh job
/// never takes the shop name, address or logo away with it. Everything here can be left blank: a
/// sole technician may never have filled it in, and the printed report must still read sensibly.
/// </summary>
public sealed class ShopProfile
{
    /// <summary>
    /// Shown at the top and bottom of the printed report. Blank is allowed.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;

    /// <summary>What is written under the last of everything on one invoice.</summary>
    public string FooterText { get; set; } = string.Empty;

    /// <summary>
    /// Who is most often entering the jobs. Offered on a new job so the person at the counter does
    /// not retype their own name, and it stays <em>editable</em>: someone could be standing in for
    /// a colleague and must be able to change it.
    /// </summary>
    public string DefaultTechnician { get; set; } = string.Empty;

    /// <summary>
    /// ISO-4217, for example <c>NZD</c>. Blank means the Windows region's own currency, so the shop
    /// does not have to be told to change something it already has.
    /// </summary>
    public string CurrencyCode { get; set; } = string.Empty;

    /// <summary>
    /// What an invoice number starts with.
    /// </summary>
    public string InvoicePrefix { get; set; } = "INV-";

    /// <summary>
    /// The next number to assign. Kept here rather than guessed at from whatever is on disk, so two
    /// renumberings can never hand out the same one.
    /// </summary>
    public int NextInvoiceNumber { get; set; } = 1;

    /// <summary>"Due on receipt", "Net 14", or whatever the shop actually uses.</summary>
    public string PaymentTerms { get; set; } = string.Empty;

    /// <summary>
    /// The company registration or tax number line.
    /// </summary>
    public string TaxIdLine { get; set; } = string.Empty;

    public decimal TaxRatePercent { get; set; }
    public decimal LaborRatePerHour { get; set; }
    /// <summary>
    /// These have no check here. Zero is the default, so a blank profile has no tax, no labor rate
    /// and no due days.
    /// </summary>
    public int PaymentDueDays { get; set; }

    /// <summary>
    /// The real currency when a code is set and Windows knows it, otherwise the region's own.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Currency => BillingCurrency.OrSystemDefault(CurrencyCode);

    /// <summary>A file Brightfix wrote, held beside the other shop data rather than somewhere a job could lose it.</summary>
    public string? LogoFile { get; set; }

    /// <summary>
    /// This is a shallow copy. Every member is a string or a value type, so changing the copy does
    /// not change the original.
    /// </summary>
    public ShopProfile Copy() => (ShopProfile)MemberwiseClone();
}

/// <summary>What a logo import did, told to the person who asked for it.</summary>
public sealed record LogoImportResult(bool Succeeded, string Message, string? FileName = null);
