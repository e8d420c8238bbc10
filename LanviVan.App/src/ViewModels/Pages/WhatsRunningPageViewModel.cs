/*
 * Shows the processes running on the machine and keeps them current while the page is open.
 * OnShown starts a loop that captures a snapshot on a worker thread every two seconds. Apply
 * merges each snapshot into _rows by process key and drops the ones that are gone, then Reorder
 * filters, sorts or arranges them as a tree into Rows. The shell's CurrentPage change stops the
 * loop. SelectedRow, _closedSelection and Details together keep showing a selected process after
 * it closes. EndAsync asks EndProcessRules whether a process may be ended, confirms with the owner
 * and only then ends it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using LanviVan.App.Services;
using LanviVan.App.ViewModels.Processes;
using LanviVan.Core.Logging;
using LanviVan.Core.Navigation;
using LanviVan.Core.Platform;
using LanviVan.Core.Processes;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>
/// The “What's Running on My PC” page from the Technician category.
/// </summary>
/// <remarks>
/// It refreshes every two seconds while visible and stops when another page is shown. Processes that
/// are no longer running drop out of the list at the next refresh. Nothing here is applied to the
/// system until the owner confirms it.
/// </remarks>
public sealed class WhatsRunningPageViewModel : PageViewModel
{
    private readonly Workbench _workbench;
    private readonly IDialogService _dialogs;
    private readonly MainViewModel _shell;
    private readonly ProcessSampler _sampler;
    /// <summary>
    /// Rows are kept by key across refreshes, so an existing row object is updated in place rather
    /// than replaced, and a selection bound to it survives.
    /// </summary>
    private readonly Dictionary<ProcessKey, ProcessRowViewModel> _rows = new();
    /// <summary>
    /// Non-null only while a loop is running; OnShown uses it to avoid starting a second loop.
    /// </summary>
    private CancellationTokenSource? _loop;
    /// <summary>
    /// Set for the whole of one refresh, so refreshes never overlap and RefreshNowCommand is
    /// disabled meanwhile.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// The last applied snapshot; UpdateStatus and the details panel read it between refreshes.
    /// </summary>
    private ProcessSnapshot? _snapshot;
    private bool _isPaused;
    private string _searchText = string.Empty;
    private bool _isTreeView;
    private ProcessSort _sort = ProcessSort.Cpu;
    /// <summary>
    /// With _sort starting at Cpu, the list first shows the busiest processes on top.
    /// </summary>
    private bool _descending = true;
    /// <summary>
    /// Holds the row of a selected process that has since disappeared, so clearing SelectedRow does
    /// not also clear the details panel.
    /// </summary>
    private ProcessRowViewModel? _closedSelection;
    private ProcessRowViewModel? _selectedRow;
    private string _statusText = "Looking at what is running";
    private string _usageText = string.Empty;

    /// <summary>
    /// Drives the timer and the status text. The text casts to int, so 2 seconds reads as "every 2
    /// seconds".
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Builds the page.
    /// </summary>
    public WhatsRunningPageViewModel(Workbench workbench, IDialogService dialogs, MainViewModel shell,
        Preferences preferences, ProcessSampler sampler)
    {
        _workbench = workbench;
        _dialogs = dialogs;
        _shell = shell;
        _sampler = sampler;
        Preferences = preferences;
        Details = new ProcessDetailsViewModel();

        BackCommand = new RelayCommand(_ => shell.Navigate("technician"));
        PauseCommand = new RelayCommand(_ => IsPaused = !IsPaused);
        RefreshNowCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => !_refreshing);
        SortCommand = new RelayCommand(p =>
        {
            // Only a string that Enum.TryParse accepts as a ProcessSort changes the order; any
            // other parameter is ignored.
            if (p is string name && Enum.TryParse(name, out ProcessSort sort))
                SortBy(sort);
        });
        ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);
        OpenLocationCommand = new RelayCommand(_ => OpenLocation(), _ => SelectedRow?.Info.Path is not null);
        SearchWebCommand = new RelayCommand(_ => SearchWeb(), _ => SelectedRow is not null && SelectedRow.Pid != 0 && SelectedRow.Pid != 4);
        EndProcessCommand = new AsyncRelayCommand(_ => EndAsync(), _ => SelectedRow is not null);

        // This subscription is how the refresh loop learns that another page is now showing.
        shell.PropertyChanged += OnShellChanged;
    }

    /// <inheritdoc />
    public override string NavId => "technician";

    /// <inheritdoc />
    public override ICommand BackKeyCommand => BackCommand;

    /// <inheritdoc />
    public override ICommand CheckAgainKeyCommand => RefreshNowCommand;

    /// <summary>Preferences, used for measurement units.</summary>
    public Preferences Preferences { get; }

    /// <summary>The text on the back arrow.</summary>
    public string BackText => AppSections.TitleOf("technician");

    /// <summary>Back to the Technician category page.</summary>
    public RelayCommand BackCommand { get; }

    /// <summary>Stops and starts the automatic refreshing.</summary>
    public RelayCommand PauseCommand { get; }

    /// <summary>Refreshes now.</summary>
    public AsyncRelayCommand RefreshNowCommand { get; }

    /// <summary>Sorts by the named column.</summary>
    public RelayCommand SortCommand { get; }

    /// <summary>Clears the filter box.</summary>
    public RelayCommand ClearSearchCommand { get; }

    /// <summary>Shows the selected process's file in its folder.</summary>
    public RelayCommand OpenLocationCommand { get; }

    /// <summary>Searches the web for the selected process.</summary>
    public RelayCommand SearchWebCommand { get; }

    /// <summary>Ends the selected process after confirmation.</summary>
    public AsyncRelayCommand EndProcessCommand { get; }

    /// <summary>The panel for the selected process.</summary>
    public ProcessDetailsViewModel Details { get; }

    /// <summary>The rows the list shows, in order.</summary>
    public ObservableCollection<ProcessRowViewModel> Rows { get; } = new();

    /// <inheritdoc />
    public override void OnShown()
    {
        // A repeated OnShown while the loop runs does nothing. The task is not awaited;
        // RunLoopAsync catches its own cancellation.
        if (_loop is not null) return;
        _loop = new CancellationTokenSource();
        _ = RunLoopAsync(_loop.Token);
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.CurrentPage)) return;
        // A property change that leaves this page current keeps the loop running.
        if (ReferenceEquals(_shell.CurrentPage, this)) return;
        Stop();
    }

    private void Stop()
    {
        _loop?.Cancel();
        // Clearing the field lets the next OnShown build a fresh token source and loop.
        _loop = null;
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        // The first refresh happens at once, not after the first tick.
        using var timer = new PeriodicTimer(Interval);
        try
        {
            await RefreshAsync(token);
            while (await timer.WaitForNextTickAsync(token))
            {
                // While paused or minimized the timer keeps ticking but nothing is sampled.
                // Resuming takes effect at the next tick, up to two seconds later.
                if (IsPaused || _shell.IsWindowMinimized) continue;
                await RefreshAsync(token);
            }
        }
        catch (OperationCanceledException)
        {
            // Left the page.
        }
    }

    /// <summary>
    /// Manual refreshes use the loop's token when one exists, and otherwise CancellationToken.None.
    /// </summary>
    private Task RefreshAsync() => RefreshAsync(_loop?.Token ?? CancellationToken.None);

    private async Task RefreshAsync(CancellationToken token)
    {
        // A call arriving during another refresh returns at once without waiting for it, so that
        // request is simply dropped.
        if (_refreshing) return;
        _refreshing = true;
        RefreshNowCommand.RaiseCanExecuteChanged();
        try
        {
            // The capture runs on the thread pool. Apply runs after the await, on the context the
            // refresh was started from.
            var snapshot = await Task.Run(() => _sampler.Capture(ProcessCaptureOptions.Live, token), token);
            // A snapshot that finishes after the page was left is thrown away rather than applied.
            if (token.IsCancellationRequested) return;
            Apply(snapshot);
        }
        catch (OperationCanceledException)
        {
            // Left the page.
        }
        catch (Exception ex)
        {
            // The previous rows stay on screen. The message stays until a later successful refresh
            // calls UpdateStatus.
            StatusText = "Could not read the list of running programs this time. It tries again in a moment.";
            _workbench.Session.Logger.Warning("What's Running: a refresh failed.", "whats-running", ex.Message);
        }
        finally
        {
            // Runs on every path, including the early return after cancellation, so the command is
            // never left disabled.
            _refreshing = false;
            RefreshNowCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Whether the list is held still on screen.</summary>
    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            // SetProperty returns false for an unchanged value, which skips the status update.
            if (!SetProperty(ref _isPaused, value)) return;
            OnPropertyChanged(nameof(PauseText));
            UpdateStatus();
        }
    }

    /// <summary>The pause button's text.</summary>
    public string PauseText => IsPaused ? "Resume" : "Pause";

    /// <summary>The filter, matched against name, full name, publisher, path, account, number and service.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as empty. Every change re-filters the list.
            if (!SetProperty(ref _searchText, value ?? string.Empty)) return;
            OnPropertyChanged(nameof(IsSearching));
            OnPropertyChanged(nameof(TreeNote));
            Reorder();
        }
    }

    /// <summary>Whether the filter has any text in it.</summary>
    public bool IsSearching => SearchText.Trim().Length > 0;

    /// <summary>Whether processes are arranged under whatever started them.</summary>
    public bool IsTreeView
    {
        get => _isTreeView;
        set
        {
            if (!SetProperty(ref _isTreeView, value)) return;
            OnPropertyChanged(nameof(TreeNote));
            Reorder();
        }
    }

    /// <summary>A note explaining the tree while a search is on.</summary>
    public string TreeNote => IsTreeView && IsSearching
        ? "While searching, matches are listed without the tree."
        : string.Empty;

    /// <summary>The column currently in use.</summary>
    public ProcessSort Sort => _sort;

    /// <summary>How the list is currently ordered, for the column headers.</summary>
    public string SortText
    {
        get
        {
            // The default arm covers Publisher and any other value.
            var column = _sort switch
            {
                ProcessSort.Name => "name",
                ProcessSort.Cpu => "processor",
                ProcessSort.Memory => "memory",
                ProcessSort.Io => "disk and network",
                ProcessSort.Pid => "process number",
                _ => "publisher",
            };
            // Text columns use alphabetical wording; numeric columns, including the process
            // number, use highest and lowest.
            var way = _sort is ProcessSort.Name or ProcessSort.Publisher
                ? (_descending ? "Z to A" : "A to Z")
                : (_descending ? "highest first" : "lowest first");
            return $"Sorted by {column}, {way}";
        }
    }

    private void SortBy(ProcessSort sort)
    {
        // Choosing the current column flips direction. A new column starts A to Z or lowest first
        // for Name, Publisher and Pid, and highest first otherwise. For example, Cpu then Name
        // gives "A to Z", and Name again gives "Z to A".
        if (_sort == sort) _descending = !_descending;
        else
        {
            _sort = sort;
            _descending = sort != ProcessSort.Name && sort != ProcessSort.Publisher && sort != ProcessSort.Pid;
        }
        OnPropertyChanged(nameof(Sort));
        OnPropertyChanged(nameof(SortText));
        Reorder();
    }

    private int Compare(ProcessRowViewModel a, ProcessRowViewModel b)
    {
        var result = _sort switch
        {
            ProcessSort.Name => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase),
            ProcessSort.Cpu => a.CpuValue.CompareTo(b.CpuValue),
            ProcessSort.Memory => a.MemoryValue.CompareTo(b.MemoryValue),
            ProcessSort.Io => a.IoValue.CompareTo(b.IoValue),
            ProcessSort.Pid => a.Pid.CompareTo(b.Pid),
            _ => string.Compare(a.Publisher, b.Publisher, StringComparison.CurrentCultureIgnoreCase),
        };
        // Only the chosen column is reversed. Ties then fall to name ascending and then process
        // number ascending, so equal values keep a fixed order whichever direction is chosen.
        if (_descending) result = -result;
        if (result != 0) return result;
        result = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        return result != 0 ? result : a.Pid.CompareTo(b.Pid);
    }

    private bool Matches(ProcessRowViewModel row, string query)
    {
        // The caller trims the query first. A null field never matches, and the process number
        // must equal the query exactly, so "12" does not find 123.
        bool Has(string? text) => text is not null && text.Contains(query, StringComparison.CurrentCultureIgnoreCase);
        var info = row.Info;
        return Has(row.Name) || Has(row.Friendly) || Has(row.Publisher) || Has(info.Path)
               || Has(info.Identity.User) || row.PidText == query
               || info.Services.Any(s => Has(s.Name) || Has(s.DisplayName));
    }

    private void Reorder()
    {
        // Whitespace-only text counts as no search, the same test that IsSearching makes.
        var query = SearchText.Trim();
        // A new list, so sorting it in place leaves the dictionary untouched. Dictionary order is
        // not meaningful, so every branch sorts.
        var all = _rows.Values.ToList();

        List<ProcessRowViewModel> ordered;
        if (query.Length > 0)
        {
            // While filtering, a flat list of matches reads better than a tree with the rest removed.
            ordered = all.Where(r => Matches(r, query)).ToList();
            ordered.Sort(Compare);
            // Indents left over from tree view are reset, since matches are shown flat.
            foreach (var row in all) row.Indent = 0;
        }
        else if (IsTreeView)
        {
            // The tree links rows by Pid and ParentPid and orders siblings with the same Compare
            // as the flat list.
            var rows = ProcessRules.Tree(all, r => r.Pid, r => r.Info.ParentPid, Comparer<ProcessRowViewModel>.Create(Compare));
            ordered = new List<ProcessRowViewModel>(rows.Count);
            foreach (var row in rows)
            {
                // Depth is capped at 12 levels of 16 each: depth 3 gives 48 and depth 20 gives
                // 192.
                row.Item.Indent = Math.Min(row.Depth, 12) * 16;
                ordered.Add(row.Item);
            }
        }
        else
        {
            ordered = all;
            ordered.Sort(Compare);
            foreach (var row in all) row.Indent = 0;
        }

        // Rows is brought into the new order with Rows.Move as the way to reposition items. The
        // count text is raised afterwards so it reads the updated Rows.
        ListSync.Apply(Rows, ordered, Rows.Move);
        OnPropertyChanged(nameof(ShownCountText));
    }

    /// <summary>How many processes the list is showing.</summary>
    public string ShownCountText => IsSearching
        ? Words.Count(Rows.Count, "match", "matches")
        : Words.Count(Rows.Count, "process", "processes");

    private void Apply(ProcessSnapshot snapshot)
    {
        _snapshot = snapshot;

        var stillThere = new HashSet<ProcessKey>();
        foreach (var info in snapshot.Processes)
        {
            stillThere.Add(info.Key);
            // An unseen key gets a new row; a known key updates the row it already has.
            if (_rows.TryGetValue(info.Key, out var row)) row.Update(info);
            else _rows[info.Key] = new ProcessRowViewModel(info);
        }

        // Drop the rows for processes that have gone.
        foreach (var key in _rows.Keys.Where(k => !stillThere.Contains(k)).ToList())
            _rows.Remove(key);

        var selected = SelectedRow;
        // The check runs after stale keys have left _rows but before Reorder takes the row out of
        // Rows.
        var gone = selected is not null && !_rows.ContainsKey(selected.Key) ? selected : null;
        // Set before SelectedRow is cleared below, so the setter skips Details.Clear.
        if (gone is not null) _closedSelection = gone;

        Reorder();

        if (gone is not null)
        {
            SelectedRow = null;
            // The panel then shows the process as closed rather than going blank.
            Details.ShowClosed(gone.Info);
        }
        else if (SelectedRow is { } shown)
        {
            // A selection still present gets the new figures from this snapshot.
            Details.Show(shown.Info, snapshot);
        }
        UpdateStatus();
    }

    /// <summary>A line about how the list is keeping up.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>What the processes together are using at the moment.</summary>
    public string UsageText
    {
        get => _usageText;
        private set => SetProperty(ref _usageText, value);
    }

    private void UpdateStatus()
    {
        // Until the first snapshot arrives, the initial "Looking at what is running" text stays.
        if (_snapshot is not { } snapshot) return;

        var verifying = snapshot.SignaturesPending > 0
            ? $" Checking who made {Words.Count(snapshot.SignaturesPending, "file", "files")}."
            : string.Empty;
        StatusText = IsPaused
            ? "Paused. The list stays as it is until you resume."
            : $"Updates every {(int)Interval.TotalSeconds} seconds while this page is open.{verifying}";

        // Memory sums PrivateWorkingSet over snapshot.Programs, not over every entry in Processes.
        var memory = ByteSize.Format(snapshot.Programs.Sum(p => p.Raw.PrivateWorkingSet));
        // Until the snapshot reports CPU figures, only memory is shown, along with a note that the
        // processor is being measured.
        UsageText = snapshot.HasCpu
            ? $"Processor in use: {ProcessWording.CpuText(snapshot.TotalCpuPercent)}. "
              + $"Memory used by programs: {memory}."
            : $"Memory used by programs: {memory}. Measuring the processor.";
    }

    /// <summary>The highlighted row.</summary>
    public ProcessRowViewModel? SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (!SetProperty(ref _selectedRow, value)) return;
            if (value is not null)
            {
                // A fresh selection ends any closed-process view.
                _closedSelection = null;
                Details.Show(value.Info, _snapshot);
            }
            else if (_closedSelection is null)
            {
                // Only a plain deselection empties the panel; a deselection made by Apply for a
                // vanished process does not.
                Details.Clear();
            }
            OnPropertyChanged(nameof(HasSelection));
            // Each of the three commands depends on the selection, so their enabled state is
            // re-queried.
            OpenLocationCommand.RaiseCanExecuteChanged();
            SearchWebCommand.RaiseCanExecuteChanged();
            EndProcessCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Whether a row is highlighted.</summary>
    public bool HasSelection => SelectedRow is not null;

    private void OpenLocation()
    {
        if (SelectedRow?.Info.Path is { } path) _dialogs.ShowFileInFolder(path);
    }

    private void SearchWeb()
    {
        if (SelectedRow?.Info is not { } info) return;
        // The path is used when known, otherwise the name. If SearchUrl gives null, nothing opens.
        if (ProcessWording.SearchUrl(info.Path ?? info.Name) is { } url) _dialogs.OpenWebPage(url);
    }

    private async Task EndAsync()
    {
        if (SelectedRow?.Info is not { } info) return;
        var logger = _workbench.Session.Logger;
        // Services are read afresh for this process ID at the time of the request, off the UI
        // thread, rather than taken from the last snapshot.
        var (services, withServices) = await Task.Run(() => _sampler.ServicesNow(info.Pid));

        var label = ProcessWording.Label(info);
        // The decision weighs the target, this app's own process ID and the sampler's context.
        var decision = EndProcessRules.Decide(
            new EndProcessTarget(info.Pid, info.Name, label, info.Path, services, withServices, info.Identity.IsCritical),
            ProcessSampler.OwnPid, _sampler.Context);

        if (!decision.Allowed)
        {
            logger.Info($"End process not offered for {info.Name} (PID {info.Pid}, {info.Path ?? "unknown path"}): {decision.Reason}", "whats-running");
            // A refusal is explained in a dialog with only an OK button, and nothing is ended.
            await _dialogs.ConfirmAsync(new DialogRequest
            {
                Title = decision.Title,
                Paragraphs = decision.Paragraphs,
                ConfirmText = "OK",
                CancelText = null,
            });
            return;
        }

        // Only this dialog's confirm leads to ending the process; its Careful tone and "Keep it
        // running" cancel frame the choice.
        var proceed = await _dialogs.ConfirmAsync(new DialogRequest
        {
            Title = decision.Title,
            Paragraphs = decision.Paragraphs,
            ConfirmText = decision.ConfirmText ?? "End process",
            CancelText = "Keep it running",
            Tone = DialogTone.Careful,
        });
        if (!proceed)
        {
            logger.Info($"End process cancelled for {info.Name} (PID {info.Pid}).", "whats-running");
            return;
        }

        // Ending takes place on the thread pool and is identified by key, name and path; the
        // result's message is shown as a notice.
        var result = await Task.Run(() => ProcessTerminator.End(info.Key, info.Name, info.Path, logger));
        _dialogs.Notify(result.Message, result.Succeeded ? NoticeTone.Good : NoticeTone.Warning);
        // Updates the list after ending. If a refresh is already under way, this call returns
        // without doing anything.
        await RefreshAsync();
    }
}
