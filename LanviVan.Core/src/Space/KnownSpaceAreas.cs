using LanviVan.Core.Platform;

namespace LanviVan.Core.Space;

/// The drive and Windows folders the well known areas are measured under.
/// VolumeRoot is the drive the scan is of, with a trailing separator; WindowsFolder is the
/// Windows folder as reported by Windows; ProfilesFolder is the parent of the people folders,
/// for example C:\Users.
public sealed record KnownAreaPlaces(string VolumeRoot, string WindowsFolder, string ProfilesFolder)
{
    /// The places for a scan of this drive on this PC.
    public static KnownAreaPlaces ForThisPc(string scanRoot)
    {
        // Both folders come from Windows itself rather than a fixed drive letter, so a PC with
        // Windows on another drive still finds its areas.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The scan root is made absolute first, so a relative path still gives its drive; for
        // example "Data" under C:\Work gives "C:\".
        var volume = Path.GetPathRoot(Path.GetFullPath(scanRoot)) ?? scanRoot;
        // The root always ends with one separator, so every name joined to it later looks like
        // "C:\hiberfil.sys".
        if (!volume.EndsWith('\\')) volume += '\\';

        // The people folders are taken as the parent of this account's profile, for example
        // C:\Users\Name gives C:\Users; when that has no parent, Users under the root of the
        // Windows drive stands instead.
        return new KnownAreaPlaces(volume, windows, Path.GetDirectoryName(profile) ?? Path.Combine(Path.GetPathRoot(windows) ?? "C:\\", "Users"));
    }
}

/// One piece of reserved disk space, with everything the report page needs to say about it.
public sealed class KnownArea
{
    /// What it is.
    public required KnownAreaKind Kind { get; init; }

    /// Everyday title for the list row.
    public required string Title { get; init; }

    /// One plain sentence for the detail row.
    public required string Explanation { get; init; }

    /// The technical form of the same thing.
    public required string TechnicianNote { get; init; }

    /// Bytes the area occupies on the disk.
    public long Allocated { get; init; }

    /// The size of the area's files as they report it.
    public long Logical { get; init; }

    /// The folders under it, or the file itself.
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();

    /// The folders it was found as, so the page can lift them out of the tree as well.
    public IReadOnlyList<SpaceNode> Nodes { get; init; } = Array.Empty<SpaceNode>();

    /// Tool whose step does the clearing, or null when the page only explains.
    public string? ToolId { get; init; }

    /// The label on that control.
    public string? ToolText { get; init; }

    /// A Windows settings page this area is changed in.
    public string? SettingsLink { get; init; }

    /// The label of the settings link.
    public string? SettingsText { get; init; }

    /// Size came from Windows rather than from counting folders.
    public bool SizeFromWindows { get; init; }

    /// Windows would not give a size and nothing could be counted.
    public bool CouldNotRead { get; init; }
}

/// Finds the well known areas: restore points, hiberfil.sys, the page file,
/// SoftwareDistribution, WinSxS, $Recycle.Bin, Windows.old, Temp and browser caches.
public static class KnownSpaceAreas
{
    /// The settings page deciding restore point space is reachable from here.
    public const string SystemAboutPage = "ms-settings:about";

    /// The files at the root that belong to Windows itself.
    public static IReadOnlyList<string> WatchFiles(KnownAreaPlaces places)
        => new[]
        {
            Path.Combine(places.VolumeRoot, "hiberfil.sys"),
            Path.Combine(places.VolumeRoot, "pagefile.sys"),
            Path.Combine(places.VolumeRoot, "swapfile.sys"),
        };

