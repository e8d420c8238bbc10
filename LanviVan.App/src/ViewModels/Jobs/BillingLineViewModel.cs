using LanviVan.Core.Jobs;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// One row of billed work in the page's table: what it is, the quantity, the unit price, whether
/// it is taxed, and the amount it comes to.
/// </summary>
/// <remarks>
/// The two entry fields hold text rather than numbers. Text that does not parse stays as typed and
/// a problem is shown beside it, while the line keeps its last good value. Text that parses is
/// written back in the document's own format.
/// </remarks>
public sealed class BillingLineViewModel : ObservableObject
{
    private readonly PricedDocumentViewModel _owner;
    private string _quantityText;
    private string _unitPriceText;
    private string _problem = string.Empty;

    /// <summary>
    /// Builds a row over a line already in the table.
    /// </summary>
    public BillingLineViewModel(BillingLine line, PricedDocumentViewModel owner)
    {
        Line = line;
        _owner = owner;
        _quantityText = BillingInput.QuantityText(line.Quantity, owner.Culture);
        _unitPriceText = BillingInput.AmountText(line.UnitPrice, owner.CurrencyCode, owner.Culture);
        // The remove button's enabled state is tied to the owner's editability.
        RemoveCommand = new RelayCommand(_ => owner.Remove(this), _ => owner.IsEditable);
    }

    /// <summary>The line being shown and edited.</summary>
    public BillingLine Line { get; }

    /// <summary>Removes the row from the table.</summary>
    public RelayCommand RemoveCommand { get; }

    /// <summary>Whether this document can still be changed.</summary>
    public bool IsEditable => _owner.IsEditable;

    /// <summary>Whether it cannot.</summary>
    public bool IsReadOnly => !_owner.IsEditable;

    /// <summary>What kind of line it is.</summary>
    public string KindText => JobBillingRules.KindText(Line.Kind);

    /// <summary>What the work is for.</summary>
    public string Description
    {
        get => Line.Description;
        set
        {
            var text = value ?? string.Empty;
            // Read-only documents and unchanged text are ignored, so the owner is not marked
            // changed without reason.
            if (!IsEditable || text == Line.Description) return;
            Line.Description = text;
            OnPropertyChanged(nameof(Description));
            // Every derived name depends on the description, so all of them must be re-announced
            // whenever it changes.
            RaiseNames();
            _owner.Changed();
        }
    }

    /// <summary>How much of it, as typed.</summary>
    public string QuantityText
    {
        get => _quantityText;
        set
        {
            if (!IsEditable) return;
            // The raw text is kept even when it fails to parse, so the box shows what was typed.
            // Line.Quantity keeps its last good value.
            _quantityText = value ?? string.Empty;
            if (!BillingInput.TryParseQuantity(_quantityText, _owner.Culture, out var quantity))
            {
                Problem = "Type a quantity above zero, such as 1 or 0.5.";
                OnPropertyChanged(nameof(QuantityText));
                return;
            }

            Problem = string.Empty;
            var changed = quantity != Line.Quantity;
            Line.Quantity = quantity;
            // Parsed input is rewritten in the document's culture format, so the box shows the
            // normalised form rather than what was typed.
            _quantityText = BillingInput.QuantityText(quantity, _owner.Culture);
            OnPropertyChanged(nameof(QuantityText));
            // The owner is told only when the value actually changed. Retyping the same number in
            // another form only reformats it.
            if (changed) _owner.Changed();
        }
    }

    /// <summary>The price of one of it, as typed, in the document's currency.</summary>
    public string UnitPriceText
    {
        get => _unitPriceText;
        set
        {
            if (!IsEditable) return;
            _unitPriceText = value ?? string.Empty;
            // Parsing uses the document's currency as well as its culture.
            if (!BillingInput.TryParseAmount(_unitPriceText, _owner.Culture, out var amount, _owner.CurrencyCode))
            {
                Problem = "Type a price of zero or more, such as 49.99.";
                OnPropertyChanged(nameof(UnitPriceText));
                return;
            }

            Problem = string.Empty;
            var changed = amount != Line.UnitPrice;
            Line.UnitPrice = amount;
            _unitPriceText = BillingInput.AmountText(amount, _owner.CurrencyCode, _owner.Culture);
            OnPropertyChanged(nameof(UnitPriceText));
            // NeedsPrice is raised here because it reads UnitPrice. AmountText is not raised here;
            // the page raises it through RaiseAmount.
            OnPropertyChanged(nameof(NeedsPrice));
            if (changed) _owner.Changed();
        }
    }

    /// <summary>Whether this line is subject to tax.</summary>
    public bool Taxable
    {
        get => Line.Taxable;
        set
        {
            if (!IsEditable || value == Line.Taxable) return;
            Line.Taxable = value;
            OnPropertyChanged(nameof(Taxable));
            _owner.Changed();
        }
    }

    /// <summary>Whether the unit price is still zero.</summary>
    public bool NeedsPrice => Line.UnitPrice == 0m;

    /// <summary>What goes in the amount column.</summary>
    public string AmountText => _owner.Money(BillingMath.LineAmount(Line, BillingCurrency.Digits(_owner.CurrencyCode)));

    /// <summary>What is wrong with the text in the fields just edited, or empty.</summary>
    public string Problem
    {
        get => _problem;
        private set
        {
            if (SetProperty(ref _problem, value))
                OnPropertyChanged(nameof(HasProblem));
        }
    }

    /// <summary>Whether <see cref="Problem"/> has anything in it.</summary>
    public bool HasProblem => Problem.Length > 0;

    /// <summary>
    /// Empty or blank descriptions read "new line", so each control still gets a non-empty name.
    /// </summary>
    private string Which =>
        string.IsNullOrWhiteSpace(Line.Description) ? "new line" : Line.Description.Trim();

    /// <summary>The accessible name of <see cref="Description"/>.</summary>
    public string DescriptionName => "Description, " + Which;

    /// <summary>The accessible name of <see cref="QuantityText"/>.</summary>
    public string QuantityName => "Quantity, " + Which;

    /// <summary>The accessible name of <see cref="UnitPriceText"/>.</summary>
    public string UnitPriceName => "Unit price, " + Which;

    /// <summary>The accessible name of <see cref="Taxable"/>.</summary>
    public string TaxableName => "Taxed, " + Which;

    /// <summary>The accessible name of <see cref="RemoveCommand"/>.</summary>
    public string RemoveName => "Remove " + Which;

    /// <summary>Raised from the page when the amount may have changed.</summary>
    internal void RaiseAmount()
    {
        OnPropertyChanged(nameof(AmountText));
        OnPropertyChanged(nameof(NeedsPrice));
    }

    /// <summary>
    /// Announces the names that are built from the description.
    /// </summary>
    private void RaiseNames()
    {
        OnPropertyChanged(nameof(DescriptionName));
        OnPropertyChanged(nameof(QuantityName));
        OnPropertyChanged(nameof(UnitPriceName));
        OnPropertyChanged(nameof(TaxableName));
        OnPropertyChanged(nameof(RemoveName));
    }
}
