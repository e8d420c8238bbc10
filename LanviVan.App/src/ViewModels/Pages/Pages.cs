/*
 * View models for four pages: a disk cleanup page with its per-tool rows, a help page with its
 * question topics, and a history page. The cleanup page chooses workbench modules to become rows.
 * Every module, row or workbench change goes through one Refresh method, which re-raises the row
 * and page computed properties and the command enablement. Rows keep their own tick state and call
 * back into the page when it changes. The help page rebuilds its support details text through a
 * supplied delegate on each showing and before copying. The history page reloads history on each
 * showing, and marks the first undoable item only when a highlight was requested beforehand.
 */
using System.Collections.ObjectModel;

using LanviVan.App.Services;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Support;
using LanviVan.Core.Updating;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>
/// Free up space: the cleanup tools, a tick box per row, and one button.
/// </summary>
public sealed class FreeUpSpacePageViewModel : PageViewModel
{
    private readonly Workbench _workbench;
    private bool _isDeepExpanded;

    public FreeUpSpacePageViewModel(Workbench workbench, MainViewModel shell)
    {
        _workbench = workbench;

        // Ids in this array sort first, in array order. Any other id maps to order.Length, so it
        // sorts after them, and OrderBy is stable, so those keep their workbench order. For
        // example, browser-cache maps to 1 and an unlisted id maps to 3.
        var order = new[] { "temp-cleanup", "browser-cache", "system-cleanup" };
        // Rows take cleanup tools that are not Aggressive, are not read-only and are not
        // deep-cleanup, which gets its own box. Each row gets Refresh as its change callback.
        Rows = new ObservableCollection<SpaceRowViewModel>(
            workbench.Modules.Where(m => m.Category == ToolCategory.Cleanup
                && m.RiskLevel != RiskLevel.Aggressive && m.Id != "deep-cleanup"
                && m.Model is not IReadOnlyTool)
                .OrderBy(m => { var i = Array.IndexOf(order, m.Id); return i < 0 ? order.Length : i; })
                .Select(m => new SpaceRowViewModel(m, shell, Refresh)));

        DeepCleanup = workbench.Find("deep-cleanup");
        SpaceMap = workbench.Find("space-map");
        OpenSpaceMapCommand = new RelayCommand(_ => { if (SpaceMap is not null) { shell.OpenTool(SpaceMap, "space"); } }, _ => SpaceMap is not null);
        // Clean up is enabled only while the workbench is idle and at least one row is both ticked
        // and has work.
        CleanUpCommand = new AsyncRelayCommand(_ => CleanUpAsync(), _ => !workbench.IsBusy && Ticked().Any());
        // Checking passes every row's module, but the command is enabled only while idle and when
        // at least one module is available.
        CheckCommand = new AsyncRelayCommand(_ => workbench.CheckManyAsync(Rows.Select(r => r.Module)), _ => !workbench.IsBusy && Rows.Any(r => r.Module.IsAvailable));
        OpenDeepCleanupCommand = new RelayCommand(_ => { if (DeepCleanup is not null) { shell.OpenTool(DeepCleanup, "space"); } }, _ => DeepCleanup is not null);
        // Busy changes must re-query both commands, because their CanExecute reads
        // workbench.IsBusy.
        workbench.BusyChanged += (_, _) => Refresh();
        foreach (var row in Rows)
        {
            // Stage, plan and selection changes all alter sizes, totals and HasWork, so each one
            // triggers a full Refresh.
            row.Module.StageChanged += (_, _) => Refresh();
            row.Module.PlanChanged += (_, _) => Refresh();
            row.Module.SelectionChanged += (_, _) => Refresh();
        }
        if (DeepCleanup is not null)
        {
            // The deep cleanup box shows only a status line, so only that property is re-raised,
            // not the whole page.
            DeepCleanup.StageChanged += (_, _) => OnPropertyChanged(nameof(DeepStatusText));
        }
    }

    public override string NavId => "space";
    public override System.Windows.Input.ICommand? CheckAgainKeyCommand => CheckCommand;
    /// <summary>
    /// Matches by reference against the row modules and the deep cleanup module; a null active
    /// module gives false.
    /// </summary>
    public override bool ShowsWork(ModuleViewModel active) => active is not null && (Rows.Any(r => ReferenceEquals(r.Module, active)) || ReferenceEquals(active, DeepCleanup));

