namespace LanviVan.App.ViewModels.Pages;

/// <summary>
/// A page that is a grid of tool rows. The subset of tools differs per page,
/// but opening a tool and Check all work the same everywhere.
/// </summary>
public sealed class CategoryPageViewModel : PageViewModel
{
    private readonly Workbench _workbench;

    public CategoryPageViewModel(string navId, string title, string description,
        IReadOnlyList<ModuleViewModel> tools, Workbench workbench, MainViewModel shell)
    {
        NavId = navId;
        Title = title;
        Description = description;
        Tools = tools;
        _workbench = workbench;

        // Opening alone never starts a check, unlike the row action below.
        OpenToolCommand = new RelayCommand(p => { if (p is ModuleViewModel t) shell.OpenTool(t); });

        // The row button opens the tool, and checks it when it has not been checked yet.
        RowActionCommand = new RelayCommand(
            p =>
            {
                if (p is not ModuleViewModel tool) return;
                shell.OpenTool(tool);
                // Only an unchecked tool is analysed, and only while nothing else runs; the task
                // is not awaited, so its failure does not reach this command.
                if (tool.Stage == ToolStage.NotChecked && !workbench.IsBusy)
                    _ = workbench.AnalyzeAsync(tool);
            },
            p => p is ModuleViewModel tool
                 && tool.HasAction
                 && (tool.Stage != ToolStage.NotChecked || !workbench.IsBusy));

        CheckAllCommand = new AsyncRelayCommand(_ => workbench.CheckManyAsync(Tools), _ => !workbench.IsBusy);

        foreach (ModuleViewModel tool in tools)
        {
            // A row's stage or selection can change whether it has an action, so the row command
            // is re-evaluated.
            tool.StageChanged += (_, _) => Refresh();
            tool.SelectionChanged += (_, _) => Refresh();
        }

        // Both commands depend on IsBusy, so they must be re-evaluated each time it flips.
        workbench.BusyChanged += (_, _) =>
        {
            RowActionCommand.RaiseCanExecuteChanged();
            CheckAllCommand.RaiseCanExecuteChanged();
        };
    }

    public override string NavId { get; }

    /// <summary>True when the open tool is one of this page's rows, so the page behind should stand down.</summary>
    public override bool ShowsWork(ModuleViewModel? active) => active is not null && Tools.Contains(active);

    public string Title { get; }
    public string Description { get; }

    /// <summary>The tools on this page, in display order.</summary>
    public IReadOnlyList<ModuleViewModel> Tools { get; }

    public Workbench Workbench => _workbench;

    public RelayCommand OpenToolCommand { get; }
    public RelayCommand RowActionCommand { get; }
    public AsyncRelayCommand CheckAllCommand { get; }

    private void Refresh() => RowActionCommand.RaiseCanExecuteChanged();
}
