namespace LanviVan.Core.Background;

/// <summary>What a Brightfix process was started to do.</summary>
public sealed record LaunchRequest(
    LaunchKind Kind,
    BackgroundJob Job = BackgroundJob.All,
    string Page = LaunchArguments.HomePage,
    string? ToolId = null);
