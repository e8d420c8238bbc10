using System.Management;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Platform;

/// <summary>WMI queries with a time limit, and typed reads of the properties they return.</summary>
public static class CimQuery
{
    private const string DefaultNamespace = @"root\cimv2";
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The rows of a query, or null when WMI could not answer (the failure is logged).</summary>
    public static IReadOnlyList<ManagementBaseObject>? TryQuery(
        string wql, ActionLogger? logger, string moduleId, string ns = DefaultNamespace, TimeSpan? timeout = null)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            var options = new System.Management.EnumerationOptions { Timeout = timeout ?? DefaultTimeout, ReturnImmediately = false };
            using var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql), options);
            using var results = searcher.Get();
            return results.Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                       or UnauthorizedAccessException or TimeoutException)
        {
            logger?.Warning($"Windows did not answer a query: {wql}", moduleId, ex.Message);
            return null;
        }
    }

    /// <summary>The rows of a query; none when WMI could not answer.</summary>
    public static IReadOnlyList<ManagementBaseObject> Query(
        string wql, ActionLogger? logger, string moduleId, string ns = DefaultNamespace, TimeSpan? timeout = null) =>
        TryQuery(wql, logger, moduleId, ns, timeout) ?? [];

    /// <summary>The first row of a query; null when there is none or WMI could not answer.</summary>
    public static ManagementBaseObject? QueryFirst(
        string wql, ActionLogger? logger, string moduleId, string ns = DefaultNamespace, TimeSpan? timeout = null) =>
        TryQuery(wql, logger, moduleId, ns, timeout) is { Count: > 0 } rows ? rows[0] : null;

    /// <summary>A property as text, an array joined with commas; null when absent.</summary>
    public static string? GetString(this ManagementBaseObject row, string name) =>
        Read(row, name) switch
        {
            null => null,
            string[] parts => string.Join(", ", parts),
            var value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// An unsigned 32-bit value above <see cref="int.MaxValue"/> keeps its bits, as Windows error codes
    /// (HRESULTs) are compared with <c>unchecked((int)0x8…)</c> constants.
    /// </summary>
    public static int? GetInt32(this ManagementBaseObject row, string name) =>
        Read(row, name) is { } value && long.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out var n)
            && n is >= int.MinValue and <= uint.MaxValue
            ? unchecked((int)n)
            : null;

    /// <summary>A property as a number; an unsigned value past <see cref="long.MaxValue"/> is capped there.</summary>
    public static long? GetInt64(this ManagementBaseObject row, string name) =>
        Read(row, name) switch
        {
            null => null,
            ulong big => big > long.MaxValue ? long.MaxValue : (long)big,
            var value => long.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out var n) ? n : null
        };

    /// <summary>A property as true or false, from a boolean or its text; null otherwise.</summary>
    public static bool? GetBool(this ManagementBaseObject row, string name) =>
        Read(row, name) switch
        {
            bool flag => flag,
            string text when bool.TryParse(text, out var flag) => flag,
            _ => null
        };

    /// <summary>WMI dates come as DMTF text ("20240102030405.000000+060"); null when absent or unreadable.</summary>
    public static DateTime? GetDateTime(this ManagementBaseObject row, string name)
    {
        switch (Read(row, name))
        {
            case DateTime date:
                return date;
            case string text when text.Length >= 14:
                try
                {
                    return ManagementDateTimeConverter.ToDateTime(text);
                }
                catch (Exception ex) when (ex is ArgumentOutOfRangeException or FormatException)
                {
                    return null;
                }
            default:
                return null;
        }
    }

    // A property the class does not have reads as absent rather than throwing.
    private static object? Read(ManagementBaseObject row, string name)
    {
        try
        {
            return row[name];
        }
        catch (ManagementException)
        {
            return null;
        }
    }
}
