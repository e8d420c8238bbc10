/*
 * Shows one tool on its own page: the risk notes and the Check, Review, Apply step strip, plus
 * extras that appear only for some tools. The constructor subscribes to the module, the workbench
 * and the preferences, so the step strip, the active flag and the setup list controls follow
 * stage, selection, busy and technician mode changes without the page asking. Setup lists are
 * saved only in technician mode during review, and only when the license allows it. The driver
 * list save and the Windows and drivers panel exist only for the driver inventory tool and the App
 * Updates tool.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Licensing;
using LanviVan.Core.Modules;
using LanviVan.Core.Procedures;
using LanviVan.Core.Technician;
using LanviVan.App.Services;
using LanviVan.App;

namespace LanviVan.App.ViewModels.Pages;

public sealed class ToolPageViewModel : PageViewModel
{
    /// <summary>The App Updates tool, whose page also carries the Windows and drivers panel.
    /// </summary>
    public const string AppUpdatesToolId = "app-updates";

    public ToolPageViewModel(ModuleViewModel module, string navId, string categoryTitle, Workbench workbench, Preferences preferences, MainViewModel shell)
    {
        Module = module;
        _shell = shell;
        NavId = navId;
        CategoryTitle = categoryTitle;
        Workbench = workbench;
        Preferences = preferences;

        BackCommand = new RelayCommand(_ => shell.Navigate(navId));
        StopCommand = workbench.CancelCommand;
        // The step strip is rebuilt from scratch on every stage change, so nothing has to track
        // which step moved.
        module.StageChanged += (_, _) => UpdateSteps();
        // IsActive is computed from ActiveModule, so it is raised only when that one workbench
        // property changes.
        workbench.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Workbench.ActiveModule)) OnPropertyChanged(nameof(IsActive)); };

        // Can execute depends on stage, technician mode, selection and busy state, which is why
        // the handlers below each re-raise it.
        SaveSetupListCommand = new RelayCommand(
            _ => SaveSetupList(),
            _ => ShowSetupList && module.SelectedCount > 0 && !workbench.IsBusy);
        module.StageChanged += (_, _) => RaiseSetupListChanged();
        module.SelectionChanged += (_, _) => SaveSetupListCommand.RaiseCanExecuteChanged();
        workbench.BusyChanged += (_, _) => SaveSetupListCommand.RaiseCanExecuteChanged();
        preferences.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Preferences.TechnicianMode)) RaiseSetupListChanged(); };

        BuildNotes();
        UpdateSteps();

        // For any other module SaveDriverListCommand stays null, so a bound button gets no
        // command.
        if (module.Model is DriverInventoryModule)
        {
            SaveDriverListCommand = new RelayCommand(
                _ => SaveDriverList(),
                _ => !workbench.IsBusy);
            // ShowDriverList depends on the last packages and analysis, which change with the
            // stage.
            module.StageChanged += (_, _) => OnPropertyChanged(nameof(ShowDriverList));
        }

        if (module.Id == AppUpdatesToolId)
        {
            WindowsAndDrivers = new WindowsAndDriversViewModel(
                shell.Dialogs,
                workbench.Session.Logger,
                workbench.Find("driver-updates") is { } drivers
                    ? () => shell.OpenTool(drivers, null) : null);
            // The load is not awaited, so the constructor returns before the panel has finished
            // loading.
            WindowsAndDrivers.LoadAsync();
        }
    }
    
    /// <summary>
    /// Needs both a package list and an analysis, so the save option appears only after the drivers
    /// have been checked.
    /// </summary>
    public bool ShowDriverList =>
        Module.Model is DriverInventoryModule driver &&
        driver.LastPackages != null &&
        Module.Analysis != null;

    public RelayCommand SaveDriverListCommand { get; private set; }

    private void SaveDriverList()
    {
        if (Module.Model is not DriverInventoryModule module) return;
        try
        {
            var saved = module.SaveCsv(InventoryExport.DefaultFolder, Workbench.Session.Logger);
            // A null result means there is nothing to save yet, so the user is told to check first
            // instead of being shown a folder.
            if (saved == null)
                _shell.Dialogs.Notify("Check the drivers first, then save the list.", NoticeTone.Info);
            else
                _shell.Dialogs.ShowFileInFolder(saved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file system and access errors are caught here; any other exception still
            // propagates.
            _shell.Dialogs.Notify("The driver list could not be saved: " + ex.Message, NoticeTone.Warning);
        }
    }

    /// <summary>The Apps and drivers drilldown on the Windows and drivers tool page.</summary>
    public WindowsAndDriversViewModel? WindowsAndDrivers { get; }
    public bool HasWindowsAndDrivers => WindowsAndDrivers != null;

    public override string NavId { get; }
    public override bool ShowsWork(ModuleViewModel? active) => active == Module;
    public override ICommand? BackKeyCommand => BackCommand;
    public override ICommand? CheckAgainKeyCommand => Module.AnalyzeCommand;

    public ModuleViewModel Module { get; }
    public string CategoryTitle { get; }
    public Workbench Workbench { get; }
    public Preferences Preferences { get; }

    public RelayCommand BackCommand { get; }
    public RelayCommand StopCommand { get; }

    public bool IsActive => Workbench.ActiveModule == Module;

    public bool ShowSteps => !Module.IsReadOnly && Module.IsAvailable;

    public ObservableCollection<StepViewModel> Steps { get; } = new();

    public ObservableCollection<NoteViewModel> Notes { get; } = new();

    public string BackText => "Back to " + CategoryTitle;

    #region Technician feature set

    private readonly MainViewModel _shell;

    /// <summary>True when this is a tool whose work can be written down and run again later, and only in
    /// technician mode while the tool is in review.
    /// </summary>
    public bool ShowSetupList => Module.Model is ISetupListSource && Preferences.TechnicianMode && Module.IsReview;

    public RelayCommand SaveSetupListCommand { get; }

    private string _setupListName = string.Empty;

    /// <summary>The name the setup list is saved under.
    /// </summary>
    public string SetupListName { get => _setupListName; set => SetProperty(ref _setupListName, value); }

    private string? _setupListMessage;

    public string? SetupListMessage
    {
        get => _setupListMessage;
        private set
        {
            if (SetProperty(ref _setupListMessage, value)) OnPropertyChanged(nameof(HasSetupListMessage));
        }
    }

    public bool HasSetupListMessage => !string.IsNullOrWhiteSpace(SetupListMessage);

    private string _setupListTone = "Good";

    public string SetupListTone { get => _setupListTone; private set => SetProperty(ref _setupListTone, value); }

    private void RaiseSetupListChanged()
    {
        OnPropertyChanged(nameof(ShowSetupList));
        SaveSetupListCommand.RaiseCanExecuteChanged();
    }

    private void SaveSetupList()
    {
        if (Module.Model is not ISetupListSource source) return;
        // The license is checked before anything is built or written, so a locked license leaves
        // the store untouched and shows the locked note instead.
        if (!_shell.License.Allows(Feature.RemotePreviewRun))
        {
            SetupListTone = "Warning";
            SetupListMessage = _shell.License.LockedNote;
            return;
        }
        // Only the ticked changes go into the list, so unticked rows are left out of the saved
        // procedure.
        var selected = Module.Changes.Where(c => c.IsSelected).Select(c => c.Model).ToList();
        try
        {
            var procedure = source.ToSetupList(SetupListName, selected);
            // A new store is created for each save instead of being kept on the page.
            var saved = new ProcedureStore(null, Workbench.Session.Logger, true).Save(procedure);
            SetupListTone = "Good";
            // The saved name is taken from the returned procedure, which may differ from what was
            // typed into SetupListName.
            SetupListMessage = "Saved \"" + saved.Name + "\". Run it from Procedures, on this PC or the next one.";
        }
        catch (ProcedureException ex)
        {
            SetupListTone = "Warning";
            // A ProcedureException message is shown as a warning in place of the success text; no
            // other exception is caught here.
            SetupListMessage = ex.Message;
        }
    }

    #endregion

    private void UpdateSteps()
    {
        // Maps the stage to the index of the current step. For example, Review gives 1, so Check
        // is Done with a tick, Review is Current showing 2, and Apply is Waiting showing 3. Any
        // stage not listed falls back to 0.
        int current = Module.Stage switch
        {
            ToolStage.NotChecked or ToolStage.Checking or ToolStage.Blocked => 0,
            ToolStage.Review or ToolStage.Clear => 1,
            ToolStage.Applying => 2,
            _ => 0
        };

        Steps.Clear();
        var labels = new[] { "Check", "Review", "Apply" };
        for (int i = 0; i < labels.Length; i++)
        {
            string state = i < current ? "Done" : i == current ? "Current" : "Waiting";
            // Steps before the current one show a tick, while the current one and later ones show
            // their number.
            Steps.Add(new StepViewModel(labels[i], i >= current ? (i + 1).ToString() : "✓", state));
        }
    }

    private void BuildNotes()
    {
        // The risk explanation is always the first note, shown with the warning icon only when the
        // tool needs attention.
        bool attention = Module.RiskLevel == RiskLevel.NeedsAttention;
        Notes.Add(new NoteViewModel(Module.RiskExplanation, attention ? "Icon.Warning" : "Icon.Ok",
                                    attention ? "Warning" : "Good"));

        // These three reassurance notes are added only for tools that can make changes.
        if (!Module.IsReadOnly)
        {
            // Preview only tools get none of this, because there is nothing they could change.
            Notes.Add(new NoteViewModel("A restore point is made before any change.", "Icon.ShieldOk", "Good"));
            Notes.Add(new NoteViewModel("Documents, Desktop, Pictures, Downloads and OneDrive are never touched.", "Icon.Lock", "Quiet"));
            Notes.Add(new NoteViewModel("Every action is written to the log, with the command and the result.", "Icon.Activity", "Quiet"));
        }

        // The no undo note appears only for Clear Barriers tools that cannot undo and are not
        // marked as needing attention, so it never sits beside a warning.
        if (Module.Category == ToolCategory.ClearBarriers && !Module.SupportsUndo && Module.RiskLevel != RiskLevel.NeedsAttention)
        {
            Notes.Add(new NoteViewModel("Nothing to undo afterwards: what this clears is rebuilt as needed.", "Icon.Info", "Info"));
        }
    }
}
