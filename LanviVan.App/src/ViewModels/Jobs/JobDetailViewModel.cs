using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanviVan.Core.Jobs;
using LanviVan.Core.Platform;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// One job open on its own page.
/// </summary>
public sealed class JobDetailViewModel : ObservableObject
{
    private readonly JobsViewModel _jobs;      private string _number = string.Empty;
    private string _numberProblem = string.Empty;

    public JobDetailViewModel(JobsViewModel jobs, JobRecord job, Action backToList)
    {
        _jobs  = jobs;
        Job    = job;
        _number = job.Number;
        Billing = new JobBillingViewModel(jobs, job);
        // CanIncludeAmountDue reads the invoice straight from the job, so it is raised again
        // whenever billing reports a change to HasInvoice; otherwise the box would stay enabled or
        // disabled after an invoice is made or dropped.
        Billing.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(JobBillingViewModel.HasInvoice))
                OnPropertyChanged(nameof(CanIncludeAmountDue));
        };

        AddNoteCommand      = new RelayCommand(_ => AddNote(), _ => !string.IsNullOrWhiteSpace(NewNoteText));
        // The amount due goes on the report only when the box is ticked and an invoice exists at
        // that moment, so a stale tick left from before an invoice was removed adds nothing.
        MakeReportCommand   = new AsyncRelayCommand(async _ =>
            { await _jobs.MakeReportAsync(Job, IncludeTechnicianDetails, IncludeAmountDue && Job.CurrentInvoice is not null); Refresh(); });
        OpenLastReportCommand = new RelayCommand(_ =>
                                    { var r = _jobs.LatestReport(Job); if (r is not null) _jobs.OpenReport(r); },
                                    _ => HasReport);
        CopySummaryCommand  = new RelayCommand(_ => _jobs.CopySummary(Job));
        MakeActiveCommand   = new RelayCommand(_ => { _jobs.Activate(Job); Refresh(); }, _ => !IsActive);
        // Refresh runs only if the close went through, and the command stays usable only while the
        // job is open.
        CloseJobCommand     = new AsyncRelayCommand(async _ => { if (await _jobs.CloseAsync(Job)) Refresh(); }, _ => !Job.IsClosed);
        // The page goes back to the list only when the delete really happened; a refused or
        // cancelled delete leaves the page open on the same job.
        DeleteCommand       = new AsyncRelayCommand(async _ => { if (await _jobs.DeleteAsync(Job)) backToList(); });
        BackCommand         = new RelayCommand(_ => backToList());

        // Runs, notes and every derived property are filled once here, so the page shows the job
        // before any command has run.
        Refresh();
    }

    public JobRecord Job { get; }
    public JobBillingViewModel Billing { get; }

    public IReadOnlyList<JobStatusChoice> StatusChoices { get; } =
    [
        new JobStatusChoice(JobStatus.Open,              "Open"),
        new JobStatusChoice(JobStatus.WaitingOnCustomer, "Waiting on customer"),
    ];
    // “Closed” is set from the close button, never by picking it here, so closed is always closed.

    public ObservableCollection<JobNoteViewModel> Notes { get; } = new();

    private string _newNoteText = string.Empty;
    private bool _newNoteInReport;
    private bool _includeTechnicianDetails;
    private bool _includeAmountDue;
    public ObservableCollection<JobRunViewModel> Runs { get; } = new();

    public RelayCommand AddNoteCommand { get; }
    public AsyncRelayCommand MakeReportCommand { get; }
    public RelayCommand OpenLastReportCommand { get; }
    public RelayCommand CopySummaryCommand { get; }
    public RelayCommand MakeActiveCommand { get; }
    public AsyncRelayCommand CloseJobCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public RelayCommand BackCommand { get; }

    /// <summary>True when this job is the one new runs are added to.</summary>
    public bool IsActive => _jobs.IsActive(Job);
    /// <summary>True after the job has been closed.</summary>
    public bool IsClosed => Job.IsClosed;
    /// <summary>True when making it the open job is still possible.</summary>
    public bool CanMakeActive => !IsActive;
    /// <summary>The button that makes this job the one new runs go to, worded so a closed job still works.</summary>
    public string MakeActiveText => Job.IsClosed ? "Reopen and work on this job" : "Work on this job";

    /// <summary>What makes a job open or closed, shown where that decision is made.</summary>
    public string StateText
    {
        get
        {
            if (IsActive) return "Open now. Every run, Tune Up and procedure is added to this job.";
            return Job.IsClosed
                ? "Closed " + Words.When(Job.ClosedAt ?? Job.CreatedAt, DateTimeOffset.Now) + "."
                : "Not the open job, so nothing new is added to it. Choose Work on this job to change that.";
        }
    }

    /// <summary>How the state should look: open as the live state, closed as finished, otherwise plain.</summary>
    public string StateTone => IsActive ? "Accent" : Job.IsClosed ? "Good" : "Info";

    /// <summary>The job ticket number, editable in place and saved as it is typed.</summary>
    public string Number
    {
        get => _number;
        set
        {
            // The raw text is kept as typed, even when it is invalid, so the box does not fight
            // the technician; only a trimmed, problem-free number that differs from the stored one
            // is written and saved.
            _number = value ?? string.Empty;
            OnPropertyChanged();
            NumberProblem = _jobs.NumberProblem(Job, _number) ?? string.Empty;
            // Typing a number that trims to the stored value, such as " 1042 " when it is "1042",
            // saves nothing.
            if (NumberProblem.Length > 0 || _number.Trim() == Job.Number) return;
            Job.Number = _number.Trim();
            Save();
            OnPropertyChanged(nameof(Title));
        }
    }

    public string NumberProblem { get => _numberProblem; private set { if (SetProperty(ref _numberProblem, value)) OnPropertyChanged(nameof(HasNumberProblem)); } }
    public bool HasNumberProblem => NumberProblem.Length > 0;

    public string Title => Job.Title;

    public JobStatusChoice? SelectedStatus
    {
        // Returns null for a closed job, because Closed is not among the choices, so the picker
        // shows nothing selected.
        get => StatusChoices.FirstOrDefault(c => c.Status == Job.Status);
        // Ignores picks on a closed job and repeats of the current status, so neither saves nor
        // raises a change.
        set { if (value is null || Job.IsClosed || value.Status == Job.Status) return; Job.Status = value.Status; Save(); OnPropertyChanged(); }
    }

    public string CustomerName { get => Job.Customer.Name;  set => Edit(() => Job.Customer.Name  = value ?? string.Empty); }
    public string Phone        { get => Job.Customer.Phone; set => Edit(() => Job.Customer.Phone = value ?? string.Empty); }
    public string Email        { get => Job.Customer.Email; set => Edit(() => Job.Customer.Email = value ?? string.Empty); }

    public string Maker        { get => Job.Device.Maker;        set => Edit(() => Job.Device.Maker        = value ?? string.Empty); }
    public string Model        { get => Job.Device.Model;        set => Edit(() => Job.Device.Model        = value ?? string.Empty); }
    public string SerialNumber { get => Job.Device.SerialNumber; set => Edit(() => Job.Device.SerialNumber = value ?? string.Empty); }
    public string WindowsVersion { get => Job.Device.WindowsVersion; set => Edit(() => Job.Device.WindowsVersion = value ?? string.Empty); }

    public string ReportedProblem { get => Job.ReportedProblem; set => Edit(() => Job.ReportedProblem = value ?? string.Empty); }
    public string IntakeNotes     { get => Job.IntakeNotes;     set => Edit(() => Job.IntakeNotes     = value ?? string.Empty); }
    public string TechnicianName  { get => Job.TechnicianName;  set => Edit(() => Job.TechnicianName  = value ?? string.Empty); }

    public string ConsentText
    {
        get
        {
            string YesNo(bool value) => value ? "yes" : "no";
            var c = Job.Consent;
            return "Recorded " + (c.RecordedAt?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "not recorded") +
                   ". Work on the computer: " + YesNo(c.WorkOnComputer) + ". Restore point and changes: " + YesNo(c.RestorePointAndChanges) +
                   ". Told files are their responsibility, backup offered: " + YesNo(c.DataResponsibilityExplained) + ".";
        }
    }

    /// <summary>Applies an edit to the record, then saves the job.</summary>
    private void Edit(System.Action apply, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    { apply(); Save(); OnPropertyChanged(name); }

    private void Save() => _jobs.Save(Job);

    public string NewNoteText { get => _newNoteText; set { if (SetProperty(ref _newNoteText, value ?? string.Empty)) AddNoteCommand.RaiseCanExecuteChanged(); } }

    /// <summary>Whether the note being written should go on the report that customers are shown.</summary>
    public bool NewNoteInReport { get => _newNoteInReport; set => SetProperty(ref _newNoteInReport, value); }

    /// <summary>Adds a dated note the technician typed about this job and saves the job.</summary>
    private void AddNote()
    {
        // Blank or whitespace-only text adds nothing, even if the command is run while it cannot
        // execute.
        string text = NewNoteText.Trim();
        if (text.Length == 0) return;
        Job.Notes.Add(new JobNote { When = DateTimeOffset.Now, Text = text, IncludeInReport = NewNoteInReport });
        Save();
        // The box and tick are cleared only after saving, so a failing save leaves the typed note
        // in place.
        NewNoteText = string.Empty;
        NewNoteInReport = false;
        FillNotes();
    }

    /// <summary>
    /// The list is rebuilt from the record, newest first, and each row gets Save so ticking one
    /// note saves the whole job.
    /// </summary>
    private void FillNotes()
    {
        Notes.Clear();
        foreach (var note in Job.Notes.OrderByDescending(n => n.When))
            Notes.Add(new JobNoteViewModel(note, Save));
        OnPropertyChanged(nameof(HasNotes));
    }

    public bool HasNotes => Notes.Count > 0;

    public bool HasRuns => Runs.Count > 0;

    /// <summary>The names of the checks done on this job, each once.</summary>
    public string ChecksText => Job.Checks.Count == 0 ? "Nothing checked yet."
        : string.Join(", ", Job.Checks.Select(c => c.Name).Distinct());

    public string BeforeText => Numbers(Job.Before);
    public string AfterText  => Job.After is null ? "Measured again when the report is made." : Numbers(Job.After);

    /// <summary>
    /// Each measure is reported on its own, so a partial snapshot still reads cleanly, for example
    /// "Health score 82, Free space not measured, 12 startup programs."
    /// </summary>
    private static string Numbers(JobSnapshot? s)
    {
        if (s is null) return "Not measured.";
        var parts = new List<string>
        {
            s.HealthPoints is { } p ? $"Health score {p}" : "Health score not checked",
            s.FreeBytes is { } free ? ByteSize.Format(free) + " free" : "Free space not measured",
            s.StartupCount is { } n ? Words.Count(n, "startup program", "startup programs") : "Startup programs not checked",
        };
        return string.Join(", ", parts) + ".";
    }

    /// <summary>Whether the report should say who did the work and when the work was done.</summary>
    public bool IncludeTechnicianDetails { get => _includeTechnicianDetails; set => SetProperty(ref _includeTechnicianDetails, value); }

    /// <summary>Whether the report should show the amount due. Only possible once an invoice exists.</summary>
    public bool IncludeAmountDue { get => _includeAmountDue; set => SetProperty(ref _includeAmountDue, value); }

    public bool CanIncludeAmountDue => Job.CurrentInvoice is not null;

    /// <summary>Whether a customer report has already been written for this job.</summary>
    public bool HasReport => _jobs.LatestReport(Job) is not null;

    /// <summary>
    /// Everything shown is derived from the record, so after any outside change every dependent
    /// property and the three guarded commands are raised again here.
    /// </summary>
    public void Refresh()
    {
        Runs.Clear();
        foreach (var run in Job.Runs.OrderByDescending(r => r.When))
            Runs.Add(new JobRunViewModel(run));

        FillNotes();
        OnPropertyChanged(nameof(HasRuns));
        OnPropertyChanged(nameof(ChecksText));
        OnPropertyChanged(nameof(BeforeText));
        OnPropertyChanged(nameof(AfterText));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsClosed));
        OnPropertyChanged(nameof(CanMakeActive));
        OnPropertyChanged(nameof(MakeActiveText));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(StateTone));
        OnPropertyChanged(nameof(SelectedStatus));
        OnPropertyChanged(nameof(HasReport));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ConsentText));
        OnPropertyChanged(nameof(CanIncludeAmountDue));
        Billing.Refresh();
        MakeActiveCommand.RaiseCanExecuteChanged();
        CloseJobCommand.RaiseCanExecuteChanged();
        OpenLastReportCommand.RaiseCanExecuteChanged();
    }
}

