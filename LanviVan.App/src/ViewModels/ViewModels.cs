using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using LanviVan.Core.Abstractions;
using System.ComponentModel;
using System.Collections.Generic;
using LanviVan.Core.Navigation;
using LanviVan.Core.Platform;

namespace LanviVan.App.ViewModels;

/// <summary>
/// One tool, wrapped for the UI.
/// </summary>
public sealed class ModuleViewModel : ObservableObject
{
    public IToolModule Model { get; }
    private readonly IModuleRunner _runner;
    private bool _isGrouped;

    public ObservableCollection<PlannedChangeViewModel> Changes { get; } = [];
    /// <summary>The changes, sectioned, once the tool has grouped them itself. Empty when it has not, and then the grid is shown flat exactly as it was.</summary>
    public ObservableCollection<ChangeGroupViewModel> Groups { get; } = [];
    public ObservableCollection<FindingViewModel> Findings { get; } = [];

    /// <summary>The same findings, with a Group to put them under.</summary>
    public ICollectionView FindingsView { get; }

    /// <summary>Whether these findings come apart into their own groups. When they do not, the panel reads the way it always has.</summary>
    public bool IsGrouped
    {
        get => _isGrouped;
        private set
        {
            if (SetProperty(ref _isGrouped, value))
            {
                OnPropertyChanged(nameof(IsFlat));
            }
        }
    }

    public bool IsFlat => !IsGrouped;
    public bool HasFindings => Findings.Count > 0;

    public bool ShowFindingsBelowPlan => HasFindings && Stage is ToolStage.Clear or ToolStage.Results;

    public AsyncRelayCommand AnalyzeCommand { get; }
    public AsyncRelayCommand ExecuteCommand { get; }
    public AsyncRelayCommand UndoCommand { get; }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand SelectNoneCommand { get; }
    public RelayCommand DismissLastRunCommand { get; }

    private AnalysisResult? _analysis;
    public AnalysisResult? Analysis
    {
        get => _analysis;
        private set => SetProperty(ref _analysis, value);
    }

    private string _statusText = "Not checked yet.";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>A caution about the plan as a whole. Null when there is none.</summary>
    private string? _warningText;
    public string? WarningText
    {
        get => _warningText;
        set
        {
            if (SetProperty(ref _warningText, value))
            {
                OnPropertyChanged(nameof(HasWarning));
            }
        }
    }

    public bool HasWarning => !string.IsNullOrWhiteSpace(WarningText);

