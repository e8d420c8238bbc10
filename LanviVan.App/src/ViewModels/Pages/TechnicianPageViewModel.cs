using System.ComponentModel;
using System.Linq;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Licensing;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Navigation;
using LanviVan.Core.Technician;
using LanviVan.App.Services;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>The Tech View page: the technician tools in one place, grouped by what they are for rather
/// than by the section they happen to belong to, which is what makes it worth having the page at all.
/// </summary>
public sealed class TechnicianPageViewModel : PageViewModel
{
    public override string NavId => "technician";
    /// <summary>
    /// Only a tool whose section resolves to technician counts as this page's work, so tools opened
    /// from elsewhere stay with their own pages.
    /// </summary>
    public override bool ShowsWork(ModuleViewModel? active) => active != null && MainViewModel.NavIdFor(active) == "technician";

    public TechnicianPageViewModel(Workbench workbench, IDialogService dialogs, MainViewModel shell,
                                   Jobs.JobsViewModel? jobs = null)
    {
        Workbench = workbench;
        Jobs = jobs;
        License = shell.License;
        // Also kept privately so the export code reads the same instance the public property
        // exposes.
        _workbench = workbench;
        _dialogs = dialogs;

        EnterLicenseCommand = new RelayCommand(_ => shell.Navigate("settings"));

        void Open(string id)
        {
            var module = workbench.Find(id);
            if (module == null) return;
            shell.OpenTool(module, "technician");
            // Opening a tool that has never been checked starts its check, but only when nothing
            // else is running, so a second analysis never overlaps the first.
            if (module.Stage == ToolStage.NotChecked && !workbench.IsBusy) _ = workbench.AnalyzeAsync(module);
        }

        // Can run only when the pack has the tool, so the button greys out rather than doing
        // nothing.
        SystemDetailsCommand = new RelayCommand(_ => Open("system-snapshot"), _ => workbench.Find("system-snapshot") != null);
        FullHealthCheckCommand = new RelayCommand(_ => Open("health-check"), _ => workbench.Find("health-check") != null);
        OpenLogsCommand = new RelayCommand(_ => dialogs.OpenFolder(LogPaths.Logs));
        OpenBackupsCommand = new RelayCommand(_ => dialogs.OpenFolder(LogPaths.Backups));
        OpenProceduresCommand = ProceduresPageViewModel.OpenCommand(workbench, dialogs, shell);

        static ToolCategory CategoryOf(TechnicianToolViewModel t) => t.Module.Category;

        Tools = workbench.Modules.Select(m => new TechnicianToolViewModel(m,
            new RelayCommand(_ => shell.OpenTool(m, "technician")))).ToList();
        var sections = TechnicianLayout.Group(
            Tools,
            CategoryOf);
        // A pack without a technician section yields an empty list rather than null, which
        // HasTechnicianTools relies on.
        TechnicianTools = sections.FirstOrDefault(g => g.SectionId == "technician")?.Tools
            ?? Array.Empty<TechnicianToolViewModel>();
        OtherGroups = sections.Where(g => g.SectionId != "technician").ToList();
        ExportInventoryCommand = new AsyncRelayCommand(_ => ExportInventoryAsync(), _ => HasInventoryExport && !workbench.IsBusy);
        // Export is disabled while the workbench is busy, so the command must be re-evaluated each
        // time that changes.
        workbench.BusyChanged += (_, _) => ExportInventoryCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Shared application state.
    /// </summary>
    public Workbench Workbench { get; }
    public LicenseViewModel License { get; }
    public RelayCommand EnterLicenseCommand { get; }

    /// <summary>Re reads the activation every time the page comes up rather than only at start up, so a
    /// key typed in Settings is reflected straight away instead of needing a restart.
    /// </summary>
    public override void OnShown() { base.OnShown(); License.Refresh(); }

    public Jobs.JobsViewModel? Jobs { get; }
    public bool HasJobs => Jobs != null;

    public RelayCommand SystemDetailsCommand { get; }
    public RelayCommand FullHealthCheckCommand { get; }
    public RelayCommand OpenLogsCommand { get; }
    public RelayCommand OpenBackupsCommand { get; }
    public RelayCommand OpenProceduresCommand { get; }

    public IReadOnlyList<TechnicianToolViewModel> Tools { get; }

    /// <summary>The tools the technician view is for, in the order the pack lists them.
    /// </summary>
    public IReadOnlyList<TechnicianToolViewModel> TechnicianTools { get; }

    /// <summary>False on a pack with none of these tools in it, so the heading above the pillars does not
    /// stand over an empty shelf left behind by a removed module.
    /// </summary>
    public bool HasTechnicianTools => TechnicianTools.Count > 0;

    /// <summary>Each other category, with its tools.
    /// </summary>
    public IReadOnlyList<Core.Navigation.ToolGroup<TechnicianToolViewModel>> OtherGroups { get; }
    
    public string LogFolder => LogPaths.Logs;

    private readonly Workbench _workbench;
    private readonly IDialogService _dialogs;

    private SystemInventoryModule? Inventory => _workbench.Find("system-inventory")?.Model as SystemInventoryModule;

    /// <summary>True on a pack that has the inventory.
    /// </summary>
    public bool HasInventoryExport => Inventory != null;

    /// <summary>
    /// The user name is left out by default, so an exported inventory omits it unless the
    /// technician opts in.
    /// </summary>
    private bool _leaveOutUserName = true;

    public bool LeaveOutUserName
    {
        get => _leaveOutUserName;
        set => SetProperty(ref _leaveOutUserName, value);
    }

    private bool _leaveOutComputerName;
    public bool LeaveOutComputerName
    {
        get => _leaveOutComputerName;
        set => SetProperty(ref _leaveOutComputerName, value);
    }

    private string _inventoryNote = "Saves what System Inventory found as a web page, a ticket summary, JSON and two CSV files, then opens the folder.";

    public string InventoryNote { get => _inventoryNote; private set => SetProperty(ref _inventoryNote, value); }
    
    #region Export

    /// <summary>Saves the last inventory, reading it first when there is not one, so the page works on
    /// the PC it is on rather than only after the inventory has been run there.
    /// </summary>
    public AsyncRelayCommand ExportInventoryCommand { get; }

    private async Task ExportInventoryAsync()
    {
        // Both the model and its module are needed: the model exports, the module is what gets
        // analysed.
        if (Inventory is not { } inventory || _workbench.Find("system-inventory") is not { } module) return;

        // Checked before reading, because starting an analysis while another runs would overlap
        // the two.
        if (_workbench.IsBusy) { InventoryNote = "Brightfix is busy. Try again when it has finished."; return; }

        if (inventory.LastReport == null)
        {
            if (!module.IsAvailable) { InventoryNote = module.UnavailableReason ?? "The inventory could not be read, so nothing was saved."; return; }
            InventoryNote = "Reading the inventory first. This takes about 20 seconds.";
            await _workbench.AnalyzeAsync(module);
            // A failed or cancelled analysis leaves no report, and the export stops instead of
            // saving an empty one.
            if (inventory.LastReport == null) { InventoryNote = "The inventory could not be read, so nothing was saved."; return; }
        }

        var options = new InventoryExportOptions(LeaveOutUserName, LeaveOutComputerName);
        var logger = _workbench.Session.Logger;
        // Export runs off the UI thread; options are captured first so later checkbox changes do
        // not affect this run.
        var result = await Task.Run(() => inventory.Export(logger, options));
        InventoryNote = InventoryExportWording.Result(result);
        // The folder opens only on success, so a failed export leaves just the note.
        if (result.Succeeded) _dialogs.OpenFolder(result.Folder);
    }
    
    #endregion
}

/// <summary>One card on the Tech View page.
/// </summary>
public sealed class TechnicianToolViewModel
{
    public TechnicianToolViewModel(ModuleViewModel module, RelayCommand open)
    {
        Module = module;
        OpenCommand = open;
    }

    public ModuleViewModel Module { get; }
    public RelayCommand OpenCommand { get; }

    public string Name => Module.DisplayName;
    public string Id => Module.Id;

    /// <summary>Surfaced because the technician view groups tools across sections, so a card needs to say
    /// where it lives in the full list. Read through <see cref="MainViewModel.NavIdFor"/> rather than the
    /// category alone.
    /// </summary>
    public string SectionText => Core.Navigation.AppSections.TitleOf(MainViewModel.NavIdFor(Module));

    public string RiskText => Module.RiskText;
    public string RiskTone => Module.RiskTone;
    public string RiskLevelText => Module.RiskLevel.ToString();
    public string OpenName => "Open " + Name;
}
