namespace LanviVan.App.ViewModels;

/// <summary>One labelled value, shown as "Label: Value".</summary>
public sealed record FactViewModel(string Label, string Value)
{
    /// <summary>
    /// The text a screen reader or list falls back to when no template names a property.
    /// </summary>
    public override string ToString() => Label + ": " + Value;
}