    private ToolStage _stage;
    /// <summary>Where this tool is in its life, and so what its panel offers.</summary>
    public ToolStage Stage
    {
        get => _stage;
        set
        {
            // Nothing is raised when the stage is set to its current value, so listeners on
            // StageChanged only hear real moves.
            if (!SetProperty(ref _stage, value))
            {
                return;
            }

            // Every property that reads Stage is named here; a new one that depends on the stage
            // has to be added to this list or its binding goes stale.
            foreach (var name in new[]
            {
                nameof(IsNotChecked), nameof(IsChecking), nameof(IsReview), nameof(IsClear),
                nameof(IsResults), nameof(IsBlocked), nameof(IsApplying), nameof(IsWorking), nameof(IsUnavailable),
                nameof(RowStatusText), nameof(RowStatusTone), nameof(ActionText), nameof(HasAction), nameof(IsPrimaryAction), nameof(IsSecondaryAction),
                nameof(FoundText), nameof(ShowFindingsBelowPlan)
            })
            {
                OnPropertyChanged(name);
            }

            StageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? StageChanged;

    // Named flags, so a style can turn one part of a row on or off by binding to it.
    public bool IsNotChecked => Stage == ToolStage.NotChecked;
    public bool IsChecking => Stage == ToolStage.Checking;
    public bool IsReview => Stage == ToolStage.Review;
    public bool IsClear => Stage == ToolStage.Clear;
    public bool IsResults => Stage == ToolStage.Results;
    public bool IsBlocked => Stage == ToolStage.Blocked;
    public bool IsApplying => Stage == ToolStage.Applying;
    public bool IsWorking => Stage is ToolStage.Checking or ToolStage.Applying;
    public bool IsUnavailable => Stage == ToolStage.Unavailable;

    public string Name
    {
        get => Model.Name;
    }

    public string DisplayName
    {
        get => AppSections.DisplayName(Model.Id, Model.Name);
    }

    public override string ToString() => DisplayName;

    public string Description
    {
        get => Model.Description;
    }

    public string Id => Model.Id;
    public RiskLevel RiskLevel => Model.RiskLevel;
    public ToolCategory Category => Model.Category;
    public bool SupportsUndo => Model.SupportsUndo;

    /// <summary>A tool that only looks and never changes anything.</summary>
    public bool IsReadOnly => Model.Category is ToolCategory.Status or ToolCategory.Information
                             || Model is IReadOnlyTool;

    public string RiskText
    {
        get => Model.RiskLevel switch
        {
            RiskLevel.Safe => "Safe",
            RiskLevel.Moderate => Model.SupportsUndo ? "Reversible" : "Moderate",
            _ => "Careful",
        };
    }

    public string RiskTone
    {
        get => Model.RiskLevel switch
        {
            RiskLevel.Safe => "Good",
            RiskLevel.Moderate => "Info",
            _ => "Warning",
        };
    }

    /// <summary>The sentence that says why a tool is rated Safe, Reversible or Careful.</summary>
    public string RiskExplanation
    {
        get
        {
            // A tool's own non-empty note wins over the stock wording; an empty note falls through
            // to the text chosen by risk level.
            if (Model is IHasRiskNote noted && noted.RiskNote is { Length: > 0 } said)
            {
                return said;
            }

            return Model.RiskLevel switch
            {
                RiskLevel.Safe => IsReadOnly
                    ? "Safe: this tool only looks. It never changes anything."
                    : "Safe: it only clears things that Windows and your programs rebuild.",
                RiskLevel.Moderate => Model.SupportsUndo
                    ? "Reversible: you can undo what it changes, here or from History and undo."
                    : "Moderate: it has no undo of its own, so the restore point made first is the way back.",
                _ => "Careful: some of this cannot be undone, so it asks you again and says exactly what happens.",
            };
        }
    }

    public bool IsAvailable { get; }
    public string? UnavailableReason { get; }

    public ModuleViewModel(IToolModule model, IModuleRunner runner)
    {
        Model = model;
        _runner = runner;

        // Each command's can-run test also checks runner.IsBusy, so while any run is in flight,
        // Check, Apply, Undo and the select buttons are all disabled.
        AnalyzeCommand = new AsyncRelayCommand(_ => runner.AnalyzeAsync(this), _ => !runner.IsBusy && IsAvailable);
        ExecuteCommand = new AsyncRelayCommand(_ => runner.ExecuteAsync(this), _ => !runner.IsBusy && CanExecute);
        UndoCommand = new AsyncRelayCommand(_ => runner.UndoAsync(this), _ => !runner.IsBusy && CanUndo);
        SelectAllCommand = new RelayCommand(_ => SetAllSelected(true), _ => Changes.Count > 0 && !runner.IsBusy);
        SelectNoneCommand = new RelayCommand(_ => SetAllSelected(false), _ => Changes.Count > 0 && !runner.IsBusy);
        DismissLastRunCommand = new RelayCommand(_ => LastRunText = null);

        // Availability is asked once, here, and kept; a tool that reports unavailable stays in the
        // Unavailable stage for the life of this view model.
        IsAvailable = model.IsAvailable(out var reason);
        UnavailableReason = reason;
        // The backing field is set directly so no StageChanged or property notices fire before
        // anyone can be listening.
        _stage = IsAvailable ? ToolStage.NotChecked : ToolStage.Unavailable;

        // This is the shared default view of Findings, so any other binding to the same collection
        // sees this grouping too.
        FindingsView = CollectionViewSource.GetDefaultView(Findings);
        FindingsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FindingViewModel.Group)));
    }

    /// <summary>What the planned changes would reclaim, in bytes.</summary>
    public long FoundBytes => Changes.Sum(c => c.Model.BytesReclaimed);

    /// <summary>
    /// The figure shows only in Review, so bytes left over from an earlier plan never appear in
    /// other stages.
    /// </summary>
    public string FoundText => Stage == ToolStage.Review && FoundBytes > 0
        ? ByteSize.Format(FoundBytes) + " found"
        : string.Empty;

    /// <summary>The small status under a tool's name in the sidebar.</summary>
    public string RowStatusText => Stage switch
    {
        ToolStage.Unavailable => "Not available here",
        ToolStage.NotChecked => "Not checked yet",
        ToolStage.Checking => "Checking",
        ToolStage.Applying => "Working",
        ToolStage.Review => FoundBytes > 0
            ? ByteSize.Format(FoundBytes) + " found"
            : Words.Count(Changes.Count, "change", "changes") + " to review",
        ToolStage.Clear => "All clear",
        ToolStage.Blocked => "Could not check",
        ToolStage.Results => AttentionCount > 0
            ? Words.Count(AttentionCount, "thing", "things") + " worth a look"
            : "All good",
        _ => string.Empty,
    };

    public string RowStatusTone => Stage switch
    {
        ToolStage.Review => "Strong",
        ToolStage.Clear => "Good",
        ToolStage.Blocked => "Warning",
        ToolStage.Checking or ToolStage.Applying => "Info",
        ToolStage.Results => AttentionCount > 0 ? "Warning" : "Good",
        _ => "Quiet",
    };

    /// <summary>Findings worth attention, for the status line.</summary>
    private int AttentionCount => Findings.Count(f => f.Model.Severity is FindingSeverity.Warning or FindingSeverity.Error);

    /// <summary>What the single call to action on a row reads. Empty when the row has no action, such as an unavailable one.</summary>
    public string ActionText => Stage switch
    {
        ToolStage.NotChecked => "Check",
        ToolStage.Review => "Review",
        ToolStage.Unavailable => string.Empty,
        _ => "Open",
    };

    public bool HasAction => !string.IsNullOrEmpty(ActionText);

    /// <summary>Whether the row's action is the primary one: checking, or reviewing a plan.</summary>
    public bool IsPrimaryAction => Stage is ToolStage.NotChecked or ToolStage.Review;

    public bool IsSecondaryAction => HasAction && !IsPrimaryAction;

    private int _selectedCount;
    public int SelectedCount => _selectedCount;

    private long _selectedBytes;
    public long SelectedBytes => _selectedBytes;

    public bool CanExecute => Analysis is not null && SelectedCount > 0;

    public string SelectionText
    {
        get
        {
            var selected = SelectedCount;
            if (selected == 0)
            {
                return Changes.Count == 0 ? "Nothing to do." : "Nothing selected.";
            }

            // "All" is used only when every row is ticked, e.g. 3 of 3 gives "All 3 items
            // selected", 2 of 3 gives "2 of 3 items selected".
            var text = selected == Changes.Count
                ? "All " + Words.Count(selected, "item", "items") + " selected"
                : $"{selected} of {Words.Count(Changes.Count, "item", "items")} selected";

            return SelectedBytes > 0 ? text + ", " + ByteSize.Format(SelectedBytes) : text;
        }
    }

    public string ApplyText
    {
        get
        {
            // Removal tools with bytes to gain name the size, e.g. "Clear 1.2 GB"; the rest fall
            // back to counting changes.
            if (Model.Category == ToolCategory.Removal && SelectedBytes > 0)
            {
                return "Clear " + ByteSize.Format(SelectedBytes);
            }

            var selected = SelectedCount;
            return selected == 0 ? "Apply" : "Apply " + Words.Count(selected, "change", "changes");
        }
    }

    public UndoToken? LastUndoToken
    {
        get => _lastUndoToken;
        set
        {
            // Commands are refreshed even when the token is unchanged, since CanUndo depends on
            // it.
            SetProperty(ref _lastUndoToken, value);
            RefreshCommands();
        }
    }

    private UndoToken? _lastUndoToken;

    /// <summary>The undo file for the last run, when there was one.</summary>
    public string? LastUndoFile { get; set; }

    /// <summary>The history entry for the last run, when one was written.</summary>
    public string? LastRunHistoryId { get; set; }
    public bool CanUndo => Model.SupportsUndo && LastUndoToken is not null;

    private string? _lastRunText;
    public string? LastRunText
    {
        get => _lastRunText;
        set
        {
            if (SetProperty(ref _lastRunText, value))
            {
                OnPropertyChanged(nameof(HasLastRun));
            }
        }
    }

    public bool HasLastRun => !string.IsNullOrWhiteSpace(LastRunText);

    private string? _lastRunNote;
    public string? LastRunNote
    {
        get => _lastRunNote;
        set
        {
            if (SetProperty(ref _lastRunNote, value))
            {
                OnPropertyChanged(nameof(HasLastRunNote));
            }
        }
    }

    public bool HasLastRunNote => !string.IsNullOrWhiteSpace(LastRunNote);

    private string _lastRunTone = "Good";
    public string LastRunTone
    {
        get => _lastRunTone;
        set => SetProperty(ref _lastRunTone, value);
    }

    /// <summary>
    /// Shows what a Check or a change just did. <paramref name="extraNote"/> is
    /// for things worth saying that are not errors, such as that the machine will
    /// need a restart before the change works.
    /// </summary>
    public void ShowLastRun(ExecutionResult result, string? extraNote = null)
    {
        var notes = new List<string>();

        if (result.Errors.Count > 0)
        {
            notes.Add(string.Join(Environment.NewLine, result.Errors));
        }

        if (!string.IsNullOrWhiteSpace(extraNote))
        {
            notes.Add(extraNote);
        }

        // Any error turns the tone to Warning, even when the run as a whole reports success.
        LastRunTone = result.Succeeded && result.Errors.Count == 0 ? "Good" : "Warning";
        LastRunNote = notes.Count == 0 ? null : string.Join(Environment.NewLine, notes);
        LastRunText = result.Summary;
        // The summary also replaces the status line, overwriting the text from the last check.
        StatusText = result.Summary;
    }

    public void ApplyAnalysis(AnalysisResult result)
    {
        Analysis = result;
        Changes.Clear();
        // The totals are rebuilt from the rows that start ticked; they must be zeroed first
        // because OnRowTicked only ever adds or subtracts.
        _selectedCount = 0;
        _selectedBytes = 0;

        // Notes are left out of the grid, so they never count toward the selection, the bytes
        // found or the Review stage.
        foreach (var change in result.Changes.Where(c => c.Kind != ChangeKind.Note))
        {
            var vm = new PlannedChangeViewModel(change);
            // The handler captures this row; the old rows are dropped by Clear without being
            // unhooked, so they must not be ticked after replacement.
            vm.SelectionChanged += (_, _) => OnRowTicked(vm);
            Changes.Add(vm);

            if (vm.IsSelected)
            {
                _selectedCount++;
                _selectedBytes += change.BytesReclaimed;
            }
        }

        // The sections, when the tool carries any. A change that has none goes with the rest, and with the tools that carry no group at all nothing changes: the grid is shown flat, exactly as it always was.
        Groups.Clear();
        // One grouped change is enough to section the whole plan; the ungrouped rest then fall
        // under "Other", e.g. changes tagged "Cache", none and "Cache" give a "Cache" group of two
        // and an "Other" group of one.
        IsGrouped = Changes.Any(c => c.Model.Group is not null);

        if (IsGrouped)
        {
            // GroupBy keeps the order each group first appears in the plan, so sections follow the
            // tool's own order.
            foreach (var group in Changes.GroupBy(c => c.Model.Group ?? "Other"))
            {
                Groups.Add(new ChangeGroupViewModel(group.Key, group.ToList()));
            }
        }

        Findings.Clear();
        foreach (var finding in result.Findings)
        {
            Findings.Add(new FindingViewModel(finding, _runner.OpenLink));
        }
        OnPropertyChanged(nameof(HasFindings));
        OnPropertyChanged(nameof(ShowFindingsBelowPlan));

        // A blocked reason, when there is one, replaces the summary on the status line.
        StatusText = result.BlockedReason ?? result.Summary;
        WarningText = result.Warnings.Count == 0 ? null : string.Join(Environment.NewLine, result.Warnings);
        // Selection notices are raised before the stage changes, so anything reacting to
        // StageChanged reads the new counts.
        OnSelectionChanged();

        // The stage is set only after Changes and Analysis are filled, since StageFromAnalysis
        // reads both.
        Stage = StageFromAnalysis();
        // These are raised again because the Stage setter stays silent when the stage is
        // unchanged, e.g. Review to Review with a different byte total.
        OnPropertyChanged(nameof(FoundBytes));
        OnPropertyChanged(nameof(FoundText));
        OnPropertyChanged(nameof(RowStatusText));
        OnPropertyChanged(nameof(RowStatusTone));
        PlanChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when the plan is replaced or cleared.</summary>
    public event EventHandler? PlanChanged;

    public void ClearPlan()
    {
        Analysis = null;
        Changes.Clear();
        _selectedCount = 0;
        _selectedBytes = 0;
        Groups.Clear();
        Findings.Clear();
        WarningText = null;
        IsGrouped = false;
        OnPropertyChanged(nameof(HasFindings));
        OnPropertyChanged(nameof(ShowFindingsBelowPlan));
        OnSelectionChanged();

        // With Analysis null this lands in NotChecked, or Unavailable for a tool that cannot run
        // here.
        Stage = StageFromAnalysis();
        OnPropertyChanged(nameof(FoundBytes));
        PlanChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The stage a plan lands in once it has been seen: informational when the
    /// tool never changes anything, otherwise whether there is anything to do.
    /// </summary>
    public ToolStage StageFromAnalysis()
    {
        if (!IsAvailable)
        {
            return ToolStage.Unavailable;
        }

        if (Analysis is null)
        {
            return ToolStage.NotChecked;
        }

        // A blocked check outranks the rest, so a blocked plan is never shown as clear or as
        // results.
        if (Analysis.BlockedReason is not null)
        {
            return ToolStage.Blocked;
        }

        // A read-only tool has nothing to do, so finding nothing is not a clear
        // bill of health; it is simply the end of a look.
        if (IsReadOnly)
        {
            return ToolStage.Results;
        }

        // Only changes that are not notes count, so a plan holding nothing but notes lands in
        // Clear.
        return Changes.Count > 0 ? ToolStage.Review : ToolStage.Clear;
    }

    /// <summary>Puts the stage back to what the plan says.</summary>
    public void RestoreStageFromAnalysis() => Stage = StageFromAnalysis();

    /// <summary>Raised when the grid's selection changes, so other states can follow it.</summary>
    public event EventHandler? SelectionChanged;

    private void SetAllSelected(bool value)
    {
        // The flag is cleared in finally, so a throwing setter cannot leave later ticks silenced
        // for good.
        _settingAll = true;
        try
        {
            foreach (var change in Changes)
            {
                change.IsSelected = value;
            }
        }
        finally
        {
            _settingAll = false;
        }
        OnSelectionChanged();
    }

    /// <summary>
    /// One row ticked or unticked. The running totals are kept in step here; on
    /// the UI thread the change notice is queued, so several ticks raise it once.
    /// </summary>
    private void OnRowTicked(PlannedChangeViewModel row)
    {
        // The totals move by one row at a time and assume the flag really flipped; a
        // SelectionChanged raised without a change in IsSelected would put them out of step.
        var delta = row.IsSelected ? 1 : -1;
        _selectedCount += delta;
        _selectedBytes += delta * row.Model.BytesReclaimed;

        // During select all or none the totals still follow every row, but the notice is held back
        // and raised once by SetAllSelected when the loop is done.
        if (_settingAll)
        {
            return;
        }

        // Off the UI thread, or with no application running, there is nothing to queue on, so the
        // notice is raised at once.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && dispatcher.CheckAccess())
        {
            // Once, not once per tick
            if (_selectionQueued)
            {
                return;
            }

            _selectionQueued = true;
            // ContextIdle runs after input and rendering work, so a burst of ticks in one pass
            // ends in a single notice with the final totals.
            dispatcher.BeginInvoke(
                DispatcherPriority.ContextIdle,
                (Action)(() => { _selectionQueued = false; OnSelectionChanged(); }));
            return;
        }
        OnSelectionChanged();
    }

    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedBytes));
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(ApplyText));
        OnPropertyChanged(nameof(CanExecute));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        RefreshCommands();
    }

    private bool _settingAll;

    /// <summary>True while an OnRowTicked is queued and before OnSelectionChanged has run.</summary>
    private bool _selectionQueued;

    public void RefreshCommands()
    {
        AnalyzeCommand.RaiseCanExecuteChanged();
        ExecuteCommand.RaiseCanExecuteChanged();
        UndoCommand.RaiseCanExecuteChanged();
        SelectAllCommand.RaiseCanExecuteChanged();
        SelectNoneCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanExecute));
        OnPropertyChanged(nameof(CanUndo));
    }
}

