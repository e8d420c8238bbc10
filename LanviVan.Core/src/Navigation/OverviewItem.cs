using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Navigation;

/// <summary>A single line in an overview card's supporting list.</summary>
public sealed record OverviewItem(
    string ModuleId,
    string Title,
    string Detail,
    FindingSeverity Severity);
