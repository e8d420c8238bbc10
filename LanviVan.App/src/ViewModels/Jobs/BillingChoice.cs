namespace LanviVan.App.ViewModels.Jobs;

/// <summary>
/// One entry in a combo box that chooses between fixed values, such as the
/// kind of discount. The label is what the shop sees; the value is what
/// gets stored.
/// </summary>
public sealed record BillingChoice<T>(T Value, string Label);