    /// The areas found in the scan, biggest first, then by kind.
    /// restorePointBytes is the restore points figure from Windows, in bytes.
    public static IReadOnlyList<KnownArea> Find(SpaceScan scan, KnownAreaPlaces places, long? restorePointBytes = null)
    {
        var found = new List<KnownArea>();
        var vol = places.VolumeRoot;
        var win = places.WindowsFolder;
        var profiles = places.ProfilesFolder;

        // Virtual memory and hibernation are all at the root of the drive.
        void Watch(KnownAreaKind kind, string name)
        {
            // Looked up by the same joined path as WatchFiles builds, so the two must stay alike;
            // a file the scan did not watch adds no area.
            if (!scan.WatchedFiles.TryGetValue(Path.Combine(vol, name), out var f)) return;
            found.Add(Make(kind, f.Allocated, f.Logical, new[] { f.Path }, Array.Empty<SpaceNode>()));
        }

        // Managed areas are every folder in the scan that matches one of the patterns.
        void Managed(KnownAreaKind kind, IEnumerable<string> patterns)
        {
            // Patterns may overlap or include wildcards; Distinct keeps a folder found by two
            // patterns from being counted twice.
            var nodes = patterns.SelectMany(scan.FindAll).Distinct().ToList();
            // No area is added when no folder matched, so the report never lists an empty area.
            if (nodes.Count == 0) return;

            found.Add(Make(kind,
                nodes.Sum(n => n.Allocated),
                nodes.Sum(n => n.Logical),
                nodes.Select(n => n.FullPath).ToList(),
                nodes,
                fromWindows: false,
                couldNotRead: nodes.All(n => n.CouldNotRead)));
        }

        Watch(KnownAreaKind.Hibernation, "hiberfil.sys");
        Watch(KnownAreaKind.PageFile,    "pagefile.sys");
        Watch(KnownAreaKind.SwapFile,    "swapfile.sys");

        Managed(KnownAreaKind.ComponentStore,  new[] { Path.Combine(win, "WinSxS") });
        Managed(KnownAreaKind.WindowsUpdate,   new[] { Path.Combine(win, "SoftwareDistribution") });

        // The restore points store. It cannot be walked, so Windows' own figure stands, shown as
        // from Windows everywhere rather than passed off as a folder count.
        var vss = scan.FindAll(Path.Combine(vol, "System Volume Information"));
        // Added when the folder was seen or Windows gave a figure above zero; a zero or missing
        // figure with no folder adds nothing.
        if (vss.Count > 0 || (restorePointBytes is > 0))
        {
            // A figure above zero from Windows wins over the folder count, which is usually
            // blocked; zero or null falls back to counting.
            var fromWindows = (restorePointBytes is > 0);

            // With no folder in the scan, the path is still named so the detail line has a place
            // to show.
            found.Add(Make(KnownAreaKind.RestorePoints,
                allocated: fromWindows ? restorePointBytes!.Value : vss.Sum(n => n.Allocated),
                logical:   fromWindows ? restorePointBytes!.Value : vss.Sum(n => n.Logical),
                paths:     vss.Count > 0 ? vss.Select(n => n.FullPath).ToList()
                                         : new List<string> { Path.Combine(vol, "System Volume Information") },
                nodes:     vss,
                fromWindows: fromWindows,
                couldNotRead: !fromWindows && vss.All(n => n.CouldNotRead)));
        }

        // The per drive folders at the top of the drive.
        Managed(KnownAreaKind.RecycleBin,
                new[] { Path.Combine(vol, "$Recycle.Bin") });
        Managed(KnownAreaKind.PreviousWindows, new[]
        {
            Path.Combine(vol, "Windows.old"),
            Path.Combine(vol, "$Windows.~BT"),
            Path.Combine(vol, "$Windows.~WS"),
        });
        // The star stands for every account under the people folders, so each account's Temp is
        // gathered into one area.
        Managed(KnownAreaKind.TempFiles, new[]
        {
            Path.Combine(win, "Temp"),
            Path.Combine(new[] { profiles, "*", "AppData", "Local", "Temp" }),
        });

        // The cache folders of each browser profile under every account's AppData\Local.
        var local = Path.Combine(profiles, "*", "AppData", "Local");
        // The star between User Data and Cache matches each browser profile, such as Default or
        // Profile 1, and all are summed into one area.
        Managed(KnownAreaKind.BrowserCaches, new[]
        {
            Path.Combine(new[] { local, "Google", "Chrome", "User Data", "*", "Cache" }),
            Path.Combine(new[] { local, "Google", "Chrome", "User Data", "*", "Code Cache" }),
            Path.Combine(new[] { local, "Microsoft", "Edge", "User Data", "*", "Cache" }),
            Path.Combine(new[] { local, "Microsoft", "Edge", "User Data", "*", "Code Cache" }),
            Path.Combine(new[] { local, "BraveSoftware", "Brave-Browser", "User Data", "*", "Cache" }),
            Path.Combine(new[] { local, "BraveSoftware", "Brave-Browser", "User Data", "*", "Code Cache" }),
            Path.Combine(new[] { local, "Mozilla", "Firefox", "Profiles", "*", "cache2" }),
        });

        // Ties in size are broken by kind, so areas of equal size keep the same order from one
        // scan to the next.
        return found
            .OrderByDescending(a => a.Allocated)
            .ThenBy(a => a.Kind)
            .ToList();
    }

    // ---------------------------------------------------------------- plain words

