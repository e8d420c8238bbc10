namespace LanviVan.Core.Navigation;

/// <summary>
/// What a search result opens. The declaration order is the tie-break at equal rank, so pages
/// come before problems.
/// </summary>
public enum SearchKind
{
    /// <summary>A page of the program.</summary>
    Page,

    /// <summary>A problem from the Fix a problem list.</summary>
    Problem,
}
