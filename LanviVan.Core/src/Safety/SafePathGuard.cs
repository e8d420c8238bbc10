using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Safety;

public sealed record PathVerdict(bool Allowed, string? Reason)
{
    public static readonly PathVerdict Ok = new(true, null);

    public static PathVerdict Deny(string reason) => new(false, reason);
}

/// <summary>
/// Decides whether a path is safe to touch, independent of whether the caller asked for it.
/// A path must fall under one of the caller's allowed roots, must not be a drive root, and must
/// neither be inside nor contain a protected personal or system folder.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SafePathGuard
{
    private static readonly Guid KnownFolderDownloads = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid KnownFolderDocuments = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    private static readonly Guid KnownFolderDesktop   = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    private static readonly Guid KnownFolderPictures  = new("33E28130-4E1E-4676-835A-98395C3BC3BB");

    private readonly List<string> _deniedRoots;
    private readonly ActionLogger? _logger;

    // shell32.dll!SHGetKnownFolderPath - sees Downloads/Documents/Desktop/Pictures where they
    // really are, including when they have been redirected.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

    public SafePathGuard(ActionLogger? logger = null)
    {
        _logger = logger;
        _deniedRoots = BuildDeniedRoots(logger);
    }

    /// <summary>Roots that must never be deleted or modified, expressed as absolute paths.</summary>
    public IReadOnlyList<string> DeniedRoots => _deniedRoots;

    private static List<string> BuildDeniedRoots(ActionLogger? logger)
    {
        // Resolved from the OS rather than hardcoded, so redirected folders are covered too.
        var roots = new List<string>();
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.Favorites));

        // SHGetKnownFolderPath also covers folders SpecialFolder doesn't expose at all (Downloads).
        Add(GetKnownFolder(KnownFolderDownloads));
        Add(GetKnownFolder(KnownFolderDocuments));
        Add(GetKnownFolder(KnownFolderDesktop));
        Add(GetKnownFolder(KnownFolderPictures));

        // OneDrive redirects Documents/Desktop/Pictures into its own account folders.
        Add(Environment.GetEnvironmentVariable("OneDrive"));
        Add(Environment.GetEnvironmentVariable("OneDriveConsumer"));
        Add(Environment.GetEnvironmentVariable("OneDriveCommercial"));

        // OneDrive account folders, read straight from the registry rather than trusting only the
        // environment variables above.
        try
        {
            // Enumerate SOFTWARE\Microsoft\OneDrive\Accounts\*\UserFolder in HKCU.
            using var root = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\OneDrive\Accounts");
            if (root is not null)
            {
                foreach (var name in root.GetSubKeyNames())
                {
                    using var acct = root.OpenSubKey(name);
                    Add(acct?.GetValue("UserFolder") as string);
                }
            }
        }
        catch (Exception ex)
        {
            logger?.Debug($"Could not read OneDrive account folders: {ex.Message}", "safety");
        }

        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.System));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86));

        return roots;

        void Add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            try
            {
                var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Paths of length 3 or less (for example "C:\") are dropped, so a folder resolving
                // to a drive root never denies every path on that drive.
                if (full.Length > 3 && !roots.Contains(full, StringComparer.OrdinalIgnoreCase))
                {
                    roots.Add(full);
                }
            }
            catch
            {
                // ignore unparseable entries
            }
        }
    }

    private static string? GetKnownFolder(Guid folderId)
    {
        IntPtr pathPtr = IntPtr.Zero;
        try
        {
            // KF_FLAG_DEFAULT (0): the folder's current, possibly redirected, location.
            const uint KF_FLAG_DEFAULT = 0u;
            var hresult = SHGetKnownFolderPath(folderId, KF_FLAG_DEFAULT, IntPtr.Zero, out pathPtr);
            // Any nonzero HRESULT yields null, and Add then skips it.
            return hresult == 0 ? Marshal.PtrToStringUni(pathPtr) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // The returned string is allocated with CoTaskMemAlloc and owned by the caller.
            if (pathPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pathPtr);
            }
        }
    }

    /// <summary>
    /// Returns whether <paramref name="candidate"/> may be touched.
    /// allowedRoots is an enumeration because some flows legitimately operate under more than one
    /// sanctioned root (e.g. %TEMP%/%LOCALAPPDATA%).
    /// </summary>
    public PathVerdict Check(string candidate, IEnumerable<string> allowedRoots)
    {
        string full;
        try
        {
            full = Path.GetFullPath(candidate);
        }
        catch (Exception ex)
        {
            return PathVerdict.Deny($"Path could not be resolved: {ex.Message}");
        }

        // Example: "C:\" has length 3; this rejects drive roots before allowed roots are checked.
        if (full.Length <= 3)
        {
            return PathVerdict.Deny("Refusing to act on a drive root.");
        }

        // With no allowed roots, Any is false, so every path is refused.
        if (!allowedRoots.Any(root => IsUnder(full, root)))
        {
            return PathVerdict.Deny("Path is outside the folders this tool is allowed to touch.");
        }

        foreach (var root in _deniedRoots)
        {
            // Both directions are checked: deleting "C:\Users\x" would contain Documents even
            // though it is not inside it.
            if (IsUnder(full, root) || IsUnder(root, full))
            {
                return PathVerdict.Deny($"Path is inside or contains a protected personal folder ({root}).");
            }
        }

        return PathVerdict.Ok;
    }

    public static bool IsUnder(string child, string parent)
    {
        if (string.IsNullOrWhiteSpace(child) || string.IsNullOrWhiteSpace(parent))
        {
            return false;
        }
        try
        {
            var childFull = Path.GetFullPath(child).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var parentFull = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator is appended so "C:\Temp2" is not treated as being under "C:\Temp".
            return childFull.Equals(parentFull, StringComparison.OrdinalIgnoreCase)
                || childFull.StartsWith(parentFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Unresolvable paths count as not under, which in Check makes the allowed-roots test
            // fail and so denies the path.
            return false;
        }
    }

    /// <summary>True when the entry is a reparse point (symlink/junction).</summary>
    public static bool IsReparsePoint(FileSystemInfo info)
    {
        try
        {
            return info.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch
        {
            return true; // if we can't tell, assume it's a link and leave it alone
        }
    }
}
