namespace LanviVan.Core.Navigation;

/// <summary>
/// The four areas Home's overview shows a card for, in the order the cards are built.
/// </summary>
public enum OverviewArea
{
    /// <summary>Free space and what can be cleared.</summary>
    Space,

    /// <summary>Startup, memory and what slows the PC.</summary>
    Speed,

    /// <summary>Everything else the health check found.</summary>
    Problems,

    /// <summary>Antivirus, firewall and the other protections.</summary>
    Protection,

    /// <summary>The Fix page's name for <see cref="Problems"/>; the same card.</summary>
    LikelyProblems = Problems,
}

/// <summary>
/// How one overview card reads. Core and the App name the same states differently, so the second
/// names are aliases of the first.
/// </summary>
public enum OverviewStatus
{
    /// <summary>Nothing in the area has been checked yet.</summary>
    NotChecked,

    /// <summary>The App's status before the first check; the same as <see cref="NotChecked"/>.</summary>
    Unknown = NotChecked,

    /// <summary>Checked and nothing needs doing.</summary>
    Good,

    /// <summary>The overview record's name for <see cref="Good"/>.</summary>
    AllGood = Good,

    /// <summary>Something is worth a look, or a check could not conclude.</summary>
    WorthALook,

    /// <summary>The card builder's name for <see cref="WorthALook"/>.</summary>
    WorthALookAt = WorthALook,

    /// <summary>The App's name for <see cref="WorthALook"/>, so those cards get the amber tone.</summary>
    CouldNotCheck = WorthALook,

    /// <summary>Something in the area needs attention.</summary>
    NeedsAttention,

    /// <summary>The App's name for <see cref="NeedsAttention"/>.</summary>
    Problem = NeedsAttention,
}
