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
}

/// <summary>
/// What <see cref="AuthenticodeVerifier.Verify"/> decided about a file, and
/// what it signed in as - the raw WinVerifyTrust result too, because what an
/// expired certificate or a revoked one means is worth keeping rather than
/// collapsing to a boolean.
/// </summary>
/// <param name="EnhancedKeyUsage">
/// What the signing certificate records it may be used for. An empty list
/// means the question could not be answered, not that the certificate would
/// sign anything.
/// </param>
public sealed record SignatureCheck(SignatureStatus Status, string? Subject, string? Thumbprint,
    int NativeErrorCode, string Reason, IReadOnlyList<string>? EnhancedKeyUsage = null);
