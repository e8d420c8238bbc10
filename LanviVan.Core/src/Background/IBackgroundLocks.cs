namespace LanviVan.Core.Background;

/// <summary>Machine-wide locks a background run takes so it never works over the program or another run.</summary>
public interface IBackgroundLocks
{
    /// <summary>Takes the lock without waiting, or returns null when someone else holds it.</summary>
    IDisposable? TryAcquire(string name);
}
