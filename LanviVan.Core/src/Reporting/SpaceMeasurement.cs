namespace LanviVan.Core.Reporting;

/// <summary>
/// A cross-check on the receipt's sum: C: free space sampled before the run and after it.
/// </summary>
/// <param name="FreeBefore">Free bytes on C: before the run; null when unreadable.</param>
/// <param name="FreeAfter">Free bytes on C: after the run settled; null when unreadable.</param>
/// <param name="Reclaimed">Bytes the run says it gave back.</param>
public sealed record SpaceMeasurement(long? FreeBefore, long? FreeAfter, long Reclaimed)
{
    /// <summary>
    /// True when the run's receipt plausibly accounts for C:'s rise: it reclaimed something
    /// and the rise is positive and at most twice what it reclaimed (the two are independent
    /// readings, so exact equality would be too strict). False when nothing was reclaimed;
    /// true when either free-space reading is missing.
    /// </summary>
    public bool RunAccountsForRise
    {
        get
        {
            if (Reclaimed <= 0)
            {
                return false;
            }

            // Without both readings there is nothing to check the receipt against, so it is not
            // called into question.
            if (FreeBefore is not { } before || FreeAfter is not { } after)
            {
                return true;
            }

            // The rise can be zero or negative when other writes fill C: during the run.
            var rise = after - before;
            // For example, a receipt of 1 GB explains any rise from 1 byte up to 2 GB, but not 3
            // GB, so a larger rise points to something besides this run.
            return rise > 0 && Reclaimed * 2 >= rise;
        }
    }
}
