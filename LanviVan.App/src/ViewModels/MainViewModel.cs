using System.Collections.ObjectModel;
using System.ComponentModel;
using LanviVan.App.Services;
using LanviVan.App.ViewModels.Jobs;
using LanviVan.App.ViewModels.Pages;
using LanviVan.Core;
using LanviVan.Core.Background;
using LanviVan.Core.Jobs;
using LanviVan.Core.Licensing;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Navigation;
using LanviVan.Core.Portable;
using LanviVan.Core.Processes;
using LanviVan.Core.Support;
using LanviVan.Core.Updating;

namespace LanviVan.App.ViewModels;

/// <summary>
/// The shell behind the main window: builds the <see cref="Workbench"/>, the side services and every
/// page, keeps the one page that is showing, and moves between pages by section id.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private const int MostSearchResults = 12;

    private readonly Preferences _preferences;
    private readonly BackgroundCoordinator _background;
    private readonly ProcessSampler _sampler;
    private readonly FileDialogService _picker = new();
    private readonly Dictionary<string, PageViewModel> _pages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string ModuleId, string NavId), ToolPageViewModel> _toolPages = new();
    private readonly IReadOnlyList<Symptom> _symptoms;
    private readonly FixProblemPageViewModel _fix;
    private readonly HistoryPageViewModel _history;
    private SpaceMapPageViewModel? _spaceMap;
    private WhatsRunningPageViewModel? _whatsRunning;
    private PageViewModel? _currentPage;
    private NavItemViewModel? _selectedNavItem;
    private bool _isWindowMinimized;
    private string _searchText = string.Empty;
    private bool _portableFinished;
    private string _homeBadge = string.Empty;

    public MainViewModel(ToolkitSession session, DialogService dialogs, ThemeService themes, Preferences preferences)
    {
        Session = session;
        Dialogs = dialogs;
        // The theme is applied through Preferences, which App built with the same ThemeService.
        _preferences = preferences;
        var logger = session.Logger;

        Workbench = new Workbench(session, dialogs);
        var licensing = LicenseService.CreateDefault(logger);
        License = new LicenseViewModel(licensing, preferences, dialogs);
        // From here on every tool is checked against the licence as it stands at the moment it
        // runs, so an edition or a trial that ends while the window is open is enforced at once.
        session.EditionAccess = () => licensing.Evaluate();

        Clipboard = new ClipboardService();
        Updates = new UpdatesViewModel(new UpdateService(logger), dialogs, Workbench);
        Portable = new PortableModeViewModel(LogPaths.Current, dialogs);
        Welcome = new Welcome(dialogs, preferences);
        _sampler = new ProcessSampler(logger);

        _background = new BackgroundCoordinator(logger, dialogs);
        Workbench.BusyChanged += (_, _) =>
        {
            _background.BusyChanged(Workbench.IsBusy);
            OnPropertyChanged(nameof(ShowShellProgress));
        };
        Workbench.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Workbench.ActiveModule)) OnPropertyChanged(nameof(ShowShellProgress));
        };
        // The Home entry carries how many areas are worth a look, so it can be seen from any page.
        Workbench.ToolChecked += (_, _) => SetHomeBadge();
        Workbench.PageLinkRequested += (_, link) =>
        {
            var (page, tool) = LaunchArguments.ParsePage(link);
            Open(page, tool);
        };

        var tasks = new BackgroundTaskManager(new TaskSchedulerStore(), new WindowsBackgroundTaskEnvironment(logger), logger);
        Plus = new PlusViewModel(License, Workbench, dialogs, preferences, logger, tasks,
            BackgroundCheckRegistry.CreateDefault().For(Feature.Watchdog).Count, LogPaths.IsPortable);

        var priceList = new PriceListStore(logger);
        var shopStore = new ShopProfileStore(logger);
        Shop = new ShopProfileViewModel(shopStore, dialogs, _picker, priceList);
        Jobs = new JobsViewModel(Workbench, preferences, dialogs, Clipboard, JobStore.CreateDefault(logger), shopStore, logger, priceList)
        {
            License = License,
        };
        JobsPage = new JobsPageViewModel(Jobs, Shop, this);
        Jobs.ShowPage = ShowJobs;

        _symptoms = SymptomCatalog.Available(Workbench.Modules.Select(m => m.Id));
        _fix = new FixProblemPageViewModel(Workbench, this);
        _history = new HistoryPageViewModel(Workbench, dialogs);
        Home = new HomePageViewModel(Workbench, preferences, Plus, this);
        BuildPages();
        BuildNav();

        NavigateCommand = new RelayCommand(p => { if (p is string id) Navigate(id); });
        OpenSearchResultCommand = new RelayCommand(p => { if (p is SearchResultViewModel result) OpenSearchResult(result); });
        ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);

        preferences.PropertyChanged += OnPreferenceChanged;
        Navigate(AppSections.Home);
    }

    public ToolkitSession Session { get; }

    /// <summary>The engine behind every page.</summary>
    public Workbench Workbench { get; }

    /// <summary>The questions and notices, which the window shows over the page.</summary>
    public DialogService Dialogs { get; }

    /// <summary>The one licence every page reads, so a change made on one is seen by all.</summary>
    public LicenseViewModel License { get; }

    public IClipboardService Clipboard { get; }

    public UpdatesViewModel Updates { get; }

    public PortableModeViewModel Portable { get; }

    public PlusViewModel Plus { get; }

    public Welcome Welcome { get; }

    public JobsViewModel Jobs { get; }

    public ShopProfileViewModel Shop { get; }

    /// <summary>The Jobs pages: list, new job, one job, and the shop's details.</summary>
    public JobsPageViewModel JobsPage { get; }

    public HomePageViewModel Home { get; }

    /// <summary>The left-hand navigation.</summary>
    public ObservableCollection<NavItemViewModel> NavItems { get; } = new();

    /// <summary>The lit navigation entry. Choosing one goes to its page.</summary>
    public NavItemViewModel? SelectedNavItem
    {
        get => _selectedNavItem;
        set
        {
            // The shell lights the entry itself as pages change, without coming through here, so
            // this setter only ever hears the person's own choice.
            if (!SetProperty(ref _selectedNavItem, value) || value is null) return;
            if (!ReferenceEquals(CurrentPage, _pages.GetValueOrDefault(value.Id))) Navigate(value.Id);
        }
    }

    /// <summary>The page in the page area.</summary>
    public PageViewModel? CurrentPage
    {
        get => _currentPage;
        private set
        {
            if (!SetProperty(ref _currentPage, value)) return;
            OnPropertyChanged(nameof(ShowShellProgress));
        }
    }

    /// <summary>The window reports this so pages can stop sampling while nobody can see them.</summary>
    public bool IsWindowMinimized
    {
        get => _isWindowMinimized;
        set => SetProperty(ref _isWindowMinimized, value);
    }

    /// <summary>
    /// Whether the window's own progress strip shows: only while something runs that the page
    /// showing does not already show in place.
    /// </summary>
    public bool ShowShellProgress => Workbench.IsBusy && !(CurrentPage?.ShowsWork(Workbench.ActiveModule) ?? false);

    public RelayCommand NavigateCommand { get; }

    /// <summary>The section a tool lives in: the same routing rule the navigation uses.</summary>
    public static string NavIdFor(ModuleViewModel module) => AppSections.SectionFor(module.Category);

    /// <summary>Shows the page of a section; an unknown id shows Home.</summary>
    public void Navigate(string navId)
    {
        ShowPage(_pages.TryGetValue(navId, out var page) ? page : Home);
    }

    /// <summary>
    /// Opens a tool's own page, with Back leading to <paramref name="navId"/> (by default the
    /// section the tool lives in). Opening never starts a check.
    /// </summary>
    public void OpenTool(ModuleViewModel module, string? navId = null)
    {
        navId ??= NavIdFor(module);

        if (module.Model is SpaceMapModule)
        {
            // One Space map page is kept, so a scan and its results survive leaving the page.
            _spaceMap ??= new SpaceMapPageViewModel(module, Workbench, _preferences, this, Dialogs, Clipboard, _picker);
            _spaceMap.SetReturnTo(navId);
            ShowPage(_spaceMap);
            return;
        }

        if (module.Id == "whats-running")
        {
            ShowWhatsRunning();
            return;
        }

        // Pages are kept per tool and per way in, because each listens to its tool for as long as
        // the program runs.
        if (!_toolPages.TryGetValue((module.Id, navId), out var page))
        {
            page = new ToolPageViewModel(module, navId, AppSections.TitleOf(navId), Workbench, _preferences, this);
            _toolPages[(module.Id, navId)] = page;
        }

        ShowPage(page);
    }

    /// <summary>Shows a page that is not one of the sections, such as Procedures.</summary>
    public void ShowPage(PageViewModel page)
    {
        CurrentPage = page;
        // The lit entry follows the page; the technician entry may be hidden, and then none is lit.
        _selectedNavItem = NavItems.FirstOrDefault(n => string.Equals(n.Id, page.NavId, StringComparison.OrdinalIgnoreCase));
        OnPropertyChanged(nameof(SelectedNavItem));
        page.OnShown();
    }

    /// <summary>Shows the live list of running programs.</summary>
    public void ShowWhatsRunning()
    {
        _whatsRunning ??= new WhatsRunningPageViewModel(Workbench, Dialogs, this, _preferences, _sampler);
        ShowPage(_whatsRunning);
    }

    /// <summary>Goes to History with the newest change that can still be undone marked.</summary>
    public void ShowHistoryForUndo()
    {
        _history.RequestHighlight();
        ShowPage(_history);
    }

    /// <summary>Shows one of the Jobs pages, as the jobs view models ask.</summary>
    public void ShowJobs(JobsSection section, JobRecord? job)
    {
        JobsPage.Show(section, job);
        ShowPage(JobsPage);
    }

    /// <summary>Opens the page or tool a launch names, after a finished background run has handed back.</summary>
    public void OpenFromLaunch(LaunchRequest launch)
    {
        // Access is checked at the door: the request may name a technician-only or unknown tool.
        var target = AlertTargets.Resolve(launch, License.Access.CanUseTechnicianFeatures);
        Open(target.Page, target.ToolId);
    }

    /// <summary>Runs the first look once the window is showing.</summary>
    public async Task InitializeAsync()
    {
        // The update check and the welcome run beside the first look; the welcome waits for its
        // answer, and the question queues behind anything already asked.
        var updates = Updates.CheckAsync(userAsked: false);
        var welcome = Welcome.ShowIfDueAsync();
        _ = Plus.RefreshAsync();

        await Workbench.InitializeAsync();
        await updates;
        await welcome;
    }

    /// <summary>Called when the window comes back to the front, as Windows' own text size may have changed meanwhile.</summary>
    public void OnWindowActivated() => _preferences.RefreshTextSize();

    /// <summary>
    /// Before the window closes: a copy run from a drive tidies its own files away and says what
    /// it leaves behind, once. Returns when the window may close.
    /// </summary>
    public async Task FinishAsync()
    {
        if (!LogPaths.IsPortable || _portableFinished) return;
        _portableFinished = true;

        PortableExitSummary summary;
        try
        {
            summary = Session.FinishPortableSession();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Session.Logger.Warning("Could not write the exit summary.", "app", ex.Message);
            return;
        }

        await Dialogs.ConfirmAsync(new DialogRequest
        {
            Title = summary.Title,
            Paragraphs = summary.Paragraphs,
            Items = summary.Items.Select(i => new DialogItem(i.Name, i.Note)).ToList(),
            ConfirmText = "Close",
            CancelText = null,
        });
    }

    // ------------------------------------------------------------------ search

    /// <summary>What is typed in the search box; the results follow it.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value ?? string.Empty)) RunSearch();
        }
    }

    /// <summary>Pages, problems and tools that match, best first.</summary>
    public ObservableCollection<SearchResultViewModel> SearchResults { get; } = new();

    public bool HasSearchResults => SearchResults.Count > 0;

    /// <summary>True when something was typed and nothing matched.</summary>
    public bool HasNoSearchResults => SearchText.Trim().Length > 0 && SearchResults.Count == 0;

    /// <summary>Opens a result (p: the result).</summary>
    public RelayCommand OpenSearchResultCommand { get; }

    public RelayCommand ClearSearchCommand { get; }

    private void RunSearch()
    {
        var technician = _preferences.TechnicianMode;
        // Tools are searched under their own names, placed in the section they live in; the
        // entry remembers its module so the result opens the tool rather than a page.
        var tools = Workbench.Modules
            .Where(m => AppSections.ShowInSearch(m.Category, technician))
            .ToDictionary(m => new SearchEntry(SearchKind.Page, m.Id, m.DisplayName, AppSections.TitleOf(NavIdFor(m)), m.Description));
        var entries = AppSearch.Pages(technician)
            .Concat(AppSearch.Problems(_symptoms))
            .Concat(tools.Keys);

        SearchResults.Clear();
        foreach (var entry in AppSearch.Find(SearchText, entries).Take(MostSearchResults))
        {
            SearchResults.Add(new SearchResultViewModel(entry, tools.GetValueOrDefault(entry)));
        }
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(HasNoSearchResults));
    }

    private void OpenSearchResult(SearchResultViewModel result)
    {
        if (result.Module is { } module)
        {
            OpenTool(module);
        }
        else if (result.Entry.Kind == SearchKind.Problem)
        {
            _fix.Select(result.Entry.Id);
            ShowPage(_fix);
        }
        else
        {
            Navigate(result.Entry.Id);
        }
        SearchText = string.Empty;
    }

    // ------------------------------------------------------------------ building

    private void BuildPages()
    {
        _pages[AppSections.Home] = Home;
        _pages[AppSections.Space] = new FreeUpSpacePageViewModel(Workbench, this);

        var startup = Workbench.Find(Workbench.StartupId);
        _pages[AppSections.Speed] = startup is null
            ? Category(AppSections.Speed, "Programs and settings that make this PC slower to start and to use.")
            : new SpeedUpPageViewModel(startup, Workbench, _preferences, Workbench.Find("memory-devices"), this, Workbench.Find("new-pc-setup"))
            {
                RunningNow = new Processes.RunningNowCardViewModel(_sampler, this, _preferences),
            };

        _pages[AppSections.Fix] = _fix;
        _pages[AppSections.Protect] = Category(AppSections.Protect, "Security, privacy and scam checks. Each one looks first and changes nothing until you say so.");
        _pages[AppSections.History] = _history;
        _pages[AppSections.Technician] = new TechnicianPageViewModel(Workbench, Dialogs, this, Jobs);
        _pages[AppSections.Settings] = new SettingsPageViewModel(_preferences, Updates, Workbench, Dialogs, Portable,
            Shop, License, Plus, () => ShowJobs(JobsSection.Shop, null));
        _pages[AppSections.Help] = new HelpPageViewModel(Dialogs, Clipboard, Welcome,
            () => SupportDetails.Collect(UpdateService.CurrentVersion.ToString(3), Session.Logger.FilePath));
    }

    private CategoryPageViewModel Category(string navId, string description) => new(
        navId, AppSections.TitleOf(navId), description,
        Workbench.Modules.Where(m => NavIdFor(m) == navId).ToList(), Workbench, this);

    /// <summary>The sections in the order they are listed; Technician only in technician mode.</summary>
    private void BuildNav()
    {
        (string Id, string Icon)[] sections =
        [
            (AppSections.Home, "Icon.Home"),
            (AppSections.Space, "Icon.Space"),
            (AppSections.Speed, "Icon.Speed"),
            (AppSections.Fix, "Icon.Fix"),
            (AppSections.Protect, "Icon.ShieldOk"),
            (AppSections.History, "Icon.Undo"),
            (AppSections.Technician, "Icon.Technician"),
            (AppSections.Settings, "Icon.Settings"),
            (AppSections.Help, "Icon.Help"),
        ];

        NavItems.Clear();
        foreach (var (id, icon) in sections)
        {
            if (id == AppSections.Technician && !_preferences.TechnicianMode) continue;
            NavItems.Add(new NavItemViewModel(id, AppSections.TitleOf(id), icon)
            {
                Badge = id == AppSections.Home ? _homeBadge : string.Empty,
            });
        }

        if (CurrentPage is { } page)
        {
            _selectedNavItem = NavItems.FirstOrDefault(n => n.Id == page.NavId);
            OnPropertyChanged(nameof(SelectedNavItem));
        }
    }

    private void SetHomeBadge()
    {
        var count = Overview.From(Workbench.Modules).WorthALookCount;
        _homeBadge = count > 0 ? count.ToString(System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        if (NavItems.FirstOrDefault(n => n.Id == AppSections.Home) is { } home) home.Badge = _homeBadge;
    }

    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Preferences.TechnicianMode)) return;
        BuildNav();
        if (!string.IsNullOrEmpty(SearchText)) RunSearch();
    }

    /// <summary>Opens a page by the names launches and in-app links use: a section, or "tool" with a tool id.</summary>
    private void Open(string page, string? toolId)
    {
        if (toolId is not null && Workbench.Find(toolId) is { } module)
        {
            OpenTool(module);
            return;
        }

        Navigate(page);
    }
}
