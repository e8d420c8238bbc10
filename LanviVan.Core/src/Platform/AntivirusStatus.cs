using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Platform;

/// <summary>
/// Reads Windows Security Center.
///
/// <para>
/// "No antivirus listed" does <i>not</i> mean "unprotected" - Microsoft Defender may be on while the list is empty.
/// See <see cref="AntivirusPicture.ThirdPartyInCharge"/> and <see cref="ProtectionOwner"/>.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class AntivirusStatus
{
    internal static bool? IsEnabled(int productState) => SecurityCenter.IsEnabled(productState);

    internal static bool? IsUpToDate(int productState) => SecurityCenter.IsUpToDate(productState);

    internal static bool LooksLikeDefender(string? name) =>
        name != null && (name.StartsWith("Windows Defender", StringComparison.OrdinalIgnoreCase)
                         || name.StartsWith("Microsoft Defender", StringComparison.OrdinalIgnoreCase));

    public static AntivirusPicture Read(ActionLogger? logger, string moduleId)
    {
        // null means the query failed, which is kept apart from an empty list: empty is readable
        // and may still mean Defender is on.
        var rows = SecurityCenter.TryRead("AntiVirusProduct", logger, moduleId);
        if (rows == null)
        {
            logger?.Debug("Security Center could not be read.", moduleId);
            return AntivirusPicture.Unavailable;
        }

        // A Microsoft-signed AntiVirusProduct row is Defender; the signature-owner field is the authority, the name is the fallback.
        var products = rows
            .Select(r => new AntivirusProduct(r.Name, r.State, r.ProgramFound) { IsDefender = r.IsMicrosoft || LooksLikeDefender(r.Name) })
            .ToList();
        // Readable even with zero rows; WhoIsProtecting then falls through to Unknown unless
        // Defender's own state is known.
        return new AntivirusPicture(products, Readable: true);
    }

    /// <summary>
    /// Who is - or looks like - protecting this PC. A tri-state, because "unknown" is not "nobody".
    /// </summary>
    /// <param name="defenderScanning">
    /// Whether Microsoft Defender's own real-time protection is actually scanning. <c>null</c> when unreadable.
    /// </param>
    internal static ProtectionOwner WhoIsProtecting(AntivirusPicture picture, bool? defenderScanning = null)
    {
        // A working third-party product wins even when Defender also reports scanning.
        if (picture.ThirdPartyInCharge)
        {
            return ProtectionOwner.ThirdParty;
        }

        // What is actually scanning wins over whatever Security Center claims is on.
        if (defenderScanning == true)
        {
            return ProtectionOwner.Defender;
        }

        // Defender readable and not scanning: nobody is protecting.
        if (defenderScanning == false)
        {
            return ProtectionOwner.Nobody;
        }

        // Defender's own state unreadable: an enabled Defender product in Security Center is taken at its word.
        if (picture.Products.FirstOrDefault(p => p.IsDefender)?.Enabled == true)
        {
            return ProtectionOwner.Defender;
        }

        // The Count check matters: All is true on an empty list, which would turn "nothing listed"
        // into Nobody instead of Unknown.
        if (picture.Products.Count > 0 && picture.Products.All(p => p.Enabled == false || p.IsLeftOver))
        {
            return ProtectionOwner.Nobody;
        }

        // Reached when some product has an unknown state, or when a Defender entry with unknown
        // state is the only one.
        return ProtectionOwner.Unknown;
    }

    /// <summary>
    /// Why a third-party antivirus is registered but not actually protecting. <c>null</c> when the registered products are
    /// all working.
    /// </summary>
    public static string? ExplainThirdPartyNotWorking(AntivirusPicture picture)
    {
        var notWorking = picture.ThirdPartyNotWorking;
        if (notWorking.Count == 0)
        {
            return null;
        }

        // Left-over entries are reported before switched-off ones, because they block Defender
        // until removed, and a left-over only counts with Enabled true.
        var leftOver = notWorking.Where(p => p.IsLeftOver).Select(p => p.Name).ToList();
        if (leftOver.Count > 0)
        {
            return "Windows still lists " + JoinNames(leftOver)
                + " as antivirus, but the program is no longer installed. That usually means "
                + "an uninstall did not finish, and it keeps Microsoft Defender switched off. "
                + "The maker's removal tool clears the leftover entry, and Defender then takes over.";
        }

        // Products with an unknown state are not named here; they only appear in the last message
        // when nothing is left over or switched off.
        var switchedOff = notWorking.Where(p => p.Enabled == false).Select(p => p.Name).ToList();
        if (switchedOff.Count > 0)
        {
            var verb = switchedOff.Count == 1 ? "is" : "are";
            return JoinNames(switchedOff) + " " + verb + " installed but switched off. Open it and turn protection back on, or uninstall it so Microsoft Defender takes over.";
        }

        // Reached only when every non-working product has an unknown state; the text keeps "is"
        // even for several names.
        return "Windows could not say whether " + JoinNames(notWorking.Select(p => p.Name).ToList())
            + " is switched on. Open it to check, or uninstall it so Microsoft Defender takes over.";
    }

    /// <summary>
    /// Example: ["A", "B", "C"] gives "A, B and C"; ["A", "B"] gives "A and B".
    /// </summary>
    internal static string JoinNames(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };
}
