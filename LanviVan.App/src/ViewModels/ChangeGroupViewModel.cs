using LanviVan.Core.Platform;

namespace LanviVan.App.ViewModels;

/// <summary>One section of a tool's plan, for tools that group their changes themselves.</summary>
public sealed class ChangeGroupViewModel
{
    public ChangeGroupViewModel(string name, IReadOnlyList<PlannedChangeViewModel> changes)
    {
        Name = name;
        Changes = changes;
    }

    /// <summary>The section's heading.</summary>
    public string Name { get; }

    /// <summary>The rows in the section, in the tool's own order.</summary>
    public IReadOnlyList<PlannedChangeViewModel> Changes { get; }

    /// <summary>How many rows the section holds, for the heading.</summary>
    public string CountText => Words.Count(Changes.Count, "item", "items");

    public override string ToString() => Name;
}