/// <summary>One note on a job and whether it is shown to the customer.</summary>
public sealed class JobNoteViewModel : ObservableObject
{
    private readonly System.Action _save;

    public JobNoteViewModel(JobNote note, System.Action save)
    {
        Note = note;
        _save = save;
    }

    public JobNote Note { get; }
    public string Text => Note.Text;
    public string WhenText => Words.When(Note.When, DateTimeOffset.Now);
    public string IncludeName => "Show the note from " + WhenText + " in the customer report";

    public bool IncludeInReport
    {
        get => Note.IncludeInReport;
        set
        {
            // Setting the same value does nothing, so a binding echo does not save the job again.
            if (Note.IncludeInReport == value) return;
            Note.IncludeInReport = value;
            _save();
            OnPropertyChanged();
        }
    }
}

/// <summary>One thing Brightfix ran on the job, from the job's own copy.</summary>
public sealed class JobRunViewModel
{
    public JobRunViewModel(JobRun run) => Run = run;

    public JobRun  Run      { get; }
    /// <summary>
    /// Undo entries are marked so they are not mistaken for the item they reverse.
    /// </summary>
    public string  Title    => Run.Kind == JobRunKind.RevertItem ? "Undo: " + Run.Title : Run.Title;
    public string  Summary  => Run.Summary;
    public string  WhenText => Words.When(Run.When, DateTimeOffset.Now);
    public string  Tone     => Run.Succeeded ? "Good" : "Warning";
    public string  ResultText => Run.Succeeded ? "Finished" : "Did not finish";
    public string  LinesText  => string.Join(System.Environment.NewLine, Run.Lines);
    public bool    HasLines   => Run.Lines.Count > 0;
    /// <summary>The matching entry in the machine-wide history, kept so the two match up.</summary>
    public string  HistoryId  => Run.HistoryId;
}
