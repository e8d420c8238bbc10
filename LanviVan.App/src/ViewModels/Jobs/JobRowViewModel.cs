using LanviVan.Core.Jobs;
using LanviVan.Core.Platform;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>One job in the list.</summary>
public sealed class JobRowViewModel
{
    public JobRowViewModel(JobRecord job, bool isActive, RelayCommand open)
    {
        Job = job;
        IsActive = isActive;
        OpenCommand = open;
    }

    public JobRecord Job { get; }

    public string Title => Job.Title;

    public string Customer => Job.Customer.Name;

    public string StatusText => IsActive ? JobList.StatusText(Job.Status) + ", open now" : JobList.StatusText(Job.Status);

    public string WhenText => Words.When(Job.CreatedAt, DateTimeOffset.Now);

    /// <summary>Where the job's estimate or invoice stands; its label is empty when nothing is billed.</summary>
    public JobBillingSummary BillingSummary => JobBillingRules.Summary(Job, JobsViewModel.Today);

    /// <summary>True for the job new work is attached to.</summary>
    public bool IsActive { get; }

    public RelayCommand OpenCommand { get; }

    public override string ToString() => $"{Title}, {Customer}, {StatusText}";
}