    private static KnownArea Make(
        KnownAreaKind kind, long allocated, long logical,
        IReadOnlyList<string> paths, IReadOnlyList<SpaceNode> nodes,
        bool fromWindows = false, bool couldNotRead = false)
    {
        // Every text for an area comes from one place, so the list row and detail row always agree
        // for a kind.
        var (title, plain, technical, toolId, toolText) = Words(kind);

        // Only restore points get a settings link, as it is the only area with no tool of its own
        // to open.
        var isRestorePoints = kind == KnownAreaKind.RestorePoints;

        return new KnownArea
        {
            Kind = kind,
            Title = title,
            Explanation = plain,
            TechnicianNote = technical,
            Allocated = allocated,
            Logical = logical,
            Paths = paths,
            Nodes = nodes,
            ToolId = toolId,
            ToolText = toolText,
            SettingsLink = isRestorePoints ? SystemAboutPage : null,
            SettingsText = isRestorePoints ? "Open System settings" : null,
            SizeFromWindows = fromWindows,
            CouldNotRead = couldNotRead,
        };
    }

    /// <summary>
    /// Any kind not named here, browser caches included, gets the browser caches wording.
    /// </summary>
    private static (string Title, string Plain, string Technical, string? ToolId, string? ToolText) Words(KnownAreaKind kind)
        => kind switch
        {
            KnownAreaKind.Hibernation =>
                ("Hibernation file",
                 "Lets Windows hibernate and start up quickly. Windows decides its size and keeps it up to date. It is part of Windows, so Brightfix leaves it alone.",
                 "hiberfil.sys. powercfg /h /type reduced makes it smaller; powercfg /h off removes it but also turns off hibernation and Fast Startup.",
                 null, null),

            KnownAreaKind.PageFile =>
                ("Page file",
                 "Extra working room on the drive that Windows uses when the computer's memory is full. Windows sets its size itself, which is the best setting for almost everyone.",
                 "pagefile.sys. Set in System Properties, Advanced, Performance, Virtual memory. Leave it system managed unless there is a specific reason.",
                 null, null),

            KnownAreaKind.SwapFile =>
                ("Swap file",
                 "Used by apps from the Microsoft Store while Windows pauses them. It is usually small, and Windows looks after it.",
                 "swapfile.sys. Managed together with the page file.",
                 null, null),

            KnownAreaKind.ComponentStore =>
                ("Windows component store",
                 "The parts Windows needs to install updates and switch features on or off. Much of what is counted here is shared with Windows' own folders, so it takes less room than it looks. Deep Cleanup can tidy it safely.",
                 "WinSxS. Hard links into System32 are counted once per link, so this figure overstates it. DISM /Online /Cleanup-Image /AnalyzeComponentStore gives the real size; Deep Cleanup runs StartComponentCleanup.",
                 "deep-cleanup", "Open Deep Cleanup"),

            KnownAreaKind.WindowsUpdate =>
                ("Windows Update's working folder",
                 "Where Windows Update downloads and prepares updates. The downloads it has finished with can be cleared with Windows Caches in Free up space.",
                 "SoftwareDistribution. Windows Caches clears SoftwareDistribution\\Download only; DataStore holds the update history and is left alone.",
                 "system-cleanup", "Open Windows Caches"),

            KnownAreaKind.RestorePoints =>
                ("Restore points",
                 "Snapshots Windows keeps so it can put the PC back the way it was. Brightfix makes one before every change. To choose how much room they may use, open System settings, then About, then System protection, pick the drive and choose Configure.",
                 "System Volume Information, readable only by SYSTEM. The size is the shadow copy storage Windows reports for this drive (Win32_ShadowStorage UsedSpace).",
                 null, null),

            KnownAreaKind.RecycleBin =>
                ("Recycle Bin",
                 "Files that were deleted but can still be put back. Look through it before emptying it. Deep Cleanup can empty it, and asks first.",
                 "$Recycle.Bin, with one folder for each account on this PC.",
                 "deep-cleanup", "Open Deep Cleanup"),

            KnownAreaKind.PreviousWindows =>
                ("Previous Windows installation",
                 "Kept after a Windows upgrade so you can go back for a short while. It can also hold old copies of files from before the upgrade. Windows removes it by itself after about ten days, or Deep Cleanup can remove it sooner.",
                 "Windows.old, $WINDOWS.~BT and $WINDOWS.~WS. Deep Cleanup removes them through Disk Cleanup's own handler, never by deleting the folders.",
                 "deep-cleanup", "Open Deep Cleanup"),

            KnownAreaKind.TempFiles =>
                ("Temporary files",
                 "Files programs make while they work and do not need afterwards. Temporary Files in Free up space clears the ones that are safe to clear.",
                 "Windows\\Temp and each account's AppData\\Local\\Temp.",
                 "temp-cleanup", "Open Temporary Files"),

            _ =>
                ("Browser caches",
                 "Copies of web pages and pictures your browsers keep so sites open faster. Browsers make them again when needed. Browser Caches in Free up space can clear them.",
                 "Chrome, Edge and Brave Cache and Code Cache for each profile, and Firefox cache2.",
                 "browser-cache", "Open Browser Caches"),
        };
}
