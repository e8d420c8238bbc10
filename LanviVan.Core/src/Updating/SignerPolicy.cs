using System.Reflection;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Updating;

/// <summary>
/// Who is allowed to publish an update for this running copy, and how we knew.
/// </summary>
public sealed record SignerPolicy(IReadOnlyList<string> Accepted, string? Refusal, string Source)
{
    /// <summary>True when updates are verified by signer, never by hash alone.</summary>
    public bool RequiresSignature => Accepted.Count > 0;
}

/// <summary>
/// Decides the acceptance set for a running copy.
///
/// Precedence: identity baked into this release wins. Otherwise the running
/// copy's own signer (so a renamed fork accepts its own updates). An invalid
/// signature refuses outright, never a fallback. Otherwise the configured
/// value, or none at all.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class UpdateSigners
{
    public const string MetadataKey = "LanviVan.UpdateSigners";

    /// <summary>Prefix marking an acceptance entry as an EKU identity, not a certificate subject name.</summary>
    public const string EkuPrefix = "EKU:";

    /// <summary>
    /// Artifact Signing's EKU for certificates issued off its Public Trust
    /// code-signing chain. On its own it identifies the trust program,
    /// not the publisher.
    /// </summary>
    public const string ArtifactSigningPublicTrustEku = "1.3.6.1.4.1.311.97.1.0";

    /// <summary>
    /// The private enterprise arc Artifact Signing issues its EKUs under.
    /// </summary>
    public const string ArtifactSigningIdentityPrefix = "1.3.6.1.4.1.311.97.";

    /// <summary>
    /// The acceptance list compiled in, as a pure function of the attribute
    /// text so it can be pinned directly. <see cref="BuiltIn"/> runs through
    /// this against the real assembly.
    /// </summary>
    internal static IReadOnlyList<string> Parse(string? value)
    {
        // Null, empty or whitespace text yields an empty list, which leaves RequiresSignature
        // false.
        if (string.IsNullOrWhiteSpace(value)) return [];
        // Blank segments such as "a||b" or a trailing '|' are dropped, and entries are trimmed.
        return value.Split('|',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The acceptance list compiled into this release as assembly metadata,
    /// or empty when the build carries none.
    /// </summary>
    public static IReadOnlyList<string> BuiltIn { get; } = Parse(
        typeof(UpdateSigners).Assembly
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == MetadataKey)?.Value);

    public static SignerPolicy Decide(IReadOnlyList<string> builtIn,
                                      SignatureCheck? runningCopy,
                                      string? configured)
    {
        // A non-empty compiled-in list wins even over a valid running signature or a configured
        // subject.
        if (builtIn.Count > 0)
            return new SignerPolicy(builtIn, Refusal: null, "built into this release");

        // The one-element list holds the subject alone, so a renamed fork accepts updates signed
        // by its own publisher name.
        if (runningCopy is { IsValid: true, Subject: { } own })
            return new SignerPolicy(new[] { own }, Refusal: null, "this copy's own signature");

        // Reached only when the copy's own signature could not be confirmed. An invalid or
        // timed-out check refuses here, before the configured value is consulted, so a failed
        // self-check never falls back to whatever update.json names.
        if (runningCopy is { Status: SignatureStatus.Invalid or SignatureStatus.TimedOut })
        {
            return new SignerPolicy(
                Array.Empty<string>(),
                "Brightfix could not confirm its own signature (" +
                runningCopy.Explanation +
                "), so it will not install updates. Install the new version by hand.",
                "refused");
        }

        if (!string.IsNullOrWhiteSpace(configured))
            return new SignerPolicy(new[] { configured.Trim() }, Refusal: null,
                "expectedSignerSubject in update.json");

        return new SignerPolicy(Array.Empty<string>(), Refusal: null,
            "none, an unsigned development build with no publisher set");
    }

    /// <summary>
    /// Whether a verified Authenticode signature satisfies one acceptance
    /// entry. Plain entries compare by publisher name
    /// (<see cref="AuthenticodeVerifier.SamePublisher"/>); entries prefixed
    /// <see cref="EkuPrefix"/> require the signature to carry that
    /// Enhanced Key Usage OID, which must be a durable identity, together with
    /// <see cref="ArtifactSigningPublicTrustEku"/>.
    /// </summary>
    public static bool Matches(SignatureCheck check, IReadOnlyList<string> accepted)
    {
        // An unverified signature matches nothing, even with an empty list. An empty list returns
        // false for every signature.
        if (!check.IsValid) return false;

        foreach (var entry in accepted)
        {
            if (entry.StartsWith(EkuPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var oid = entry[EkuPrefix.Length..].Trim();
                // An EKU entry naming the trust program itself, or anything outside the Artifact
                // Signing arc, is skipped rather than matched. Otherwise any certificate off that
                // public chain would pass.
                if (!IsDurableIdentity(oid)) continue;

                // Both, not either: the listed identity OID and the
                // public-trust EKU Artifact Signing stamps on everything it
                // issues off that chain.
                if (check.EnhancedKeyUsages.Contains(oid, StringComparer.Ordinal)
                    && check.EnhancedKeyUsages.Contains(ArtifactSigningPublicTrustEku, StringComparer.Ordinal))
                    return true;

                // A failed EKU entry never falls through to the publisher-name comparison below.
                continue;
            }

            if (AuthenticodeVerifier.SamePublisher(check.Subject, entry))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Turn a verified signature into an acceptance entry, or <c>null</c> when
    /// it is not valid or names no subject.
    ///
    /// The entry is the signer's subject followed by each durable identity EKU
    /// the signature carries, each prefixed <see cref="EkuPrefix"/>.
    /// </summary>
    public static string? Suggest(SignatureCheck check)
    {
        if (!check.IsValid || check.Subject is null) return null;

        var parts = new List<string> { check.Subject };
        parts.AddRange(check.EnhancedKeyUsages
            .Where(IsDurableIdentity)
            .Select(oid => EkuPrefix + oid));

        // Joined with '|' so Parse reads it back, for example "CN=Pub|EKU:1.3.6.1.4.1.311.97.5".
        // The public-trust EKU itself is filtered out.
        return string.Join('|', parts);
    }

    internal static bool IsDurableIdentity(string oid) =>
        // Inside the Artifact Signing arc, longer than the arc itself, and not
        // the public-trust EKU, which names the trust program.
        oid.StartsWith(ArtifactSigningIdentityPrefix, StringComparison.Ordinal)
            && oid.Length > ArtifactSigningIdentityPrefix.Length
            && oid != ArtifactSigningPublicTrustEku;
}
