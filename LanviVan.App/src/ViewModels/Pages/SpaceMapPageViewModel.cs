/*
 * Lets the user pick a drive or folder, runs a scan through the shared workbench, and presents the
 * finished report as an expandable tree, lists of the largest folders and files, a breakdown by
 * type, and known areas. The chosen target's path is written into the scan tool before the
 * workbench analyzes the module. Once the module stops checking, Load pulls the tool's last report
 * into _shown and rebuilds every list from it. _shown is the one source for the headline, the
 * summary texts, the copy command and the tree rows, so all of them are re-raised whenever it
 * changes. The tree is flattened into Rows, with _expanded and _shownCounts remembering open
 * branches and per-folder paging; Toggle edits Rows in place, while sort changes and Show more
 * rebuild it whole.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using LanviVan.App.Services;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Modules;
using LanviVan.Core.Navigation;
using LanviVan.Core.Platform;
using LanviVan.Core.Space;
using LanviVan.UI;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>
/// Space map: scan a folder or the whole drive, then walk the size of everything as a tree,
/// a list of the largest folders and files, the same answer by type, and highlights of the
/// usual large areas.
///
/// Display preferences (sort order, which branches are showing, the open tab, Advanced) live
/// here rather than in the scan. Copying the summary, opening a folder and opening the tool
/// that owns an area are all answered from the last scan that was loaded.
///
/// Nothing here changes anything or suggests deleting a file.
/// </summary>
public sealed class SpaceMapPageViewModel : PageViewModel
{
    private readonly ModuleViewModel _module;
    /// <summary>
    /// The module's model is cast to the concrete scan tool so that its Target can be set and its
    /// LastReport read; the cast throws if the page is built for a module of any other type.
    /// </summary>
    private readonly SpaceMapModule _tool;
    private readonly Workbench _workbench;
    private readonly Preferences _preferences;
    private readonly MainViewModel _shell;
    private readonly DialogService _dialogs;
    private readonly IClipboardService _clipboard;
    private readonly IFolderPicker _picker;
    /// <summary>
    /// The report on screen, or null before any scan has loaded or when the last analysis was
    /// blocked. Load compares it by reference with the tool's LastReport to decide whether the
    /// lists need rebuilding.
    /// </summary>
    private SpaceReport? _shown;

    public SpaceMapPageViewModel(
        ModuleViewModel module,
        Workbench workbench,
        Preferences preferences,
        MainViewModel shell,
        DialogService dialogs,
        IClipboardService clipboard,
        IFolderPicker picker)
    {
        _module = module;
        _tool = (SpaceMapModule)module.Model;
        _workbench = workbench;
        _preferences = preferences;
        _shell = shell;
        _dialogs = dialogs;
        _clipboard = clipboard;
        _picker = picker;

        Tabs =
        [
            new("folders", "Folders"),
            new("largest-folders", "Largest folders"),
            new("files", "Largest files"),
            new("types", "By type"),
            new("windows", "Windows itself"),
        ];
        // The tab and sort defaults are written straight to the backing fields, so no change
        // notifications fire during construction.
        _selectedTab = Tabs[0];
        Sorts =
        [
            new("size", "Size"),
            new("name", "Name"),
            new("files", "Number of files"),
        ];
        _selectedSort = Sorts[0];

        // Targets are filled before the commands exist; LoadTargets assigns _selectedTarget
        // directly, so it never reaches ScanCommand, which is still null here.
        LoadTargets();

        // Scanning needs an idle workbench and a selected target; RefreshCommands re-evaluates
        // this each time BusyChanged fires.
        ScanCommand = new AsyncRelayCommand(_ => ScanAsync(), _ => !_workbench.IsBusy && SelectedTarget is not null);
        ChooseFolderCommand = new RelayCommand(_ => ChooseFolder(), _ => !_workbench.IsBusy);
        // Stop reuses the workbench's own cancel command, so a scan is cancelled the same way as
        // any other workbench analysis.
        StopCommand = workbench.CancelCommand;
        // _returnTo is read when Back runs, not when the command is built, so later SetReturnTo
        // calls take effect.
        BackCommand = new RelayCommand(_ => _shell.Navigate(_returnTo));
        CopySummaryCommand = new RelayCommand(_ => CopySummary(), _ => _shown is not null);
        // The row commands take the row as the command parameter and ignore any other parameter.
        ToggleCommand = new RelayCommand(p => { if (p is SpaceTreeRow row) Toggle(row); });
        ShowMoreCommand = new RelayCommand(p => { if (p is SpaceTreeRow row) ShowMore(row); });
        OpenRowCommand = new RelayCommand(p => { if (p is SpaceTreeRow row) _dialogs.ShowInFileExplorer(row.Node.FullPath); });
        // Only rows that belong to a known area have a tool to open.
        OpenRowToolCommand = new RelayCommand(p => { if (p is SpaceTreeRow row && row.Area is { } area) OpenTool(area.ToolId); });

        workbench.BusyChanged += (_, _) => RefreshCommands();
        module.StageChanged += (_, _) => OnStageChanged();
        preferences.PropertyChanged += OnPreferenceChanged;
    }

    public override string NavId => "space";
    /// <summary>
    /// The page reports work in progress only while its own module is checking.
    /// </summary>
    public override bool ShowsWork(ModuleViewModel active) => IsScanning;
    public override System.Windows.Input.ICommand? BackKeyCommand => BackCommand;

    /// <summary>Where Back takes the user: the page the tool was opened from, or the list.</summary>
    private string _returnTo = "space";
    public void SetReturnTo(string navId)
    {
        // BackText is re-raised so the Back label follows the new destination.
        _returnTo = navId;
        OnPropertyChanged(nameof(BackText));
    }
    public string BackText => AppSections.TitleOf(_returnTo);

    public Workbench Workbench => _workbench;
    public ModuleViewModel Module => _module;
    public string Title => _module.DisplayName;

    public string Description => _module.Description;

    public AsyncRelayCommand ScanCommand { get; }
    public RelayCommand ChooseFolderCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand CopySummaryCommand { get; }
    public RelayCommand ToggleCommand { get; }
    public RelayCommand ShowMoreCommand { get; }
    public RelayCommand OpenRowCommand { get; }
    public RelayCommand OpenRowToolCommand { get; }

    public bool ShowTechnician => _preferences.TechnicianMode;

    public ObservableCollection<SpaceTargetChoice> Targets { get; } = [];

    private SpaceTargetChoice? _selectedTarget;
    public SpaceTargetChoice? SelectedTarget
    {
        get => _selectedTarget;
        set
        {
            // A null value is ignored, so a binding cannot clear the choice. Only a real change
            // refreshes the detail text and the scan command.
            if (value is null || !SetProperty(ref _selectedTarget, value)) return;
            OnPropertyChanged(nameof(TargetDetail));
            ScanCommand.RaiseCanExecuteChanged();
        }
    }
    public string TargetDetail => SelectedTarget?.Detail ?? string.Empty;

    /// <summary>
    /// Drives first, then any folders chosen earlier. The last choice stays selected when it is
    /// still in the list.
    /// </summary>
    private void LoadTargets()
    {
        // The current choice and the user-picked folders are captured first, because Clear drops
        // them from the collection.
        var keep = SelectedTarget;
        var previous = Targets.Where(t => !t.IsDrive).ToList();
        Targets.Clear();
        try
        {
            // Drives are read afresh on each call, so the free-space text in each Detail is
            // current.
            foreach (var drive in SpaceTargets.Drives())
                Targets.Add(new SpaceTargetChoice(
                    drive.Label,
                    drive.Path,
                    ByteSize.Format(drive.FreeBytes) + " free of " + ByteSize.Format(drive.TotalBytes),
                    IsDrive: true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* falls back to the Windows drive below */ }
        // If listing failed or found no drives, the Windows drive is added alone with an empty
        // detail, so Targets[0] below always exists.
        if (Targets.Count == 0)
        {
            var system = SpaceTargets.WindowsDrive();
            Targets.Add(new SpaceTargetChoice(SpaceTargets.DriveLabel(system, formatted: null, includeLetter: true), system, string.Empty, IsDrive: true));
        }
        foreach (var folder in previous) Targets.Add(folder);
        // Matching is by path, ignoring case. With no earlier choice, or no match, the first entry
        // is chosen; both notifications are then raised by hand because the setter is bypassed.
        _selectedTarget = Targets.FirstOrDefault(t => keep is not null && string.Equals(t.Path, keep.Path, StringComparison.OrdinalIgnoreCase)) ?? Targets[0];
        OnPropertyChanged(nameof(SelectedTarget));
        OnPropertyChanged(nameof(TargetDetail));
    }

    private void ChooseFolder()
    {
        var picked = _picker.PickFolder("Choose a folder to look at");
        // A cancelled picker (null or blank result) leaves the list and the selection as they
        // were.
        if (string.IsNullOrWhiteSpace(picked)) return;
        // A path already listed, whether a drive or an earlier folder, is reselected rather than
        // added again.
        var existing = Targets.FirstOrDefault(t => string.Equals(t.Path, picked, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            // The label is the last path segment after any trailing separator is trimmed, so
            // "D:\Photos\" gives "Photos"; a root such as "D:\" gives an empty name, and the full
            // path is used instead.
            var name = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(picked));
            existing = new SpaceTargetChoice(string.IsNullOrEmpty(name) ? picked : name, picked, picked, IsDrive: false);
            Targets.Add(existing);
        }
        SelectedTarget = existing;
    }

    public bool IsScanning => _module.IsChecking;

    /// <summary>The tool could not scan; the reason is reported plainly rather than shown as a result.</summary>
    public bool IsBlocked => _module.IsBlocked && !IsScanning;
    public string BlockedText => _module.Analysis?.BlockedReason ?? string.Empty;
    public bool HasResults => _shown is not null && !IsScanning;
    /// <summary>
    /// During a scan IsBlocked, HasResults and IsIntro are all false; IsIntro holds only when there
    /// are no results, no scan and no block.
    /// </summary>
    public bool IsIntro => !HasResults && !IsScanning && !IsBlocked;

    private async Task ScanAsync()
    {
        var target = SelectedTarget;
        // The busy check repeats the command's guard in case the scan is invoked before CanExecute
        // has refreshed.
        if (target is null || _workbench.IsBusy) return;
        _tool.Target = target.Path;
        await _workbench.AnalyzeAsync(_module);
        // After the analysis returns, Load picks up whatever report the module now holds, or
        // clears the view if the analysis was blocked.
        Load();
    }

    private void OnStageChanged()
    {
        // Stage changes during a scan only update the state flags; results are loaded once the
        // module stops checking.
        if (!IsScanning) Load();
        RaiseState();
    }

    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only TechnicianMode concerns this page; other preference changes are ignored.
        if (e.PropertyName == nameof(LanviVan.App.ViewModels.Preferences.TechnicianMode))
            OnPropertyChanged(nameof(ShowTechnician));
    }

    public override void OnShown()
    {
        // Drive figures are re-read on each visit unless the workbench is busy; Load then shows
        // any report produced while the page was away.
        if (!_workbench.IsBusy) LoadTargets();
        Load();
    }

    private void RefreshCommands()
    {
        ScanCommand.RaiseCanExecuteChanged();
        ChooseFolderCommand.RaiseCanExecuteChanged();
        RaiseState();
    }

    private void RaiseState()
    {
        OnPropertyChanged(nameof(IsScanning));
        OnPropertyChanged(nameof(IsBlocked));
        OnPropertyChanged(nameof(BlockedText));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(IsIntro));
    }

    // --- Tabs -----------------------------------------------------------------------------

    public IReadOnlyList<SpaceChoice> Tabs { get; }

    private SpaceChoice _selectedTab;
    public SpaceChoice SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Every tab flag derives from SelectedTab, so all five are re-raised together.
            if (value is null || !SetProperty(ref _selectedTab, value)) return;
            OnPropertyChanged(nameof(IsFoldersTab));
            OnPropertyChanged(nameof(IsLargestFoldersTab));
            OnPropertyChanged(nameof(IsFilesTab));
            OnPropertyChanged(nameof(IsTypesTab));
            OnPropertyChanged(nameof(IsWindowsTab));
        }
    }

    public bool IsFoldersTab => SelectedTab.Key == "folders";
    public bool IsLargestFoldersTab => SelectedTab.Key == "largest-folders";
    public bool IsFilesTab => SelectedTab.Key == "files";
    public bool IsTypesTab => SelectedTab.Key == "types";
    public bool IsWindowsTab => SelectedTab.Key == "windows";

    public ObservableCollection<SpaceFolderRow> LargestFolders { get; } = [];
    public ObservableCollection<SpaceFileRow> LargestFiles { get; } = [];
    public ObservableCollection<SpaceTypeRow> Types { get; } = [];
    public ObservableCollection<SpaceAreaRow> Areas { get; } = [];
    public bool HasAreas => Areas.Count > 0;
    public bool HasNoAreas => Areas.Count == 0;
    public bool HasFiles => LargestFiles.Count > 0;

    /// <summary>
    /// Holds the nodes whose children are showing. Like _shownCounts, it is keyed by node objects
    /// and is cleared whenever a different report loads.
    /// </summary>
    private readonly HashSet<SpaceNode> _expanded = [];
    /// <summary>
    /// The number of children shown per folder, raised by Show more; folders absent from it show
    /// PageSize children.
    /// </summary>
    private readonly Dictionary<SpaceNode, int> _shownCounts = [];
    private ObservableCollection<SpaceTreeRow> _rows = [];
    public ObservableCollection<SpaceTreeRow> Rows { get => _rows; private set => SetProperty(ref _rows, value); }

    public IReadOnlyList<SpaceChoice> Sorts { get; }
    private SpaceChoice _selectedSort;
    public SpaceChoice SelectedSort
    {
        get => _selectedSort;
        set
        {
            if (value is null || !SetProperty(ref _selectedSort, value)) return;
            // A new sort rebuilds the whole tree but keeps the expanded branches and the page
            // counts.
            RebuildRows();
        }
    }

    public string HeadlineText
    {
        get
        {
            if (_shown is not { } report) return string.Empty;
            var size = ByteSize.Format(report.Scan.Root.Allocated);
            // A matching target's label is used when the scanned root equals a target path,
            // ignoring case; otherwise the raw root path is used.
            var place = Targets.FirstOrDefault(t => string.Equals(t.Path, report.Scan.RootPath, StringComparison.OrdinalIgnoreCase))?.Label ?? report.Scan.RootPath;
            return report.IsWholeDrive ? size + " in use on " + place : size + " in " + place;
        }
    }

    public string FoundText
    {
        get
        {
            if (_shown is not { } report) return string.Empty;
            var scan = report.Scan;
            // ScannedAt is converted to local time and shown as hours and minutes.
            var text = $"Brightfix looked at {SpaceSummaryText.Count(scan.Files, "file", "files")} in {SpaceSummaryText.Count(scan.Folders, "folder", "folders")}, at {report.ScannedAt.ToLocalTime():HH:mm}.";
            return report.Volume is { } drive
                ? text + $" The drive has {ByteSize.Format(drive.FreeBytes)} free of {ByteSize.Format(drive.TotalBytes)}."
                : text;
        }
    }

    public string ReassuranceText =>
        "These are sizes only. Nothing here has been changed, and nothing is suggested for deleting: your own files are yours to decide about.";

    /// <summary>
    /// The text is non-empty only when the report has a positive number of unseen bytes, and
    /// HasUnseen depends on exactly that.
    /// </summary>
    public string UnseenText => _shown is { UnseenBytes: > 0 } r
        ? ByteSize.Format(r.UnseenBytes) + " more is in use but not in any folder Brightfix could look into, such as restore points and the drive's own records."
        : string.Empty;
    public bool HasUnseen => UnseenText.Length > 0;

    public string AdvancedText
    {
        get
        {
            if (_shown is not { } report) return string.Empty;
            var scan = report.Scan;
            // The files-per-second figure falls back to 0 when the elapsed time is zero; for
            // example, 50,000 files in 12.5 seconds gives 4,000.
            var lines = new List<string>
            {
                $"Looked at: {scan.RootPath}",
                $"On disk: {ByteSize.Format(scan.Root.Allocated)} ({scan.Root.Allocated:N0} bytes). In size: {ByteSize.Format(scan.Root.Logical)}.",
                "Cluster size: " + ByteSize.Format(scan.ClusterSize),
                $"Files: {scan.Files:N0}. Folders: {scan.Folders:N0}.",
                $"Folders that could not be read: {scan.UnreadableFolders:N0}",
                $"Links not followed (junctions, symbolic links, mounted drives): {scan.Links:N0}",
                $"Only in the cloud: {scan.CloudOnlyFiles:N0} files ({ByteSize.Format(scan.CloudOnlyLogical)} in size), {scan.CloudOnlyFolders:N0} folders not opened",
                $"Took {scan.Elapsed.TotalSeconds:0.0} seconds ({(scan.Elapsed.TotalSeconds > 0 ? scan.Files / scan.Elapsed.TotalSeconds : 0):N0} files a second)",
            };
            // The drive line is added only when the report carries volume figures.
            if (report.Volume is { } drive) lines.Add($"Drive: {ByteSize.Format(drive.UsedBytes)} used of {ByteSize.Format(drive.TotalBytes)}; not seen by the scan: {ByteSize.Format(report.UnseenBytes)}");
            lines.Add("Hard links (common in WinSxS) are counted once per link. The master file table is not read directly.");
            return string.Join(Environment.NewLine, lines);
        }
    }

    private bool _isAdvancedOpen;
    public bool IsAdvancedOpen { get => _isAdvancedOpen; set => SetProperty(ref _isAdvancedOpen, value); }

    /// <summary>
    /// Pulls the scan out of the tool and redraws.
    /// </summary>
    private void Load()
    {
        // A blocked analysis shows nothing, even if the tool still holds an older report.
        var report = _module.Analysis is { BlockedReason: null } ? _tool.LastReport : null;
        // When the same report object is already shown, only the state flags are raised, so
        // expansion and paging survive the repeated calls from OnShown, stage changes and
        // ScanAsync.
        if (ReferenceEquals(report, _shown)) { RaiseState(); return; }
        _shown = report;
        // A new report resets expansion and paging, because both are keyed by node objects from
        // the old tree.
        _expanded.Clear();
        _shownCounts.Clear();
        LargestFolders.Clear();
        LargestFiles.Clear();
        Types.Clear();
        Areas.Clear();

        if (report is not null)
        {
            var whole = report.Scan.Root.Allocated;
            // The root starts expanded, so the tree opens on its top level.
            _expanded.Add(report.Scan.Root);
            foreach (var node in report.LargestFolders)
                LargestFolders.Add(new SpaceFolderRow(node, whole, report.AreaFor(node), _dialogs.ShowInFileExplorer));
            foreach (var file in report.Scan.LargestFiles)
                LargestFiles.Add(new SpaceFileRow(file, whole, _dialogs.ShowInFileExplorer));
            foreach (var group in report.Types)
                Types.Add(new SpaceTypeRow(group, whole));
            foreach (var area in report.Areas)
                Areas.Add(AreaRow(area));
        }

        RebuildRows();
        OnPropertyChanged(nameof(HeadlineText));
        OnPropertyChanged(nameof(FoundText));
        OnPropertyChanged(nameof(UnseenText));
        OnPropertyChanged(nameof(HasUnseen));
        OnPropertyChanged(nameof(AdvancedText));
        OnPropertyChanged(nameof(HasAreas));
        OnPropertyChanged(nameof(HasNoAreas));
        OnPropertyChanged(nameof(HasFiles));
        CopySummaryCommand.RaiseCanExecuteChanged();
        RaiseState();
    }

    private SpaceAreaRow AreaRow(KnownArea area)
    {
        var toolId = area.ToolId;
        // The open command is created only when the area names a tool the workbench can find;
        // otherwise the row gets null.
        var open = toolId is not null && _workbench.Find(toolId) is not null
            ? new RelayCommand(_ => OpenTool(toolId))
            : null;
        var settings = area.SettingsLink;
        var settingsOpen = settings is not null ? new RelayCommand(_ => _dialogs.OpenSettingsPage(settings)) : null;
        // Show folder is offered only for an area with exactly one node, and only if that node
        // could be read.
        var folder = area.Nodes.FirstOrDefault(n => !n.CouldNotRead);
        var show = folder is not null && area.Nodes.Count == 1
            ? new RelayCommand(_ => _dialogs.ShowInFileExplorer(folder.FullPath))
            : null;
        return new SpaceAreaRow(area, open, settingsOpen, show);
    }

    /// <summary>Asks the shell to switch to another tool, with Back leading here.</summary>
    private void OpenTool(string? id)
    {
        // Null or unknown ids are ignored, and "space" is passed so that Back returns to this
        // page.
        if (id is not null && _workbench.Find(id) is { } module)
            _shell.OpenTool(module, "space");
    }

    /// <summary>
    /// Plain text, ready to send. The notice says what is copied but does not show it.
    /// </summary>
    private void CopySummary()
    {
        // Nothing is copied while no report is shown; the notice reports whether TrySetText
        // succeeded.
        if (_shown is null) return;
        var text = SpaceSummaryText.Build(_shown, 2, 0.01, 12);
        _dialogs.Notify(
            _clipboard.TrySetText(text)
                ? "Copied. The summary lists folder sizes only, with no file names."
                : "Could not copy. Another program may be using the clipboard. Try again in a moment.",
            NoticeTone.Info);
    }

    // --- Rows -----------------------------------------------------------------------------

    private const int PageSize = 100;

    /// <summary>
    /// Builds the visible rows so that collapsed branches and branches not yet paged out do not
    /// have to be drawn. The whole tree is already in memory either way.
    /// </summary>
    private void RebuildRows()
    {
        var rows = new List<SpaceTreeRow>();
        // With no report the tree becomes empty; the collection is replaced rather than cleared,
        // as it is on every rebuild.
        if (_shown is not { } report)
        {
            Rows = new ObservableCollection<SpaceTreeRow>(rows);
            return;
        }
        // The root row is measured against its own allocated size.
        AddFolder(rows, report, report.Scan.Root, level: 0, parentBytes: report.Scan.Root.Allocated);
        Rows = new ObservableCollection<SpaceTreeRow>(rows);
    }

    private void AddFolder(List<SpaceTreeRow> rows, SpaceReport report, SpaceNode node, int level, long parentBytes)
    {
        // Every folder gets a row. Its children follow only when the row can expand and the node
        // is in _expanded, so the depth-first recursion emits rows in display order.
        var row = new SpaceTreeRow(SpaceRowKind.Folder, node, level, parentBytes, report.AreaFor(node), moreCount: 0, moreBytes: 0);
        rows.Add(row);
        if (!row.CanExpand || !_expanded.Contains(node)) return;
        row.IsExpanded = true;
        AddChildren(rows, report, row);
    }

    private void AddChildren(List<SpaceTreeRow> rows, SpaceReport report, SpaceTreeRow parent)
    {
        var node = parent.Node;
        var level = parent.Level + 1;
        // A folder shows PageSize (100) children until Show more raises its limit.
        var limit = _shownCounts.TryGetValue(node, out var shown) ? shown : PageSize;

        // Size order keeps node.Children in stored order with no sorting here. Files order breaks
        // ties by the larger allocation.
        IEnumerable<SpaceNode> children = SelectedSort.Key switch
        {
            "name" => node.Children.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase),
            "files" => node.Children.OrderByDescending(c => c.Files).ThenByDescending(c => c.Allocated),
            _ => node.Children,
        };
        var visible = children.Take(limit).ToList();
        // A folder that has files of its own gets one Files row for them, placed among its
        // subfolders.
        var loose = node.OwnFiles > 0 ? new SpaceTreeRow(SpaceRowKind.Files, node, level, node.Allocated, null, 0, 0) : null;
        // Under size order, the Files row goes before the first visible child smaller than the
        // folder's own files: own files of 5 GB with children of 8, 6 and 3 GB gives position 2.
        // Other sorts, or no smaller child, give -1.
        var looseAt = loose is null ? -1 : SelectedSort.Key == "size" ? visible.FindIndex(c => c.Allocated < node.OwnAllocated) : -1;

        for (var i = 0; i < visible.Count; i++)
        {
            if (i == looseAt) rows.Add(loose!);
            AddFolder(rows, report, visible[i], level, node.Allocated);
        }
        // When no slot was found, the Files row goes after the last visible child and before any
        // More row.
        if (loose is not null && (looseAt < 0 || looseAt >= visible.Count)) rows.Add(loose);

        // For example, 250 children with a limit of 100 leave 150 hidden, and their sizes are
        // summed into a single More row.
        var hidden = node.Children.Count - visible.Count;
        if (hidden > 0)
        {
            // The sequence is enumerated again here, re-running any sort, so the hidden set
            // follows the same order as the visible one.
            var hiddenBytes = children.Skip(visible.Count).Sum(c => c.Allocated);
            rows.Add(new SpaceTreeRow(SpaceRowKind.More, node, level, node.Allocated, null, moreCount: hidden, moreBytes: hiddenBytes));
        }
    }

    /// <summary>Shows one more page of a folder's children.</summary>
    private void ShowMore(SpaceTreeRow row)
    {
        var limit = _shownCounts.TryGetValue(row.Node, out var current) ? current : PageSize;
        // Each click adds PageSize to the folder's limit (100, then 200, then 300), and the tree
        // is rebuilt so the More row and its totals are recomputed.
        _shownCounts[row.Node] = limit + PageSize;
        RebuildRows();
    }

    private void Toggle(SpaceTreeRow row)
    {
        // Toggle edits Rows in place rather than rebuilding it, so the collection and the other
        // row objects stay the same.
        if (_shown is not { } report || !row.CanExpand) return;
        var at = Rows.IndexOf(row);
        // A row that is not in the current Rows, such as one left over from a replaced collection,
        // is ignored.
        if (at < 0) return;
        if (row.IsExpanded)
        {
            _expanded.Remove(row.Node);
            row.IsExpanded = false;
            while (at + 1 < Rows.Count && Rows[at + 1].Level > row.Level) Rows.RemoveAt(at + 1);
            return;
        }
        _expanded.Add(row.Node);
        row.IsExpanded = true;
        var added = new List<SpaceTreeRow>();
        // AddChildren recurses through AddFolder, so branches below that were already in _expanded
        // reopen together with this one.
        AddChildren(added, report, row);
        for (var i = 0; i < added.Count; i++) Rows.Insert(at + 1 + i, added[i]);
    }
}
