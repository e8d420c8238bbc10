namespace LanviVan.Core.Background;

/// <summary>One program Windows lists as installed: its name, and where it is, if the listing says.</summary>
public sealed record InstalledEntry(string? DisplayName, string? InstallLocation, string? DisplayIcon);

/// <summary>
/// Which install folder belongs to one winget row, so the installed list can still show what it
/// could not label. No loose name match is guessed at: a folder fetched from a wrong entry would be a wrong account.
/// An exact display name is needed or, when winget shortened its name with an ellipsis, a display name that starts
/// with what is left (case-insensitive). Drive roots and shared folders are never usable, because they hold far more
/// than one program.
/// </summary>
public static class AppFolderRules
{
    /// <summary>
    /// The folder for one winget row, or null when no installed entry stands out. The match must be unique and the folder
    /// usable (see the class summary); anything weaker stays unlabelled by design.
    /// </summary>
    public static string? FolderFor(IEnumerable<InstalledEntry> entries, string? wingetName,
        IReadOnlyCollection<string> sharedFolders)
    {
        // Without a winget name there is nothing to match against, so the row stays unlabelled.
        if (string.IsNullOrWhiteSpace(wingetName))
        {
            return null;
        }

        string name = wingetName.Trim();
        // Only a trailing ellipsis switches to prefix matching; every other name must match
        // exactly.
        bool truncated = name.EndsWith('…');
        if (truncated)
        {
            // winget shortens a long name with an ellipsis: the prefix is all that can still be matched.
            name = name.TrimEnd('…').TrimEnd();
        }

        // A name that was only an ellipsis would, as a prefix, match every entry, so it is
        // rejected here.
        if (name.Length == 0)
        {
            return null;
        }

        // Folders are deduplicated, not entries: several entries that point at the same folder
        // still count as one unique match.
        List<string?> matches = entries
            .Where(e => !string.IsNullOrWhiteSpace(e.DisplayName))
            .Where(e => truncated
                ? e.DisplayName!.Trim().StartsWith(name, StringComparison.OrdinalIgnoreCase)
                : e.DisplayName!.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(FolderOf)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Zero matches, more than one folder, or a single entry with no folder all give null.
        if (matches.Count != 1 || matches[0] is not { } folder)
        {
            return null;
        }

        return IsUsableFolder(folder, sharedFolders) ? folder : null;
    }

    /// <summary>The install folder an entry points at: its install location, else the folder of its displayed program.</summary>
    public static string? FolderOf(InstalledEntry entry)
    {
        string? location = Clean(entry.InstallLocation);
        if (location is not null)
        {
            return location;
        }

        // No install location (common for per-user and Microsoft Store entries): the displayed icon is the program.
        string? icon = entry.DisplayIcon?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(icon))
        {
            return null;
        }

        // An icon is often written as "path,index", for example "C:\App\app.exe,0"; the index is
        // removed only when the part after the comma is a number.
        int comma = icon.LastIndexOf(',');
        if (comma > 0 && int.TryParse(icon[(comma + 1)..].Trim(), out _))
        {
            icon = icon[..comma].Trim().Trim('"');
        }

        // Only an .exe icon counts as the program itself; an .ico or a .dll icon does not point at
        // an install folder.
        return icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? Clean(Path.GetDirectoryName(icon))
            : null;
    }

    /// <summary>
    /// Whether a folder may be used for the match: a fully qualified path that is neither a drive root nor any shared
    /// folder.
    /// </summary>
    public static bool IsUsableFolder(string? folder, IReadOnlyCollection<string> sharedFolders)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        string full;
        try
        {
            // A relative path would resolve against the current directory, which says nothing
            // about the program.
            if (!Path.IsPathFullyQualified(folder))
            {
                return false;
            }

            // GetFullPath and the path checks can throw on malformed input; any of those errors
            // means the folder is not usable rather than the run failing.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        string? root = Path.GetPathRoot(full);
        // Example: "C:\" trims to "C:", the same as its own root, so a drive root is rejected.
        if (root is not null && Path.TrimEndingDirectorySeparator(root).Equals(full, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only an exact match against a shared folder is refused; a subfolder inside one stays
        // usable.
        return !sharedFolders.Any(s => !string.IsNullOrWhiteSpace(s) && Path.TrimEndingDirectorySeparator(s)
            .Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether a running program's image lives inside a folder, compared as directory paths.</summary>
    public static bool IsInside(string? imagePath, string folder)
    {
        // Adding the separator stops "C:\App" from matching the image "C:\Apple\x.exe".
        return !string.IsNullOrWhiteSpace(imagePath) && imagePath!.StartsWith(
            Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    private static string? Clean(string? path)
    {
        string? t = path?.Trim().Trim('"').Trim();
        if (string.IsNullOrWhiteSpace(t))
        {
            return null;
        }

        // Paths of three characters or fewer, such as "C:\", keep their trailing slash, so a drive
        // root is not cut down to "C:".
        return t.Length <= 3 ? t : t.TrimEnd('\\', '/');
    }
}
