/*
 * Wraps one PricedDocument for editing. Lines holds one BillingLineViewModel per document line and
 * is kept in step by Add, Remove and Refresh. Each edit first asks the canEdit delegate, which is
 * evaluated fresh on every call, then changes the document itself and goes through Changed.
 * Changed runs the caller's callback and then re-announces every total, problem and row amount.
 * Totals and problems are never stored here: each getter reads Document.Totals or asks
 * JobBillingRules again. The discount value is edited as text and copied to the document only once
 * it parses for the current discount kind.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using LanviVan.Core.Jobs;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// The priced document being written. The totals shown beside the lines
/// mirror the document's own numbers and are never entered here. When the
/// document can't be edited, every line is still there to read, but no
/// change from here reaches the document.
/// </summary>
public sealed class PricedDocumentViewModel : ObservableObject
{
    private readonly Func<bool> _canEdit;
    private readonly Action _changed;
    /// <summary>
    /// The culture is fixed when the view model is built, so later changes to the current culture
    /// are not picked up.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    /// <summary>
    /// Holds what the discount box shows, which may be unparsed text that never reached the
    /// document.
    /// </summary>
    private string _discountValueText;

    public ObservableCollection<BillingLineViewModel> Lines { get; } = new();

    public IReadOnlyList<BillingChoice<DiscountKind>> DiscountChoices { get; } = new[]
    {
        new BillingChoice<DiscountKind>(DiscountKind.None, "No discount"),
        new BillingChoice<DiscountKind>(DiscountKind.Money, "Amount off"),
        new BillingChoice<DiscountKind>(DiscountKind.Percent, "Percent off"),
    };

    private string _discountProblem = string.Empty;

    public PricedDocumentViewModel(PricedDocument document, Func<bool> canEdit, Action changed)
    {
        Document = document;
        _canEdit = canEdit;
        _changed = changed;
        _discountValueText = DiscountValueFor(document.Discount);
        Refresh();
    }

    public PricedDocument Document { get; }

    public string CurrencyCode => Document.CurrencyCode;

    public CultureInfo Culture => _culture;

    /// <summary>Whether the shop can change this document at all.</summary>
    public bool IsEditable => _canEdit();

    public bool IsReadOnly => !IsEditable;

    public bool HasLines => Lines.Count > 0;

    public void Add(BillingLine line)
    {
        if (!IsEditable)
        {
            return;
        }

        // The document and the rows are appended together, so Lines keeps one row per document
        // line in the same order.
        Document.Lines.Add(line);
        Lines.Add(new BillingLineViewModel(line, this));
        OnPropertyChanged(nameof(HasLines));
        Changed();
    }

    internal void Remove(BillingLineViewModel line)
    {
        if (!IsEditable)
        {
            return;
        }

        // It is the row's own Line that leaves the document, so the wrapper passed in is expected
        // to be one of Lines.
        Document.Lines.Remove(line.Line);
        Lines.Remove(line);
        OnPropertyChanged(nameof(HasLines));
        Changed();
    }

    internal void Changed()
    {
        // The outside callback runs before any total is re-announced.
        _changed();
        RaiseTotals();
    }

    public BillingChoice<DiscountKind>? SelectedDiscount
    {
        get => DiscountChoices.FirstOrDefault(c => c.Value == Document.Discount.Kind);
        set
        {
            if (value is null || !IsEditable || value.Value == Document.Discount.Kind)
            {
                return;
            }

            // Switching between Money and Percent keeps the number: 10 off as an amount becomes 10
            // percent off. Only None resets the value to 0.
            Document.Discount.Kind = value.Value;
            if (value.Value == DiscountKind.None)
            {
                Document.Discount.Value = 0m;
            }
            // The box is rewritten in the new kind's format, and any old problem is dropped
            // because it described the previous text.
            _discountValueText = DiscountValueFor(Document.Discount);
            DiscountProblem = string.Empty;
            OnPropertyChanged(nameof(SelectedDiscount));
            OnPropertyChanged(nameof(HasDiscount));
            OnPropertyChanged(nameof(DiscountValueText));
            OnPropertyChanged(nameof(DiscountValueLabel));
            Changed();
        }
    }

    public bool HasDiscount => Document.Discount.Kind != DiscountKind.None;

    public string DiscountValueLabel => Document.Discount.Kind == DiscountKind.Percent
        ? "Percent off"
        : $"Amount off ({CurrencyCode})";

    public string DiscountValueText
    {
        get => _discountValueText;
        set
        {
            if (!IsEditable)
            {
                return;
            }

            _discountValueText = value ?? string.Empty;
            // Unlike the price box, blank text is not turned into zero here; it goes to the parser
            // as it is.
            bool percent = Document.Discount.Kind == DiscountKind.Percent;
            // One out variable serves both parsers, so rate holds either a percentage or a money
            // amount depending on the kind.
            bool ok = percent
                ? BillingInput.TryParsePercent(_discountValueText, _culture, out decimal rate)
                : BillingInput.TryParseAmount(_discountValueText, _culture, out rate, CurrencyCode);
            // A failed parse leaves the document untouched and skips Changed. The typed text stays
            // in the box next to the problem.
            if (!ok)
            {
                DiscountProblem = percent
                    ? "Type a percentage from 0 to 100."
                    : "Type an amount of zero or more, such as 10.";
                OnPropertyChanged(nameof(DiscountValueText));
                return;
            }

            DiscountProblem = string.Empty;
            // Changed is skipped when the parsed number equals the stored one, for example when 10
            // is retyped as 10.00. The text is still reformatted either way.
            bool changed = rate != Document.Discount.Value;
            Document.Discount.Value = rate;
            _discountValueText = DiscountValueFor(Document.Discount);
            OnPropertyChanged(nameof(DiscountValueText));
            if (changed)
            {
                Changed();
            }
        }
    }

    public string DiscountDescription
    {
        get => Document.Discount.Description;
        set
        {
            string text = value ?? string.Empty;
            if (!IsEditable || text == Document.Discount.Description)
            {
                return;
            }

            Document.Discount.Description = text;
            OnPropertyChanged(nameof(DiscountDescription));
            Changed();
        }
    }

    public string DiscountProblem
    {
        get => _discountProblem;
        private set
        {
            if (SetProperty(ref _discountProblem, value))
            {
                OnPropertyChanged(nameof(HasDiscountProblem));
            }
        }
    }

    public bool HasDiscountProblem => DiscountProblem.Length > 0;

    /// <summary>
    /// With no discount, the box shows empty text rather than a zero.
    /// </summary>
    private string DiscountValueFor(BillingDiscount discount) => discount.Kind switch
    {
        DiscountKind.Money => BillingInput.AmountText(discount.Value, CurrencyCode, _culture),
        DiscountKind.Percent => BillingInput.PercentText(discount.Value, _culture),
        _ => string.Empty,
    };

    /// <summary>
    /// Read fresh on each use, so every total getter reflects the document as it is now.
    /// </summary>
    private BillingTotals Totals => Document.Totals;

    public string Money(decimal amount) => BillingCurrency.Format(amount, CurrencyCode, _culture);

    public string SubtotalText => Money(Totals.Subtotal);

    /// <summary>
    /// The discount row follows the computed discount, not the kind, so a discount of 0 shows no
    /// row even when a kind is chosen.
    /// </summary>
    public bool HasDiscountAmount => Totals.Discount > 0m;
    public string DiscountText => "-" + Money(Totals.Discount);

    /// <summary>
    /// The tax row follows the document's rate rather than the computed tax, so any positive rate
    /// shows the row even when the tax comes to zero.
    /// </summary>
    public bool HasTax => Document.TaxRatePercent > 0m;
    public string TaxLabel => "Tax (" + BillingInput.PercentText(Document.TaxRatePercent, _culture) + "%)";
    public string TaxText => Money(Totals.Tax);

    public string TotalText => Money(Totals.Total);

    /// <summary>One line per problem the billing rules report.</summary>
    public string ProblemsText => string.Join(Environment.NewLine, JobBillingRules.Problems(Document));

    /// <summary>
    /// Runs the billing rules again instead of reusing ProblemsText.
    /// </summary>
    public bool HasProblems => JobBillingRules.Problems(Document).Count > 0;

    private void RaiseTotals()
    {
        foreach (string name in new[]
        {
            nameof(SubtotalText), nameof(HasDiscountAmount), nameof(DiscountText),
            nameof(HasTax), nameof(TaxLabel), nameof(TaxText), nameof(TotalText),
            nameof(ProblemsText), nameof(HasProblems),
        })
        {
            OnPropertyChanged(name);
        }

        // After every change, all rows re-announce their amounts, not just the row that was
        // edited.
        foreach (BillingLineViewModel line in Lines)
        {
            line.RaiseAmount();
        }
    }

    /// <summary>
    /// Rebuilds every row and every number from the document.
    /// </summary>
    public void Refresh()
    {
        // Every row wrapper is replaced, so old BillingLineViewModel objects no longer belong to
        // Lines.
        Lines.Clear();
        foreach (BillingLine line in Document.Lines)
        {
            Lines.Add(new BillingLineViewModel(line, this));
        }

        // Any unparsed discount text is discarded in favour of the document's stored value.
        _discountValueText = DiscountValueFor(Document.Discount);
        // Refresh is the only place here that announces IsEditable and IsReadOnly, so a changed
        // canEdit answer reaches bindings only after Refresh runs.
        foreach (string name in new[]
        {
            nameof(HasLines), nameof(IsEditable), nameof(IsReadOnly), nameof(SelectedDiscount),
            nameof(HasDiscount), nameof(DiscountValueText), nameof(DiscountValueLabel),
            nameof(DiscountDescription),
        })
        {
            OnPropertyChanged(name);
        }
        RaiseTotals();
    }
}
