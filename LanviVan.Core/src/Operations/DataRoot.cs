using System.Text;

namespace LanviVan.Core.Logging;

/// <summary>
/// What kind of drive a folder is on, and its file system. Plain values only, so the tests can
/// build one by hand.
/// </summary>
/// <param name="Kind">A <see cref="DriveType"/> name, or "Unknown" when it could not be read.</param>
/// <param name="FileSystem">The file system name, or null when it could not be read.</param>
public sealed record DriveDescription(string Kind, string? FileSystem)
{
    /// <summary>A drive that could not be described.</summary>
    public static DriveDescription Unknown { get; } = new("Unknown", null);

    /// <summary>Words for the drive, for the notices Brightfix shows. Never a drive letter.</summary>
    public string Words => Describe();

    private string Describe()
    {
        string kind = Kind switch
        {
            "Removable" => "a removable drive",
            "Fixed" => "a fixed drive",
            "Network" => "a network drive",
            "CDRom" => "a CD or DVD",
            "Ram" => "a RAM drive",
            _ => "a drive of unknown type"
        };
        return FileSystem is null ? kind : $"{kind} ({FileSystem})";
    }

    public override string ToString() =>
        FileSystem is null ? Kind : $"{Kind}, {FileSystem}";
}

/// <summary>
/// Where Brightfix's records go, and what the drive behind them allows.
/// </summary>
public sealed record DataRootInfo
{
    /// <summary>Where the data is kept.</summary>
    public required DataRootMode Mode { get; init; }

    /// <summary>The data root.</summary>
    public required string Root { get; init; }

    /// <summary>This PC's own records folder. Equals <see cref="Root"/> when records stay on the PC.</summary>
    public required string MachineRoot { get; init; }

    /// <summary>Where the running program sits. Never ends in a slash.</summary>
    public required string ExeFolder { get; init; }

    /// <summary>
    /// The portable data folder. Null outside portable mode.
    /// </summary>
    public string? PortableFolder { get; init; }

    /// <summary>
    /// This PC's name for its own folder inside <c>PCs/</c>, or null outside portable mode.
    /// </summary>
    public string? PcFolderName { get; init; }

    /// <summary>What the drive itself is.</summary>
    public DriveDescription Drive { get; init; } = DriveDescription.Unknown;

    /// <summary>
    /// Whether the file system behind <see cref="Root"/> keeps permissions at all. FAT32 and
    /// exFAT do not, and on those nothing here stops another machine rewriting the file.
    /// </summary>
    public bool SupportsPermissions { get; init; } = true;

    /// <summary>Short words for the UI, or null when there is nothing worth saying.</summary>
    public string? Notice { get; init; }

    /// <summary>The same, with the names a log file keeps.</summary>
    public string? NoticeDetail { get; init; }

    /// <summary>True when a marker file was found, even if the records fell back to the PC.</summary>
    public bool IsPortable => Mode != DataRootMode.Installed;

    /// <summary>False when a portable copy fell back to the PC because the drive could not be used.</summary>
    public bool KeepsDataOnPortableDrive => Mode == DataRootMode.Portable;
}

/// <summary>
/// Decides where Brightfix keeps its records.
/// </summary>
public static class DataRootResolver
{
    /// <summary>The file whose name turns a folder into Brightfix's data folder.</summary>
    public const string MarkerFileName = "brightfix.portable";

    /// <summary>The data folder used when the file does not name another one.</summary>
    public const string DefaultFolderName = "BrightfixData";

    /// <summary>The folder that holds one records folder per PC.</summary>
    public const string PcsFolderName = "PCs";

    /// <summary>The one key the file needs.</summary>
    public const string MarkerKey = "DataFolder";

    /// <summary>How much of the file is read. The file is plain text; anything larger is wrong.</summary>
    public const int MaxMarkerChars = 4096;

