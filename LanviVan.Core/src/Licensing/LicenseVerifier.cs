using System;
using System.IO;

namespace LanviVan.Core.Licensing;

public enum LicenseStatus
{
    /// <summary>A valid license for this edition.</summary>
    Valid,

    /// <summary>No license was given.</summary>
    Empty,

    /// <summary>It does not look like a license at all.</summary>
    Malformed,

    /// <summary>The version field says something this program does not know.</summary>
    UnsupportedVersion,

    /// <summary>It names an edition the program does not have.</summary>
    WrongEdition,

    /// <summary>It is the right shape but the signature does not check out.</summary>
    Tampered,

    /// <summary>It says it came from a different signing key.</summary>
    WrongKey,

    /// <summary>Signed, but already past its expiry date.</summary>
    Expired,

    /// <summary>
    /// The program cannot check the signature in this build.
    /// </summary>
    NoKeyInThisBuild
}

/// <summary>The answer to checking a license.</summary>
public sealed record LicenseCheck(LicenseStatus Status, LicenseInfo? License = null)
{
    /// <summary>
    /// Expired results carry a License too, so the status must also be Valid.
    /// </summary>
    public bool IsValid => Status == LicenseStatus.Valid && License != null;

    public static LicenseCheck None { get; } = new(LicenseStatus.Empty);
}

/// <summary>
/// Checks a license against a signing key. The program carries only the public
/// half, so it can check a license, never make one.
/// </summary>
public sealed class LicenseVerifier
{
    private readonly byte[]? _publicKey;
    private readonly string? _keyId;

    public LicenseVerifier(byte[]? publicKey)
    {
        // A null key is allowed and means this build cannot check licenses. Any other length is
        // rejected.
        if (publicKey != null && publicKey.Length != 32)
            throw new ArgumentException("A public key is 32 bytes.", nameof(publicKey));
        _publicKey = publicKey;
        _keyId = publicKey == null ? null : LicenseCrypto.KeyId(publicKey);
    }

    public static LicenseVerifier Production() => new(LicenseKeys.Production);

    /// <summary>A build that can check licenses at all.</summary>
    public bool HasKey => _publicKey != null;

    public string? KeyId => _keyId;

    /// <summary>
    /// Checks the given text: its shape, its signature, then the version, edition,
    /// contents and expiry date inside the license.
    /// </summary>
    public LicenseCheck Verify(string? text, DateOnly today)
    {
        // Null, empty or whitespace-only text is Empty, not Malformed.
        if (string.IsNullOrWhiteSpace(text)) return LicenseCheck.None;
        if (!LicenseCodec.TryDecode(text, out var message, out var signature))
            return new LicenseCheck(LicenseStatus.Malformed);

        // Shape is checked before the key, so text that is not a license is still reported as
        // Malformed in a build without a key.
        if (_publicKey == null) return new LicenseCheck(LicenseStatus.NoKeyInThisBuild);

        // The contents are parsed before the signature check so a failed signature can be told
        // apart as WrongKey. The result may be null.
        var license = LicenseInfo.FromJsonBytes(message);
        bool signed;
        try
        {
            // The signature covers MessageToSign(message), not the raw message bytes.
            signed = LicenseCrypto.Verify(_publicKey, LicenseCodec.MessageToSign(message), signature);
        }
        catch (Exception exception) when (exception is FileNotFoundException or FileLoadException
            or TypeLoadException)
        {
            // The signature library is missing or could not be loaded.
            return new LicenseCheck(LicenseStatus.NoKeyInThisBuild);
        }
        if (!signed)
        {
            // A license that names a different key is reported as such; any other
            // signature that does not check out counts as tampering.
            return license != null && !string.IsNullOrEmpty(license.KeyId)
                   && !string.Equals(license.KeyId, _keyId, StringComparison.OrdinalIgnoreCase)
                ? new LicenseCheck(LicenseStatus.WrongKey)
                : new LicenseCheck(LicenseStatus.Tampered);
        }

        // Contents are trusted only after the signature checks out. The checks then go in order:
        // parse, version, edition, well-formedness, expiry.
        if (license == null) return new LicenseCheck(LicenseStatus.Malformed);
        if (license.Version != 1) return new LicenseCheck(LicenseStatus.UnsupportedVersion);
        if (Editions.ParseLicenseEdition(license.Edition) == null) return new LicenseCheck(LicenseStatus.WrongEdition);
        if (!license.IsWellFormed) return new LicenseCheck(LicenseStatus.Malformed);
        // Expiry is inclusive, so a license is still valid on its Expires date. An expired check
        // keeps the license so its details can be shown.
        if (license.Expires is { } expires && today > expires) return new LicenseCheck(LicenseStatus.Expired, license);

        return new LicenseCheck(LicenseStatus.Valid, license);
    }
}
