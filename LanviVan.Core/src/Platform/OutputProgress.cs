using System.Globalization;
using System.Text.RegularExpressions;

namespace LanviVan.Core.Platform;

/// <summary>
/// Reads the progress that DISM and sfc print as they work, so a long repair can move the bar
/// instead of sitting still for half an hour.
/// </summary>
public static class OutputProgress
{
    /// <summary>DISM's bar: "[====     40.0%     ]", or a plain "40.0%" on older builds.</summary>
    private static readonly Regex DismPercent = new(@"(\d{1,3}(?:\.\d+)?)%", RegexOptions.CultureInvariant);

    /// <summary>sfc's line: "Verification 45% complete."</summary>
    private static readonly Regex SfcPercent = new(@"Verification\s+(\d{1,3})%\s+complete", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>The percentage (0 to 100) on a DISM progress line; false for any other line.</summary>
    public static bool TryParseDism(string? line, out double percent) => TryRead(DismPercent, line, out percent);

    /// <summary>The percentage (0 to 100) on an sfc verification line; false for any other line.</summary>
    public static bool TryParseSfc(string? line, out double percent) => TryRead(SfcPercent, line, out percent);

    /// <summary>
    /// Places a tool's own 0 to 100 inside the part of the bar a stage owns. For example 50% of a
    /// stage running from 20 to 60 reports 40.
    /// </summary>
    public static double Within(double start, double end, double percent) =>
        start + (end - start) * Math.Clamp(percent, 0, 100) / 100.0;

    private static bool TryRead(Regex shape, string? line, out double percent)
    {
        percent = 0;
        if (string.IsNullOrEmpty(line))
        {
            return false;
        }
        var match = shape.Match(line);
        // A number above 100 is not a progress figure, so the line is not taken as one.
        if (!match.Success
            || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || value > 100)
        {
            return false;
        }
        percent = value;
        return true;
    }
}
