namespace LanviVan.Core.Jobs;

/// <summary>
/// A job file could not become a job: it is damaged or not one of ours, or it is keyed to
/// key material this machine cannot reproduce.
/// </summary>
public sealed class JobLockedException : Exception
{
    /// <summary>
    /// The message is meant to be shown to the user. The inner exception keeps the underlying
    /// cause.
    /// </summary>
    public JobLockedException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
