/*
 * Reports when Windows Update last searched for and last installed updates, and which source
 * supplied the times. GetTimes first asks the Windows Update Agent through late-bound COM. If that
 * throws or gives no dates, it reads the results keys in the registry. If both are empty, it
 * returns null times labeled "unavailable". Failures become nulls rather than exceptions, and only
 * the agent path logs, at debug level, when a logger is passed.
 */
using System;
using Microsoft.Win32;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Platform;

/// <summary>
/// Either time may be null while the other is set, and Source is a display label naming where the
/// values came from.
/// </summary>
public sealed record UpdateTimes(DateTime? LastSearch, DateTime? LastInstall, string Source);

[SupportedOSPlatform("windows")]
public static class WindowsUpdateInfo
{
    public static UpdateTimes GetTimes(ActionLogger logger = null, string moduleId = "health-check")
    {
        var agentTimes = FromUpdateAgent(logger, moduleId);
        if (agentTimes is not null)
            return agentTimes;

        return FromLegacyRegistry() ?? new UpdateTimes(null, null, "unavailable");
    }

    /// <summary>
    /// Reaches the agent by ProgID lookup and InvokeMember reflection rather than typed interop.
    /// </summary>
    private static UpdateTimes FromUpdateAgent(ActionLogger logger, string moduleId)
    {
        // These are declared outside the try so the finally block can release them on every return
        // path.
        object comObject = null;
        object results = null;
        try
        {
            var autoUpdateType = Type.GetTypeFromProgID("Microsoft.Update.AutoUpdate");
            // A null type means the ProgID is not registered on this machine.
            if (autoUpdateType == null) return null;

            comObject = Activator.CreateInstance(autoUpdateType);
            if (comObject == null) return null;

            results = autoUpdateType.InvokeMember(
                "Results", System.Reflection.BindingFlags.GetProperty, null, comObject, null);
            if (results == null) return null;

            var resultsType = results.GetType();
            var lastSearch = GetDate("LastSearchSuccessDate");
            var lastInstall = GetDate("LastInstallationSuccessDate");
            // One date is enough. Returning null only when both are missing lets GetTimes try the
            // registry.
            if (lastSearch is null && lastInstall is null) return null;

            return new UpdateTimes(lastSearch, lastInstall, "Windows Update Agent");

            // This local function has its own catch, so a failed read of one property does not
            // lose the other date.
            DateTime? GetDate(string property)
            {
                try
                {
                    var value = resultsType.InvokeMember(
                        property, System.Reflection.BindingFlags.GetProperty, null, results, null);
                    // Any value from before 2000 counts as never. Otherwise ToLocalTime converts
                    // it, treating a non-local value as UTC.
                    if (value is not DateTime utc) return null;
                    // Windows Update reports "never" as an empty 1899 date.
                    return utc.Year >= 2000 ? utc.ToLocalTime() : null;
                }
                catch
                {
                    return null;
                }
            }
        }
        catch (Exception exception)
        {
            logger?.Debug($"Could not query the Windows Update Agent: {exception.Message}", moduleId);
            return null;
        }
        finally
        {
            // Results is released before the object that produced it, and both calls tolerate
            // null.
            Release(results);
            Release(comObject);
        }
    }

    /// <summary>
    /// Reads the Detect and Install results subkeys and applies the same rule as the agent path:
    /// null only when both dates are missing.
    /// </summary>
    private static UpdateTimes FromLegacyRegistry()
    {
        var lastSearch = ReadDate("Detect");
        var lastInstall = ReadDate("Install");
        if (lastSearch is null && lastInstall is null) return null;
        return new UpdateTimes(lastSearch, lastInstall, "legacy registry");
    }

    private static void Release(object comObject)
    {
        try
        {
            // The IsComObject check keeps non-COM values away from ReleaseComObject, which throws
            // on them.
            if (comObject is not null && Marshal.IsComObject(comObject))
                Marshal.ReleaseComObject(comObject);
        }
        catch
        {
            // COM cleanup is best-effort.
        }
    }

    internal static DateTime? ReadDate(string subKey)
    {
        try
        {
            // A missing key leaves key null, and the null-conditional read then yields null
            // instead of throwing.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\" + subKey);

            var value = key?.GetValue("LastSuccessTime") as string;
            // The value is parsed with the invariant culture, and a timestamp without a zone is
            // taken as UTC before being returned in local time. Blank or unparsable text gives
            // null.
            return string.IsNullOrWhiteSpace(value)
                   || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var utc)
                ? null
                : utc.ToLocalTime();
        }
        catch
        {
            return null;
        }
    }
}
