using System.ComponentModel;
using LanviVan.App.Services;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Jobs;
using LanviVan.Core.Licensing;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Updating;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// The "Start a job" area in the navigation.
/// </summary>
public sealed class JobsViewModel : ObservableObject
{
    private const string LogId = "jobs";

    private readonly Workbench _workbench;
    private readonly Preferences _preferences;
    private readonly IDialogService _dialogs;
    private readonly IClipboardService _clipboard;
    private readonly ActionLogger _logger;

    private LicenseViewModel? _license;

    public JobsViewModel(
        Workbench workbench, Preferences preferences,
        IDialogService dialogs, IClipboardService clipboard,
        JobStore store, ShopProfileStore shopStore,
        ActionLogger logger, PriceListStore? priceList = null)
    {
        _workbench = workbench;
        _preferences = preferences;
        _dialogs = dialogs;
        _clipboard = clipboard;
        _logger = logger;
        Store = store;
        ShopStore = shopStore;
        PriceList = priceList ?? new PriceListStore(logger);

        StartJobCommand = new RelayCommand(_ => ShowPage?.Invoke(JobsSection.Intake, null), _ => CanStartJobs);
        AllJobsCommand = new RelayCommand(_ => ShowPage?.Invoke(JobsSection.List, null));
        OpenActiveJobCommand = new RelayCommand(_ =>
        {
            if (Active is { } job)
            {
                ShowPage?.Invoke(JobsSection.Detail, job);
            }
        }, _ => HasActiveJob);
        // A job page showing the job refreshes after the close, since the close did not come from it.
        CloseActiveJobCommand = new AsyncRelayCommand(
            async _ => { if (Active is { } job && await CloseAsync(job)) JobChanged?.Invoke(this, job); },
            _ => HasActiveJob);

        workbench.RunRecorded += OnRunRecorded;
        workbench.BeforeDriverInstall = BackUpDriversForJobAsync;
        workbench.ToolChecked += OnToolChecked;
        preferences.PropertyChanged += OnPreferenceChanged;

        // The open job is only restored in Technician Mode. Outside it the job stays on disk and
        // comes back when the mode is turned on.
        if (preferences.TechnicianMode)
        {
            _active = LoadActiveFromDisk();
        }
    }

    public JobStore Store { get; }

    public ShopProfileStore ShopStore { get; }

    public PriceListStore PriceList { get; }

    /// <summary>Where jobs are kept, for the footnote under the job list.</summary>
    public string? StorageNote { get; } = JobStorageWording.PortableNote(LogPaths.Current);

    public bool HasStorageNote => StorageNote is not null;

    /// <summary>Asks the shell to change the Jobs page.</summary>
    public Action<JobsSection, JobRecord?>? ShowPage { get; set; }

    // ------------------------------------------------------- job-access gating

    /// <summary>
    /// The licence state, pushed in by the shell because it lives elsewhere.
    /// </summary>
    public LicenseViewModel? License
    {
        get => _license;
        set
        {
            // Setting the same licence again is a no-op, so the handler is never subscribed twice.
            if (ReferenceEquals(_license, value))
            {
                return;
            }
            if (_license is not null)
            {
                _license.AccessChanged -= OnAccessChanged;
            }
            _license = value;
            if (_license is not null)
            {
                _license.AccessChanged += OnAccessChanged;
            }
            // Raised even on the first assignment so the bindings replace the defaults they read
            // while no licence was set.
            OnAccessChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>False once the trial has ended and before a licence is activated.</summary>
    public bool CanStartJobs => _license?.Allows(Feature.JobCreation) ?? true;

    /// <summary>
    /// Why <see cref="CanStartJobs"/> is false, in plain words, for the Jobs page and for the
    /// sidebar's own tooltip. Empty when jobs can be started.
    /// </summary>
    public string StartJobLockedNote => CanStartJobs ? string.Empty : _license?.LockedNote ?? string.Empty;

    public bool HasStartJobLockedNote => !CanStartJobs;

    /// <summary>False once the licence no longer allows billing.</summary>
    public bool CanStartBilling => _license?.Allows(Feature.Billing) ?? true;

    public string BillingLockedNote => CanStartBilling ? string.Empty : _license?.LockedNote ?? string.Empty;

    private void OnAccessChanged(object? sender, EventArgs e)
    {
        StartJobCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanStartJobs));
        OnPropertyChanged(nameof(StartJobLockedNote));
        OnPropertyChanged(nameof(HasStartJobLockedNote));
        OnPropertyChanged(nameof(CanStartBilling));
        OnPropertyChanged(nameof(BillingLockedNote));
    }