/// <summary>A small base for the toolkit's own view models.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing and return false, which callers use to skip their dependent
        // notices.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

/// <summary>
/// Maps the toolkit's own statuses onto what the overview shows. A tone is a name a style
/// already carries.
/// </summary>
public static class Overview
{
    public static CheckOverview From(IEnumerable<ModuleViewModel> modules)
    {
        // Only a snapshot of each tool is passed on, so the overview is built again to reflect
        // later changes.
        return CheckOverviewBuilder.Build(modules.Select(m => new ModuleCheckState(
            m.Id, m.Category, m.RiskLevel, m.Model.IncludeInTuneUp, m.IsReadOnly, m.Analysis)));
    }

    /// <summary>The colour, as the styles name it. The names are the same ones the plan's own indicators carry, so a tone means one thing wherever it appears.</summary>
    public static string ToneOf(OverviewStatus status) => status switch
    {
        OverviewStatus.Good => "Good",
        OverviewStatus.CouldNotCheck => "Warning",
        OverviewStatus.Problem => "Problem",
        _ => "Quiet",
    };

    /// <summary>The glyph, by the key the styles give each one.</summary>
    public static string IconOf(OverviewStatus status) => status switch
    {
        OverviewStatus.Good => "Icon.Ok",
        OverviewStatus.CouldNotCheck => "Icon.Info",
        OverviewStatus.Problem => "Icon.Warning",
        _ => "Icon.Clock",
    };

