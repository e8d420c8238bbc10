using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace LanviVan.Core.Platform;

/// <summary>
/// Text and font size, so that text on screen can be made easier to read.
/// </summary>
/// <remarks>
/// <para>
/// Windows' own setting is a scale factor from 100 to 225 percent and is kept in the registry.
/// Where it has never been set the factor is 100.
/// </para>
/// <para>
/// The conversion is pure and lives here rather than inline in the window, so a pixel size and a panel
/// width are converted in exactly one place.
/// </para>
/// </remarks>
public static class TextScale
{
    /// <summary>Where Windows keeps its text scale factor.</summary>
    public const string WindowsKey = @"Software\Microsoft\Accessibility";
    /// <summary>The value within <see cref="WindowsKey"/>.</summary>
    public const string WindowsValue = "TextScaleFactor";
    /// <summary>The smallest factor Windows allows.</summary>
    public const int MinPercent = 100;
    /// <summary>The largest factor Windows allows.</summary>
    public const int MaxPercent = 225;

    /// <summary>The scale factor for a given choice, where <c>1.0</c> is the designed size.</summary>
    public static double Factor(TextSize choice, int? windowsPercent) => choice switch
    {
        TextSize.Normal => 1.00,
        TextSize.Large => 1.25,
        TextSize.Larger => 1.50,
        _ => windowsPercent is int percent && percent is >= MinPercent and <= MaxPercent
            ? percent / 100.0
            : 1.00,
    };

    /// <summary>
    /// A designed dimension, scaled and rounded to a whole pixel.
    /// </summary>
    public static double Size(double designed, double factor) => Math.Round(designed * factor);

    /// <summary>
    /// The width of the left panel on a page at a given factor.
    /// </summary>
    /// <remarks>
    /// Scaled more slowly than the text. A panel that grows with the type swallows the window at the larger sizes, so only half of the extra scale is applied: 1.25
    /// becomes 1.125 and 1.5 becomes 1.25.
    /// </remarks>
    public static double SidebarWidth(double designed, double factor) =>
        Math.Round(designed * (1 + (factor - 1) / 2));
}