    public Workbench Workbench => _workbench;
    public ObservableCollection<SpaceRowViewModel> Rows { get; }
    public bool HasRows => Rows.Count > 0;
    public AsyncRelayCommand CleanUpCommand { get; }
    public AsyncRelayCommand CheckCommand { get; }
    public RelayCommand OpenDeepCleanupCommand { get; }

    /// <summary>
    /// A ticked row with no work is left out, so it adds nothing to totals, the dialog or the run.
    /// </summary>
    private IEnumerable<SpaceRowViewModel> Ticked() => Rows.Where(r => r.IsIncluded && r.HasWork);

    /// <summary>
    /// Recomputed on every read from the current ticks and selections; Refresh raises it so
    /// bindings re-read it.
    /// </summary>
    public long TotalBytes => Ticked().Sum(r => r.Module.SelectedBytes);
    public string CheckText => Rows.Any(r => r.Module.Analysis is not null) ? "Check again" : "Check";
    public string CleanUpText => TotalBytes > 0 ? $"Preview and clean up {ByteSize.Format(TotalBytes)}" : "Preview and clean up";
    /// <summary>
    /// Precedence matters. Any row checking wins. Next, if every row is not checked or unavailable,
    /// it says not checked; an empty Rows also lands here because All is true. Only after that do
    /// the bytes decide.
    /// </summary>
    public string TotalText => Rows.Any(r => r.Module.IsChecking) ? "Checking"
        : Rows.All(r => r.Module.IsNotChecked || r.Module.IsUnavailable) ? "Not checked yet"
        : TotalBytes > 0 ? $"{ByteSize.Format(TotalBytes)} can be cleared" : "Nothing to clear right now";

    public ModuleViewModel? SpaceMap { get; }
    public bool HasSpaceMap => SpaceMap is not null;
    public RelayCommand OpenSpaceMapCommand { get; }

    /// <summary>The Deep cleanup tool, kept apart from the cleanup rows.</summary>
    public ModuleViewModel? DeepCleanup { get; }
    public bool HasDeepCleanup => DeepCleanup is not null;

    /// <summary>Whether the Deep cleanup box is expanded.</summary>
    public bool IsDeepExpanded { get => _isDeepExpanded; set => SetProperty(ref _isDeepExpanded, value); }
    public string DeepStatusText => DeepCleanup?.RowStatusText ?? string.Empty;

    private Task CleanUpAsync()
    {
        // The selection is captured once, so the dialog items, the total and the executed modules
        // all come from the same set.
        var selected = Ticked().ToList();
        var total = selected.Sum(r => r.Module.SelectedBytes);
        var request = new DialogRequest
        {
            Title = total > 0 ? $"Clean up {ByteSize.Format(total)}?" : "Clean up?",
            Paragraphs = new[]
            {
                "These are files Windows and your programs make again by themselves when they need them. Your documents, photos, downloads and OneDrive are never touched.",
                "A restore point is made first. Cleared files are not kept, so this cannot be undone, and nothing you use needs them back.",
            },
            Items = selected.Select(r => new DialogItem(r.Name, r.Module.SelectedBytes > 0 ? $"{ByteSize.Format(r.Module.SelectedBytes)} to clear" : Words.Count(r.Module.SelectedCount, "item", "items"))).ToList(),
            ConfirmText = total > 0 ? $"Clean up {ByteSize.Format(total)}" : "Clean up",
        };
        // Confirmation is left to the workbench, which gets the module list together with the
        // dialog request and a text label.
        return _workbench.ExecuteManyAsync(selected.Select(r => r.Module).ToList(), request, "Brightfix before Free up space");
    }

    public override void OnShown()
    {
        // Only modules that were never checked are checked automatically, and only while the
        // workbench is idle; the returned task is not awaited.
        var unchecked_ = Rows.Select(r => r.Module).Where(m => m.IsNotChecked).ToList();
        if (unchecked_.Count > 0 && !_workbench.IsBusy)
        {
            _workbench.CheckManyAsync(unchecked_);
        }
    }

    /// <summary>
    /// Rows refresh first, then the page totals, then command enablement.
    /// </summary>
    private void Refresh()
    {
        foreach (var row in Rows)
        {
            row.Refresh();
        }
        OnPropertyChanged(nameof(TotalBytes));
        OnPropertyChanged(nameof(CleanUpText));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(CheckText));
        CleanUpCommand.RaiseCanExecuteChanged();
        CheckCommand.RaiseCanExecuteChanged();
    }
}

