using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using LanviVan.App.Services;
using LanviVan.Core.Jobs;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// Drives the editor for the shop's details and logo. Everything here is
/// remembered while you move between pages, but nothing leaves this computer
/// or touches a customer's device.
/// </summary>
/// <remarks>
/// <para>
/// The fields are edited as text because that is how the interface binds to
/// them, while the store keeps the numbers. The logo is read when the page
/// loads its fields and again when a new one is picked.
/// </para>
/// <para>
/// Another window may save while this one is still open. The save reads what
/// is on disk and merges onto the latest copy, so that copy is never
/// overwritten with a stale one. A logo picked here is copied into the store
/// when chosen.
/// </para>
/// <para>
/// The invoice counter has a rule of its own. The text here is only what was
/// on the screen when the page opened, and it is handed over only when the
/// person typed a different number, so a clerk who presses Save the moment
/// the page opens leaves the counter where it was.
/// </para>
/// </remarks>
public sealed class ShopProfileViewModel : ObservableObject {
    /// <summary>
    /// Kept for every reload and save, so a profile read again from disk always replaces this one
    /// rather than being merged into it.
    /// </summary>
    private readonly ShopProfileStore _store;
    private readonly IDialogService   _dialogs;
    private readonly IFilePicker      _picker;
    private readonly PriceListStore   _priceList;
    private readonly CultureInfo      _culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// The copy the fields were last filled from. It is replaced only after a save succeeds or a
    /// reload reads the file, so a failed save leaves the page showing what was typed.
    /// </summary>
    private ShopProfile _profile;

    /// <summary>
    /// The next-invoice text this page opened with, so a save only changes
    /// the counter when the person typed something else into it.
    /// </summary>
    private int    _shownNextInvoiceNumber;

    /// <summary>
    /// Cleared only by LoadFields, so typing, adding or removing a service keeps it set until a
    /// save succeeds or the page is reloaded.
    /// </summary>
    private bool _isDirty;
    private ImageSource? _logo;

    private string _currencyCode        = string.Empty;
    private string _taxRateText         = string.Empty;
    private string _laborRateText       = string.Empty;
    private string _invoicePrefix       = string.Empty;
    private string _nextInvoiceNumberText = string.Empty;
    private string _paymentTerms        = string.Empty;
    private string _paymentDueDaysText  = string.Empty;
    private string _taxIdLine           = string.Empty;

    /// <summary>The services offered, with the price a technician may change.</summary>
    public ObservableCollection<PriceItemEditViewModel> PriceItems { get; } = new();

    private string _name     = string.Empty;
    private string _phone    = string.Empty;
    private string _email    = string.Empty;
    private string _website  = string.Empty;
    private string _address  = string.Empty;
    private string _footerText = string.Empty;
    private string _defaultTechnician = string.Empty;
    private string _status   = string.Empty;

    /// <param name="store">Where the profile is kept.</param>
    /// <param name="dialogs">Shows notices about the logo.</param>
    /// <param name="picker">Opens the file selection window for the logo.</param>
    /// <param name="priceList">Where the price list is kept; a default one is used when none is given.</param>
    public ShopProfileViewModel(ShopProfileStore store, IDialogService dialogs, IFilePicker picker, PriceListStore? priceList = null) {
        _store   = store;
        _dialogs = dialogs;
        _picker  = picker;
        // With no store given, a fresh one is made here, so a caller that passes nothing still
        // gets a price list read and written by this page.
        _priceList = priceList ?? new PriceListStore();
        // Load rather than TryLoad, because the page needs a profile to show even when the file
        // cannot be read. Fresh and ReloadIfUnchanged fall back to this copy when a later read
        // fails.
        _profile = store.Load();

        // Save is enabled only while something is unsaved. IsDirty raises the change so the button
        // follows it.
        SaveCommand       = new RelayCommand(_ => Save(), _ => IsDirty);
        ChooseLogoCommand = new RelayCommand(_ => ChooseLogo());
        RemoveLogoCommand = new RelayCommand(_ => RemoveLogo(), _ => HasLogo);
        AddPriceItemCommand = new RelayCommand(_ => AddPriceItem());

        // Runs last, because it raises the commands' can-execute changes and so needs every
        // command already made.
        LoadFields();
    }

    /// <summary>Saves what has been typed.</summary>
    public RelayCommand SaveCommand { get; }

    /// <summary>Asks for an image file and puts a copy in place after checking it.</summary>
    public RelayCommand ChooseLogoCommand { get; }

