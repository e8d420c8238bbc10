namespace LanviVan.Core.Navigation;

/// <summary>
/// One finding area told as card the owner can read at a glance.
/// </summary>
public sealed record OverviewCard(
    OverviewArea Area,
    string Title,
    OverviewStatus Status,
    string Number,
    string NumberCaption,
    string Detail,
    IReadOnlyList<OverviewItem> Items,
    string SectionId)
{
    /// <summary>The badge text the view draws for <see cref="Status"/>.</summary>
    public string StatusText => CheckOverview.StatusTextFor(Status);
}
