using System.Windows;
using LanviVan.Core;
using MessageBox = System.Windows.MessageBox;

namespace LanviVan.App.ViewModels.Jobs;

/// <summary>One entry in the price list shown to the operator: the menu name, what
/// it costs (or that it needs a price), and the command that puts it on the estimate.</summary>
/// <param name="Name">The price item's name.</param>
/// <param name="PriceText">The price as shown on the menu.</param>
/// <param name="NeedsPrice">True for items the operator must price.</param>
/// <param name="AddCommand">Puts this item on the estimate.</param>
public sealed record PriceItemChoice(string Name, string PriceText, bool NeedsPrice,
    RelayCommand AddCommand)
{
    /// <summary>
    /// Caption text built from Name on each read, so a record copied with a different Name gets a
    /// matching caption; an empty Name still yields "Add  to the estimate".
    /// </summary>
    public string AddName => $"Add {Name} to the estimate";
}
