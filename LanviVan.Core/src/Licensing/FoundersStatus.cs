namespace LanviVan.Core.Licensing;

/// <summary>Where one copy stands with the Founders offer, as <see cref="FoundersYear.StateOf"/> reads it.</summary>
public enum FoundersStatus
{
    /// <summary>This copy keeps no Founders record (a portable copy), so it takes no part.</summary>
    NotOnThisCopy,

    /// <summary>Eligible and not yet claimed.</summary>
    Available,

    /// <summary>Claimed and counting down.</summary>
    Active,

    /// <summary>The claimed year is over, or the records are damaged beyond reading.</summary>
    Ended,

    /// <summary>Eligible, but the claim deadline passed unclaimed.</summary>
    Missed,

    /// <summary>First seen after the cutoff.</summary>
    NotEligible,
}
