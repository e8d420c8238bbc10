using System.IO;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Logging;

/// <summary>
/// <para>Named locations for the app's data.</para>
/// <para>Records of this PC live under <see cref="MachineRoot"/>; shared folders and
/// <see cref="Updates"/> live under <see cref="Root"/>.</para>
/// </summary>
public static class LogPaths
{
    /// <summary>
    /// ExecutionAndPublication runs Detect exactly once, even under concurrent first use, so every
    /// path in this class agrees for the whole process.
    /// </summary>
    private static readonly System.Lazy<Logging.DataRootInfo> Detected
        = new(Logging.DataRootProbe.Detect, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly object Gate = new();
    private static LanviVan.Core.Safety.DataFolderGuardResult? _guard;

    public static Logging.DataRootInfo Current => Detected.Value;

    /// <summary>
    /// Whether this run keeps its data in a portable location.
    /// </summary>
    public static bool IsPortable => Current.IsPortable;

    public static string Root => Current.Root;

    /// <summary>
    /// Where this PC's records live. Equal to <see cref="Root"/> on an ordinary install.
    /// </summary>
    public static string MachineRoot => Current.MachineRoot;

    public static string Logs => Path.Combine(MachineRoot, "Logs");

    public static string Backups => Path.Combine(MachineRoot, "Backups");

    public static string Undo => Path.Combine(MachineRoot, "Undo");

    public static string Reports => Path.Combine(MachineRoot, "Reports");

    public static string Updates => Path.Combine(Root, "Updates");

    /// <summary>Jobs, in the shared root.</summary>
    public static string Jobs => Shared("Jobs");

    /// <summary>The shop's files, in the shared root.</summary>
    public static string Shop => Shared("Shop");

    public static string Procedures => Shared("Procedures");

    /// <summary>A folder under the shared root.</summary>
    public static string Shared(string name) => Path.Combine(Root, name);

    /// <summary>A folder under this PC's root.</summary>
    public static string ForThisPc(string name) => Path.Combine(MachineRoot, name);

    /// <summary>
    /// The outcome of the data folder check; null until it has run.
    /// </summary>
    public static DataFolderGuardResult? GuardResult
    {
        // Reads go through the lock so they pair with whatever assigns the guard result under the
        // same gate.
        get { lock (Gate) return _guard; }
    }

    /// <summary>
    /// Makes the data folders. The first call also runs the data folder guard on the root, before
    /// anything is written into it, so the folders made after it inherit its locked-down rules.
    /// Later calls only re-make folders that went missing. Never throws: a folder that cannot be
    /// made shows up when its file is opened, and the guard's own result says what it could not do.
    /// </summary>
    public static void EnsureCreated()
    {
        lock (Gate)
        {
            var info = Current;
            try
            {
                _guard ??= DataFolderGuard.Apply(info);
                foreach (var folder in FoldersToCreate(info))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Left for the file opens to report; they fall back to memory or say what failed.
            }
        }
    }

    internal static IReadOnlyList<string> FoldersToCreate(DataRootInfo info)
    {
        var folders = new List<string> { info.Root };
        // A case-insensitive comparison matches Windows path rules, so a differently cased path to
        // the same folder is not listed twice.
        if (!string.Equals(info.MachineRoot, info.Root, StringComparison.OrdinalIgnoreCase))
            folders.Add(info.MachineRoot);
        folders.Add(Path.Combine(info.MachineRoot, "Logs"));
        folders.Add(Path.Combine(info.MachineRoot, "Backups"));
        folders.Add(Path.Combine(info.MachineRoot, "Undo"));
        folders.Add(Path.Combine(info.MachineRoot, "Reports"));
        // A portable run gets no Updates folder.
        if (!info.IsPortable)
            folders.Add(Path.Combine(info.Root, "Updates"));
        return folders;
    }

    /// <summary>
    /// Names have one-second resolution, so two sessions started in the same second get the same
    /// file name.
    /// </summary>
    public static string NewSessionLogFile(DateTimeOffset startedLocal) =>
        Path.Combine(Logs, $"LanviVan-{startedLocal:yyyyMMdd-HHmmss}.log");

    public static string NewBackupFolder(DateTimeOffset startedLocal, string moduleId)
    {
        var safeId = Sanitize(moduleId);
        // For example 20240102-030405-disk_cleanup, with any character invalid in a file name
        // already turned into an underscore.
        var folder = Path.Combine(Backups, $"{startedLocal:yyyyMMdd-HHmmss}-{safeId}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character is swapped one for one, so the length never changes. A name that
        // is empty stays empty.
        return new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }
}
