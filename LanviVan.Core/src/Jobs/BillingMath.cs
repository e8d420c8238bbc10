using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Computed totals of a billing document, rounded to the currency's minor-unit precision.
/// </summary>
public sealed record BillingTotals(
    decimal Subtotal,
    decimal Discount,
    decimal TaxableAmount,
    decimal Tax,
    decimal Total,
    int Digits);

/// <summary>
/// Pure billing arithmetic: line amounts, discountable subtotals, taxable base,
/// discount apportionment, tax, totals. Deterministic, all inputs explicit.
/// Per-line rounding (to the currency's minor-unit precision) is applied to every line
/// amount before subtotals — the invoice sums what is displayed, never an unrounded
/// accumulation.
/// </summary>
public static class BillingMath
{
    /// <summary>Upper bounds.</summary>
    public const int MaxLines = 200;
    public static readonly decimal MaxQuantity = 100_000m;
    public static readonly decimal MaxUnitPrice = 10_000_000m;
    public static readonly decimal MaxTaxRatePercent = 100m;

    /// <summary>Round to a currency's minor-unit precision (0 for yen, 2 for USD, 3 for BHD).</summary>
    public static decimal Round(decimal value, int digits) => Math.Round(value, Math.Clamp(digits, 0, 4), MidpointRounding.AwayFromZero);

    public static decimal LineAmount(BillingLine line, int digits) => Round(line.Quantity * line.UnitPrice, digits);

    public static BillingTotals Totals(PricedDocument document) =>
        Totals(document.Lines, document.Discount, document.TaxRatePercent, BillingCurrency.Digits(document.CurrencyCode));

    public static BillingTotals Totals(IEnumerable<BillingLine> lines, BillingDiscount? discount, decimal taxRatePercent, int digits)
    {
        // Each line is rounded first, so the subtotal is the sum of what the invoice shows. For
        // example, 3 × 0.335 gives 1.01 at two digits.
        var amounts = lines.Select(l => (Amount: LineAmount(l, digits), l.Taxable)).ToList();
        var subtotal = amounts.Sum(a => a.Amount);
        var taxableSubtotal = amounts.Where(a => a.Taxable).Sum(a => a.Amount);
        // The discount is taken from the whole subtotal, taxable and non-taxable lines alike, and
        // is at most that subtotal.
        var discountAmount = DiscountAmount(discount, subtotal, digits);
        // Tax base excludes the discount share allocated to taxable lines.
        var taxableShare = subtotal > 0m ? Round(discountAmount * taxableSubtotal / subtotal, digits) : 0m;
        var taxable = Math.Max(0m, taxableSubtotal - taxableShare);
        // Rates above 100 count as 100 and negative rates count as 0, whatever the
        // MaxTaxRatePercent constant says.
        var rate = Math.Clamp(taxRatePercent, 0m, 100m);
        var tax = Round(taxable * rate / 100m, digits);
        // The total adds tax to the discounted subtotal, so non-taxable lines still carry their
        // part of the discount.
        return new BillingTotals(subtotal, discountAmount, taxable, tax, subtotal - discountAmount + tax, digits);
    }

    public static decimal DiscountAmount(BillingDiscount? discount, decimal subtotal, int digits)
    {
        // Without lines, with a zero or negative subtotal, or with a value of zero or less, there
        // is no discount.
        if (discount is null || subtotal <= 0m || discount.Value <= 0m)
        {
            return 0m;
        }
        var raw = discount.Kind switch
        {
            DiscountKind.Amount => Round(discount.Value, digits),
            DiscountKind.Percent => Round(subtotal * Math.Min(discount.Value, 100m) / 100m, digits),
            _ => 0m,
        };
        // A fixed discount larger than the subtotal is capped there, so the total before tax never
        // goes negative.
        return Math.Min(raw, subtotal);
    }
}
