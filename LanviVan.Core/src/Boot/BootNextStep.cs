using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Boot;

/// <summary>What to do about a startup delay, and the tool that helps with it, if any.</summary>
public sealed record BootNextStep(string? ModuleId, string Text);
