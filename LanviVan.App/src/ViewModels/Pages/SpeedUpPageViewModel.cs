using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>
/// Speed the computer up: what starts with Windows, in three lists, with the tool's
/// suggestions of what can be turned off.
/// </summary>
public sealed class SpeedUpPageViewModel : PageViewModel
{
    public SpeedUpPageViewModel(ModuleViewModel startup, Workbench workbench, Preferences preferences,
        ModuleViewModel? memory = null, MainViewModel? shell = null, ModuleViewModel? setup = null)
    {
        Module = startup;
        Workbench = workbench;
        Preferences = preferences;
        MemoryModule = memory;
        // Opening the memory tool also starts its check, but only when the tool has not been
        // checked yet and nothing else is running. The result is not awaited, so the click returns
        // at once.
        OpenMemoryCommand = new RelayCommand(_ => { if (memory is not null && shell is not null) { shell.OpenTool(memory, "speed"); if (memory.Stage == ToolStage.NotChecked && !workbench.IsBusy) _ = workbench.AnalyzeAsync(memory); } }, _ => memory is not null && shell is not null);
        if (memory is not null)
        {
            // The memory card text is worked out from the module, so it has to be raised again
            // whenever that module's stage or plan moves.
            memory.StageChanged += (_, _) => RaiseMemoryChanged();
            memory.PlanChanged += (_, _) => RaiseMemoryChanged();
        }
        SetupModule = setup;
        // This follows the same pattern as the memory tool: open it, then start a first check only
        // if it has not been checked and the workbench is idle.
        OpenSetupCommand = new RelayCommand(_ => { if (setup is not null && shell is not null) { shell.OpenTool(setup, "speed"); if (setup.Stage == ToolStage.NotChecked && !workbench.IsBusy) _ = workbench.AnalyzeAsync(setup); } }, _ => setup is not null && shell is not null);
        if (setup is not null)
        {
            setup.StageChanged += (_, _) => RaiseSetupChanged();
            setup.PlanChanged += (_, _) => RaiseSetupChanged();
        }
        // The section's other tools have no card of their own here, so they are listed to be
        // opened on their own pages, as the Speed up category page lists them without a startup tool.
        OtherTools = workbench.Modules
            .Where(m => MainViewModel.NavIdFor(m) == NavId && m != startup && m != memory && m != setup)
            .ToList();
        OpenToolCommand = new RelayCommand(p => { if (p is ModuleViewModel tool) shell?.OpenTool(tool, NavId); }, _ => shell is not null);
        // A reset only makes sense while something is pending and nothing is being applied or
        // analysed.
        ResetCommand = new RelayCommand(_ => Module?.SelectNoneCommand.Execute(null), _ => HasPending && !workbench.IsBusy);
        TurnOffSuggestionsCommand = new RelayCommand(_ => TurnOffSuggestions(),
            _ => HasUntickedSuggestions && !workbench.IsBusy);
        // Both commands depend on the busy flag, so the buttons must be re-enabled or disabled
        // when the workbench starts or stops.
        workbench.BusyChanged += (_, _) =>
        {
            ResetCommand.RaiseCanExecuteChanged();
            TurnOffSuggestionsCommand.RaiseCanExecuteChanged();
        };
        if (startup is not null)
        {
            // A new plan means new findings, so all three lists are rebuilt from scratch.
            startup.PlanChanged += (_, _) => Rebuild();
            startup.StageChanged += (_, _) => OnPropertyChanged(nameof(ShowEmpty));
            // Ticking or unticking changes every row's state and the suggestion headline. Each
            // item refreshes itself here because the rows hold no event wiring of their own.
            startup.SelectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(PendingCount));
                OnPropertyChanged(nameof(HasPending));
                OnPropertyChanged(nameof(PendingText));
                ResetCommand.RaiseCanExecuteChanged();
                foreach (var item in Items.Concat(TaskItems).Concat(ServiceItems))
                {
                    item.Refresh();
                }
                RaiseSuggestionsChanged();
            };
        }
        // The first build runs after the handlers are attached, so an analysis already present
        // when the page is made is still shown.
        Rebuild();
    }

    public override string NavId => "speed";

    public override bool ShowsWork(ModuleViewModel? active) => active is not null && ReferenceEquals(active, Module);

    public ModuleViewModel? Module { get; }

    public bool HasModule => Module is not null;

    public Workbench Workbench { get; }

    public Preferences Preferences { get; }

    /// <summary>One entry per program on the list.</summary>
    public ObservableCollection<StartupItemViewModel> Items { get; } = new();

    /// <summary>One entry per scheduled task that starts without being asked.</summary>
    public ObservableCollection<StartupItemViewModel> TaskItems { get; } = new();

    /// <summary>One entry per service that starts without being asked.</summary>
    public ObservableCollection<StartupItemViewModel> ServiceItems { get; } = new();

    public bool HasItems => Items.Count > 0;

    public bool HasTaskItems => TaskItems.Count > 0;

    public bool HasServiceItems => ServiceItems.Count > 0;

    /// <summary>The programs and tasks the tool can suggest turning off.</summary>
    private IEnumerable<StartupItemViewModel> Suggestable => Items.Concat(TaskItems);

    /// <summary>
    /// The empty message needs all three lists to be empty and the tool to be in its Clear stage.
    /// </summary>
    public bool ShowEmpty => Items.Count == 0 && TaskItems.Count == 0 && ServiceItems.Count == 0 && Module?.Stage == ToolStage.Clear;

    /// <summary>Puts every choice back as the tool found it, before any have been applied.</summary>
    public RelayCommand ResetCommand { get; }

    public ModuleViewModel? MemoryModule { get; }
    public bool HasMemoryModule => MemoryModule is not null;
    public RelayCommand OpenMemoryCommand { get; }
    public string MemoryStatusText => MemoryModule is { } memory
        ? (memory.IsNotChecked ? "Not checked yet. Checking only looks." : memory.Analysis is { } analysis ? analysis.BlockedReason ?? analysis.Summary : memory.RowStatusText)
        : string.Empty;
    public string MemoryTone => MemoryModule?.RowStatusTone ?? "Quiet";
    public string MemoryActionText => MemoryModule?.IsNotChecked == true ? "Check memory and devices" : "Open memory and devices";

    private void RaiseMemoryChanged()
    {
        OnPropertyChanged(nameof(MemoryStatusText));
        OnPropertyChanged(nameof(MemoryTone));
        OnPropertyChanged(nameof(MemoryActionText));
    }

    /// <summary>The card of what is running now.</summary>
    public Processes.RunningNowCardViewModel? RunningNow { get; set; }

    public ModuleViewModel? SetupModule { get; }
    public bool HasSetupModule => SetupModule is not null;
    public RelayCommand OpenSetupCommand { get; }

    /// <summary>The section's tools without a card of their own, each opened on its own page.</summary>
    public IReadOnlyList<ModuleViewModel> OtherTools { get; }

    /// <summary>Opens one of <see cref="OtherTools"/> (p: the tool).</summary>
    public RelayCommand OpenToolCommand { get; }
    public string SetupStatusText => SetupModule is { } setup
        ? (setup.IsNotChecked ? "Not checked yet. Checking only looks." : setup.Analysis is { } analysis ? analysis.BlockedReason ?? analysis.Summary : setup.RowStatusText)
        : string.Empty;
    public string SetupTone => SetupModule?.RowStatusTone ?? "Quiet";
    public string SetupActionText => SetupModule?.IsNotChecked == true ? "Check apps" : "Open set up apps";

    private void RaiseSetupChanged()
    {
        OnPropertyChanged(nameof(SetupStatusText));
        OnPropertyChanged(nameof(SetupTone));
        OnPropertyChanged(nameof(SetupActionText));
    }

    /// <summary>Ticks every choice the tool suggests, in one go.</summary>
    public RelayCommand TurnOffSuggestionsCommand { get; }

    /// <summary>How many items the tool thinks are safe to turn off.</summary>
    public int SuggestionCount => Suggestable.Count(i => i.IsSuggested);

    public bool HasSuggestions => SuggestionCount > 0;

    /// <summary>
    /// A suggestion counts as unticked while it is not yet set to change. When none are left, the
    /// button disables and the headline says all are set.
    /// </summary>
    private bool HasUntickedSuggestions => Suggestable.Any(i => i.IsSuggested && !i.IsChanging);

    /// <summary>The headline of the panel: how many there are, or that there are none.</summary>
    public string SuggestionSummary
    {
        get
        {
            var count = SuggestionCount;
            if (count == 0)
            {
                return "Nothing here needs turning off.";
            }
            var noun = Words.Count(count, "suggestion", "suggestions");
            return HasUntickedSuggestions ? noun
                : count == 1 ? "1 suggestion, set to turn off"
                : noun + ", all set to turn off";
        }
    }

    /// <summary>What the panel says beneath the heading.</summary>
    public string SuggestionNote => HasSuggestions
        ? "Each one says why. Nothing changes until you apply, and you can undo it."
        : "Everything that starts with Windows looks like it has a job to do. You can still switch things off yourself.";

    /// <summary>The words on the button, kept here so the XAML only shows them.</summary>
    public string TurnOffSuggestionsText => SuggestionCount is 1
        ? "Turn off the suggestion"
        : $"Turn off the {SuggestionCount} suggestions";

    private void TurnOffSuggestions()
    {
        // Services are left out on purpose: only programs and tasks can be ticked in one go.
        foreach (var item in Suggestable)
        {
            item.TickSuggestion();
        }
    }

    private void RaiseSuggestionsChanged()
    {
        OnPropertyChanged(nameof(SuggestionCount));
        OnPropertyChanged(nameof(HasSuggestions));
        OnPropertyChanged(nameof(SuggestionSummary));
        OnPropertyChanged(nameof(SuggestionNote));
        OnPropertyChanged(nameof(TurnOffSuggestionsText));
        TurnOffSuggestionsCommand.RaiseCanExecuteChanged();
    }

    public int PendingCount => Module?.SelectedCount ?? 0;

    public bool HasPending => PendingCount > 0;

    public string PendingText => Words.Count(PendingCount, "change", "changes") + " ready";

    public string CountText => Words.Count(Items.Count(i => i.IsOnNow), "program starts", "programs start") + " with Windows";

    private string? _signedInText;

    public string? SignedInText
    {
        get => _signedInText;
        private set
        {
            if (SetProperty(ref _signedInText, value))
            {
                OnPropertyChanged(nameof(HasSignedInText));
            }
        }
    }

    public bool HasSignedInText => !string.IsNullOrWhiteSpace(SignedInText);

    public override void OnShown()
    {
        // Showing the page starts a check only the first time, or after the tool returns to Clear.
        // It never starts one on top of running work.
        if (Module is { Stage: ToolStage.NotChecked or ToolStage.Clear } && !Workbench.IsBusy)
        {
            _ = Workbench.AnalyzeAsync(Module);
        }
    }

    private void Rebuild()
    {
        // The lists are emptied before anything else, so a plan with no analysis leaves the page
        // empty rather than showing the last results.
        Items.Clear();
        TaskItems.Clear();
        ServiceItems.Clear();
        SignedInText = null;
        if (Module?.Analysis is null)
        {
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(ShowEmpty));
            RaiseSuggestionsChanged();
            return;
        }
        foreach (var finding in Module.Findings)
        {
            // This group is not a startup entry. It only sets the signed-in note, and only when
            // its severity is a concern.
            if (finding.Group == "Whose settings these are")
            {
                if (finding.Model.Severity == FindingSeverity.Concern)
                {
                    SignedInText = "These are the startup programs of " + finding.Value + ", who is signed in. " + finding.Detail;
                }
                continue;
            }
            var list = finding.Group switch
            {
                "Starts with Windows" => Items,
                "Scheduled tasks that start with Windows" => TaskItems,
                "Services that start with Windows" => ServiceItems,
                _ => null,
            };
            // Findings from any other group are dropped silently.
            if (list is null)
            {
                continue;
            }
            // Findings and changes are matched by label, and the first match wins. A finding with
            // no change still gets a row, with a null change.
            var change = Module.Changes.FirstOrDefault(c => c.Model.Subject == finding.Label);
            // The third argument marks service rows, which the item treats differently from
            // programs and tasks.
            list.Add(new StartupItemViewModel(finding, change, list == ServiceItems));
        }
        // Every derived count and flag is raised after the lists are filled. Otherwise the
        // headline and the buttons would reflect the old lists.
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(HasTaskItems));
        OnPropertyChanged(nameof(HasServiceItems));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(PendingText));
        ResetCommand.RaiseCanExecuteChanged();
        RaiseSuggestionsChanged();
    }
}
