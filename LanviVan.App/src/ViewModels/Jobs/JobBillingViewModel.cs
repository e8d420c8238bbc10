/*
 * Holds the billing screen state for one job: an editor over the job's estimate, an editor over
 * its current invoice, and the typed inputs for approval, payment, invoice dates and voiding. Each
 * command checks its input, applies a JobBillingRules call that returns an error string or null,
 * and then saves through the parent JobsViewModel. Refresh rebuilds the price list and both
 * editors from the JobRecord. Any step that replaces a document or changes its status calls
 * Refresh, or calls RaiseEstimate and RaiseInvoice, so that every derived property and command
 * state is re-read. The constructor must create every command before its closing Refresh, because
 * the raise methods touch all of them.
 */
using System.Collections.ObjectModel;

using LanviVan.App.Services;
using LanviVan.Core.Jobs;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// Everything about one job's money: its estimate and its invoice.
/// </summary>
/// <remarks>
/// Both are editors over the same line behavior, but they are not one
/// record. The estimate is what was quoted; the invoice is what the
/// technician actually did on the job and what gets billed. They are
/// edited and printed separately.
/// </remarks>
public sealed class JobBillingViewModel : ObservableObject
{
    /// <summary>
    /// Parent view model that loads the shop and price list, saves the job, shows notices and
    /// decides whether billing is locked; all persistence goes through it.
    /// </summary>
    private readonly JobsViewModel _jobs;

    /// <summary>
    /// Editor over Job.Estimate, recreated by Refresh; null while the job has no estimate.
    /// </summary>
    private PricedDocumentViewModel? _estimate;
    private string _approvedBy = string.Empty;
    /// <summary>
    /// Approval inputs typed by the user; the date text starts as today's date, set in the
    /// constructor.
    /// </summary>
    private string _approvedOnText;

    /// <summary>
    /// Editor over Job.CurrentInvoice plus the payment inputs; the editor is null when there is no
    /// current invoice.
    /// </summary>
    private PricedDocumentViewModel? _invoice;
    private BillingChoice<PaymentMethod>? _selectedPayment;
    private string _paidOnText;

    /// <summary>
    /// Captured once at construction and used to format dates and amounts for display.
    /// </summary>
    private readonly System.Globalization.CultureInfo _culture = System.Globalization.CultureInfo.CurrentCulture;

