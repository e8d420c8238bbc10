namespace LanviVan.Core.Modules;

/// <summary>
/// What one ticked row carries, so execution reconciles the ticks against the maker's tools as they are now
/// rather than trusting the paths it was shown earlier.</summary>
public sealed record MakerToolChange(string ToolName, string Path, MakerToolAction Action);
