namespace LanviVan.Core.Safety;

/// <summary>
/// Startup items the program never switches off (safety rule 6): the parts of Windows Security that
/// start with Windows. Matched by file name in the folder Windows installs them in, so a copy of
/// the name somewhere else is not protected.
/// </summary>
public static class ProtectedStartupItems
{
    /// <summary>File name, the end of the folder it must sit in, and what it keeps working.</summary>
    private static readonly (string File, string Folder, string Description)[] Items =
    [
        ("SecurityHealthSystray.exe", @"\System32", "Windows Security"),
        ("SecurityHealthService.exe", @"\System32", "Windows Security"),
        ("SecurityHealthHost.exe", @"\System32", "Windows Security"),
        ("MSASCuiL.exe", @"\Windows Defender", "Windows Security"),
        ("MsMpEng.exe", @"\Windows Defender", "Microsoft Defender Antivirus"),
        ("NisSrv.exe", @"\Windows Defender", "Microsoft Defender Antivirus"),
    ];

    /// <summary>What the item keeps working, e.g. "Windows Security", or null when it is not protected.</summary>
    public static string? Describe(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        var path = imagePath.Trim().Trim('"');
        // Split by hand on both separators, so the answer is the same on every platform.
        var slash = path.LastIndexOfAny(['\\', '/']);
        if (slash <= 0) return null;
        var folder = path[..slash];
        var file = path[(slash + 1)..];
        foreach (var item in Items)
        {
            if (!file.Equals(item.File, StringComparison.OrdinalIgnoreCase)) continue;
            // Defender's platform folder carries a version below it, so "Windows Defender" may
            // appear anywhere in the folder, while the System32 files must sit directly in it.
            var inPlace = item.Folder == @"\System32"
                ? folder.EndsWith(@"\System32", StringComparison.OrdinalIgnoreCase)
                  || folder.EndsWith(@"\SysWOW64", StringComparison.OrdinalIgnoreCase)
                : folder.Contains(item.Folder, StringComparison.OrdinalIgnoreCase);
            if (inPlace) return item.Description;
        }
        return null;
    }

    /// <summary>The item is one the program never switches off.</summary>
    public static bool IsProtected(string? imagePath) => Describe(imagePath) is not null;
}