    public static string ToneOf(FindingSeverity severity) => severity switch
    {
        FindingSeverity.Error => "Problem",
        FindingSeverity.Warning => "Warning",
        FindingSeverity.Success => "Good",
        _ => "Info",
    };
}

/// <summary>
/// One of the areas the home window answers, wrapped for the page.
/// </summary>
public sealed class OverviewCardViewModel : ObservableObject
{
    private OverviewCard? _card;

    private readonly ICommand _review;

    public OverviewCardViewModel(OverviewArea area, ICommand review)
    {
        Area = area;
        _review = review;
    }

    public OverviewArea Area { get; }
    public ICommand ReviewCommand => _review;

    /// <summary>
    /// Before the first Update, the card falls back to the area's name and the Unknown status.
    /// </summary>
    public string Title => _card?.Title ?? Area.ToString();

    /// <summary>The line under the title.</summary>
    public string StatusText => _card?.StatusText ?? CheckOverview.StatusTextFor(OverviewStatus.Unknown);

    /// <summary>What a style looks for: Good, Warning, Problem, or Quiet.</summary>
    public string Tone => Overview.ToneOf(_card?.Status ?? OverviewStatus.Unknown);

    public string IconKey => Overview.IconOf(_card?.Status ?? OverviewStatus.Unknown);