/// <summary>One checkable cleanup row on the Free up space page.</summary>
public sealed class SpaceRowViewModel : ObservableObject
{
    private readonly Action _changed;
    /// <summary>
    /// Rows start ticked, so every row with work is included by default.
    /// </summary>
    private bool _isIncluded = true;

    public SpaceRowViewModel(ModuleViewModel module, MainViewModel shell, Action changed)
    {
        Module = module;
        _changed = changed;
        OpenCommand = new RelayCommand(_ => shell.OpenTool(module, "space"), null);
    }

    public ModuleViewModel Module { get; }
    public RelayCommand OpenCommand { get; }

    public string Name => Module.DisplayName;
    public string Description => Module.Description;
    /// <summary>
    /// SetProperty returns true only on a real change, so setting the same value does not trigger a
    /// page refresh.
    /// </summary>
    public bool IsIncluded { get => _isIncluded; set { if (SetProperty(ref _isIncluded, value)) { _changed(); } } }

    /// <summary>
    /// Needs an analysis with no blocked reason and at least one selected item; a null analysis
    /// gives false.
    /// </summary>
    public bool HasWork => Module.Analysis is { BlockedReason: null } && Module.SelectedCount > 0;
    public bool CanTick => HasWork;

    /// <summary>
    /// Busy and failure stages show a fixed label. Otherwise bytes are shown when above zero, else
    /// an item count when there is work, else the nothing-to-clear text. For example, 0 bytes with
    /// 3 selected items and an unblocked analysis gives a count of 3 items.
    /// </summary>
    public string SizeText => Module.Stage switch
    {
        ToolStage.Unavailable => "Not available",
        ToolStage.NotChecked => "Not checked",
        ToolStage.Checking => "Checking",
        ToolStage.Applying => "Clearing",
        ToolStage.Blocked => "Could not check",
        _ => Module.SelectedBytes > 0 ? ByteSize.Format(Module.SelectedBytes) : HasWork ? Words.Count(Module.SelectedCount, "item", "items") : "Nothing to clear",
    };
    public string SizeTone => HasWork ? "Strong" : "Quiet";
    public string IncludeName => $"Include {Name}, {SizeText}";

    public string OpenName => $"See what is in {Name}";

    /// <summary>
    /// Raises only the properties that follow module state; Name, Description and OpenName are not
    /// raised here.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(HasWork));
        OnPropertyChanged(nameof(CanTick));
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(SizeTone));
        OnPropertyChanged(nameof(IncludeName));
    }
}

/// <summary>One question and the answer beneath it.</summary>
public sealed class HelpTopicViewModel : ObservableObject
{
    private bool _isExpanded;

    /// <summary>
    /// Question and answer are copied once; later changes to the topic are not picked up.
    /// </summary>
    public HelpTopicViewModel(HelpTopic topic)
    {
        Question = topic.Question;
        Answer = topic.Answer;
    }

    public string Question { get; }
    public IReadOnlyList<string> Answer { get; }

    /// <summary>Whether the answer is showing.</summary>
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
}

/// <summary>Help and support: the questions, the support address, version, and what else this is.</summary>
public sealed class HelpPageViewModel : PageViewModel
{
    private readonly IDialogService _dialogs;
    private readonly IClipboardService _clipboard;
    private readonly Func<SupportDetails> _collectDetails;
    private bool _showDetails;
    private string _detailsText = string.Empty;

    public HelpPageViewModel(IDialogService dialogs, IClipboardService clipboard, Welcome welcome, Func<SupportDetails> collectDetails)
    {
        _dialogs = dialogs;
        _clipboard = clipboard;
        _collectDetails = collectDetails;
        // Topics are built once from the static FAQ content when the page is constructed.
        Topics = HelpContent.Faq.Select(t => new HelpTopicViewModel(t)).ToList();

        ShowWelcomeCommand = new AsyncRelayCommand(_ => welcome.ShowAsync(), null);
        CopyEmailCommand = new RelayCommand(_ => Copy("support@cleanup-tool.example", "Copied the support address."), null);
        OpenWebsiteCommand = new RelayCommand(_ => dialogs.OpenWebPage("https://cleanup-tool.example"), null);
        // Details are rebuilt just before copying, so the copied text matches the current state
        // and not the state from the last showing.
        CopyDetailsCommand = new RelayCommand(_ => { RefreshDetails(); Copy(DetailsText, "Copied. Paste it into your email to support."); }, null);
        OpenReleaseNotesCommand = new RelayCommand(_ => dialogs.OpenWebPage("https://cleanup-tool.example/download/"), null);
    }

