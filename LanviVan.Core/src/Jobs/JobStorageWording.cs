using LanviVan.Core.Logging;

namespace LanviVan.Core.Jobs;

/// <summary>What the job list says about where jobs are kept, when that is worth saying.</summary>
public static class JobStorageWording
{
    /// <summary>
    /// A note for a portable copy, or null on an installed one, where jobs sit in the program's own
    /// folder on this computer and there is nothing to add.
    /// </summary>
    /// <remarks>
    /// Each job file is locked with this computer's own key, so a job saved on one computer cannot
    /// be opened on another even when the files travel on the same drive. That is worth saying
    /// before someone relies on carrying jobs around.
    /// </remarks>
    public static string? PortableNote(DataRootInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (!info.IsPortable)
        {
            return null;
        }

        if (!info.KeepsDataOnPortableDrive)
        {
            return "Jobs are kept on this computer for now, because the portable drive could not be used. "
                + "They can only be opened on this computer.";
        }

        var note = "Jobs are kept on the portable drive, each locked to the computer it was saved on, "
            + "so a job can only be opened on the computer where it was made.";
        return info.SupportsPermissions
            ? note
            : note + $" The drive is {info.Drive.Words}, which cannot limit who reads its folders.";
    }
}
