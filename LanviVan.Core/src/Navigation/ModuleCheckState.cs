using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Navigation;

/// <summary>
/// Holds the latest analysis result for a module along with metadata supplied by UI
/// components when running checks.
/// </summary>
/// <param name="Id">The tool identifier.</param>
/// <param name="Category">The module's category.</param>
/// <param name="RiskLevel">The module's risk level.</param>
/// <param name="IncludeInTuneUp">Whether the module is included in tune-up operations.</param>
/// <param name="IsReadOnly">Whether the module is read-only.</param>
/// <param name="Analysis">The analysis result.</param>
public sealed record ModuleCheckState(
    string Id,
    ToolCategory Category,
    RiskLevel RiskLevel,
    bool IncludeInTuneUp,
    bool IsReadOnly,
    AnalysisResult Analysis);