    // ------------------------------------------------------- the open job

    /// <summary>Raised when the open job changes, so a detail page can refresh.</summary>
    public event EventHandler<JobRecord>? JobChanged;

    private JobRecord? _active;

    /// <summary>The job new work is attached to, or null when none is open.</summary>
    public JobRecord? Active
    {
        get => _active;
        private set
        {
            if (ReferenceEquals(_active, value))
            {
                return;
            }
            _active = value;
            RaiseActive();
        }
    }

    public bool HasActiveJob => Active is not null;

    public bool HasNoActiveJob => Active is null;

    /// <summary>The line under the page title.</summary>
    public string Summary
    {
        get
        {
            var job = Active;
            return job is null
                ? "No job open. Start one when a customer's computer comes in, and everything you run is added to it."
                : $"{job.Title}, {job.Customer.Name}. {JobList.StatusText(job.Status)}. " +
                  "Every run, Tune Up and procedure is added to it.";
        }
    }

    /// <summary>The banner shows only in Technician Mode with a job open.</summary>
    public bool ShowBanner => _preferences.TechnicianMode && HasActiveJob;

    /// <summary>The job's title, for the banner.</summary>
    public string BannerTitle => Active?.Title ?? string.Empty;

    /// <summary>The customer's name, for the banner.</summary>
    public string BannerCustomer => Active?.Customer.Name ?? string.Empty;

    /// <summary>The job's status, for the banner.</summary>
    public string BannerStatus => Active is { } job ? JobList.StatusText(job.Status) : string.Empty;

    public string BannerName => Active is { } job
        ? $"Open job: {job.Title}, {job.Customer.Name}"
        : "No job open";

    /// <summary>True when the job is the one open.</summary>
    public bool IsActive(JobRecord job) => Active is not null && Active.Id == job.Id;

    public bool ShowTechnicalDetails => _preferences.ShowTechnicalDetails;

    public RelayCommand StartJobCommand { get; }

    public RelayCommand AllJobsCommand { get; }

    public RelayCommand OpenActiveJobCommand { get; }

    public AsyncRelayCommand CloseActiveJobCommand { get; }

