using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Platform;

/// <summary>
/// Decides which browser caches are worth clearing now. A cache is what makes pages load fast,
/// so it is only ticked when the drive is short of room or a profile's cache has grown past its cap.
/// </summary>
public static class CachePolicy
{
    /// <summary>The free and total space of the drive a folder is on.</summary>
    public static DriveSpace Measure(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrEmpty(root))
        {
            throw new ArgumentException("The folder has no drive.", nameof(path));
        }
        var drive = new DriveInfo(root);
        return new DriveSpace(drive.AvailableFreeSpace, drive.TotalSize);
    }

    /// <summary>
    /// Unticks the caches that are not worth clearing now, adding <paramref name="note"/> to their
    /// description, and returns how many were unticked.
    /// </summary>
    /// <param name="changes">The scanner's changes; unticked ones are replaced in place.</param>
    /// <param name="profileOf">The profile a change belongs to; null weighs the change on its own.</param>
    /// <param name="profileCacheCap">Bytes above which one profile's caches are cleared even with room to spare.</param>
    /// <param name="driveOf">Measures the drive a folder is on.</param>
    /// <param name="note">Why an unticked cache is left for now.</param>
    public static int Apply(List<PlannedChange> changes, Func<PlannedChange, string?> profileOf, long profileCacheCap,
        Func<string, DriveSpace> driveOf, string note)
    {
        ArgumentNullException.ThrowIfNull(changes);

        // All of a profile's cache folders are weighed together, since the cap is per profile.
        var keys = changes.Select(c => profileOf(c) ?? c.Target).ToList();
        var profileBytes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < changes.Count; i++)
        {
            profileBytes[keys[i]] = profileBytes.GetValueOrDefault(keys[i]) + changes[i].BytesReclaimed;
        }

        var roomByRoot = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var dropped = 0;
        for (var i = 0; i < changes.Count; i++)
        {
            var change = changes[i];
            if (profileBytes[keys[i]] > profileCacheCap || !HasRoom(change.Target, driveOf, roomByRoot))
            {
                continue;
            }

            changes[i] = new PlannedChange
            {
                Kind = change.Kind,
                Description = change.Description + ". " + note,
                Target = change.Target,
                Group = change.Group,
                Subject = change.Subject,
                BytesReclaimed = change.BytesReclaimed,
                IsReversible = change.IsReversible,
                Risk = change.Risk,
                Suggested = false,
                SecondConfirmation = change.SecondConfirmation,
                Selected = false,
                State = change.State,
            };
            dropped++;
        }
        return dropped;
    }

    /// <summary>
    /// Whether the drive a folder is on has room to spare (<see cref="FreeSpaceLevel.Fine"/>). A
    /// drive that cannot be measured is not taken to have room, so its caches stay ticked.
    /// </summary>
    private static bool HasRoom(string target, Func<string, DriveSpace> driveOf, Dictionary<string, bool> roomByRoot)
    {
        string root;
        try
        {
            root = Path.GetPathRoot(Path.GetFullPath(target)) ?? string.Empty;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        if (roomByRoot.TryGetValue(root, out var known))
        {
            return known;
        }

        bool room;
        try
        {
            var space = driveOf(target);
            room = DiskSpace.Classify(space.FreeBytes, space.TotalBytes, DiskSpace.IsSystemDrive(root)) == FreeSpaceLevel.Fine;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            room = false;
        }
        roomByRoot[root] = room;
        return room;
    }
}
