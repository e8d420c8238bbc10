using System.Collections.ObjectModel;
using System.Globalization;
using LanviVan.Core.Jobs;
using LanviVan.Core.Platform;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>Every job on this computer, newest first, and the invoice export.</summary>
public sealed class JobListViewModel : ObservableObject
{
    private readonly JobsViewModel _jobs;
    private readonly Action<JobRecord> _open;
    private string _fromText;
    private string _toText;
    private string _exportProblem = string.Empty;
    private string _unreadableText = string.Empty;

    public JobListViewModel(JobsViewModel jobs, Action<JobRecord> open, Action openShop)
    {
        _jobs = jobs;
        _open = open;

        // The export offers this month so far, the period most often asked for.
        var today = JobsViewModel.Today;
        _fromText = BillingInput.DateText(new DateOnly(today.Year, today.Month, 1), CultureInfo.CurrentCulture);
        _toText = BillingInput.DateText(today, CultureInfo.CurrentCulture);

        ExportInvoicesCommand = new RelayCommand(_ => Export());
        ShopDetailsCommand = new RelayCommand(_ => openShop());
    }

    public JobsViewModel Jobs => _jobs;

    public ObservableCollection<JobRowViewModel> Rows { get; } = new();

    public bool HasNoRows => Rows.Count == 0;

    /// <summary>Said when some job files could not be opened, so a missing job is not a mystery.</summary>
    public string UnreadableText
    {
        get => _unreadableText;
        private set
        {
            if (SetProperty(ref _unreadableText, value)) OnPropertyChanged(nameof(HasUnreadable));
        }
    }

    public bool HasUnreadable => UnreadableText.Length > 0;

    /// <summary>The first day of the export, as typed.</summary>
    public string FromText
    {
        get => _fromText;
        set => SetProperty(ref _fromText, value ?? string.Empty);
    }

    /// <summary>The last day of the export, as typed.</summary>
    public string ToText
    {
        get => _toText;
        set => SetProperty(ref _toText, value ?? string.Empty);
    }

    /// <summary>What is wrong with the dates, empty when nothing is.</summary>
    public string ExportProblem
    {
        get => _exportProblem;
        private set
        {
            if (SetProperty(ref _exportProblem, value)) OnPropertyChanged(nameof(HasExportProblem));
        }
    }

    public bool HasExportProblem => ExportProblem.Length > 0;

    public RelayCommand ExportInvoicesCommand { get; }

    public RelayCommand ShopDetailsCommand { get; }

    /// <summary>Reads the jobs again.</summary>
    public void Reload()
    {
        var load = _jobs.LoadAll();
        Rows.Clear();
        foreach (var job in load.Jobs)
        {
            Rows.Add(new JobRowViewModel(job, _jobs.IsActive(job), new RelayCommand(_ => _open(job))));
        }
        UnreadableText = load.Unreadable > 0
            ? $"{Words.Count(load.Unreadable, "job file", "job files")} could not be opened."
            : string.Empty;
        OnPropertyChanged(nameof(HasNoRows));
    }

    private void Export()
    {
        var culture = CultureInfo.CurrentCulture;
        if (!BillingInput.TryParseDate(FromText, culture, out var from) || !BillingInput.TryParseDate(ToText, culture, out var to))
        {
            ExportProblem = "Type both dates the way they are shown, for example " + BillingInput.DateText(JobsViewModel.Today, culture) + ".";
            return;
        }

        if (to < from)
        {
            ExportProblem = "The last day comes before the first.";
            return;
        }

        ExportProblem = string.Empty;
        _jobs.ExportInvoices(from, to);
    }
}
