using LanviVan.Core.Background;
using LanviVan.Core.Logging;

namespace LanviVan.App.Services;

/// <summary>
/// Tells the signed-in person, once, that a background run is going on
/// while the app is busy.
/// </summary>
/// <remarks>
/// This only tells them. Nothing is refused and nothing is deferred.
///
/// While the app is busy it holds the shared lock, so a background run does
/// not start over its work. When the lock cannot be taken, a background run
/// already holds it, and that is when the person is told.
/// </remarks>
public sealed class BackgroundCoordinator {
    private readonly ActionLogger    _logger;
    private readonly IDialogService  _dialogs;
    /// <summary>
    /// Held from the first busy report until not-busy. Only one is held at a time.
    /// </summary>
    private NamedLock?               _changing;
    /// <summary>
    /// Never reset, so the notice appears at most once while this object lives.
    /// </summary>
    private bool                     _told;

    public BackgroundCoordinator(ActionLogger logger, IDialogService dialogs) {
        _logger  = logger;
        _dialogs = dialogs;
    }

    /// <summary>The shell reports this as the engine reports busy and no longer busy.</summary>
    public void BusyChanged(bool busy) {
        if (!busy) {
            // Released on every not-busy report, even when the lock was never taken, so a later
            // busy report tries again.
            _changing?.Dispose();
            _changing = null;
            return;
        }

        if (_changing is not null) {
            return;
            // Already telling the background runs to stay out.
        }

        _changing = NamedLock.TryAcquire("Global\\Alberio.Changing");
        // When the lock was taken, no background run holds it, so there is nothing to tell. If it
        // was not taken, _changing stays null and the next busy report tries again.
        if (_changing is not null || _told) {
            return;
        }

        // Once per run of the app, so a person who starts work again a minute
        // later is not told again.
        _told = true;
        _logger.Info("Autopilot is running in the background while the app is busy.", "plus");
        _dialogs.Notify("Alberio Autopilot is tidying up in the background right now. It usually takes a minute or two.", NoticeTone.Info);
    }
}
