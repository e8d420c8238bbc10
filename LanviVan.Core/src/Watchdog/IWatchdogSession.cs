using LanviVan.Core.Platform;

namespace LanviVan.Core.Watchdog;

/// <summary>
/// The live readers one Watchdog run uses (<see cref="RealWatchdogSession" /> on a PC). Every
/// call only reads; a read that cannot be made throws, and the scanner records that check as not checked.
/// </summary>
internal interface IWatchdogSession : IDisposable
{
    StartupRead ReadStartup(CancellationToken cancellationToken);

    BrowserRead ReadBrowser(CancellationToken cancellationToken);

    IReadOnlyList<RemoteAccessTool> ReadRemoteAccess(CancellationToken cancellationToken);

    IReadOnlyList<DriveFact> ReadDrives(CancellationToken cancellationToken);

    SpaceFact ReadSpace(CancellationToken cancellationToken);

    CrashRead ReadCrashes(DateTime nowUtc, CancellationToken cancellationToken);
}
