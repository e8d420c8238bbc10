namespace LanviVan.App.ViewModels;

/// <summary>One reason the health score is what it is.</summary>
public sealed class ScoreReasonViewModel
{
    /// <summary>What was found, such as "Free space: 4 GB".</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Why it costs points and what to do about it.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>The points it takes off, such as "-5"; empty for a question that could not be checked.</summary>
    public string PointsText { get; init; } = string.Empty;

    public override string ToString() => PointsText.Length > 0 ? $"{Title}, {PointsText}" : Title;
}
