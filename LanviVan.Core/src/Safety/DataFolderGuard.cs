using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using LanviVan.Core.Jobs;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Safety;

/// <summary>
/// Keeps the program's data folder in administrators' hands. The program runs elevated and believes
/// what it reads back from this folder (undo records, settings, history), so a folder or file that
/// a standard user could have written is not trusted.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DataFolderGuard
{
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// Checks the data root before anything is written into it. A root owned by someone other than
    /// the system or the Administrators group was made by someone else, so it is moved aside
    /// unchanged and a new one is made. The root is then limited to the system and administrators,
    /// and everything created under it inherits that.
    /// </summary>
    public static DataFolderGuardResult Apply(DataRootInfo info)
    {
        // FAT32 and exFAT keep no permissions; there is nothing to set and nothing to read back.
        // Without Windows there are no Windows permissions either.
        if (!info.SupportsPermissions || !OperatingSystem.IsWindows())
        {
            return DataFolderGuardResult.NoPermissionsOnDrive;
        }

        string root = info.Root;
        string? movedAsideTo = null;
        string? reason = null;

        try
        {
            var existing = new DirectoryInfo(root);
            if (existing.Exists)
            {
                var security = existing.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
                if (!IsTrustedOwner(security.GetOwner(typeof(SecurityIdentifier))))
                {
                    reason = "it was not made by an administrator";
                    // The old folder is kept, untouched, so nothing in it is lost; it is simply no
                    // longer read.
                    movedAsideTo = $"{Path.TrimEndingDirectorySeparator(root)}.untrusted-{DateTime.Now:yyyyMMdd-HHmmss}";
                    Directory.Move(root, movedAsideTo);
                }
                else if (JobStore.IsRestricted(security))
                {
                    return new DataFolderGuardResult(true, null, null, null);
                }
            }

            var created = Directory.CreateDirectory(root);
            // The system and administrators only, as for the jobs folder; the owner is set as well so
            // the next run's owner check passes.
            var restricted = JobStore.RestrictedSecurity();
            restricted.SetOwner(Administrators);
            created.SetAccessControl(restricted);
            return new DataFolderGuardResult(true, movedAsideTo, reason, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or PrivilegeNotHeldException or PlatformNotSupportedException
                                        or InvalidOperationException)
        {
            return new DataFolderGuardResult(false, movedAsideTo, reason, ex.Message);
        }
    }

    /// <summary>
    /// Whether a file was written by an administrator (or the system), judged by its owner. A standard
    /// user cannot give a file away to the Administrators group, so the owner cannot be forged. A
    /// file that cannot be checked is not trusted. On a drive that keeps no permissions (FAT32, exFAT)
    /// there is no owner to judge by, so the records are read, as the portable notice says.
    /// </summary>
    public static bool IsTrustedFile(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                return false;
            }

            if (!LogPaths.Current.SupportsPermissions)
            {
                return true;
            }

            var security = file.GetAccessControl(AccessControlSections.Owner);
            return IsTrustedOwner(security.GetOwner(typeof(SecurityIdentifier)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or PlatformNotSupportedException or InvalidOperationException
                                        or IdentityNotMappedException)
        {
            return false;
        }
    }

    private static bool IsTrustedOwner(IdentityReference? owner) =>
        owner is SecurityIdentifier sid && (sid == LocalSystem || sid == Administrators);
}
