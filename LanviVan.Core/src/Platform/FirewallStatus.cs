using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Platform;

/// <summary>
/// Reads which firewall is in charge, and grades each Windows Firewall profile knowing that.
/// A profile that is off while another firewall runs the computer is normal, not a problem.
/// </summary>
public static class FirewallStatus
{
    /// <summary>Third-party firewalls from Security Center; Microsoft's own rows are left out.</summary>
    [SupportedOSPlatform("windows")]
    public static FirewallPicture Read(ActionLogger? logger, string moduleId)
    {
        // Null means the query failed, kept apart from an empty list, which is a readable answer.
        var rows = SecurityCenter.TryRead("FirewallProduct", logger, moduleId);
        if (rows is null)
        {
            logger?.Debug("Security Center's firewall list could not be read.", moduleId);
            return FirewallPicture.Unavailable;
        }
        return new FirewallPicture(
            rows.Where(r => !r.IsMicrosoft).Select(r => new FirewallProduct(r.Name, r.State, r.ProgramFound)).ToList());
    }

    /// <summary>
    /// The finding key for a profile: fw.domain, fw.private or fw.public, which the health score
    /// weighs. Any other name keeps its own, lower-cased.
    /// </summary>
    public static string ProfileKey(string profileName) =>
        "fw." + (profileName ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// How serious a profile's state is, and the line that explains it.
    /// </summary>
    /// <param name="key">The profile's key from <see cref="ProfileKey"/>.</param>
    /// <param name="enabled">MSFT_NetFirewallProfile Enabled: 1 on, 0 off, anything else unread.</param>
    /// <param name="thirdParty">The firewall in charge, when another one is.</param>
    /// <param name="domainJoined">Whether the computer is on a work domain; null when unread.</param>
    public static (FindingSeverity Severity, string Detail) ClassifyProfile(string key, int? enabled, string? thirdParty, bool? domainJoined)
    {
        if (enabled == 1)
        {
            return (FindingSeverity.Good, "Windows Firewall is on for these networks.");
        }
        if (enabled != 0)
        {
            return (FindingSeverity.Info, "Could not read whether Windows Firewall is on for these networks.");
        }
        // Off on purpose: another firewall covers the computer.
        if (thirdParty is not null)
        {
            return (FindingSeverity.Info, $"Windows Firewall is off because {thirdParty} is handling the firewall. That is normal.");
        }
        // The domain profile only applies on a work domain; off elsewhere changes nothing today.
        if (key == "fw.domain" && domainJoined != true)
        {
            return domainJoined == false
                ? (FindingSeverity.Info, "Off, but this computer is not on a work domain, so these settings are not in use.")
                : (FindingSeverity.Warning, "Off. Whether this computer is on a work domain could not be read, so this may matter.");
        }
        return (FindingSeverity.Problem, "Windows Firewall is off and no other firewall is in charge, so other computers on these networks can reach this one.");
    }
}