    public override string NavId => "help";

    /// <summary>
    /// Each showing collects fresh support details through the supplied delegate.
    /// </summary>
    public override void OnShown() => RefreshDetails();

    public IReadOnlyList<HelpTopicViewModel> Topics { get; }

    public AsyncRelayCommand ShowWelcomeCommand { get; }
    public string SupportEmail => "support@cleanup-tool.example";
    public string WebsiteText => "cleanup-tool.example";

    public RelayCommand CopyEmailCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }

    public RelayCommand CopyDetailsCommand { get; }

    /// <summary>The details to put into a support email, shown and copied as one block.</summary>
    public string DetailsText { get => _detailsText; private set => SetProperty(ref _detailsText, value); }

    public bool ShowDetails { get => _showDetails; set => SetProperty(ref _showDetails, value); }

    private void RefreshDetails() => DetailsText = _collectDetails().ToText();

    /// <summary>
    /// The result of TrySetText decides which notice appears; a failed copy shows a warning asking
    /// the user to retry.
    /// </summary>
    private void Copy(string text, string done)
    {
        if (_clipboard.TrySetText(text))
        {
            _dialogs.Notify(done, NoticeTone.Good);
        }
        else
        {
            _dialogs.Notify("The clipboard is busy. Wait a moment and try again.", NoticeTone.Warning);
        }
    }

    /// <summary>
    /// Version.ToString(3) gives the major, minor and build fields, such as 2.1.0.
    /// </summary>
    public string VersionText => $"Brightfix {UpdateService.CurrentVersion.ToString(3)} by Northfield Software";
    public string PublisherText => "Published by Northfield Software Ltd";
    public bool HasReleasePage => true;
    public string ReleasePageText => "cleanup-tool.example/download";
    public RelayCommand OpenReleaseNotesCommand { get; }
}

/// <summary>
/// What has been done, kept after you close the window.
/// </summary>
public sealed class HistoryPageViewModel : PageViewModel
{
    private readonly IDialogService _dialogs;

    public HistoryPageViewModel(Workbench workbench, IDialogService dialogs)
    {
        Workbench = workbench;
        _dialogs = dialogs;
        OpenLogsCommand = new RelayCommand(_ => dialogs.OpenFolder(LogPaths.Logs), null);
    }

    public override string NavId => "history";

    public Workbench Workbench { get; }

    public RelayCommand OpenLogsCommand { get; }

    /// <summary>
    /// A one-shot flag: RequestHighlight sets it and the next ShowAsync clears it.
    /// </summary>
    private bool _highlightRequested;
    private HistoryItemViewModel? _highlightedItem;

    /// <summary>
    /// The newest change you can still undo, marked for a moment.
    /// </summary>
    public HistoryItemViewModel? HighlightedItem { get => _highlightedItem; private set => SetProperty(ref _highlightedItem, value); }

    /// <summary>
    /// Takes effect on the next showing, so it should be called before the page is shown.
    /// </summary>
    public void RequestHighlight() => _highlightRequested = true;

    /// <summary>
    /// The task is discarded, so any exception stays inside it and is never observed here.
    /// </summary>
    public override void OnShown() => _ = ShowAsync();

    /// <summary>
    /// History is loaded before anything else, so the undoable search sees the current list. Any
    /// earlier highlight is cleared on every showing, even without a request. The flag is reset
    /// before the search, so each request highlights at most once.
    /// </summary>
    private async Task ShowAsync()
    {
        await Workbench.LoadHistoryAsync();
        // The item's own flag must be cleared as well as the property, or the old item would stay
        // marked.
        if (HighlightedItem is { } earlier)
        {
            earlier.IsHighlighted = false;
        }
        HighlightedItem = null;
        if (!_highlightRequested)
        {
            return;
        }
        _highlightRequested = false;
        var target = NewestUndoable(Workbench.History);
        if (target is null)
        {
            _dialogs.Notify("There is nothing to undo right now. Changes that can be undone show an Undo button here.", NoticeTone.Info);
            return;
        }
        target.IsHighlighted = true;
        HighlightedItem = target;
    }

    /// <summary>The first change in the list that can still be undone.</summary>
    public static HistoryItemViewModel? NewestUndoable(IEnumerable<HistoryItemViewModel> items) =>
        items.FirstOrDefault(i => i.CanUndo);
}
