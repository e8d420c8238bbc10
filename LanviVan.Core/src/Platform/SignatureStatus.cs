using System.Collections.Generic;

namespace LanviVan.Core.Platform;

/// <summary>
/// Windows asked whether a file is signed, and who signed it. Not the same
/// thing as trusting it - <see cref="AuthenticodeVerifier.Verify"/> follows the
/// chain back and says whether Windows would take it at face value, and this
/// is what the file claims and what Windows makes of it.
/// </summary>
public enum SignatureStatus
{
    /// <summary>Windows could not tell - it could not be asked, or the answer said nothing here.</summary>
    CouldNotCheck,

    /// <summary>Signed, and the signature is intact and trusted.</summary>
    Valid,

    /// <summary>
    /// Carries a signature, and it does not check out - or expired without a
    /// timestamp to prove it was made in time, or was explicitly distrusted.
    /// Distinct from <see cref="CouldNotCheck"/> because "could not check" and "lost
    /// its certificate" call for different responses.
    /// </summary>
    Invalid,

    /// <summary>Not signed at all, so there is no signature to have a publisher.</summary>
    NotSigned,

    /// <summary>Windows did not answer in time, so nothing is known either way.</summary>
    TimedOut,
}