    public JobBillingViewModel(JobsViewModel jobs, JobRecord job)
    {
        _jobs = jobs;
        Job = job;

        // Enabled only while the job has no estimate and the parent allows billing to start.
        StartEstimateCommand = new RelayCommand(_ => StartEstimate(),
            _ => Job.Estimate is null && _jobs.CanStartBilling);
        AddEstimateLineCommand = new RelayCommand(p => AddLine(Estimate, p),
            _ => Estimate is not null);
        MakeEstimatePageCommand = new RelayCommand(
            _ => _jobs.MakeBillingPage(Job, BillingDocumentKind.Estimate),
            _ => Job.Estimate is not null);

        // Approve and ClearApproval are mutually exclusive through IsApproved, and both are
        // disabled when there is no estimate.
        ApproveCommand = new RelayCommand(_ => Approve(),
            _ => Job.Estimate is { IsApproved: false });
        ClearApprovalCommand = new RelayCommand(_ => ClearApproval(),
            _ => Job.Estimate is { IsApproved: true });

        // Refreshes only when the parent returns a created invoice, so a declined or failed
        // conversion leaves the screen as it was.
        TurnIntoInvoiceCommand = new AsyncRelayCommand(async _ =>
        {
            if (await _jobs.TurnIntoInvoiceAsync(Job) is not null)
            {
                Refresh();
            }
        }, _ => CanTurnIntoInvoice && _jobs.CanStartBilling);

        // Needs an invoice editor whose invoice is still editable; once the invoice is sent, lines
        // can no longer be added.
        AddInvoiceLineCommand = new RelayCommand(p => AddLine(Invoice, p),
            _ => Invoice?.IsEditable == true);
        MakeInvoicePageCommand = new RelayCommand(
            _ => _jobs.MakeBillingPage(Job, BillingDocumentKind.Invoice),
            _ => CurrentInvoice is not null);

        // Only a draft can be marked sent, and it is stamped with today's date.
        MarkSentCommand = new RelayCommand(
            _ => Change(i => JobBillingRules.MarkSent(i, JobsViewModel.Today), "Marked the invoice as sent"),
            _ => CurrentInvoice?.Status == InvoiceStatus.Draft);
        // Payment can be recorded from Draft as well as Sent, so an invoice can be paid at the
        // counter without first being sent.
        MarkPaidCommand = new RelayCommand(_ => MarkPaid(),
            _ => CurrentInvoice is { Status: InvoiceStatus.Draft or InvoiceStatus.Sent });
        MarkUnpaidCommand = new RelayCommand(
            _ => Change(JobBillingRules.MarkUnpaid, "Marked the invoice as not paid"),
            _ => CurrentInvoice?.IsPaid == true);
        // Passes the typed VoidReason to the parent and refreshes only when the parent reports
        // that the void happened.
        VoidCommand = new AsyncRelayCommand(async _ =>
        {
            if (CurrentInvoice is { } invoice && await _jobs.VoidInvoiceAsync(Job, invoice, VoidReason))
            {
                Refresh();
            }
        }, _ => CurrentInvoice is not null);

        // Both date inputs default to today so the common case needs no typing.
        _paidOnText = BillingInput.DateText(JobsViewModel.Today, _culture);
        _approvedOnText = _paidOnText;

        // Must run last: RaiseEstimate and RaiseInvoice call RaiseCanExecuteChanged on every
        // command, which would throw if any command were still unassigned.
        Refresh();
    }

    public JobRecord Job { get; }

    public ObservableCollection<PriceItemChoice> PriceItems { get; } = [];

    public RelayCommand StartEstimateCommand { get; }
    public RelayCommand AddEstimateLineCommand { get; }
    public RelayCommand MakeEstimatePageCommand { get; }
    public RelayCommand ApproveCommand { get; }
    public RelayCommand ClearApprovalCommand { get; }
    public AsyncRelayCommand TurnIntoInvoiceCommand { get; }
    public RelayCommand AddInvoiceLineCommand { get; }
    public RelayCommand MakeInvoicePageCommand { get; }
    public RelayCommand MarkSentCommand { get; }
    public RelayCommand MarkPaidCommand { get; }
    public RelayCommand MarkUnpaidCommand { get; }
    public AsyncRelayCommand VoidCommand { get; }

