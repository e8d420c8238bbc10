using System.Globalization;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Reading and writing the numbers and dates typed into the billing boxes, in the user's own
/// culture. Each reader refuses what the billing rules would refuse, so a box can say so at once.
/// </summary>
public static class BillingInput
{
    /// <summary>An amount for an edit box: the currency's own decimals, no symbol and no grouping.</summary>
    public static string AmountText(decimal amount, string currency, CultureInfo culture) =>
        BillingMath.Round(amount, BillingCurrency.Digits(currency))
            .ToString("F" + BillingCurrency.Digits(currency).ToString(CultureInfo.InvariantCulture), culture);

    /// <summary>A date in the culture's short form.</summary>
    public static string DateText(DateOnly date, CultureInfo culture) => date.ToString("d", culture);

    /// <summary>A percentage without trailing zeros, such as 8.25.</summary>
    public static string PercentText(decimal percent, CultureInfo culture) => percent.ToString("0.####", culture);

    /// <summary>A quantity without trailing zeros, such as 1 or 0.5.</summary>
    public static string QuantityText(decimal quantity, CultureInfo culture) => quantity.ToString("0.####", culture);

    /// <summary>
    /// An amount of zero or more, up to <see cref="BillingMath.MaxUnitPrice"/>, with no more
    /// decimals than the currency has. The currency's code or the culture's symbol may be typed
    /// with it.
    /// </summary>
    public static bool TryParseAmount(string text, CultureInfo culture, out decimal amount, string currency)
    {
        amount = 0m;
        var cleaned = (text ?? string.Empty).Trim();
        var code = BillingCurrency.Normalize(currency);
        cleaned = cleaned.Replace(code, string.Empty, StringComparison.OrdinalIgnoreCase);
        var symbol = culture.NumberFormat.CurrencySymbol;
        if (!string.IsNullOrEmpty(symbol))
        {
            cleaned = cleaned.Replace(symbol, string.Empty, StringComparison.Ordinal);
        }

        if (!decimal.TryParse(cleaned.Trim(), NumberStyles.Number, culture, out var value)
            || value < 0m
            || value > BillingMath.MaxUnitPrice
            || Decimals(value) > BillingCurrency.Digits(code))
        {
            return false;
        }

        amount = value;
        return true;
    }

    /// <summary>A date in the culture's own form, or as yyyy-MM-dd.</summary>
    public static bool TryParseDate(string text, CultureInfo culture, out DateOnly date)
    {
        var trimmed = (text ?? string.Empty).Trim();
        return DateOnly.TryParse(trimmed, culture, DateTimeStyles.None, out date)
            || DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>A percentage from 0 to 100; a trailing % sign is allowed.</summary>
    public static bool TryParsePercent(string text, CultureInfo culture, out decimal percent)
    {
        percent = 0m;
        var cleaned = (text ?? string.Empty).Trim().TrimEnd('%', culture.NumberFormat.PercentSymbol.FirstOrDefault('%')).Trim();
        if (!decimal.TryParse(cleaned, NumberStyles.Number, culture, out var value)
            || value < 0m
            || value > BillingMath.MaxTaxRatePercent)
        {
            return false;
        }

        percent = value;
        return true;
    }

    /// <summary>A quantity above zero, up to <see cref="BillingMath.MaxQuantity"/>.</summary>
    public static bool TryParseQuantity(string text, CultureInfo culture, out decimal quantity)
    {
        quantity = 0m;
        if (!decimal.TryParse((text ?? string.Empty).Trim(), NumberStyles.Number, culture, out var value)
            || value <= 0m
            || value > BillingMath.MaxQuantity)
        {
            return false;
        }

        quantity = value;
        return true;
    }

    /// <summary>A whole number from <paramref name="min"/> to <paramref name="max"/>, digits only.</summary>
    public static bool TryParseWhole(string text, int min, int max, out int value) =>
        int.TryParse((text ?? string.Empty).Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)
            && value >= min
            && value <= max;

    /// <summary>How many decimals a typed value carries beyond its trailing zeros.</summary>
    private static int Decimals(decimal value)
    {
        // "49.50" carries scale 2 but only one decimal that matters.
        var scale = (int)value.Scale;
        while (scale > 0 && value == Math.Round(value, scale - 1))
        {
            scale--;
        }
        return scale;
    }
}
