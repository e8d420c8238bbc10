using LanviVan.Core.Navigation;

namespace LanviVan.App.ViewModels;

/// <summary>
/// One finding in the search results, paired with the module it opens. A module has no Core
/// description shaped for this, so the pairing lives here where both are known.
/// </summary>
public sealed record SearchResultViewModel(SearchEntry Entry, ModuleViewModel? Module)
{
    /// <summary>The name to show: the module's own name, since that is what the user recognises.</summary>
    public string Name => Module?.DisplayName ?? Entry.Title;

    /// <summary>Where the finding sits; problem findings are marked as such.</summary>
    public string Where => Entry.Kind == SearchKind.Problem ? $"Problem · {Entry.Where}" : Entry.Where;

    /// <summary>
    /// Used by screen readers and by list boxes that show items as text.
    /// </summary>
    public override string ToString() => Name;
}
