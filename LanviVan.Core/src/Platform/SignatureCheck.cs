using System.Collections.Generic;

namespace LanviVan.Core.Platform;

/// <summary>
/// Outcome of verifying a file's digital signature via the platform API. The record
/// carries enough detail to render a useful diagnostic without re-querying.
/// </summary>
/// <param name="Status">Coarse verification result — see <see cref="SignatureStatus"/>.</param>
/// <param name="Subject">Where the signature came from: a certificate DN on Windows, or
/// a publisher / signing-leaf description on macOS. May be empty for Unsigned/IoError.</param>
/// <param name="Thumbprint">SHA-256 hex of the leaf signing certificate, when one was inspected.</param>
/// <param name="ResultCode">Platform-specific diagnostic code (e.g. WinVerifyTrust's
/// TRUST_E_NOSIGNATURE). 0 when the underlying API succeeded.</param>
/// <param name="Explanation">Short, human-readable reason — for diagnostic logging and
/// dialog text. Always populated.</param>
/// <param name="SignerEnhancedKeyUsages">EKU OIDs on the signer leaf certificate — Windows
/// only. Null on macOS.</param>
public sealed record SignatureCheck(
    SignatureStatus Status,
    string? Subject,
    string? Thumbprint,
    int ResultCode,
    string Explanation,
    IReadOnlyList<string>? SignerEnhancedKeyUsages = null)
{
    /// <summary>True when the signature is cryptographically valid and the chain trusts the issuer.</summary>
    public bool IsValid => Status == SignatureStatus.Valid;

    /// <summary>EKU OIDs in the signer leaf cert, or empty when not collected.</summary>
    public IReadOnlyList<string> EnhancedKeyUsages => SignerEnhancedKeyUsages ?? System.Array.Empty<string>();

    /// <summary>Formatted result code as 0x########, matching the Win32 HRESULT convention.</summary>
    public string ResultCodeHex => $"0x{ResultCode:X8}";
}
