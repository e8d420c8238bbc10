/*
 * Collects a new job's details onto a draft record held in memory, with each property writing
 * straight through to that draft and raising its own change notification. On construction it
 * starts reading this computer's make, model, serial number and Windows version in the background
 * and copies them only into boxes still empty. Starting asks the jobs view model for problems with
 * the draft: any it returns are listed and the start stops there, otherwise the jobs view model
 * starts the job and, if that succeeds, the started callback receives the same record. Cancel only
 * calls the supplied callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using LanviVan.Core.Jobs;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// Filling in a new job. The job is not made until the technician says so, so this can be filled in and
/// then set aside with nothing saved, and so the consent is something that is chosen rather than assumed.
/// </summary>
public sealed class JobIntakeViewModel : ObservableObject
{
    private readonly JobsViewModel _jobs;
    private readonly Action<JobRecord> _started;
    private bool _hasProblems;
    private string _deviceStatus = "Reading this computer's details";

    public JobIntakeViewModel(JobsViewModel jobs, JobRecord draft, Action<JobRecord> started, Action cancel)
    {
        _jobs     = jobs;
        _started  = started;
        Job       = draft;
        // The start command has no can-execute check, so the draft is checked only when it is
        // pressed, inside StartAsync.
        StartCommand  = new AsyncRelayCommand(_ => StartAsync());
        CancelCommand = new RelayCommand(_ => cancel());
        // The read is not awaited, so the constructor returns at once and the form can be typed
        // into while it runs. FillDeviceAsync catches every failure except running out of memory
        // itself.
        _ = FillDeviceAsync();
    }

    public JobRecord Job { get; }

    public ObservableCollection<string> Problems { get; } = new();

    public AsyncRelayCommand StartCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Said before the customer's details are typed in, so it is clear what leaves the computer.</summary>
    public string PrivacyNote => "Brightfix does not open, read or list personal files such as documents, photos, " +
        "email or browser history. It works on Windows settings, programs and their temporary files. The " +
        "customer's details on this form are kept locked on this computer and are never written to Brightfix's logs.";

    public string Number        { get => Job.Number;        set { Job.Number        = value ?? string.Empty; OnPropertyChanged(); } }

    public string CustomerName  { get => Job.Customer.Name;  set { Job.Customer.Name  = value ?? string.Empty; OnPropertyChanged(); } }
    public string Phone         { get => Job.Customer.Phone; set { Job.Customer.Phone = value ?? string.Empty; OnPropertyChanged(); } }
    public string Email         { get => Job.Customer.Email; set { Job.Customer.Email = value ?? string.Empty; OnPropertyChanged(); } }

    public string Maker         { get => Job.Device.Maker;        set { Job.Device.Maker        = value ?? string.Empty; OnPropertyChanged(); } }
    public string Model         { get => Job.Device.Model;        set { Job.Device.Model        = value ?? string.Empty; OnPropertyChanged(); } }
    public string SerialNumber  { get => Job.Device.SerialNumber; set { Job.Device.SerialNumber = value ?? string.Empty; OnPropertyChanged(); } }
    public string WindowsVersion { get => Job.Device.WindowsVersion; set { Job.Device.WindowsVersion = value ?? string.Empty; OnPropertyChanged(); } }

    public string ReportedProblem { get => Job.ReportedProblem; set { Job.ReportedProblem = value ?? string.Empty; OnPropertyChanged(); } }
    public string IntakeNotes     { get => Job.IntakeNotes;     set { Job.IntakeNotes     = value ?? string.Empty; OnPropertyChanged(); } }
    public string TechnicianName  { get => Job.TechnicianName;  set { Job.TechnicianName  = value ?? string.Empty; OnPropertyChanged(); } }

    public bool ConsentWork    { get => Job.Consent.WorkOnComputer;            set { Job.Consent.WorkOnComputer            = value; OnPropertyChanged(); } }
    public bool ConsentChanges { get => Job.Consent.RestorePointAndChanges;    set { Job.Consent.RestorePointAndChanges    = value; OnPropertyChanged(); } }
    public bool ConsentData    { get => Job.Consent.DataResponsibilityExplained; set { Job.Consent.DataResponsibilityExplained = value; OnPropertyChanged(); } }

    public string DeviceStatus { get => _deviceStatus; private set => SetProperty(ref _deviceStatus, value); }
    public bool   HasProblems  { get => _hasProblems;  private set => SetProperty(ref _hasProblems, value); }

    /// <summary>
    /// Fills in the machine and operating-system details from Windows, only into boxes still empty so
    /// anything already typed is never overwritten.
    /// </summary>
    private async Task FillDeviceAsync()
    {
        try
        {
            var detected = await _jobs.ReadDeviceAsync();
            // Each box is checked on its own. If the maker was typed before the read finished, it
            // is kept, and an empty model is still filled.
            if (Maker.Length == 0)         Maker         = detected.Maker;
            if (Model.Length == 0)         Model         = detected.Model;
            if (SerialNumber.Length == 0)  SerialNumber  = detected.SerialNumber;
            if (WindowsVersion.Length == 0) WindowsVersion = detected.WindowsVersion;
            // The wording depends on the serial number Windows reported, not on the box. So the
            // hint about the label still shows when a serial number had already been typed.
            DeviceStatus = detected.SerialNumber.Length == 0
                ? "Filled in from this computer. Windows has no serial number recorded, so add it from the label if there is one."
                : "Filled in from this computer. Correct anything that is wrong.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The read is awaited before any box is touched, so on failure the boxes keep whatever
            // was typed and only this message changes.
            DeviceStatus = "Could not read this computer's details. Type them in.";
        }
    }

    private async Task StartAsync()
    {
        // The list is rebuilt on every press, so a message from an earlier attempt does not stay
        // once its cause is fixed.
        Problems.Clear();
        foreach (var msg in _jobs.ProblemsWith(Job)) Problems.Add(msg);
        HasProblems = Problems.Count > 0;
        // A draft with any listed problem is never passed to StartAsync.
        if (HasProblems) return;

        // The started callback runs only when StartAsync returns true. On false the form stays
        // open with the same draft and nothing is listed.
        if (await _jobs.StartAsync(Job))
            _started(Job);
    }
}
