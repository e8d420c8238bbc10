using System.Globalization;

namespace LanviVan.Core.Platform;

/// <summary>Sizes in the words people read: "512 KB", "4.2 GB".</summary>
public static class ByteSize
{
    private static readonly string[] Units = ["bytes", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>
    /// Binary steps (1 KB = 1024 bytes), as Explorer shows them. One decimal below 100 of a unit,
    /// none above, so "4.2 GB" and "512 GB".
    /// </summary>
    public static string Format(long bytes)
    {
        if (bytes < 0)
            return "-" + Format(bytes == long.MinValue ? long.MaxValue : -bytes);
        if (bytes < 1024)
            return bytes == 1 ? "1 byte" : bytes.ToString(CultureInfo.InvariantCulture) + " bytes";

        double value = bytes;
        var unit = 0;
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        var format = value < 100 ? "0.#" : "0";
        return value.ToString(format, CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
