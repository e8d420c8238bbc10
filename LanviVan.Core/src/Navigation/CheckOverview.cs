using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Navigation;

/// <summary>
/// The whole picture a check run paints: one card per finding area, in plain language the
/// owner reads top to bottom. Built by a UI layer from live module analysis; the card groups
/// and the status words live here so both views say the same thing.
/// </summary>
public sealed record CheckOverview(
    IReadOnlyList<OverviewCard> Cards,
    int SafeFixCount,
    long SafeFixBytes,
    IReadOnlyList<string> SafeFixModuleIds)
{
    /// <summary>The one-line sentence above the cards.</summary>
    public string Headline
    {
        get
        {
            // Checked before counting: with no cards, or with every card not checked, the count
            // would be zero and the headline would wrongly say everything looks good.
            if (NothingChecked)
            {
                return "Brightfix could not check this PC";
            }

            // Cards needing attention count here as well, so one card at each level reads "2
            // things are worth a look".
            var worthALook = WorthALookCount;
            // The single case gets its own wording so the owner never reads "1 things".
            return worthALook switch
            {
                0 => "Everything looks good",
                1 => "1 thing is worth a look",
                _ => $"{worthALook} things are worth a look"
            };
        }
    }

    /// <summary>The words the owner reads on each card's badge.</summary>
    public static string StatusTextFor(OverviewStatus status) => status switch
    {
        OverviewStatus.AllGood => "All good",
        OverviewStatus.WorthALook => "Worth a look",
        OverviewStatus.NeedsAttention => "Needs attention",
        _ => "Not checked"
    };

    /// <summary>How many cards are worth a look or need attention right now.</summary>
    public int WorthALookCount => Cards.Count(c => c.Status is OverviewStatus.WorthALook or OverviewStatus.NeedsAttention);

    /// <summary>True when no card could be checked at all, so there is nothing to report on yet.</summary>
    public bool NothingChecked => Cards.All(c => c.Status == OverviewStatus.NotChecked);

    /// <summary>The card for one finding area.</summary>
    public OverviewCard Card(OverviewArea area) => Cards.First(c => c.Area == area);
}
