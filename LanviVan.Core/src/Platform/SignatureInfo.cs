using System;

namespace LanviVan.Core.Platform;

/// <summary>
/// Who signed a file.
///
/// <para>
/// <see cref="FriendlyName"/> reads <c>CN=</c> out of <see cref="Subject"/>.
/// </para>
///
/// <para>
/// <b>Verdict and provider are separate fields, and <see cref="IsSigned"/> means only "Valid".</b> <see cref="Status"/> is
/// whether the file is trusted; <see cref="Source"/> is where the signature lives.
/// </para>
/// </summary>
public sealed record SignatureInfo(
    SignatureSource Source,
    string? Subject,
    SignatureStatus Status = SignatureStatus.NotSigned,
    string? Explanation = null)
{
    /// <summary>The unsigned verdict.</summary>
    public static readonly SignatureInfo Unsigned = new(SignatureSource.None, null);

    /// <summary><c>true</c> only for a signature that verified.</summary>
    public bool IsSigned => Status == SignatureStatus.Valid && Subject != null;

    /// <summary><c>true</c> when the signer is Microsoft.</summary>
    public bool IsMicrosoft => IsSigned && Subject!.Contains("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase);

    /// <summary>The signer's common name - or, when nothing valid is signed, a word describing why.</summary>
    public string FriendlyName => IsSigned
        ? (CommonName(Subject!) ?? Subject!)
        : Status switch
        {
            SignatureStatus.Invalid => "a signature that does not check out",
            SignatureStatus.CouldNotCheck => "unknown (could not check)",
            _ => "Unsigned",
        };

    /// <summary>The certificate's <c>CN</c>, or <c>null</c> if the subject does not carry one. Quoted values keep their commas (RFC 4514).</summary>
    internal static string? CommonName(string subject)
    {
        // Quote toggling means a comma inside a quoted value does not end the RDN.
        var inQuotes = false;
        var start = 0;

        // Runs to Length inclusive so the last RDN, which has no trailing comma, is still
        // processed.
        for (var i = 0; i <= subject.Length; i++)
        {
            if (i < subject.Length && subject[i] == '"')
            {
                inQuotes = !inQuotes;
            }

            if (i < subject.Length && (subject[i] != ',' || inQuotes))
            {
                continue;
            }

            // Example: CN="Doe, J", O=X yields part CN="Doe, J" and the name Doe, J.
            var part = subject[start..i].Trim();
            start = i + 1;

            if (part.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                // Quotes are stripped only at the ends; escaped quotes inside are left as written.
                var name = part[3..].Trim().Trim('"').Trim();
                // An empty CN yields null, so FriendlyName falls back to the whole subject.
                return name.Length == 0 ? null : name;
            }
        }

        return null;
    }
}
