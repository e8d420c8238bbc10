using System.Runtime.Versioning;

namespace LanviVan.Core.Background;

/// <summary>
/// A machine-wide lock, taken without waiting. The program holds the program's lock while it
/// changes things, and a background run takes the same name, so neither works over the other.
/// </summary>
/// <remarks>
/// Backed by a named semaphore of one rather than a mutex: a mutex belongs to the thread that took
/// it, while the holders here keep the lock across awaits and release it from whichever thread
/// they are on.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class NamedLock : IDisposable
{
    private Semaphore? _semaphore;

    private NamedLock(Semaphore semaphore) => _semaphore = semaphore;

    /// <summary>Takes the lock, or returns null at once when someone else holds it.</summary>
    public static NamedLock? TryAcquire(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Semaphore semaphore;
        try
        {
            semaphore = new Semaphore(1, 1, name);
        }
        catch (UnauthorizedAccessException)
        {
            // Made by a holder this process may not open: it is in use all the same.
            return null;
        }

        try
        {
            if (semaphore.WaitOne(0))
            {
                return new NamedLock(semaphore);
            }
        }
        catch
        {
            semaphore.Dispose();
            throw;
        }

        semaphore.Dispose();
        return null;
    }

    /// <summary>Lets the lock go. Safe to call more than once.</summary>
    public void Dispose()
    {
        var semaphore = Interlocked.Exchange(ref _semaphore, null);
        if (semaphore is null)
        {
            return;
        }

        semaphore.Release();
        semaphore.Dispose();
    }
}
