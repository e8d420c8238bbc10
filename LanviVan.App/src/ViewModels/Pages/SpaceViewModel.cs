using LanviVan.Core.Platform;
using LanviVan.Core.Processes;
using LanviVan.Core.Space;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>One file, shown wherever space is shown.</summary>
public sealed class SpaceFileRow
{
    public SpaceFileRow(SpaceFile file, long total, Action<string> open)
    {
        File = file;
        Total = total;
        OpenCommand = new RelayCommand(_ => open(file.Path));
    }

    public SpaceFile File { get; }

    /// <summary>
    /// The whole that the bar is measured against, so the bars line up
    /// with each other.
    /// </summary>
    public long Total { get; }

    /// <summary>Reveals the file in the system file browser.</summary>
    public RelayCommand OpenCommand { get; }

    public string Name => File.Name;
    public string Folder => File.Folder;
    public string SizeText => ByteSize.Format(File.Allocated);
    public string DetailText =>
        $"{ByteSize.Format(File.Allocated)} on disk, {ByteSize.Format(File.Logical)} in size  |  {File.Path}";

    /// <summary>
    /// The widest bar is 120 units, for a file that is the whole total. Any file with a share still
    /// gets at least 2 so it stays visible. With a total of 0 there is no bar, which also avoids a
    /// divide by zero. For example, 30 MB of 600 MB gives 6.
    /// </summary>
    public double BarWidth =>
        Total > 0 ? Math.Max(2, File.Allocated * SpaceTreeRow.BarLength / Total) : 0;
    public string PercentText => SpaceSummaryText.Percent(File.Allocated, Total);

    public string OpenName => "Show " + Name + " in File Explorer";

    /// <summary>The whole row read out as one sentence.</summary>
    public string AutomationName => $"{Name}, {SizeText}, in {Folder}";
}

/// <summary>One folder inside the folder being looked at, with the mark against
/// how large it is.</summary>
public sealed class SpaceFolderRow
{
    public SpaceFolderRow(SpaceNode node, long total, KnownArea area, Action<string> open)
    {
        Node = node;
        Total = total;
        Area = area;
        OpenCommand = new RelayCommand(_ => open(node.FullPath));
    }

    public SpaceNode Node { get; }
    public long Total { get; }

    /// <summary>Set when this folder is somewhere Windows keeps for its own use.</summary>
    public KnownArea? Area { get; }

    /// <summary>Opens this folder.</summary>
    public RelayCommand OpenCommand { get; }

    public string Name => Node.Name;
    public string PathText => Node.FullPath;
    public string SizeText => ByteSize.Format(Node.Allocated);
    public string FilesText => SpaceSummaryText.Count(Node.Files, "file", "files");
    public string PercentText => SpaceSummaryText.Percent(Node.Allocated, Total);
    /// <summary>
    /// This uses the same 120-unit scale as the file rows, so bars line up across lists. The width
    /// is never below 2 while the total is positive, even for an empty folder.
    /// </summary>
    public double BarWidth =>
        Total > 0 ? Math.Max(2, Node.Allocated * SpaceTreeRow.BarLength / Total) : 0;

    public bool HasArea => Area is not null;

    /// <summary>Names the Windows area this folder belongs to, if any.</summary>
    public string AreaText => Area is null ? string.Empty : "Used by Windows: " + Area.Title;
    public string DetailText =>
        $"{ByteSize.Format(Node.Allocated)} on disk, {ByteSize.Format(Node.Logical)} in size, {Node.Folders:N0} folders inside";

    public string OpenName => "Open " + Name + " in File Explorer";

    /// <summary>The row read out as one sentence.</summary>
    public string AutomationName =>
        $"{Name}, {SizeText}, {PercentText} of everything found, in {PathText}";
}

/// <summary>One kind of file, summed across the folder, shown as the mark.</summary>
public sealed class SpaceTypeRow
{
    public SpaceTypeRow(SpaceTypeGroup group, long total)
    {
        Group = group;
        Total = total;
    }

    public SpaceTypeGroup Group { get; }
    public long Total { get; }