    public string Number => _card?.Number ?? "--";
    public string NumberCaption => _card?.NumberCaption ?? string.Empty;
    public string Detail => _card?.Detail ?? string.Empty;

    /// <summary>Where the review goes, as plain text so the layer above does not need the navigation's id type.</summary>
    public string SectionId => _card?.SectionId ?? "home";

    public string ReviewName => "Review " + Title;

    /// <summary>Everything the card shows, in one line.</summary>
    public string SpokenText => $"{Title}: {StatusText}. {Number} {NumberCaption}. {Detail}";

    public override string ToString() => SpokenText;

    public void Update(OverviewCard card)
    {
        _card = card;
        foreach (var name in new[]
        {
            nameof(Title), nameof(StatusText), nameof(Tone), nameof(IconKey), nameof(Number),
            nameof(NumberCaption), nameof(Detail), nameof(SectionId), nameof(ReviewName), nameof(SpokenText),
        })
        {
            OnPropertyChanged(name);
        }
    }
}

/// <summary>
/// One thing to deal with, wrapped for the list. The module it came from is kept so the
/// row can open exactly that page rather than going back through the sidebar.
/// </summary>
public sealed class OverviewItemViewModel
{
    public OverviewItemViewModel(OverviewItem item, ModuleViewModel module)
    {
        Item = item;
        Module = module;
    }

    public OverviewItem Item { get; }
    public ModuleViewModel Module { get; }

    public string Title => Item.Title;
    public override string ToString() => Title;

    public string Source => "From " + Module.DisplayName;
    public string Tone => Overview.ToneOf(Item.Severity);
    public string OpenName => "Open " + Module.DisplayName + " for " + Item.Title;
}
