using System.Collections.ObjectModel;
using LanviVan.Core.Navigation;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>
/// Home for fixing something. It does not fix anything itself: picking a
/// symptom opens that tool's own preview, with the likely cause already
/// selected, so nothing is done until the tool's own Apply is pressed there.
/// </summary>
public sealed class FixProblemPageViewModel : PageViewModel
{
    private readonly Workbench _workbench;
    private readonly MainViewModel _shell;
    private SymptomViewModel? _selectedSymptom;
    private bool _isAllToolsOpen;
    /// <summary>
    /// Starts true so the first showing builds the list.
    /// </summary>
    private bool _foundStale = true;

    public FixProblemPageViewModel(Workbench workbench, MainViewModel shell)
    {
        _workbench = workbench;
        _shell = shell;

        List<string> moduleIds = workbench.Modules.Select(m => m.Id).ToList();
        // Only symptoms whose tool exists are offered, so Find is expected to succeed and its
        // result is taken as non-null.
        Symptoms = SymptomCatalog.Available(moduleIds)
            .Select(s => new SymptomViewModel(s, workbench.Find(s.ModuleId)!))
            .ToList();
        _selectedSymptom = Symptoms.FirstOrDefault();

        SeeWhatItWillDoCommand = new RelayCommand(_ => SeeWhatItWillDo(), _ => SelectedSymptom is not null);
        OpenToolCommand = new RelayCommand(p =>
        {
            // A tool row or a found item can both open a tool in this workspace.
            if (p is ModuleViewModel tool) shell.OpenTool(tool, NavId);
            else if (p is OverviewItemViewModel item) shell.OpenTool(item.Module, NavId);
        });

        // Same routing rule as navigation, so this list matches what the Repair page shows.
        RepairTools = workbench.Modules
            .Where(m => MainViewModel.NavIdFor(m) == "fix")
            .ToList();

        // When any tool's plan changes, what was found is rebuilt the next
        // time this page is shown.
        foreach (ModuleViewModel tool in workbench.Modules)
            tool.PlanChanged += (_, _) => _foundStale = true;
    }

    public override string NavId => "fix";

    /// <summary>The plain-language symptom list, best match first.</summary>
    public IReadOnlyList<SymptomViewModel> Symptoms { get; }

    /// <summary>True when the catalog offers any symptom at all, so the list can be hidden when not.</summary>
    public bool HasSymptoms => Symptoms.Count > 0;

    public SymptomViewModel? SelectedSymptom
    {
        get => _selectedSymptom;
        set
        {
            if (!SetProperty(ref _selectedSymptom, value)) return;
            OnPropertyChanged(nameof(HasSelection));
            SeeWhatItWillDoCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasSelection => SelectedSymptom is not null;

    public void Select(string symptomId)
    {
        SymptomViewModel? match = Symptoms.FirstOrDefault(s => s.Model.Id == symptomId);
        if (match is not null) SelectedSymptom = match;
    }

    public RelayCommand SeeWhatItWillDoCommand { get; }
    public RelayCommand OpenToolCommand { get; }

    /// <summary>The tools on the Repair page, in their own order, for the list under the symptoms.</summary>
    public IReadOnlyList<ModuleViewModel> RepairTools { get; }

    /// <summary>
    /// Whether the whole tool list is open. It is collapsed by default, so the
    /// plain symptom list above is what is seen first.
    /// </summary>
    public bool IsAllToolsOpen
    {
        get => _isAllToolsOpen;
        set => SetProperty(ref _isAllToolsOpen, value);
    }

    /// <summary>
    /// The most likely real problems the last analysis turned up, at most six.
    /// Empty until something has been checked.
    /// </summary>
    public ObservableCollection<OverviewItemViewModel> Found { get; } = [];

    /// <summary>True when the last analysis actually found something here.</summary>
    public bool HasFound => Found.Count > 0;

    private void RefreshFound()
    {
        // Cleared first, so a plan change during the rebuild marks it stale again instead of being
        // lost.
        _foundStale = false;
        Found.Clear();
        // Items whose tool can no longer be found are skipped, so fewer than six may show even
        // when six were found.
        foreach (OverviewItem item in Overview.From(_workbench.Modules).Card(OverviewArea.LikelyProblems).Items.Take(6))
        {
            ModuleViewModel? module = _workbench.Find(item.ModuleId);
            if (module is not null) Found.Add(new OverviewItemViewModel(item, module));
        }

        OnPropertyChanged(nameof(HasFound));
    }

    /// <inheritdoc />
    public override void OnShown()
    {
        // Rebuilt lazily on show, not on each plan change, so a Check all does not rebuild it once
        // per tool.
        if (_foundStale) RefreshFound();
    }

    private void SeeWhatItWillDo()
    {
        SymptomViewModel? symptom = SelectedSymptom;
        if (symptom is null) return;
        // Not awaited; the command returns at once and the preview fills in when the check ends.
        _ = OpenPreviewAsync(symptom);
    }

    /// <summary>
    /// Opens the symptom's tool, checks it first when needed, and then, when
    /// the symptom names a likely cause, selects only the changes that match it.
    /// </summary>
    private async Task OpenPreviewAsync(SymptomViewModel symptom)
    {
        ModuleViewModel module = symptom.Module;
        _shell.OpenTool(module, NavId);
        // A check already running elsewhere is not awaited, and then the tool may still be
        // unchecked below.
        if (module.Stage == ToolStage.NotChecked && !_workbench.IsBusy)
            await _workbench.AnalyzeAsync(module);

        // Selections are changed only when the tool is ready for review and nothing else is
        // running, so a busy or failed check leaves the tool's own choices alone.
        if (symptom.Model.Hint == ChangeHint.None || module.Stage != ToolStage.Review || _workbench.IsBusy) return;
        foreach (PlannedChangeViewModel change in module.Changes)
            change.IsSelected = SymptomCatalog.IsMatch(symptom.Model.Hint, change.Model);
    }
}

/// <summary>
/// One symptom, carrying its own identity and the tool it leads to in the same
/// object, so "previewed" always means "under this symptom".
/// </summary>
public sealed class SymptomViewModel
{
    public SymptomViewModel(Symptom model, ModuleViewModel module)
    {
        Model = model;
        Module = module;
    }

    public Symptom Model { get; }

    /// <summary>The tool this symptom leads to.</summary>
    public ModuleViewModel Module { get; }

    public string Title => Model.Title;
    public string WhatItDoes => Model.WhatItDoes;
    public string TimeText => Model.TimeText;
    public string RestartText => Model.RestartText;
    public bool HasRestartTag => Model.HasRestartTag;

    /// <summary>Every symptom points at exactly one tool, named here for the direct step under its wording.</summary>
    public string ToolName => Module.DisplayName;

    /// <summary>The linked tool's risk label, so a symptom can be a step toward a risky change.</summary>
    public string RiskText => Module.RiskText;

    /// <summary>The linked tool's risk tone, for colouring that label the same way its own card does.</summary>
    public string RiskTone => Module.RiskTone;

    /// <summary>How an assistive technology reads this row - one coherent sentence, stating both parts.</summary>
    public string SpokenText => HasRestartTag
        ? $"{Title}. {TimeText}. {RestartText}."
        : $"{Title}. {TimeText}.";
}