    /// <summary>Takes the logo out of the report header.</summary>
    public RelayCommand RemoveLogoCommand { get; }

    /// <summary>Adds a new service to the price list.</summary>
    public RelayCommand AddPriceItemCommand { get; }

    /// <summary>
    /// The currency code such as <c>USD</c>, or empty to use this computer's
    /// own.
    /// </summary>
    public string CurrencyCode {
        get => _currencyCode;
        set => SetField(ref _currencyCode, value);
    }

    /// <summary>Says what an empty currency code means on this computer.</summary>
    public string CurrencyHint
        => "Three letters, such as USD. Leave empty to use this computer's region: "
            + BillingCurrency.SystemDefault() + ".";

    /// <summary>
    /// The tax rate as written, such as <c>8.25</c>.
    /// </summary>
    public string TaxRateText {
        get => _taxRateText;
        set => SetField(ref _taxRateText, value);
    }

    /// <summary>What labor costs per hour, as written.</summary>
    public string LaborRateText {
        get => _laborRateText;
        set => SetField(ref _laborRateText, value);
    }

    /// <summary>The letters at the start of an invoice number, such as <c>INV</c>.</summary>
    public string InvoicePrefix {
        get => _invoicePrefix;
        set => SetField(ref _invoicePrefix, value);
    }

    /// <summary>The number the next invoice will carry, as written.</summary>
    public string NextInvoiceNumberText {
        get => _nextInvoiceNumberText;
        set => SetField(ref _nextInvoiceNumberText, value);
    }

    /// <summary>The payment terms as written.</summary>
    public string PaymentTerms {
        get => _paymentTerms;
        set => SetField(ref _paymentTerms, value);
    }

    /// <summary>Days to pay, as written.</summary>
    public string PaymentDueDaysText {
        get => _paymentDueDaysText;
        set => SetField(ref _paymentDueDaysText, value);
    }

    /// <summary>The tax number, such as an ABN or VAT number.</summary>
    public string TaxIdLine {
        get => _taxIdLine;
        set => SetField(ref _taxIdLine, value);
    }

    /// <summary>
    /// What the next invoice will be called, using what the person has
    /// typed, so the effect of the prefix and the number is visible before
    /// anything is saved.
    /// </summary>
    public string InvoiceNumberExample {
        get {
            // Uses the same 1 to 9,999,999 range as the save check, so the example is shown only
            // for a number that would save. For instance "42" with prefix "INV" is formatted by
            // InvoiceNumbers.Format, and "0" or "abc" shows only the sentence about skipped
            // numbers.
            if (!BillingInput.TryParseWhole(NextInvoiceNumberText, 1, 9_999_999, out var next)) {
                return "Numbers already used are always skipped.";
            }
            return "The next invoice will be " + InvoiceNumbers.Format(InvoicePrefix, next)
                + ". Numbers already used are always skipped.";
        }
    }

    /// <summary>Called by a service row when its name, price or billing changes.</summary>
    internal void PriceItemChanged() {
        IsDirty = true;
        // Clears the last message, so "Saved." does not stay on screen next to new unsaved
        // changes.
        Status = string.Empty;
    }

    /// <summary>Removes a service from the price list being edited.</summary>
    internal void RemovePriceItem(PriceItemEditViewModel item) {
        PriceItems.Remove(item);
        PriceItemChanged();
    }

    private void AddPriceItem() {
        // A new row starts with an empty name and the currency as typed now, which may differ from
        // the saved one. The save check then refuses the empty name until one is given.
        PriceItems.Add(new PriceItemEditViewModel(new PriceItem{ Name = string.Empty }, this, _culture, CurrentCurrency));
        PriceItemChanged();
    }

    /// <summary>
    /// An empty or blank code falls back to this computer's currency, so a row never has to hold an
    /// empty one.
    /// </summary>
    private string CurrentCurrency => BillingCurrency.OrSystemDefault(CurrencyCode);

    /// <summary>Reads what is on disk again when nothing here has been changed.</summary>
    /// <remarks>
    /// The page can be shown again after the profile or the price list was
    /// changed elsewhere. This reads them again every time it is called while
    /// there is nothing to be lost, and does nothing once the person has
    /// started typing, so their unsaved work is never replaced from under them.
    /// </remarks>
    public void ReloadIfUnchanged() {
        if (IsDirty) {
            return;
        }
        // When the read fails the last copy is kept and the fields are filled from it again, so
        // the page never goes blank.
        if (_store.TryLoad(out var current)) {
            _profile = current;
        }
        LoadFields();
    }

