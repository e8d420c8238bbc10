using LanviVan.Core.Background;

namespace LanviVan.Core.Watchdog;

/// <summary>The alert kinds Watchdog checks, in the order it checks them. The same ids as <see cref="BackgroundAlertKinds" />.</summary>
public static class WatchdogAlertKinds
{
    public static IReadOnlyList<string> All { get; } = [.. BackgroundAlertKinds.All.Select(k => k.Id)];
}