    private string _status = string.Empty;
    public string Status
    {
        get => _status;
        private set
        {
            // HasStatus is derived from Status, so it is raised only when the text actually
            // changes.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => Status.Length > 0;

    public bool HasPriceItems => PriceItems.Count > 0;

    /// <summary>
    /// Clears and rebuilds the list on every Refresh, so price list or shop edits show up; each
    /// entry gets its own command that captures its PriceItem.
    /// </summary>
    private void FillPriceItems()
    {
        PriceItems.Clear();
        var shop = _jobs.LoadShop();
        foreach (var item in _jobs.LoadPriceList())
        {
            // The shown price is the line price from JobBillingRules.LineFrom, not the item's
            // default price. A zero line price asks the user to set one. A labor item with a zero
            // default but a nonzero line price shows the formatted price followed by "an hour".
            // Anything else shows the plain formatted price.
            var line = JobBillingRules.LineFrom(item, shop);
            var detail = line.UnitPrice == 0m ? "Set your price"
                : item.Kind == BillingItemKind.Labor && item.DefaultPrice == 0m
                    ? $"{BillingCurrency.Format(line.UnitPrice, shop.Currency, _culture)} an hour"
                    : BillingCurrency.Format(line.UnitPrice, shop.Currency, _culture);
            // The third argument flags zero-priced entries so they can be shown as needing a
            // price.
            PriceItems.Add(new PriceItemChoice(item.Name, detail, line.UnitPrice == 0m,
                new RelayCommand(_ => AddFromPriceList(item))));
        }
        OnPropertyChanged(nameof(HasPriceItems));
    }

    /// <summary>
    /// Adding from the price list starts an estimate when none exists, so one click can both create
    /// the estimate and add the line.
    /// </summary>
    private void AddFromPriceList(PriceItem item)
    {
        if (Job.Estimate is null)
        {
            StartEstimate();
        }
        // Checked again because StartEstimate refuses when billing is locked; in that case it has
        // already put the locked note in Status.
        if (Job.Estimate is null)
        {
            return;
        }
        // Prices the line from the shop as loaded now, and goes through the editor rebuilt by
        // StartEstimate's Refresh.
        Estimate?.Add(JobBillingRules.LineFrom(item, _jobs.LoadShop()));
        RaiseEstimate();
    }

    /// <summary>
    /// Shared by both add-line commands; the command parameter names the line kind, and a null
    /// editor, such as an invoice that is no longer editable, does nothing.
    /// </summary>
    private void AddLine(PricedDocumentViewModel? editor, object? kind)
    {
        if (editor is null)
        {
            return;
        }
        // A string that parses as a BillingItemKind selects that kind; a null, non-string or
        // unparsable parameter falls back to Other. For example "Labor" gives Labor and null gives
        // Other.
        var chosen = kind is string text && Enum.TryParse<BillingItemKind>(text, out var parsed)
            ? parsed
            : BillingItemKind.Other;
        editor.Add(JobBillingRules.FreeLine(chosen, _jobs.LoadShop()));
        // Both sets are raised because the editor may be either document.
        RaiseEstimate();
        RaiseInvoice();
    }

    #region Estimate

    public PricedDocumentViewModel? Estimate
    {
        get => _estimate;
        private set
        {
            // Returns early when the same instance is assigned, so the Has flags are raised only
            // on a real change.
            if (!SetProperty(ref _estimate, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasEstimate));
            OnPropertyChanged(nameof(HasNoEstimate));
        }
    }

    public bool HasEstimate => Estimate is not null;
    public bool HasNoEstimate => Estimate is null;

    /// <summary>
    /// Refuses with the parent's locked note instead of creating an estimate when billing cannot
    /// start.
    /// </summary>
    private void StartEstimate()
    {
        if (!_jobs.CanStartBilling)
        {
            Status = _jobs.BillingLockedNote;
            return;
        }
        _jobs.StartEstimate(Job);
        // Refresh builds the editor for the estimate the parent just created.
        Refresh();
    }

    public bool CanStartBilling => _jobs.CanStartBilling;
    public string BillingLockedNote => _jobs.BillingLockedNote;
    /// <summary>
    /// Shows the note only when billing is locked and the parent actually has a note to show.
    /// </summary>
    public bool HasBillingLockedNote => !_jobs.CanStartBilling && BillingLockedNote.Length > 0;

    private void EstimateChanged()
    {
        // A changed estimate is no longer the one that was approved. The
        // record has to say so, because a customer might later dispute a
        // change to an estimate they signed.
        if (Job.Estimate is { } estimate && JobBillingRules.ClearApproval(estimate))
        {
            _jobs.SaveBilling(Job, "Took the approval off the changed estimate");
            _jobs.Notify("The estimate changed, so the customer's approval was taken off. Ask them again.",
                NoticeTone.Warning);
        }
        else
        {
            // Plain save when no approval had to be removed, so no billing action is recorded.
            _jobs.Save(Job);
        }
        RaiseEstimate();
    }

    /// <summary>Whether the customer has signed off on what is quoted.</summary>
    public bool IsApproved => Job.Estimate?.IsApproved ?? false;

    /// <summary>
    /// Relies on an approved estimate always having ApprovedOn set.
    /// </summary>
    public string ApprovalText
    {
        get
        {
            if (Job.Estimate is not { IsApproved: true } estimate)
            {
                return "Not approved yet. When the customer says yes, type their name and the date.";
            }
            return $"Approved by {estimate.ApprovedBy} on "
                + $"{estimate.ApprovedOn!.Value.ToString("D", _culture)}.";
        }
    }

    public string ApprovedBy
    {
        get => _approvedBy;
        // Null becomes empty so Approve and the rules always receive a string.
        set => SetProperty(ref _approvedBy, value ?? string.Empty);
    }

    public string ApprovedOnText
    {
        get => _approvedOnText;
        set => SetProperty(ref _approvedOnText, value ?? string.Empty);
    }

    /// <summary>
    /// Checks in order: estimate present, date parses, then JobBillingRules.Approve, which
    /// validates the name and returns an error string or null. Only on success are the name cleared
    /// and the job saved; the date text is kept for reuse.
    /// </summary>
    private void Approve()
    {
        if (Job.Estimate is not { } estimate)
        {
            return;
        }
        if (!BillingInput.TryParseDate(ApprovedOnText, System.Globalization.CultureInfo.CurrentCulture, out var approvedOn))
        {
            Status = $"Type the date the customer said yes, such as {BillingInput.DateText(JobsViewModel.Today, System.Globalization.CultureInfo.CurrentCulture)}.";
            return;
        }
        var error = JobBillingRules.Approve(estimate, ApprovedBy, approvedOn);
        if (error is not null)
        {
            Status = error;
            return;
        }
        Status = string.Empty;
        ApprovedBy = string.Empty;
        _jobs.SaveBilling(Job, "Recorded the customer's approval of the estimate");
        RaiseEstimate();
    }

    /// <summary>
    /// Saves with an action note only when the rule reports that an approval was actually removed,
    /// but raises either way.
    /// </summary>
    private void ClearApproval()
    {
        if (Job.Estimate is { } estimate && JobBillingRules.ClearApproval(estimate))
        {
            _jobs.SaveBilling(Job, "Took the approval off the estimate");
        }
        RaiseEstimate();
    }

    /// <summary>
    /// Turning the estimate into an invoice depends only on InvoiceProblem; approval is not
    /// required.
    /// </summary>
    public bool CanTurnIntoInvoice => JobBillingRules.InvoiceProblem(Job) is null;

    /// <summary>
    /// Why there is or is not an invoice yet, in one place instead of making
    /// the people at the counter work it out.
    /// </summary>
    public string InvoiceHint
    {
        get
        {
            // A problem from the rules always wins; otherwise the text depends only on whether the
            // estimate is approved.
            var problem = JobBillingRules.InvoiceProblem(Job);
            if (problem is not null)
            {
                return problem;
            }
            return IsApproved ? "Ready to turn into an invoice."
                : "Not approved yet. You can still turn it into an invoice, "
                  + "for example when the customer pays at the counter.";
        }
    }

    /// <summary>Whether the estimate and the work have been split apart yet.</summary>
    public bool ShowEstimateIsSeparate => Job.Invoices.Count > 0;

    /// <summary>
    /// Every property that depends on the estimate must be listed here, because nothing else raises
    /// them after an edit or approval change.
    /// </summary>
    private void RaiseEstimate()
    {
        foreach (var name in new[]
        {
            nameof(IsApproved), nameof(ApprovalText), nameof(CanTurnIntoInvoice), nameof(InvoiceHint),
            nameof(ShowEstimateIsSeparate),
        })
        {
            OnPropertyChanged(name);
        }
        ApproveCommand.RaiseCanExecuteChanged();
        ClearApprovalCommand.RaiseCanExecuteChanged();
        TurnIntoInvoiceCommand.RaiseCanExecuteChanged();
        MakeEstimatePageCommand.RaiseCanExecuteChanged();
        AddEstimateLineCommand.RaiseCanExecuteChanged();
        StartEstimateCommand.RaiseCanExecuteChanged();
    }

    #endregion

    #region Invoice

    /// <summary>
    /// Read fresh from the job each time, so commands and texts follow status changes without a
    /// cached copy.
    /// </summary>
    private JobInvoice? CurrentInvoice => Job.CurrentInvoice;

    public PricedDocumentViewModel? Invoice
    {
        get => _invoice;
        private set
        {
            if (!SetProperty(ref _invoice, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasInvoice));
        }
    }

    public bool HasInvoice => Invoice is not null;

    public string InvoiceNumber => CurrentInvoice?.Number ?? string.Empty;

    public string InvoiceStatusText => CurrentInvoice is { } invoice
        ? JobBillingRules.StatusText(invoice.Status)
        : string.Empty;

    /// <summary>
    /// Arm order matters. A paid invoice is Good whatever its dates. A sent invoice whose DueOn is
    /// before today, for example due yesterday, is Warning. Any other sent invoice is Accent.
    /// Drafts, other statuses and no invoice are Info.
    /// </summary>
    public string InvoiceStatusTone => CurrentInvoice switch
    {
        { IsPaid: true } => "Good",
        // Overdue is the one state the technician should notice.
        { Status: InvoiceStatus.Sent, DueOn: var due } when due < JobsViewModel.Today => "Warning",
        { Status: InvoiceStatus.Sent } => "Accent",
        _ => "Info",
    };

    public bool IsDraft => CurrentInvoice?.Status == InvoiceStatus.Draft;

    /// <summary>Whether the issue and due dates can still be changed.</summary>
    public bool DatesReadOnly => !IsDraft;

    /// <summary>Whether the invoice has been paid.</summary>
    public bool IsPaid => CurrentInvoice?.IsPaid == true;

    private string _voidReason = string.Empty;

    /// <summary>
    /// Same condition as MarkPaidCommand, so the payment inputs appear exactly when the command can
    /// run.
    /// </summary>
    public bool CanRecordPayment => CurrentInvoice is { Status: InvoiceStatus.Draft or InvoiceStatus.Sent };

    /// <summary>
    /// The overdue arm must come before the plain Sent arm to be reached. Paid is matched after
    /// both Sent arms. Any other state, or no invoice, gives empty text.
    /// </summary>
    public string InvoiceStateText => CurrentInvoice switch
    {
        { Status: InvoiceStatus.Draft }
            => "A draft. You can still change it. Mark it as sent when you give it to the customer, which locks it.",
        { Status: InvoiceStatus.Sent } invoice when invoice.DueOn < JobsViewModel.Today
            => $"Sent and overdue. It was due {invoice.DueOn.ToString("D", _culture)}.",
        { Status: InvoiceStatus.Sent } invoice
            => $"Sent{(invoice.SentOn is { } sent ? " " + sent.ToString("D", _culture) : string.Empty)}. "
               + $"Due {invoice.DueOn.ToString("D", _culture)}.",
        { IsPaid: true } invoice
            => $"Paid{(invoice.PaidOn is { } paid ? " " + paid.ToString("D", _culture) : string.Empty)} "
               + $"by {JobBillingRules.MethodText(invoice.PaidBy, invoice.PaymentNote)}.",
        _ => string.Empty,
    };

    private string _issuedOnText = string.Empty;
    private string _dueOnText = string.Empty;

    /// <summary>
    /// Both date setters go through SetDate, which validates the text and saves the invoice on
    /// every accepted change.
    /// </summary>
    public string IssuedOnText
    {
        get => _issuedOnText;
        set => SetDate(ref _issuedOnText, value, issued: true);
    }

    public string DueOnText
    {
        get => _dueOnText;
        set => SetDate(ref _dueOnText, value, issued: false);
    }

    private string _datesProblem = string.Empty;

    public string DatesProblem
    {
        get => _datesProblem;
        private set
        {
            if (SetProperty(ref _datesProblem, value))
            {
                OnPropertyChanged(nameof(HasDatesProblem));
            }
        }
    }

    public bool HasDatesProblem => DatesProblem.Length > 0;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, IssuedOnText or DueOnText, for change
    /// notification.
    /// </summary>
    private void SetDate(ref string field, string value, bool issued,
        [System.Runtime.CompilerServices.CallerMemberName] string name = null!)
    {
        // The raw text is stored and raised first, so what the user typed stays visible even when
        // it is rejected.
        field = value ?? string.Empty;
        OnPropertyChanged(name);

        // With no invoice or a locked one, the text changes but nothing is validated or saved.
        if (CurrentInvoice is not { IsEditable: true } invoice)
        {
            return;
        }

        if (!BillingInput.TryParseDate(field, System.Globalization.CultureInfo.CurrentCulture, out var date))
        {
            DatesProblem = $"Type a date such as {BillingInput.DateText(JobsViewModel.Today, System.Globalization.CultureInfo.CurrentCulture)}.";
            return;
        }

        // Only the edited date changes; the other is passed through from the invoice, so the rule
        // can check the pair together.
        var error = issued
            ? JobBillingRules.SetDates(invoice, date, invoice.DueOn)
            : JobBillingRules.SetDates(invoice, invoice.IssuedOn, date);
        DatesProblem = error ?? string.Empty;
        if (error is null)
        {
            _jobs.Save(Job);
            // On success the text is rewritten in the standard date format of the current culture.
            field = BillingInput.DateText(date, System.Globalization.CultureInfo.CurrentCulture);
            OnPropertyChanged(name);
        }
    }

    /// <summary>How the customer is to pay.</summary>
    public IReadOnlyList<BillingChoice<PaymentMethod>> PaymentChoices { get; } =
    [
        new(PaymentMethod.Cash, "Cash"),
        new(PaymentMethod.Card, "Card"),
        new(PaymentMethod.Check, "Check"),
        new(PaymentMethod.Other, "Other"),
    ];

    private string _paymentNote = string.Empty;

    public BillingChoice<PaymentMethod>? SelectedPayment
    {
        get => _selectedPayment;
        set
        {
            // IsOtherPayment depends on the selection, so it is raised with it.
            if (SetProperty(ref _selectedPayment, value))
            {
                OnPropertyChanged(nameof(IsOtherPayment));
            }
        }
    }

    /// <summary>Whether to ask for a note, which only matters when the payment is Other.</summary>
    public bool IsOtherPayment => SelectedPayment?.Value == PaymentMethod.Other;

    public string PaymentNote
    {
        get => _paymentNote;
        set => SetProperty(ref _paymentNote, value ?? string.Empty);
    }

    public string PaidOnText
    {
        get => _paidOnText;
        set => SetProperty(ref _paidOnText, value ?? string.Empty);
    }

    public string VoidReason
    {
        get => _voidReason;
        set => SetProperty(ref _voidReason, value ?? string.Empty);
    }

    /// <summary>
    /// Checks in order: invoice present, method chosen, date parses, then JobBillingRules.MarkPaid.
    /// Each failure puts a message in Status and records nothing.
    /// </summary>
    private void MarkPaid()
    {
        if (CurrentInvoice is not { } invoice)
        {
            return;
        }
        if (SelectedPayment is not { } choice)
        {
            Status = "Choose how the customer paid.";
            return;
        }
        if (!BillingInput.TryParseDate(PaidOnText, System.Globalization.CultureInfo.CurrentCulture, out var paidOn))
        {
            Status = $"Type the date they paid, such as {BillingInput.DateText(JobsViewModel.Today, System.Globalization.CultureInfo.CurrentCulture)}.";
            return;
        }
        var error = JobBillingRules.MarkPaid(invoice, choice.Value, PaymentNote, paidOn);
        if (error is not null)
        {
            Status = error;
            return;
        }
        // The history note uses the trimmed free text for Other and the lowercased label
        // otherwise, for example Card gives "Paid by card".
        var note = choice.Value == PaymentMethod.Other
            ? $"Paid by {PaymentNote.Trim()}"
            : $"Paid by {choice.Label.ToLowerInvariant()}";
        // Only the note is cleared; the chosen method and paid date stay for the next entry.
        PaymentNote = string.Empty;
        Status = string.Empty;

        // Recorded as the Paid milestone rather than as a plain billing save.
        _jobs.SaveBillingMilestone(Job, BillingMilestone.Paid, note);
        Refresh();
    }

    /// <summary>
    /// Shared path for simple invoice transitions. An error string goes to Status with no save.
    /// Null clears Status, saves with the action text and rebuilds everything.
    /// </summary>
    private void Change(Func<JobInvoice, string?> change, string action)
    {
        if (CurrentInvoice is not { } invoice)
        {
            return;
        }
        var error = change(invoice);
        if (error is not null)
        {
            Status = error;
            return;
        }
        Status = string.Empty;
        _jobs.SaveBilling(Job, action);
        Refresh();
    }

    public string VoidedText
    {
        get
        {
            // Lists every voided invoice on the job, not only the current one. For invoices A with
            // a void date and B without, it gives "Voided: A on <short date>, B."
            var voided = Job.Invoices.Where(i => i.IsVoid).ToList();
            if (voided.Count == 0)
            {
                return string.Empty;
            }
            var text = string.Join(", ", voided.Select(i => i.VoidedOn is { } voidedOn
                ? $"{i.Number} on {voidedOn.ToString("d", _culture)}"
                : i.Number));
            return $"Voided: {text}.";
        }
    }

    public bool HasVoided => Job.Invoices.Any(i => i.IsVoid);

    /// <summary>
    /// IssuedOnText and DueOnText are included because Refresh writes their backing fields
    /// directly, without notification.
    /// </summary>
    private void RaiseInvoice()
    {
        foreach (var name in new[]
        {
            nameof(InvoiceNumber), nameof(InvoiceStatusText), nameof(InvoiceStatusTone),
            nameof(IsDraft), nameof(DatesReadOnly), nameof(IsPaid), nameof(CanRecordPayment), nameof(InvoiceStateText),
            nameof(VoidedText), nameof(HasVoided), nameof(IssuedOnText), nameof(DueOnText),
        })
        {
            OnPropertyChanged(name);
        }
        AddInvoiceLineCommand.RaiseCanExecuteChanged();
        MakeInvoicePageCommand.RaiseCanExecuteChanged();
        MarkSentCommand.RaiseCanExecuteChanged();
        MarkPaidCommand.RaiseCanExecuteChanged();
        MarkUnpaidCommand.RaiseCanExecuteChanged();
        VoidCommand.RaiseCanExecuteChanged();
    }

    #endregion

    /// <summary>Rebuilds the price list and both editors from the job.</summary>
    public void Refresh()
    {
        // Rebuilt on every refresh, before the editors.
        FillPriceItems();

        // The estimate editor is always editable, and each edit runs EstimateChanged, which may
        // remove an existing approval.
        Estimate = Job.Estimate is { } estimate ? new PricedDocumentViewModel(estimate, () => true, EstimateChanged) : null;

        // Captured in a local so the editability check and save callback stay bound to this
        // invoice object.
        var invoice = Job.CurrentInvoice;
        Invoice = invoice is null
            ? null
            : new PricedDocumentViewModel(invoice, () => invoice.IsEditable, () =>
            {
                _jobs.Save(Job);
                RaiseInvoice();
            });

        // Backing fields are written directly to skip SetDate, which would otherwise validate the
        // dates and save the job during a refresh.
        _issuedOnText = invoice is null ? string.Empty : BillingInput.DateText(invoice.IssuedOn, _culture);
        _dueOnText = invoice is null ? string.Empty : BillingInput.DateText(invoice.DueOn, _culture);
        DatesProblem = string.Empty;
        // Defaults to the first choice only when nothing is selected, so the user's choice
        // survives a refresh.
        SelectedPayment ??= PaymentChoices[0];

        RaiseEstimate();
        RaiseInvoice();
    }
}
