namespace LanviVan.Core.Jobs;

/// <summary>
/// Seals the body of a job file, so a file taken off the machine cannot be read. Its
/// <see cref="Scheme"/> is written into the file header, so a reader keyed differently refuses the
/// file plainly instead of failing to decrypt it.
/// </summary>
public interface IJobProtector
{
    /// <summary>The protection scheme's name: 1 to 255 ASCII characters.</summary>
    string Scheme { get; }

    /// <summary>Seals the job's bytes.</summary>
    byte[] Protect(byte[] plain);

    /// <summary>Opens sealed bytes; throws <see cref="JobLockedException"/> when it cannot.</summary>
    byte[] Unprotect(byte[] protectedData);
}
