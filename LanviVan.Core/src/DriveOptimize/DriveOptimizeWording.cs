namespace LanviVan.Core.DriveOptimize;

/// <summary>
/// The words the drive optimiser shows for a drive and for the changes it offers on it.
/// </summary>
public static class DriveOptimizeWording
{
    /// <summary>What kind of drive it is, in the words a person uses.</summary>
    public static string KindName(DriveKind kind) => kind switch
    {
        DriveKind.Hdd => "Hard drive",
        DriveKind.Ssd => "SSD",
        _ => "Could not tell the kind of drive",
    };

    /// <summary>The change that defragments a hard drive.</summary>
    public static string DefragText(string drive) =>
        $"Defragment hard drive {drive}. This can take an hour or more, and the computer can be used meanwhile. It cannot be undone.";

    /// <summary>The second question before a defrag, because it runs long and may thin out restore points.</summary>
    public static string DefragConfirmation(string drive) =>
        $"Defragment drive {drive}. It can take hours, and Windows may remove older restore points to make room.";

    /// <summary>
    /// The change that retrims an SSD. While TRIM is off for the whole computer a retrim tells the
    /// drive nothing, so the wording says it only helps once TRIM is back on.
    /// </summary>
    public static string RetrimText(string drive, bool trimOff) => trimOff
        ? $"Retrim SSD {drive} once TRIM is back on, so the drive learns which space is free. Takes a minute or two."
        : $"Retrim SSD {drive}, so the drive learns which space is free. Takes a minute or two.";
}
