using LanviVan.App.ViewModels.Pages;
using LanviVan.Core.Jobs;
using LanviVan.Core.Navigation;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// The Jobs page of the Technician section. It shows one <see cref="JobsSection"/> at a time:
/// the list, a new job's intake, one job, or the shop's details.
/// </summary>
public sealed class JobsPageViewModel : PageViewModel
{
    private readonly JobsViewModel _jobs;
    private readonly ShopProfileViewModel _shop;
    private JobsSection _section = JobsSection.List;
    private object _content;

    public JobsPageViewModel(JobsViewModel jobs, ShopProfileViewModel shop, MainViewModel shell)
    {
        _jobs = jobs;
        _shop = shop;
        List = new JobListViewModel(jobs, job => Show(JobsSection.Detail, job), () => Show(JobsSection.Shop, null));
        _content = List;
        BackCommand = new RelayCommand(_ => shell.Navigate(AppSections.Technician));
        ListCommand = new RelayCommand(_ => Show(JobsSection.List, null));

        // A run attached to the job on screen, or a check that filled it in, shows at once.
        jobs.JobChanged += (_, job) =>
        {
            if (Content is JobDetailViewModel detail && detail.Job.Id == job.Id) detail.Refresh();
        };
    }

    public override string NavId => AppSections.Technician;

    public override System.Windows.Input.ICommand? BackKeyCommand => BackCommand;

    /// <summary>The list of every job.</summary>
    public JobListViewModel List { get; }

    /// <summary>Which section is showing.</summary>
    public JobsSection Section
    {
        get => _section;
        private set
        {
            if (!SetProperty(ref _section, value)) return;
            OnPropertyChanged(nameof(IsList));
        }
    }

    public bool IsList => Section == JobsSection.List;

    /// <summary>The section's own view model: the list, an intake, a job, or the shop.</summary>
    public object Content
    {
        get => _content;
        private set => SetProperty(ref _content, value);
    }

    /// <summary>Back to the Technician page.</summary>
    public RelayCommand BackCommand { get; }

    /// <summary>Back to the list of jobs.</summary>
    public RelayCommand ListCommand { get; }

    /// <summary>Changes the section; a job is needed only for the detail, and the open job stands in when none is given.</summary>
    public void Show(JobsSection section, JobRecord? job)
    {
        switch (section)
        {
            case JobsSection.Intake:
                // Each intake starts from a fresh draft; nothing is saved until the job is started.
                Content = new JobIntakeViewModel(_jobs, _jobs.NewDraft(),
                    started => Show(JobsSection.Detail, started),
                    () => Show(JobsSection.List, null));
                break;
            case JobsSection.Detail when (job ?? _jobs.Active) is { } shown:
                Content = new JobDetailViewModel(_jobs, shown, () => Show(JobsSection.List, null));
                break;
            case JobsSection.Shop:
                // Changes saved elsewhere since the page was last seen are read again, unless
                // something here is still being typed.
                _shop.ReloadIfUnchanged();
                Content = _shop;
                break;
            default:
                section = JobsSection.List;
                List.Reload();
                Content = List;
                break;
        }
        Section = section;
    }

    public override void OnShown()
    {
        if (Content is JobListViewModel list) list.Reload();
    }
}
