namespace LanviVan.Core.Space;

/// <summary>The drives the space map offers to scan, and how they are named.</summary>
public static class SpaceTargets
{
    /// <summary>
    /// The drives that are ready and hold files of their own: fixed and removable ones. Network,
    /// optical and RAM drives are left out.
    /// </summary>
    /// <exception cref="IOException">Windows could not list the drives.</exception>
    /// <exception cref="UnauthorizedAccessException">Listing the drives was refused.</exception>
    public static IReadOnlyList<SpaceDrive> Drives()
    {
        var drives = new List<SpaceDrive>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
            try
            {
                if (!drive.IsReady) continue;
                var root = drive.RootDirectory.FullName;
                // TotalFreeSpace rather than the user's share, so used space is the drive's own
                // figure and agrees with what the scan can and cannot see.
                drives.Add(new SpaceDrive(root, DriveLabel(root, drive.VolumeLabel, includeLetter: true),
                    drive.TotalSize, drive.TotalFreeSpace));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A drive that goes away or refuses while it is read is simply not offered.
            }
        }
        return drives;
    }

    /// <summary>The root of the drive Windows is on, such as <c>C:\</c>.</summary>
    public static string WindowsDrive()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var root = string.IsNullOrWhiteSpace(windows) ? null : Path.GetPathRoot(windows);
        if (string.IsNullOrEmpty(root)) return @"C:\";
        return Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// The name a drive is shown under: its own label, or "Local Disk" as Explorer says when it has
    /// none, followed by the letter when asked, as in "Windows (C:)".
    /// </summary>
    /// <param name="root">The drive's root, such as <c>C:\</c>.</param>
    /// <param name="formatted">The label the drive was formatted with; null or blank when it has none.</param>
    /// <param name="includeLetter">Whether to add the letter in brackets.</param>
    public static string DriveLabel(string root, string? formatted, bool includeLetter)
    {
        var name = string.IsNullOrWhiteSpace(formatted) ? "Local Disk" : formatted.Trim();
        var letter = (root ?? "").TrimEnd('\\');
        return includeLetter && letter.Length > 0 ? $"{name} ({letter})" : name;
    }
}
