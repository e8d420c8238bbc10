namespace LanviVan.Core.Scoring;

/// <summary>
/// The band a health score falls in. Readers know only some of the names, so the others are
/// aliases of the band the scorer produces.
/// </summary>
public enum HealthBand
{
    /// <summary>90 or more.</summary>
    Healthy,

    /// <summary>70 or more, or lower without a decisive problem.</summary>
    NeedsAttention,

    /// <summary>Below 70 with a decisive problem.</summary>
    NeedsSomeWork,

    /// <summary>A healthy score, but a core check was not assessed.</summary>
    NotFullyChecked,

    /// <summary>The report's name for <see cref="NeedsSomeWork"/>.</summary>
    AtRisk = NeedsSomeWork,

    /// <summary>The App's name for <see cref="Healthy"/>.</summary>
    Good = Healthy,

    /// <summary>The App's name for <see cref="NeedsAttention"/>.</summary>
    Fair = NeedsAttention,

    /// <summary>The App's name for <see cref="NeedsSomeWork"/>.</summary>
    Poor = NeedsSomeWork,
}
