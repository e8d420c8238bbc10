namespace LanviVan.Core.Watchdog;

/// <summary>The end of a live Watchdog session: its scratch folder goes with it.</summary>
internal sealed partial class RealWatchdogSession
{
    /// <summary>Deletes the scratch folder, if a reader made one. Safe to call more than once.</summary>
    public void Dispose()
    {
        string? scratch;
        lock (_gate)
        {
            scratch = _scratch;
            _scratch = null;
        }

        if (scratch is null || !Directory.Exists(scratch))
        {
            return;
        }

        try
        {
            Directory.Delete(scratch, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only a temp folder: the reads are done, so a leftover is logged rather than failing the run.
            _logger.Debug($"Watchdog: the scratch folder could not be removed ({ex.GetType().Name}).", LogId);
        }
    }
}