    /// <summary>
    /// Picks where records go. A pure function of what was read, so nothing here reads the
    /// registry or the drive.
    /// </summary>
    public static DataRootInfo Decide(DataRootInputs inputs)
    {
        // Normalised once, so every mode reports the same ExeFolder, with no trailing separator.
        string exe = Path.TrimEndingDirectorySeparator(Path.GetFullPath(inputs.ExeFolder));

        if (!inputs.MarkerExists)
        {
            return new DataRootInfo
            {
                Mode = DataRootMode.Installed,
                Root = inputs.InstalledRoot,
                MachineRoot = inputs.InstalledRoot,
                ExeFolder = exe,
                Drive = inputs.Drive
            };
        }

        // An unreadable or empty marker gives null, which selects the default folder rather than a
        // fallback.
        string? relative = ReadMarker(inputs.MarkerText);
        string? data = ResolvePortableFolder(exe, relative, out string? problem);

        if (data is null)
        {
            // The detail keeps the raw marker value and the reason for the log; the notice stays
            // free of paths.
            return Fallback(inputs, exe,
                "The brightfix.portable file names a data folder Brightfix cannot use, " +
                "so this time its records are kept on this PC.",
                $"{MarkerKey}={relative}: {problem}");
        }

        // A drive can be portable and still not be writable: write-protected, or full. Saving is
        // then moved back onto the PC rather than failing every run.
        if (!inputs.CanWrite(data))
        {
            return Fallback(inputs, exe,
                "Brightfix could not save to the drive it runs from. The drive may be write-protected or full, " +
                "so this time its records are kept on this PC.",
                $"Could not create a file in {data}");
        }

        // Each PC gets its own folder under PCs, so records of different machines on one drive
        // never mix.
        string pc = PcFolderName(inputs.ComputerName, inputs.MachineGuid);
        // An unknown file system counts as lacking permissions, so the notice is shown rather than
        // missed.
        bool secure = FileSystemSupportsPermissions(inputs.Drive.FileSystem);

        return new DataRootInfo
        {
            Mode = DataRootMode.Portable,
            Root = data,
            MachineRoot = Path.Combine(data, PcsFolderName, pc),
            ExeFolder = exe,
            PortableFolder = data,
            PcFolderName = pc,
            Drive = inputs.Drive,
            SupportsPermissions = secure,
            Notice = secure ? null : NoPermissionsNotice(inputs.Drive.FileSystem),
            NoticeDetail = secure
                ? null
                : $"The data folder is on {inputs.Drive}, which keeps no file permissions, so it cannot be locked to administrators."
        };
    }

    private static DataRootInfo Fallback(DataRootInputs inputs, string exe, string notice, string detail) =>
        new()
        {
            Mode = DataRootMode.PortableFallback,
            Root = inputs.InstalledRoot,
            MachineRoot = inputs.InstalledRoot,
            ExeFolder = exe,
            Drive = inputs.Drive,
            Notice = notice,
            NoticeDetail = detail
        };

    /// <summary>
    /// The value of <c>DataFolder</c>, or null when the file does not name one. Lines starting with
    /// <c>#</c> or <c>;</c> are comments, one <c>DataFolder=</c>, optionally in double quotes, and the
    /// rest ignored. A line with no <c>=</c> is the whole answer, on the assumption someone wrote the
    /// folder on a line of its own.
    /// </summary>
    public static string? ReadMarker(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the first 4096 characters are read, so an oversized file cannot make parsing slow.
        if (text.Length > MaxMarkerChars) text = text[..MaxMarkerChars];

        foreach (string raw in text.Split('\n'))
        {
            // Trimmed again after removing a byte order mark, which can sit before spaces or a CR
            // from a CRLF file.
            string line = raw.Trim().TrimStart('\uFEFF').Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;

            int eq = line.IndexOf('=');
            // The first meaningful line without = wins, even if a DataFolder line comes later.
            if (eq < 0) return Unquote(line);

            if (line[..eq].Trim().Equals(MarkerKey, StringComparison.OrdinalIgnoreCase))
                return Unquote(line[(eq + 1)..]);
        }
        return null;
    }

    private static string? Unquote(string value)
    {
        string v = value.Trim();
        // Only a matching pair of quotes is removed; a lone quote stays and the path check then
        // refuses it.
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"') v = v[1..^1].Trim();
        return v.Length == 0 ? null : v;
    }