    public string Name => Group.Name;
    public string Explanation => Group.Explanation;
    public string SizeText => ByteSize.Format(Group.Allocated);
    public string FilesText => SpaceSummaryText.Count(Group.Files, "file", "files");
    public string PercentText => SpaceSummaryText.Percent(Group.Allocated, Total);
    /// <summary>
    /// Unlike the file and folder rows, a group with nothing allocated gets no bar at all, and only
    /// groups holding something get the 2-unit minimum.
    /// </summary>
    public double BarWidth =>
        Total > 0 ? Math.Max(Group.Allocated > 0 ? 2 : 0, Group.Allocated * SpaceTreeRow.BarLength / Total) : 0;

    public string ExtensionsText
    {
        get
        {
            // Shows at most eight extensions, with the rest counted. For example, 11 kinds read as
            // eight entries then ", and 3 more". An empty extension is shown as "(none)" rather
            // than a bare dot.
            var shown = string.Join(", ", Group.Extensions.Take(8)
                .Select(e => (e.Extension.Length == 0 ? "(none)" : "." + e.Extension) + " " +
                             ByteSize.Format(e.Allocated)));
            return Group.Extensions.Count > 8
                ? shown + $", and {Group.Extensions.Count - 8} more"
                : shown;
        }
    }

    /// <summary>The mark read out as one sentence, with the size it stands for.</summary>
    public string AutomationName => $"{Name}, {SizeText}, {FilesText}, {PercentText} of everything found";
}

/// <summary>
/// One of the places Windows keeps for its own use, where a person who wants
/// room will look first.
///
/// There is no command here to erase it. Erasing Windows Update's downloads
/// while it is mid-install is how a person ends up with a machine that will
/// not start, and the way to free that space is Windows' own tool.
/// </summary>
public sealed class SpaceAreaRow
{
    /// <summary>
    /// Any of the commands may be null. The Has and Can flags below follow that, so views can hide
    /// buttons that have nothing behind them.
    /// </summary>
    public SpaceAreaRow(KnownArea area, RelayCommand tool, RelayCommand settings, RelayCommand open)
    {
        Area = area;
        ToolCommand = tool;
        SettingsCommand = settings;
        OpenCommand = open;
    }

    public KnownArea Area { get; }

    /// <summary>Hands the place's own Windows tool the screen. Null where there
    /// is none.</summary>
    public RelayCommand? ToolCommand { get; }

    /// <summary>Opens the Settings page that manages the same copies.</summary>
    public RelayCommand? SettingsCommand { get; }

    /// <summary>Opens the place itself in File Explorer.</summary>
    public RelayCommand? OpenCommand { get; }

    public string Title => Area.Title;
    public string Explanation => Area.Explanation;

    /// <summary>Its size, or that it is closed to us.</summary>
    public string SizeText => Area.CouldNotRead
        ? "Windows keeps this closed"
        : ByteSize.Format(Area.Allocated);

    /// <summary>Where the size came from where that matters, so its gap from
    /// what the walk found is not read as an error.</summary>
    public string SizeNote => Area.SizeFromWindows ? "As Windows reports it" : string.Empty;
    public bool HasSizeNote => SizeNote.Length > 0;

    public bool HasTool => ToolCommand is not null;
    public string ToolText => Area.ToolText ?? string.Empty;

    public bool HasSettings => SettingsCommand is not null;
    public string SettingsText => Area.SettingsText ?? string.Empty;

    /// <summary>Whether there is a standard Windows place to open at all.</summary>
    public bool CanOpen => OpenCommand is not null;
    public string OpenName => "Open " + Title + " in File Explorer";

    /// <summary>
    /// What this is, where it lives, and its size where that differs,
    /// already joined.
    /// </summary>
    public string DetailText =>
        Area.TechnicianNote + Environment.NewLine + string.Join(Environment.NewLine, Area.Paths) +
        (Area.Logical != Area.Allocated && !Area.SizeFromWindows
            ? Environment.NewLine + ByteSize.Format(Area.Logical) + " in size"
            : string.Empty);

    public string AutomationName => Title + ", " + SizeText;
}
