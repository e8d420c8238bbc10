using LanviVan.Core.Navigation;
using LanviVan.Core.Platform;
using LanviVan.Core.Procedures;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>
/// The first page: the health score and its reasons, what is worth doing, the four overview cards,
/// the safety net, the Tune Up and the last few runs. Most of it is the <see cref="Workbench"/>'s own
/// state; this page adds the cards and the ways out of it.
/// </summary>
public sealed class HomePageViewModel : PageViewModel
{
    private readonly Workbench _workbench;
    private readonly Preferences _preferences;
    private string _headline = string.Empty;

    public HomePageViewModel(Workbench workbench, Preferences preferences, PlusViewModel plus, MainViewModel shell)
    {
        _workbench = workbench;
        _preferences = preferences;
        Plus = plus;

        // The cards come in the overview's own fixed order; each Review goes to the section its
        // card names once it has been checked.
        Cards = new[] { OverviewArea.Space, OverviewArea.Speed, OverviewArea.Problems, OverviewArea.Protection }
            .Select(area => Card(area, shell))
            .ToList();

        OpenRecommendationCommand = new RelayCommand(p => { if (p is RecommendationViewModel r) shell.OpenTool(r.Module); });
        OpenHistoryCommand = new RelayCommand(_ => shell.Navigate(AppSections.History));
        UndoSomethingCommand = new RelayCommand(_ => shell.ShowHistoryForUndo());
        CheckAgainCommand = new AsyncRelayCommand(_ => CheckHomeAsync(), _ => !workbench.IsBusy);

        workbench.ToolChecked += (_, _) => Refresh();
        workbench.BusyChanged += (_, _) => CheckAgainCommand.RaiseCanExecuteChanged();
        Refresh();
    }

    public override string NavId => AppSections.Home;

    public override System.Windows.Input.ICommand? CheckAgainKeyCommand => CheckAgainCommand;

    /// <summary>The score, the facts, the Tune Up and the recent runs.</summary>
    public Workbench Workbench => _workbench;

    /// <summary>The Plus hint and home line.</summary>
    public PlusViewModel Plus { get; }

    /// <summary>The four areas the home page answers.</summary>
    public IReadOnlyList<OverviewCardViewModel> Cards { get; }

    /// <summary>The sentence above the cards.</summary>
    public string Headline
    {
        get => _headline;
        private set => SetProperty(ref _headline, value);
    }

    /// <summary>When the last full check ran, in words.</summary>
    public string LastCheckText => _preferences.LastFullCheck is { } when
        ? "Last full check: " + Words.When(when, DateTimeOffset.Now)
        : "No full check yet.";

    /// <summary>Opens the tool a recommendation came from (p: the recommendation).</summary>
    public RelayCommand OpenRecommendationCommand { get; }

    public RelayCommand OpenHistoryCommand { get; }

    /// <summary>Goes to History with the newest change that can be undone marked.</summary>
    public RelayCommand UndoSomethingCommand { get; }

    /// <summary>Runs the Health Check again.</summary>
    public AsyncRelayCommand CheckAgainCommand { get; }

    public override void OnShown() => Refresh();

    /// <summary>
    /// Home's full check: its own list of tools, in that order, less any the home check leaves out.
    /// Only a check that ran to the end counts as the last full check.
    /// </summary>
    private async Task CheckHomeAsync()
    {
        var tools = BuiltInProcedures.HomeCheckModuleIds
            .Select(_workbench.Find)
            .OfType<ModuleViewModel>()
            .Where(m => AppSections.InHomeCheck(m.Id, m.Category));
        if (await _workbench.CheckManyAsync(tools))
        {
            _preferences.LastFullCheck = DateTimeOffset.Now;
            OnPropertyChanged(nameof(LastCheckText));
        }
    }

    /// <summary>Rebuilds the cards from every tool's latest check.</summary>
    private void Refresh()
    {
        var overview = Overview.From(_workbench.Modules);
        foreach (var card in Cards)
        {
            card.Update(overview.Card(card.Area));
        }
        Headline = overview.Headline;
        OnPropertyChanged(nameof(LastCheckText));
    }

    private static OverviewCardViewModel Card(OverviewArea area, MainViewModel shell)
    {
        OverviewCardViewModel? card = null;
        card = new OverviewCardViewModel(area, new RelayCommand(_ => shell.Navigate(card!.SectionId)));
        return card;
    }
}
