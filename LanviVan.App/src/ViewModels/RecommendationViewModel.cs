namespace LanviVan.App.ViewModels;

/// <summary>One of the most pressing findings across the checked tools, shown on the home page.</summary>
public sealed class RecommendationViewModel
{
    /// <summary>The finding as a line: label and value.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>What the finding means.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>"Problem" or "Warning", as the styles name them.</summary>
    public string Tone { get; init; } = "Warning";

    /// <summary>The tool the finding came from, which the row opens.</summary>
    public required ModuleViewModel Module { get; init; }

    /// <summary>The row's button text, for screen readers.</summary>
    public string OpenName => "Open " + Module.DisplayName;

    public override string ToString() => Title;
}
