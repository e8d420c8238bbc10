using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Currency handling for billing documents.
/// </summary>
public static class BillingCurrency
{
    /// <summary>Stable fallback when the option is unset/invalid and no suggestion exists.</summary>
    public const string Fallback = "USD";

    private static readonly HashSet<string> NoPlaces = new(StringComparer.Ordinal)
    {
        "BIF", "CLP", "DJF", "GNF", "ISK", "JPY", "KMF", "KRW", "PYG", "RWF", "UGX",
        "UYI", "VND", "VUV", "XAF", "XOF", "XPF",
    };

    private static readonly HashSet<string> ThreePlaces = new(StringComparer.Ordinal) { "BHD", "IQD", "JOD", "KWD", "LYD", "OMR", "TND" };

    /// <summary>Minor-unit digits for a currency code (0 for yen-like codes, 2 default, 3 for dinar-like).</summary>
    public static int Digits(string code)
    {
        var normalized = Normalize(code);
        // Any code not in either set, including the fallback for invalid input, uses two digits.
        return NoPlaces.Contains(normalized) ? 0 : ThreePlaces.Contains(normalized) ? 3 : 2;
    }

    /// <summary>True iff <paramref name="code"/> is exactly three ASCII letters (after trim, before case-normalize).</summary>
    public static bool IsValidCode(string? code)
    {
        var s = (code ?? string.Empty).Trim();
        return s.Length == 3 && s.All(char.IsAsciiLetter);
    }

    /// <summary>Normalize a code: fallback (<see cref="Fallback"/>) when missing/invalid, else trimmed + ASCII-uppercased.</summary>
    public static string Normalize(string? code) =>
        !IsValidCode(code) ? Fallback : code!.Trim().ToUpperInvariant();

    /// <summary>Normalize, or the device's accounting-region currency (fallback USD) when <paramref name="code"/> is missing/invalid.</summary>
    public static string OrSystemDefault(string? code) =>
        IsValidCode(code) ? Normalize(code) : SystemDefault();

    /// <summary>One-time suggestion (app setup / first-run) — not an ongoing live preference.</summary>
    public static string SystemDefault()
    {
        try
        {
            // This can throw when the current culture has no region, which the catch turns into
            // the fallback.
            var iso = RegionInfo.CurrentRegion.ISOCurrencySymbol;
            return IsValidCode(iso) ? Normalize(iso) : Fallback;
        }
        catch (ArgumentException)
        {
            return Fallback;
        }
    }

    /// <summary>Locale display string (e.g. ¤1,234.56). Falls back to code + decimal number when the code doesn't belong to <paramref name="culture"/>.</summary>
    public static string Format(decimal amount, string? code, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        var normalized = Normalize(code);
        var digits = Digits(normalized);
        var cultureCode = CultureCurrency(culture);
        // The culture's own currency format applies only when its region uses this code. Otherwise
        // its symbol would mislabel the amount.
        if (cultureCode is not null && string.Equals(cultureCode, normalized, StringComparison.Ordinal))
        {
            // NumberFormat can be read-only, so a clone is edited instead.
            var info = (NumberFormatInfo)culture.NumberFormat.Clone();
            // The culture's digit count is replaced with the currency's, so a three-digit dinar
            // amount is not cut to two digits.
            info.CurrencyDecimalDigits = digits;
            return amount.ToString("C", info);
        }
        // The culture supplies the separators and the ISO code stands in for its symbol. In en-US,
        // 1234.5 in JPY shows as "JPY 1,235".
        return normalized + " " + amount.ToString("N" + digits.ToString(CultureInfo.InvariantCulture), culture);
    }

    /// <summary>Machine-readable invariant number rounded to the currency's minor units — for copy/CSV.</summary>
    public static string Plain(decimal amount, string? code)
    {
        var rounded = BillingMath.Round(amount, Digits(code));
        // The invariant culture always gives a '.' separator and no grouping, so the result is
        // fixed. For example, 1234.5 in BHD becomes "1234.500".
        return rounded.ToString("F" + Digits(code).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    private static string? CultureCurrency(CultureInfo culture)
    {
        // Neutral and invariant cultures cannot make a RegionInfo, so they have no currency of
        // their own.
        if (culture.IsNeutralCulture || culture.Name.Length == 0)
        {
            return null;
        }
        try
        {
            return new RegionInfo(culture.Name).ISOCurrencySymbol;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