    /// <summary>
    /// Resolves the marker's relative path to an absolute data folder, or reports why it cannot.
    /// Null picks <c>BrightfixData</c> next to the program.
    ///
    /// Relative only and on the same drive as the program, so a typo cannot aim Brightfix at the
    /// other drive, at someone's other folders, at a network path, or at the top of a drive.
    /// </summary>
    public static string? ResolvePortableFolder(string exeFolder, string? relative, out string? problem)
    {
        problem = null;
        string exe = Path.TrimEndingDirectorySeparator(Path.GetFullPath(exeFolder));

        if (string.IsNullOrWhiteSpace(relative))
            return Path.Combine(exe, DefaultFolderName);

        string text = relative.Trim();

        // Any colon is refused, which also blocks drive-relative forms like D:data and alternate
        // data streams.
        if (Path.IsPathRooted(text) || text.Contains(':') || text.StartsWith(@"\\", StringComparison.Ordinal))
        {
            problem = "it must be a folder relative to Brightfix's own folder, not a full path";
            return null;
        }
        if (text.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || text.IndexOfAny(@"*?""<>|".ToCharArray()) >= 0)
        {
            problem = "it has characters a folder name cannot have";
            return null;
        }

        string full;
        // Parent segments such as .. are collapsed here, so the same-drive and top-of-drive checks
        // below see the real target.
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(exe, text))); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            problem = "it is not a valid folder path";
            return null;
        }

        string? driveExe = Path.GetPathRoot(exe);
        string? driveData = Path.GetPathRoot(full);
        if (driveExe is null || driveData is null ||
            !string.Equals(driveExe, driveData, StringComparison.OrdinalIgnoreCase))
        {
            problem = "it is not on the same drive as Brightfix";
            return null;
        }
        // For example with the program in E:\Tools, ..\.. resolves to E:\ and is refused.
        if (string.Equals(full, Path.TrimEndingDirectorySeparator(driveExe), StringComparison.OrdinalIgnoreCase))
        {
            problem = "it is the top of the drive";
            return null;
        }
        if (string.Equals(full, exe, StringComparison.OrdinalIgnoreCase))
        {
            problem = "it is Brightfix's own folder";
            return null;
        }
        // For example with the program in E:\Tools\Brightfix, the value .. gives E:\Tools, which
        // contains the program, and is refused. The separator keeps E:\Tool from matching
        // E:\Tools.
        if (exe.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            problem = "Brightfix's own folder is inside it";
            return null;
        }

        return full;
    }

    /// <summary>
    /// One folder name per PC, stable for that PC, and short enough to read: the cleaned PC name,
    /// a dash, and the first four bytes of the SHA-256 of the machine id as eight hex digits. That
    /// makes collisions between PCs unlikely, and the name still tells an administrator which PC it is.
    /// </summary>
    public static string PcFolderName(string? computerName, string? machineGuid) =>
        SafeName(computerName) + "-" + ShortMachineId(machineGuid, computerName);

    /// <summary>A Windows computer name, reduced to characters a folder name may use.</summary>
    internal static string SafeName(string? computerName)
    {
        string name = (computerName?.Trim() ?? string.Empty);
        var clean = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            // Each character becomes exactly one output character, so at most 40 are kept, then
            // leading and trailing underscores and dashes are trimmed.
            clean.Append(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            if (clean.Length == 40) break;
        }
        string cleaned = clean.ToString().Trim('_', '-');
        // An empty or fully stripped name becomes PC, so the folder name is never just a dash and
        // digits.
        return cleaned.Length == 0 ? "PC" : cleaned;
    }

    /// <summary>Eight hex digits from the machine id, which distinguishes PCs whose names agree.</summary>
    public static string ShortMachineId(string? machineGuid, string? computerName)
    {
        // Braces are stripped and case folded on the id, and the name is upper-cased, so spelling
        // differences of one PC's values give the same hash.
        string basis = string.IsNullOrWhiteSpace(machineGuid)
            ? "name:" + (computerName ?? string.Empty).Trim().ToUpperInvariant()
            : "guid:" + machineGuid.Trim().Trim('{', '}').ToLowerInvariant();

        byte[] hash = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("Brightfix machine id\n" + basis));
        // Four bytes give eight lowercase hex digits, for example a hash beginning 3F A0 01 7C
        // gives 3fa0017c.
        return Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }

    /// <summary>
    /// FAT32 and exFAT do not support file permissions, so on those a file can be written back over
    /// the top whatever the ACL says. NTFS and ReFS do.
    /// </summary>
    public static bool FileSystemSupportsPermissions(string? fileSystem) =>
        fileSystem is not null &&
        (fileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase) ||
         fileSystem.Equals("ReFS", StringComparison.OrdinalIgnoreCase));

    internal static string NoPermissionsNotice(string? fileSystem) =>
        (fileSystem is null
            ? "This drive cannot limit who changes files."
            : $"This drive uses {fileSystem}, which cannot limit who changes files.") +
        " Brightfix still works, but anyone who uses the drive could change its records." +
        " A drive formatted as NTFS is safer.";
}
