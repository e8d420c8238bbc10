using System.IO;
using System.Runtime.Versioning;
#pragma warning disable CA1416 // the class is Windows-only
namespace LanviVan.Core.Logging;

/// <summary>
/// <para>Decides where LanviVan keeps its data this run — once, when the class is first
/// used (see <see cref="LogPaths.Current"/>) — by gathering what the machine looks like
/// and handing it to <see cref="DataRootResolver"/>.</para>
/// <para>Without a <c>brightfix.portable</c> file beside the exe only the drive is looked
/// at; with one, its text, this machine's name and GUID and a write check are passed on
/// as well.</para>
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DataRootProbe
{
    /// <summary>
    /// The shared folder every user of this PC sees, for example C:\ProgramData\LanviVan on a
    /// default Windows install.
    /// </summary>
    public static string InstalledRoot
        => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "LanviVan");

    public static DataRootInfo Detect()
    {
        var installed = InstalledRoot;
        var exeFolder = ExeFolder();

        // ExeFolder returns null only when no usable path comes back or the path calls throw.
        if (exeFolder is null)
            // No folder to carry data from — the installed build is the only sensible
            // answer.
            return new DataRootInfo
            {
                Mode       = DataRootMode.Installed,
                Root       = installed,
                MachineRoot = installed,
                ExeFolder  = AppContext.BaseDirectory,
            };

        var markerPath = Path.Combine(exeFolder, "brightfix.portable");
        // Without a marker, the marker text, machine identity and write check are never gathered,
        // so a normal run touches nothing beyond the drive.
        if (!File.Exists(markerPath))
            return DataRootResolver.Decide(new DataRootInputs
            {
                ExeFolder     = exeFolder,
                InstalledRoot = installed,
                MarkerExists  = false,
                Drive         = DescribeDrive(exeFolder),
            });

        // CanWrite is passed as a delegate, so the resolver decides whether to run the write check
        // and on which folder.
        return DataRootResolver.Decide(new DataRootInputs
        {
            ExeFolder     = exeFolder,
            InstalledRoot = installed,
            MarkerExists  = true,
            MarkerText    = ReadMarkerText(markerPath),
            Drive         = DescribeDrive(exeFolder),
            ComputerName  = Environment.MachineName,
            MachineGuid   = ReadMachineGuid(),
            CanWrite      = CanWrite,
        });
    }

    /// <summary>The folder the exe is in (the base directory when the process path is
    /// unknown), or null when it cannot be worked out.</summary>
    private static string? ExeFolder()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            // A blank process path falls back to the base directory rather than giving up.
            var folder = string.IsNullOrWhiteSpace(processPath)
                ? AppContext.BaseDirectory
                : Path.GetDirectoryName(processPath);
            // Returning a full path means a relative base directory cannot leave the later marker
            // and drive checks depending on the current directory.
            return string.IsNullOrWhiteSpace(folder) ? null : Path.GetFullPath(folder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                        or PathTooLongException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first 4096 characters of the marker, or null when it cannot be read.
    /// </summary>
    private static string? ReadMarkerText(string path)
    {
        try
        {
            // A byte order mark, when present, picks the encoding, so a marker saved as UTF-16
            // still reads as text.
            using var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
            var buffer = new char[4096];
            // ReadBlock keeps reading until the buffer is full or the file ends, so a large marker
            // is cut at 4096 characters and never read whole.
            var read = reader.ReadBlock(buffer, 0, buffer.Length);
            return new string(buffer, 0, read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Name the drive for the report: its <c>DriveInfo</c> type and format. A UNC path is
    /// <c>Network</c>; a path that will not parse, or a drive that cannot be inspected, is
    /// <c>Unknown</c>.
    /// </summary>
    internal static DriveDescription DescribeDrive(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(folder);
            // A relative or empty path has no root to describe.
            if (string.IsNullOrEmpty(root))
                return DriveDescription.Unknown;

            // UNC: there is no DriveInfo to ask.
            if (root.StartsWith("\\\\", StringComparison.Ordinal))
                return new DriveDescription("Network", null);

            var info = new DriveInfo(root);
            string? format = null;
            // A drive that is not ready, such as an empty card reader, still reports its type and
            // only loses the format.
            try { if (info.IsReady) format = info.DriveFormat; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

            // Blank formats become null, so callers see one "no format" value.
            return new DriveDescription(info.DriveType.ToString(),
                                        string.IsNullOrWhiteSpace(format) ? null : format);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return DriveDescription.Unknown;
        }
    }

    /// <summary>
    /// This PC's identity: HKLM\SOFTWARE\Microsoft\Cryptography MachineGuid, or null when
    /// it cannot be read.
    /// </summary>
    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is asked for explicitly, so a 32-bit process still reads the real
            // value instead of a redirected one.
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a value that is not a string gives null rather than throwing.
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Create a file in the nearest existing folder at or above this one, then remove it.
    /// <c>DeleteOnClose</c> makes the removal part of closing the file.
    /// </summary>
    private static bool CanWrite(string folder)
    {
        try
        {
            var walk = folder;
            // Climbs to the nearest existing parent, so a data folder not yet created is judged by
            // where it would be made; running out of parents means false.
            while (!Directory.Exists(walk))
            {
                walk = Path.GetDirectoryName(walk);
                if (string.IsNullOrEmpty(walk)) return false;
            }

            // A fresh GUID in the name keeps two runs from colliding, and CreateNew refuses to
            // overwrite an existing file.
            var probe = Path.Combine(walk, $".brightfix-write-check-{Guid.NewGuid():N}.tmp");
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                                              FileShare.None, 1, FileOptions.DeleteOnClose);
            // Disposing the stream closes the file and, through DeleteOnClose, removes it.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or System.Security.SecurityException
                                        or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