    /// <summary>The business name as written.</summary>
    public string Name {
        get => _name;
        set => SetField(ref _name, value);
    }

    /// <summary>The phone number as written.</summary>
    public string Phone {
        get => _phone;
        set => SetField(ref _phone, value);
    }

    /// <summary>The contact e-mail address as written.</summary>
    public string Email {
        get => _email;
        set => SetField(ref _email, value);
    }

    /// <summary>The website as written.</summary>
    public string Website {
        get => _website;
        set => SetField(ref _website, value);
    }

    /// <summary>The address as written.</summary>
    public string Address {
        get => _address;
        set => SetField(ref _address, value);
    }

    /// <summary>The sentence at the foot of each customer report.</summary>
    public string FooterText {
        get => _footerText;
        set => SetField(ref _footerText, value);
    }

    /// <summary>The name a new session starts with.</summary>
    public string DefaultTechnician {
        get => _defaultTechnician;
        set => SetField(ref _defaultTechnician, value);
    }

    /// <summary>True while there is something typed that is not saved yet.</summary>
    public bool IsDirty {
        get => _isDirty;
        private set {
            if (!SetProperty(ref _isDirty, value)) {
                return;
            }
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>What the last action said, such as whether something was saved.</summary>
    public string Status {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>
    /// The logo, decoded to the size at which it is shown, or <c>null</c> when
    /// none is kept or the file could not be read.
    /// </summary>
    public ImageSource? Logo {
        get => _logo;
        private set {
            if (!SetProperty(ref _logo, value)) {
                return;
            }
            OnPropertyChanged(nameof(HasLogo));
            OnPropertyChanged(nameof(LogoText));
            RemoveLogoCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>True when a logo is being used in the reports.</summary>
    public bool HasLogo => Logo is not null;

    /// <summary>What the panel says about the logo.</summary>
    public string LogoText => HasLogo
        ? "Printed at the top of each customer report."
        : "No logo. Reports show the shop name instead.";

    /// <summary>What a logo file is allowed to be, stated where it will be picked.</summary>
    public string LogoRules => "PNG or JPG, up to 1 MB.";

    private bool SetField(ref string field, string value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null) {
        // A null from the binding is stored as empty, so every text field can be trimmed on save
        // without a null check.
        if (!SetProperty(ref field, value ?? string.Empty, name)) {
            return false;
            // Unchanged after all.
        }

        // Only a real change marks the page changed. Typing the same value again returns above and
        // leaves the status alone.
        IsDirty = true;
        Status = string.Empty;
        // The example depends on both boxes, so it is raised again when either one changes.
        if (name is nameof(InvoicePrefix) or nameof(NextInvoiceNumberText)) {
            OnPropertyChanged(nameof(InvoiceNumberExample));
        }
        return true;
    }

    private void LoadFields() {
        _name               = _profile.Name;
        _phone              = _profile.Phone;
        _email              = _profile.Email;
        _website            = _profile.Website;
        _address            = _profile.Address;
        _footerText         = _profile.FooterText;
        _defaultTechnician  = _profile.DefaultTechnician;
        _currencyCode       = _profile.CurrencyCode;
        // Written through the fields and announced all at once below, so loading raises no
        // SetField and does not mark the page as changed.
        _taxRateText        = BillingInput.PercentText(_profile.TaxRatePercent, _culture);
        _laborRateText      = BillingInput.AmountText(_profile.LaborRatePerHour, _profile.Currency, _culture);
        _invoicePrefix      = _profile.InvoicePrefix;
        // Written through the field rather than the property, so opening the
        // page does not leave it marked as changed and ask to be saved.
        _shownNextInvoiceNumber = _profile.NextInvoiceNumber;
        _nextInvoiceNumberText  = _profile.NextInvoiceNumber.ToString(CultureInfo.InvariantCulture);
        _paymentTerms       = _profile.PaymentTerms;
        _paymentDueDaysText = _profile.PaymentDueDays.ToString(CultureInfo.InvariantCulture);
        _taxIdLine          = _profile.TaxIdLine;

        // Rebuilt whole from copies, so editing a row does not change the
        // loaded list until it is saved.
        PriceItems.Clear();
        foreach (var item in _priceList.Load()) {
            PriceItems.Add(new PriceItemEditViewModel(item.Copy(), this, _culture, _profile.Currency));
        }
        foreach (var name in new[] {
                     nameof(Name), nameof(Phone), nameof(Email), nameof(Website), nameof(Address),
                     nameof(FooterText), nameof(DefaultTechnician),
                     nameof(CurrencyCode), nameof(TaxRateText), nameof(LaborRateText),
                     nameof(InvoicePrefix), nameof(NextInvoiceNumberText),
                     nameof(PaymentTerms), nameof(PaymentDueDaysText), nameof(TaxIdLine),
                     nameof(InvoiceNumberExample)
                 }) {
            OnPropertyChanged(name);
        }
        // Cleared after the notifications, so bindings that push values back while they refresh
        // cannot leave the page marked as changed.
        IsDirty = false;
        // Read again every time, so a logo changed in another window appears here on reload.
        Logo = LoadLogo(_store.LogoPath(_profile));
    }

    /// <summary>
    /// Reads the saved profile again, so a save writes onto what is there now
    /// rather than onto a copy taken when the page opened.
    /// </summary>
    /// <remarks>
    /// Other windows may save the profile while this page is open. Writing the
    /// copy the page opened with would put their change back the moment the
    /// person pressed Save for an unrelated reason. Only the fields this page
    /// may edit are taken from what is typed.
    /// </remarks>
    private ShopProfile Fresh() {
        // If the file cannot be read, a copy of the page's own profile is used instead, so the
        // fields changed below never alter _profile before the save succeeds.
        return _store.TryLoad(out var current) ? current : _profile.Copy();
    }

    /// <summary>
    /// Checks the invoice, labor and billing fields before anything is written,
    /// so a box with text in it is never silently changed into a default when
    /// the save goes ahead.
    /// </summary>
    /// <remarks>
    /// Each setter on the profile may turn an unreadable value into its own
    /// default, which is the wrong behaviour for a form a person is filling
    /// in: <c>abc</c> in the tax box would come back as <c>0</c> with no
    /// warning. This reads each box with <c>BillingInput</c> and runs before
    /// anything is saved, so a refused save changes nothing.
    /// </remarks>
    /// <returns>Why the typing cannot be saved, or <c>null</c> when it can.</returns>
    private string? BillingProblem(ShopProfile updated) {
        // Leading and trailing spaces are ignored, so " usd " is checked as "usd" and stored as
        // whatever Normalize returns.
        var code = CurrencyCode.Trim();
        if (code.Length > 0 && !BillingCurrency.IsValidCode(code)) {
            return "The currency must be a three letter code, such as USD, or left empty.";
        }

        // Blank means 0.
        if (!BillingInput.TryParsePercent(TaxRateText.Trim().Length == 0 ? "0" : TaxRateText, _culture, out var tax)) {
            return "The tax rate must be a percentage from 0 to 100, such as 8.25.";
        }

        // The labor rate is read against the currency just typed, not the saved one, so its format
        // follows what will be saved.
        if (!BillingInput.TryParseAmount(LaborRateText.Trim().Length == 0 ? "0" : LaborRateText, _culture, out var labor, code)) {
            return "The labor rate must be an amount of zero or more, such as 90.";
        }

        var prefixProblem = InvoiceNumbers.PrefixProblem(InvoicePrefix);
        if (prefixProblem is not null) {
            return prefixProblem;
        }

        // This box does not fall back to 0 when blank, because 0 is out of range here. An empty
        // box is refused.
        if (!BillingInput.TryParseWhole(NextInvoiceNumberText, 1, 9_999_999, out var next)) {
            return "The next invoice number must be a whole number of 1 or more.";
        }

        // A blank box means 0 days, which the range allows.
        if (!BillingInput.TryParseWhole(PaymentDueDaysText.Trim().Length == 0 ? "0" : PaymentDueDaysText,
                0, JobBillingRules.MaxDueDays, out var days)) {
            return "Days to pay must be a whole number from 0 to 365.";
        }

        // Each row is checked on its own so the message can say which one is
        // wrong, then the list is checked as a whole.
        var broken = PriceItems.FirstOrDefault(i => i.HasProblem);
        if (broken is not null) {
            return "Price list: " + broken.Problem;
        }
        var listProblem = PriceListStore.Problems(PriceItems.Select(i => i.Item)).FirstOrDefault();
        if (listProblem is not null) {
            return "Price list: " + listProblem;
        }

        // Nothing on updated is written until every check above has passed, so a refusal returns a
        // profile that is still exactly what Fresh read.
        updated.CurrencyCode      = code.Length == 0 ? string.Empty : BillingCurrency.Normalize(code);
        updated.TaxRatePercent    = tax;
        updated.LaborRatePerHour  = labor;
        updated.InvoicePrefix     = InvoicePrefix.Trim();
        updated.PaymentTerms      = PaymentTerms.Trim();
        updated.PaymentDueDays    = days;
        updated.TaxIdLine         = TaxIdLine.Trim();
        // Written only when the person changed the box, so opening the page
        // and pressing Save leaves the counter where another window put it.
        if (next != _shownNextInvoiceNumber) {
            updated.NextInvoiceNumber = next;
        }
        return null;
    }

    private void Save() {
        // Read before the checks so that BillingProblem writes the billing fields onto the latest
        // copy.
        var updated = Fresh();

        // Nothing is written to the file until every box is read properly, so
        // a minus against a 0 to 100 percentage never turns into zero on its
        // way past.
        var billingProblem = BillingProblem(updated);
        if (billingProblem is not null) {
            Status = billingProblem;
            return;
        }

        updated.Name = Name.Trim();
        updated.Phone = Phone.Trim();
        updated.Email = Email.Trim();
        updated.Website = Website.Trim();
        updated.Address = Address.Trim();
        updated.FooterText = FooterText.Trim();
        updated.DefaultTechnician = DefaultTechnician.Trim();

        // The profile is saved before the price list. If the price list fails after that, the
        // profile on disk is already new while the page stays marked as changed, and pressing Save
        // again writes both.
        if (_store.Save(updated)) {
            if (_priceList.Save(PriceItems.Select(i => i.Item))) {
                _profile = updated;
                // Filled again from what was just saved, so trimmed values and normalised codes
                // show, and the invoice number shown here is reset to the new counter.
                LoadFields();
                Status = "Saved. New customer reports, estimates and invoices use these details.";
                return;
            }
        }

        Status = "Could not save. The details are in the log.";
    }

    private void ChooseLogo() {
        var path = _picker.PickImage("Choose the shop logo");
        if (path is null) {
            return;
            // The picker was closed without choosing anything.
        }

        // Copied into the store first. A failed import leaves the saved profile and the logo on
        // screen as they were.
        var imported = _store.ImportLogo(path);
        if (!imported.Succeeded) {
            _dialogs.Notify(imported.Message, NoticeTone.Warning);
            return;
        }

        var updated = Fresh();
        updated.LogoFile = imported.FileName;
        // If this save fails, _profile keeps its old logo name, and the logo is read from that
        // below, so the screen shows what the file records.
        if (_store.Save(updated)) {
            _profile = updated;
        }

        Logo = LoadLogo(_store.LogoPath(_profile));
        _dialogs.Notify(Logo is null ? "The logo was saved but could not be shown." : "Logo saved.",
            Logo is null ? NoticeTone.Warning : NoticeTone.Good);
    }

    private void RemoveLogo() {
        // Removed before the profile is saved. If the save then fails, the profile may still name
        // a logo that is no longer there. The page shows none either way.
        _store.RemoveLogo();

        var updated = Fresh();
        updated.LogoFile = null;
        if (_store.Save(updated)) {
            _profile = updated;
        }
        // Cleared whether or not the save worked, so the header no longer shows the removed file.
        Logo = null;
        _dialogs.Notify("Logo removed.", NoticeTone.Info);
    }

    /// <summary>
    /// Reads the image at the size it is shown, because anything larger than a
    /// header strip is only taking memory it cannot use.
    /// </summary>
    private static ImageSource? LoadLogo(string? path) {
        if (path is null) {
            return null;
        }

        try {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file now and lets go of it, so the file is not held open and
            // can be replaced or removed later. IgnoreImageCache makes a replaced file at the same
            // path show its new content rather than a cached picture.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // Only the height is set, so the width keeps the picture's proportions. For example a
            // 1000 by 500 image decodes to 288 by 144.
            bitmap.DecodePixelHeight = 144;
            bitmap.EndInit();
            // Frozen so the image cannot change after this and can be used from other threads.
            bitmap.Freeze();
            return bitmap;
        } catch (Exception ex) when (
            ex is IOException
                or NotSupportedException
                or UnauthorizedAccessException
                or ArgumentException
                or InvalidOperationException
                or System.Runtime.InteropServices.COMException) {
            // A file that is not a picture any more, or one the drive will not
            // give back, shows the name in the header instead of failing to open.
            return null;
        }
    }
}
