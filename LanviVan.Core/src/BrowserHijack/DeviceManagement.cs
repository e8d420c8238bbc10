using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace LanviVan.Core.BrowserHijack;

/// <summary>
/// Reads how the machine is managed — domain joined (GPO), Entra joined and
/// MDM enrollment (Intune, etc.) — APIs only, no command spawns.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DeviceManagement
{
    /// <summary>MDM providers that aren't real management.</summary>
    private static readonly HashSet<string> BuiltIn = new(StringComparer.OrdinalIgnoreCase)
    {
        "Deploy Authority", "Cloud Authority", "Local Authority", "WMI_Bridge_Server",
    };

    /// <summary>
    /// NetGetJoinInformation reports its join status as an enum value; 3 is the one this code
    /// treats as domain membership.
    /// </summary>
    private const int NetSetupDomainName = 3;

    public static ManagementState Read()
    {
        var domain = DomainJoined();
        // A null domain result reports as not joined but with DomainStateKnown false, so callers
        // can tell "not joined" from "couldn't tell".
        return new ManagementState(
            domain is true, EntraJoined(),
            MdmProviders(ReadEnrollments()), DomainKnown: domain is not null);
    }

    /// <summary>
    /// Which enrollments count as MDM management: type 6/13 (device
    /// management) at state 1 (enrolled), minus the built-in providers.
    /// Distinct, case-insensitive.
    /// </summary>
    public static IReadOnlyList<string> MdmProviders(IEnumerable<Enrollment> enrollments) =>
        enrollments
            .Where(e => e.State == 1
                && (e.Type is 6 or 13)
                && !string.IsNullOrWhiteSpace(e.ProviderId)
                && !BuiltIn.Contains(e.ProviderId))
            // "MS DM Server" is reported as Intune.
            .Select(e => e.ProviderId!.Trim() == "MS DM Server" ? "Microsoft Intune" : e.ProviderId!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Every <c>SOFTWARE\Microsoft\Enrollments\{guid}</c> payload. A missing
    /// root is a valid empty read. 32-bit processes inspecting a 64-bit host
    /// must use the 64-bit view: plain HKLM redirects to Wow6432Node.
    /// </summary>
    private static List<Enrollment> ReadEnrollments()
    {
        var found = new List<Enrollment>();
        try
        {
            // The 64-bit view is forced here so a 32-bit process doesn't read the Wow6432Node copy
            // and miss the enrollments.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");
            if (root is null) return found;
            foreach (var name in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(name);
                if (key is null) continue;
                // Values of the wrong registry type come through as null and are dropped later by
                // MdmProviders, so a malformed enrollment is skipped rather than failing the read.
                found.Add(new Enrollment(
                    key.GetValue("EnrollmentType") as int?,
                    key.GetValue("EnrollmentState") as int?,
                    key.GetValue("ProviderID") as string));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // Access or IO failures partway through keep whatever was collected so far instead of
        // discarding it.
        return found;
    }

    /// <summary>
    /// Entra join is read from the
    /// <c>HKLM\SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo\{tenant}</c>
    /// tree: any subkey means joined.
    /// </summary>
    private static bool EntraJoined()
    {
        try
        {
            using var joinInfo = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");
            // A missing JoinInfo key and an empty one both mean not joined.
            return joinInfo is not null && joinInfo.SubKeyCount > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    /// <summary>Netapi32 <c>NetGetJoinInformation</c>: NetSetupDomainName == Active Directory membership.</summary>
    private static bool? DomainJoined()
    {
        var buffer = nint.Zero;
        try
        {
            // A nonzero return means the join state could not be read, so the result is null
            // (unknown) rather than false; Read keeps that apart via DomainStateKnown.
            if (NetGetJoinInformation(null, out buffer, out var status) != 0) return null;
            return status == NetSetupDomainName;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
        finally
        {
            // The name buffer is allocated by netapi32 and must be released with NetApiBufferFree;
            // it stays zero if the call failed before allocating.
            if (buffer != nint.Zero) NetApiBufferFree(buffer);
        }
    }

    [DllImport("netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out nint nameBuffer, out int status);

    [DllImport("netapi32.dll", ExactSpelling = true)]
    private static extern int NetApiBufferFree(nint buffer);
}