    private void RaiseActive()
    {
        OnPropertyChanged(nameof(Active));
        OnPropertyChanged(nameof(HasActiveJob));
        OnPropertyChanged(nameof(HasNoActiveJob));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ShowBanner));
        OnPropertyChanged(nameof(BannerTitle));
        OnPropertyChanged(nameof(BannerCustomer));
        OnPropertyChanged(nameof(BannerStatus));
        OnPropertyChanged(nameof(BannerName));
        OpenActiveJobCommand.RaiseCanExecuteChanged();
        CloseActiveJobCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Re-reads the banner after the open job was edited.</summary>
    public void RefreshBanner(JobRecord job)
    {
        if (IsActive(job))
        {
            RaiseActive();
        }
    }

    private JobRecord? LoadActiveFromDisk()
    {
        var id = Store.ActiveJobId;
        var job = id is null ? null : Store.Load(id);

        // A stale active id pointing to a closed or missing job yields no open job, not a closed
        // one.
        return job is null || job.IsClosed ? null : job;
    }

    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Preferences.ShowTechnicalDetails))
        {
            OnPropertyChanged(nameof(ShowTechnicalDetails));
        }

        if (e.PropertyName != nameof(Preferences.TechnicianMode))
        {
            return;
        }

        // Technician Mode turning back on brings back the open job it was using when it turned off.
        if (_preferences.TechnicianMode && _active is null)
        {
            _active = LoadActiveFromDisk();
        }

        // Raised on every mode change because ShowBanner depends on the mode even when the open
        // job stays the same.
        RaiseActive();
    }

    /// <summary>Reads every job, with the open one's in-memory copy in place of its stale disk copy.</summary>
    public JobLoadResult LoadAll()
    {
        var result = Store.LoadAll();

        var active = Active;
        // The open job is edited in memory and written by later saves, so its disk copy can be
        // behind; swapping it in keeps every list showing what the banner shows.
        return active is null
            ? result
            : result with { Jobs = result.Jobs.Select(j => j.Id == active.Id ? active : j).ToList() };
    }

    /// <summary>A new job with a free number and the default technician filled in. Not saved yet.</summary>
    public JobRecord NewDraft()
    {
        var now = DateTimeOffset.Now;

        return new JobRecord
        {
            Number = JobNumbers.Next(Store.LoadAll().Jobs.Select(j => j.Number), now),
            CreatedAt = now,
            // The shop's default technician; the intake page still lets the user change it for this job.
            TechnicianName = ShopStore.Load().DefaultTechnician.Trim(),
        };
    }

    public Task<JobDevice> ReadDeviceAsync()
    {
        var snapshot = _workbench.Find("system-snapshot")?.Analysis?.Findings;

        return Task.Run(() => DeviceFacts.Read(snapshot, _logger));
    }

    public IReadOnlyList<string> ProblemsWith(JobRecord job) => JobIntake.Problems(job, Store.LoadAll().Jobs);

    /// <summary>The job-number problem for this candidate, checked as the user types. Null when fine.</summary>
    public string? NumberProblem(JobRecord job, string number) =>
        JobNumbers.Problem(number, Store.LoadAll().Jobs, job.Id);

    /// <summary>Saves the new job, writes the health/startup baseline and makes it the open job.</summary>
    public async Task<bool> StartAsync(JobRecord job)
    {
        if (!CanStartJobs)
        {
            // The next action exists (activate the licence); never a dead end.
            _dialogs.Notify(StartJobLockedNote, NoticeTone.Info);
            return false;
        }

        // Intake problems are shown by the intake page itself, so this returns without another
        // message.
        if (ProblemsWith(job).Count > 0)
        {
            return false;
        }

        var now = DateTimeOffset.Now;
        job.CreatedAt = now;
        job.Status = JobStatus.Open;
        // Consent is stamped with the same moment as creation, so both show one start time.
        job.Consent.RecordedAt = now;
        job.Number = job.Number.Trim();

        // Run the checks that are missing, so the baseline has figures to show.
        await EnsureChecksAsync("system-snapshot", "health-check", "startup-manager");

        // The baseline is taken after the checks and before any run is attached, so it records the
        // machine as it came in.
        job.Before = TakeSnapshot();

        // Every module already checked is recorded on the job.
        foreach (var module in _workbench.Modules.Where(m => m.Analysis is { BlockedReason: null }))
        {
            JobRuns.AddCheck(job, module.Id, module.DisplayName, now);
        }

        // The job only becomes the open one once it is on disk, so a failed save never leaves an
        // open job that has no file.
        if (!Store.Save(job))
        {
            _dialogs.Notify("The job could not be saved. The details are in the log.", NoticeTone.Warning);
            return false;
        }

        Store.SetActive(job.Id);
        Active = job;
        _logger.Action($"Started {job.Title}", LogId, detail: "every run, Tune Up and procedure from now on is attached to it");
        _dialogs.Notify($"{job.Title} started. Everything Brightfix does now is added to it.", NoticeTone.Good);

        return true;
    }

    public void Activate(JobRecord job)
    {
        // Opening a closed job reopens it first, so the open job is never a closed one.
        if (job.IsClosed)
        {
            Reopen(job);
        }

        Store.SetActive(job.Id);
        Active = job;
        _logger.Action($"Opened {job.Title}", LogId, detail: "every run, Tune Up and procedure from now on is attached to it");
        _dialogs.Notify($"{job.Title} is open. Everything Brightfix does now is added to it.", NoticeTone.Good);
    }

    public async Task<bool> CloseAsync(JobRecord job)
    {
        if (!await _dialogs.ConfirmAsync(new DialogRequest
            {
                Title = $"Close {job.Title}?",
                Paragraphs = new[]
                {
                    "The job is marked as done and kept on this computer. Nothing Brightfix does after this is added to it.",
                    "You can still open it, make its customer report and copy its summary.",
                },
                ConfirmText = "Close job",
            }))
        {
            return false;
        }

        // This is read before the status changes. Only the open job takes a fresh "after"
        // snapshot, because only its workbench figures describe this machine.
        var wasActive = IsActive(job);

        if (wasActive)
        {
            job.After = TakeSnapshot();
        }

        job.Status = JobStatus.Closed;
        job.ClosedAt = DateTimeOffset.Now;

        // A failed save is reported, but closing still goes ahead: the job is closed in memory and
        // stops being the open one.
        if (!Store.Save(job))
        {
            _dialogs.Notify("The job could not be saved. The details are in the log.", NoticeTone.Warning);
        }

        // The active marker is cleared only for the open job; closing any other job must not
        // detach the one in use.
        if (wasActive)
        {
            Store.SetActive(null);
            Active = null;
        }

        _logger.Action($"Closed {job.Title}", LogId);
        _dialogs.Notify($"{job.Title} closed.", NoticeTone.Good);

        return true;
    }

    public void Reopen(JobRecord job)
    {
        job.Status = JobStatus.Open;
        job.ClosedAt = null;
        // Reopen saves right away; a failed write is reported by Save, but the job is still
        // reopened in memory.
        Save(job);
        _logger.Action($"Reopened {job.Title}", LogId);
    }

    /// <summary>Saves edits to a job. Returns false when the write fails, and says so on screen.</summary>
    public bool Save(JobRecord job)
    {
        var ok = Store.Save(job);

        if (!ok)
        {
            _dialogs.Notify("The change could not be saved. The details are in the log.", NoticeTone.Warning);
        }

        // Runs even when the save fails, so the banner shows the edit held in memory.
        RefreshBanner(job);

        return ok;
    }

    public async Task<bool> DeleteAsync(JobRecord job)
    {
        if (!await _dialogs.ConfirmAsync(new DialogRequest
            {
                Title = $"Delete {job.Title}?",
                Paragraphs = new[]
                {
                    "This removes the job and the customer's details from this computer, together with the customer reports, estimates and invoices made from it.",
                    "It cannot be undone. Nothing Brightfix changed on the computer is put back: History and Undo are not affected.",
                },
                TickText = "I understand the job and its reports will be gone for good.",
                ConfirmText = "Delete job",
                Tone = DialogTone.Careful,
            }))
        {
            return false;
        }

        // Only files in Brightfix's own folder are Brightfix's to delete; IsOwnReport checks that.
        foreach (var path in job.ReportFiles.Concat(job.BillingFiles).Where(p => CustomerReport.IsOwnReport(p)))
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warning($"Could not delete a customer report of {job.Title}.", LogId, ex.Message);
            }
        }

        // This is read before the delete, while the job still counts as the open one.
        var wasActive = IsActive(job);

        if (!Store.Delete(job))
        {
            _dialogs.Notify("The job could not be deleted. The details are in the log.", NoticeTone.Warning);
            return false;
        }

        if (wasActive)
        {
            // The store's active id is not cleared here, which differs from CloseAsync.
            Active = null;
        }

        _dialogs.Notify($"{job.Title} deleted.", NoticeTone.Info);

        return true;
    }

    /// <returns>The file made, or null when it could not be.</returns>
    public async Task<string?> MakeReportAsync(JobRecord job, bool includeTechnicianDetails, bool includeAmountDue = false)
    {
        // A busy workbench would skip the recheck, so the report is refused instead of being made
        // with an out-of-date "after".
        if (_workbench.IsBusy)
        {
            _dialogs.Notify("Wait for the current task to finish, then make the report.", NoticeTone.Info);
            return null;
        }

        // The "after" is read at this moment, so the report shows the current state.
        if (IsActive(job))
        {
            await RecheckAsync("health-check", "startup-manager");
            job.After = TakeSnapshot();
        }

        var shop = ShopStore.Load();
        var logo = ShopLogo.DataUri(ShopStore.LogoPath(shop));
        var now = DateTimeOffset.Now;

        var html = CustomerReport.Render(job, shop, logo,
            new CustomerReportOptions(includeTechnicianDetails, includeAmountDue), now, UpdateService.CurrentVersion.ToString(3));

        string path;

        try
        {
            path = CustomerReport.Save(html, job, now, _logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.Warning($"The customer report for {job.Title} could not be saved.", LogId, ex.Message);
            _dialogs.Notify("The report could not be saved. The details are in the log.", NoticeTone.Warning);
            return null;
        }

        // The path is recorded so that DeleteAsync can remove the file with the job.
        job.ReportFiles.Add(path);
        Save(job);

        _dialogs.OpenFile(path);
        _dialogs.Notify("Report made. To keep a PDF, print it from the browser and choose Save as PDF.", NoticeTone.Good);

        return path;
    }

    /// <summary>The most recent customer report for the job, if it still exists on disk.</summary>
    public string? LatestReport(JobRecord job) => job.ReportFiles
        .AsEnumerable()
        .Reverse()
        .FirstOrDefault(p => CustomerReport.IsOwnReport(p) && File.Exists(p));

    public void OpenReport(string path) => _dialogs.OpenFile(path);

    public bool CopySummary(JobRecord job)
    {
        if (_clipboard.TrySetText(JobSummaryText.Build(job)))
        {
            _logger.Info($"Copied the summary of {job.Title} to the clipboard.", LogId);
            _dialogs.Notify("Job summary copied. Paste it into your ticket system.", NoticeTone.Good);

            return true;
        }

        _dialogs.Notify("The clipboard is busy. Try again in a moment.", NoticeTone.Warning);

        return false;
    }

    // ------------------------------------------------------------- billing

    /// <summary>"Today" in the user's calendar, so due dates match the clock on their wall.</summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    public ShopProfile LoadShop() => ShopStore.Load();

    /// <summary>The shop's own prices: words and amounts the technician keeps.</summary>
    public IReadOnlyList<PriceItem> LoadPriceList() => PriceList.Load();

    /// <summary>Shows a message in the app's own way, for the job pages' small errors.</summary>
    public void Notify(string message, NoticeTone tone = NoticeTone.Info) => _dialogs.Notify(message, tone);

    /// <summary>Saves a job after a change to its estimate or invoices, and logs it.</summary>
    public bool SaveBilling(JobRecord job, string action)
    {
        var ok = Save(job);

        if (ok)
        {
            _logger.Action($"{action} for {job.Title}", LogId);
        }

        return ok;
    }

    /// <summary>
    /// Saves a job after its billing reached a milestone, such as being paid, and logs the note
    /// that says how, for example "Paid by cash".
    /// </summary>
    public bool SaveBillingMilestone(JobRecord job, BillingMilestone milestone, string note)
    {
        // The note is the log line; a blank one still records which milestone was reached.
        return SaveBilling(job, string.IsNullOrWhiteSpace(note) ? $"Marked {milestone.ToString().ToLowerInvariant()}" : note.Trim());
    }

    /// <summary>Starts the estimate the first time something needs it; returns the existing one otherwise.</summary>
    public JobEstimate StartEstimate(JobRecord job)
    {
        // The estimate is created once; later calls must not replace the lines already in it.
        if (job.Estimate is not null)
        {
            return job.Estimate;
        }

        var shop = LoadShop();
        job.Estimate = JobBillingRules.NewEstimate(shop, Today);
        SaveBilling(job, "Started an estimate");

        return job.Estimate;
    }

    /// <summary>The number the next invoice would get, for the confirmation dialog.</summary>
    public string PreviewInvoiceNumber()
    {
        var shop = LoadShop();
        var (number, _) = InvoiceNumbers.Assign(
            shop.InvoicePrefix, shop.NextInvoiceNumber,
            JobBillingRules.UsedInvoiceNumbers(Store.LoadAll().Jobs));

        return number;
    }

    /// <returns>The invoice made, or null when there was nothing to invoice or it could not be saved.</returns>
    public async Task<JobInvoice?> TurnIntoInvoiceAsync(JobRecord job)
    {
        if (!CanStartBilling)
        {
            _dialogs.Notify(BillingLockedNote, NoticeTone.Info);
            return null;
        }

        var problem = JobBillingRules.InvoiceProblem(job);

        if (problem is not null)
        {
            _dialogs.Notify(problem, NoticeTone.Warning);
            return null;
        }

        // This number is only shown in the dialog. The one actually given out comes from
        // TakeInvoiceNumber below and can differ if another invoice was numbered in between.
        var number = PreviewInvoiceNumber();

        if (!await _dialogs.ConfirmAsync(new DialogRequest
            {
                Title = "Turn the estimate into an invoice?",
                Paragraphs = new[]
                {
                    $"The invoice copies the estimate's lines and gets the next number, {number}.",
                    "It starts as a draft, so you can still change it. Once it is marked as sent or paid it is locked. A number is never used twice, even if the invoice is voided.",
                },
                ConfirmText = "Make invoice",
            }))
        {
            return null;
        }

        // The estimate is read again after the await, since the confirmation dialog gives the user
        // time to change the job.
        var estimate = job.Estimate;

        if (estimate is null)
        {
            return null;
        }

        // The numbers already used on every saved job and on this one.
        var used = JobBillingRules.UsedInvoiceNumbers(Store.LoadAll().Jobs.Append(job)).ToList();

        var taken = ShopStore.TakeInvoiceNumber(used);

        if (taken is null)
        {
            _dialogs.Notify(
                "No invoice number could be given out because the shop details could not be read or saved. The details are in the log.",
                NoticeTone.Warning);

            return null;
        }

        var invoice = JobBillingRules.ToInvoice(estimate, taken, Today, LoadShop());
        job.Invoices.Add(invoice);

        if (!SaveBilling(job, "Made an invoice from the estimate"))
        {
            // The invoice is taken back out so memory matches disk when the save fails. The number
            // TakeInvoiceNumber gave out is not returned, so a failed save leaves a gap in the
            // sequence.
            job.Invoices.Remove(invoice);

            return null;
        }

        _dialogs.Notify($"Invoice {taken} made as a draft.", NoticeTone.Good);

        return invoice;
    }

    public async Task<bool> VoidInvoiceAsync(JobRecord job, JobInvoice invoice, string? reason)
    {
        if (!await _dialogs.ConfirmAsync(new DialogRequest
            {
                Title = $"Void invoice {invoice.Number}?",
                Paragraphs = new[]
                {
                    "The customer no longer owes anything on it. It keeps its number and stays in the job and in the export, marked Void, so your books stay complete.",
                    "This cannot be undone. To bill the customer again, make a new invoice from the estimate. It gets a new number.",
                },
                TickText = "I understand this invoice will be void for good.",
                ConfirmText = "Void invoice",
                Tone = DialogTone.Careful,
            }))
        {
            return false;
        }

        // Void checks its own rules after confirmation, and an invoice that cannot be voided is
        // reported and left as it was.
        var problem = JobBillingRules.Void(invoice, reason, Today);

        if (problem is not null)
        {
            _dialogs.Notify(problem, NoticeTone.Warning);
            return false;
        }

        // The save result is not checked here; the void is reported as done even if writing it
        // failed.
        SaveBilling(job, "Voided the invoice");
        _dialogs.Notify($"Invoice {invoice.Number} is void.", NoticeTone.Info);

        return true;
    }

    /// <summary>Makes and opens the estimate or the invoice page. Null when it could not be made.</summary>
    public string? MakeBillingPage(JobRecord job, BillingDocumentKind kind)
    {
        var shop = LoadShop();
        var logo = ShopLogo.DataUri(ShopStore.LogoPath(shop));
        var now = DateTimeOffset.Now;
        var version = UpdateService.CurrentVersion.ToString(3);

        string html;

        if (kind == BillingDocumentKind.Estimate && job.Estimate is not null)
        {
            html = JobBillingReport.RenderEstimate(job, shop, logo, now, version);
        }
        else if (kind == BillingDocumentKind.Invoice
                 && (job.CurrentInvoice ?? job.Invoices.LastOrDefault()) is { } invoice)
        {
            html = JobBillingReport.RenderInvoice(job, invoice, shop, logo, now, version);
        }
        else
        {
            return null;
        }

        string path;

        try
        {
            path = JobBillingReport.Save(html, job, kind, now, _logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.Warning($"A page for {job.Title} could not be saved.", LogId, ex.Message);
            _dialogs.Notify("The page could not be saved. The details are in the log.", NoticeTone.Warning);
            return null;
        }

        job.BillingFiles.Add(path);
        Save(job);

        _dialogs.OpenFile(path);
        _dialogs.Notify("Page made. To keep a PDF, print it from the browser and choose Save as PDF.", NoticeTone.Good);

        return path;
    }

    /// <summary>Writes every invoice in the period, with the job, the customer and their device's serial number, and opens it.</summary>
    public string? ExportInvoices(DateOnly from, DateOnly to)
    {
        // LoadAll is used, so the open job's in-memory invoices are exported, not its older disk
        // copy.
        var load = LoadAll();
        var invoices = InvoiceExport.InRange(load.Jobs, from, to);
        string path;

        try
        {
            path = InvoiceExport.Save(InvoiceExport.Csv(invoices), invoices.Count, from, to, DateTimeOffset.Now, _logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.Warning("The invoice export could not be saved.", LogId, ex.Message);
            _dialogs.Notify("The export could not be saved. The details are in the log.", NoticeTone.Warning);

            return null;
        }

        // Job files that could not be read are named in the notice, because their invoices are
        // silently missing from the export.
        var note = load.Unreadable > 0
            ? $" {Words.Count(load.Unreadable, "job file", "job files")} could not be opened and are not in it."
            : string.Empty;

        _dialogs.Notify($"{Words.Count(invoices.Count, "invoice", "invoices")} exported to {Path.GetFileName(path)}.{note}",
            load.Unreadable > 0 ? NoticeTone.Warning : NoticeTone.Good);
        _dialogs.OpenFolder(LogPaths.Reports);

        return path;
    }

    /// <summary>True when new work is added to the open job.</summary>
    private bool Attaching => _preferences.TechnicianMode && Active is not null;

    private void OnRunRecorded(object? sender, RecordedRun run)
    {
        // Runs are only attached in Technician Mode with a job open, so work done outside a job
        // never changes any saved job.
        if (!Attaching || Active is not { } job)
        {
            return;
        }

        job.Runs.Add(JobRuns.From(run.Entry, run.Lines));
        // Every run also refreshes "after", so a closed or reported job always shows the state
        // after its last run.
        job.After = TakeSnapshot();

        // The save result is ignored here; a failed write is only visible in the store's own
        // logging.
        Store.Save(job);
        _logger.Debug($"Added History entry {run.Entry.Id} to {job.Title}.", LogId);

        JobChanged?.Invoke(this, job);
    }

    /// <summary>
    /// Saves the current drivers for the open job before a driver is installed.
    /// A failure here does not stop the install; it is logged.
    /// </summary>
    private async Task BackUpDriversForJobAsync(ModuleViewModel module)
    {
        if (!Attaching || Active is not { } job)
        {
            return;
        }

        // Only letters, digits, '-' and '_' are kept so the folder name is a safe path part; for
        // example "J-2024/07" becomes "J-202407". The job id is used when the number is blank.
        var name = string.Concat((string.IsNullOrWhiteSpace(job.Number) ? job.Id : job.Number)
            .Where(c => char.IsLetterOrDigit(c) || c is '-' or '_'));

        var folder = LogPaths.ForThisPc(Path.Combine(
            "DriverBackups",
            $"job-{name}-{DateTime.Now:yyyyMMdd-HHmmss}"));

        // The install goes ahead whatever happens here; only IO, access and invalid-operation
        // errors are caught and logged.
        _dialogs.Notify("Saving the current drivers for this job first.", NoticeTone.Info);

        try
        {
            var result = await new DriverBackupModule().ExportAsync(folder, _workbench.Session.Logger, CancellationToken.None);

            _dialogs.Notify(
                result.Succeeded
                    ? "The current drivers were saved for this job."
                    : "The current drivers could not all be saved. The log has the details.",
                result.Succeeded ? NoticeTone.Good : NoticeTone.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _workbench.Session.Logger.Warning("The drivers could not be saved before the install.", LogId, ex.Message);
        }
    }

    /// <summary>
    /// A Tool's own read, attached to the open job so it is there without a click.
    /// </summary>
    private void OnToolChecked(object? sender, ModuleViewModel module)
    {
        if (!Attaching || Active is not { } job)
        {
            return;
        }

        // AddCheck returns whether it recorded something new; when nothing changed, the job is not
        // saved again.
        var added = JobRuns.AddCheck(job, module.Id, module.DisplayName, DateTimeOffset.Now);

        // A baseline taken before this check had no figure for it; take it again now that there is one.
        if (job.Runs.Count == 0 && job.Before is { } before)
        {
            if ((module.Id == "health-check" && before.HealthPoints is null)
                || (module.Id == "startup-manager" && before.StartupCount is null))
            {
                job.Before = TakeSnapshot();
                added = true;
            }
        }

        if (!added)
        {
            return;
        }

        Store.Save(job);
        JobChanged?.Invoke(this, job);
    }

    private JobSnapshot TakeSnapshot() => JobSnapshots.TakeNow(
        FindingsOf(_workbench.Find("health-check")),
        FindingsOf(_workbench.Find("startup-manager")));

    internal static IReadOnlyList<Finding>? FindingsOf(ModuleViewModel? module)
    {
        var analysis = module?.Analysis;

        // A blocked analysis counts as no figures, so snapshots never show findings from a check
        // that could not run.
        return analysis is null || analysis.BlockedReason is not null ? null : analysis.Findings;
    }

    /// <summary>Runs the named Checks that are missing.</summary>
    private async Task EnsureChecksAsync(params string[] ids)
    {
        var missing = ids
            .Select(_workbench.Find)
            .OfType<ModuleViewModel>()
            .Where(m => m.IsAvailable && m.Analysis is null)
            .ToList();

        // A busy workbench skips the checks instead of waiting, so the caller can still end up
        // with missing figures.
        if (missing.Count > 0 && !_workbench.IsBusy)
        {
            await _workbench.CheckManyAsync(missing);
        }
    }

    private async Task RecheckAsync(params string[] ids)
    {
        var modules = ids.Select(_workbench.Find)
            .OfType<ModuleViewModel>()
            .Where(m => m.IsAvailable)
            .ToList();

        // RecheckAsync runs every available module, not only missing ones, so the figures are
        // fresh at the moment of the report.
        if (modules.Count > 0 && !_workbench.IsBusy)
        {
            await _workbench.CheckManyAsync(modules);
        }
    }
}
