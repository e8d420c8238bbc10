/*
 * Edits one price-list item in place. The Name, SelectedKind, PriceText and Taxable setters write
 * straight onto Item, raise their own change notices, and then call the owning
 * ShopProfileViewModel's PriceItemChanged. The price is kept twice: once as the typed text and
 * once as the item's DefaultPrice, which moves only when the text parses. The automation names are
 * built from the item's name, so renaming the item re-announces them.
 */
using System.Globalization;
using LanviVan.Core.Jobs;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// One price item on the price list. Every change here lands straight on
/// the real item, and the owner is told about it.
/// </summary>
public sealed class PriceItemEditViewModel : ObservableObject
{
    private readonly ShopProfileViewModel _owner;
    private readonly CultureInfo _culture;
    private readonly string _currency;
    private string _priceText;

    public PriceItemEditViewModel(PriceItem item, ShopProfileViewModel owner, CultureInfo culture, string currency)
    {
        Item = item;
        _owner = owner;
        _culture = culture;
        _currency = currency;
        // The box starts from the stored price, formatted for this currency and culture.
        _priceText = BillingInput.AmountText(item.DefaultPrice, currency, culture);
        // Removal is left to the owner, which receives this wrapper rather than the bare item.
        RemoveCommand = new RelayCommand(_ => owner.RemovePriceItem(this));
    }

    public PriceItem Item { get; }

    public RelayCommand RemoveCommand { get; }

    public IReadOnlyList<BillingChoice<BillingItemKind>> KindChoices { get; } = new[]
    {
        new BillingChoice<BillingItemKind>(BillingItemKind.Service, "Service"),
        new BillingChoice<BillingItemKind>(BillingItemKind.Labor, "Labor"),
        new BillingChoice<BillingItemKind>(BillingItemKind.Part, "Part"),
    };

    public string Name
    {
        get => Item.Name;
        set
        {
            // A null from the binding is stored as an empty name. Setting the same text again
            // raises nothing and does not call the owner.
            string text = value ?? string.Empty;
            if (text == Item.Name)
            {
                return;
            }
            Item.Name = text;
            OnPropertyChanged(nameof(Name));
            // Every automation name ends with Which, and Which reads the name, so all five are
            // re-announced after a rename.
            RaiseNames();
            _owner.PriceItemChanged();
        }
    }

    public BillingChoice<BillingItemKind>? SelectedKind
    {
        // Yields null when the item's kind matches none of the three choices.
        get => KindChoices.FirstOrDefault(c => c.Value == Item.Kind);
        set
        {
            // A null selection, such as from a cleared combo box, leaves the kind alone.
            if (value is null || value.Value == Item.Kind)
            {
                return;
            }
            Item.Kind = value.Value;
            OnPropertyChanged(nameof(SelectedKind));
            // The hint wording depends on the kind. For example, a zero-priced item switched to
            // Labor gets the labor-rate hint.
            OnPropertyChanged(nameof(PriceHint));
            _owner.PriceItemChanged();
        }
    }

    public string PriceText
    {
        get => _priceText;
        set
        {
            _priceText = value ?? string.Empty;
            // Blank or whitespace-only text counts as zero, so clearing the box sets the price to
            // 0 and shows PriceHint instead of a problem.
            string toParse = _priceText.Trim().Length == 0 ? "0" : _priceText;
            if (!BillingInput.TryParseAmount(toParse, _culture, out decimal amount, _currency))
            {
                // On a failed parse, the typed text stays in the box and DefaultPrice keeps its
                // last good value. The owner is still called, just as on success.
                Problem = "The price of " + Which + " must be an amount of zero or more.";
                OnPropertyChanged(nameof(PriceText));
                _owner.PriceItemChanged();
                return;
            }

            Problem = string.Empty;
            Item.DefaultPrice = amount;
            // After a good parse, the box is rewritten from the parsed amount, so what shows
            // matches the stored price.
            _priceText = BillingInput.AmountText(amount, _currency, _culture);
            OnPropertyChanged(nameof(PriceText));
            OnPropertyChanged(nameof(PriceHint));
            _owner.PriceItemChanged();
        }
    }

    /// <summary>Shown only while the default price is zero.</summary>
    public string PriceHint => Item.DefaultPrice != 0m
        ? string.Empty
        : (Item.Kind == BillingItemKind.Labor
            ? "Set your price, or leave 0 to use the labor rate per hour."
            : "Set your price.");

    public bool Taxable
    {
        get => Item.Taxable;
        set
        {
            if (value == Item.Taxable)
            {
                return;
            }
            Item.Taxable = value;
            OnPropertyChanged(nameof(Taxable));
            _owner.PriceItemChanged();
        }
    }

    private string _problem = string.Empty;

    public string Problem
    {
        get => _problem;
        private set
        {
            // HasProblem is raised only when the message actually changes.
            if (SetProperty(ref _problem, value))
            {
                OnPropertyChanged(nameof(HasProblem));
            }
        }
    }

    public bool HasProblem => Problem.Length > 0;

    // ── Automation names ──

    private string Which => string.IsNullOrWhiteSpace(Item.Name) ? "the new item" : Item.Name.Trim();

    /// <summary>
    /// With a blank name these read like "Price, the new item". With the name "  Oil change " they
    /// read "Price, Oil change", because Which trims the name.
    /// </summary>
    public string NameName => "Name, " + Which;
    public string KindName => "Type, " + Which;
    public string PriceName => "Price, " + Which;
    public string TaxableName => "Taxed, " + Which;
    public string RemoveName => "Remove " + Which + " from the price list";

    private void RaiseNames()
    {
        OnPropertyChanged(nameof(NameName));
        OnPropertyChanged(nameof(KindName));
        OnPropertyChanged(nameof(PriceName));
        OnPropertyChanged(nameof(TaxableName));
        OnPropertyChanged(nameof(RemoveName));
    }
}
