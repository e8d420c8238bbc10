using System.ComponentModel;
using System.Runtime.Versioning;
using System.Text;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Protects a job with Windows DPAPI in machine scope, so any account on this computer can
/// open it, while a copy of the file on another computer cannot be opened.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MachineJobProtector : IJobProtector
{
    /// <summary>
    /// Written into the file, so a reader keyed differently refuses it with
    /// <see cref="JobLockedException"/>.
    /// </summary>
    public const string SchemeName = "dpapi-machine";

    /// <summary>
    /// Distinguishes a job from any other DPAPI blob.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Alberio job record, format 1");

    /// <summary>
    /// This name is written into the file header and compared exactly by JobFile.Unpack.
    /// </summary>
    public string Scheme => SchemeName;

    /// <summary>
    /// True asks for machine scope. The fixed entropy has to be the same on both calls, or
    /// unprotecting fails.
    /// </summary>
    public byte[] Protect(byte[] plain) => Dpapi.Protect(plain, Entropy, true);

    public byte[] Unprotect(byte[] protectedData)
    {
        try
        {
            return Dpapi.Unprotect(protectedData, Entropy);
        }
        catch (Win32Exception ex)
        {
            // The DPAPI error becomes the one exception type callers catch for files that cannot
            // be opened, with the original kept as the inner exception.
            throw new JobLockedException(
                "This job could not be unlocked. It was saved on another computer, or the file is damaged.", ex);
        }
    }
}
