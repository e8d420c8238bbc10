using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LanviVan.Core.Licensing;

/// <summary>Signing and checking, nothing else.</summary>
public static class LicenseCrypto
{
    public const int KeySize = 32;
    public const int SignatureSize = 64;

    /// <summary>
    /// Signs <paramref name="message"/> with a 32-byte seed as the private key.
    /// </summary>
    public static byte[] Sign(ReadOnlySpan<byte> privateKey, byte[] message)
    {
        // Ed25519 private keys are 32-byte seeds. Any other length is a caller error and throws.
        if (privateKey.Length != KeySize)
        {
            throw new ArgumentException("A signing key is 32 bytes.", nameof(privateKey));
        }

        // The span is copied because the BouncyCastle constructor takes an array and offset.
        var key = new Ed25519PrivateKeyParameters(privateKey.ToArray(), 0);
        var signer = new Ed25519Signer();

        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);

        return signer.GenerateSignature();
    }

    /// <summary>
    /// Whether <paramref name="signature"/> is a valid signature of
    /// <paramref name="message"/> under <paramref name="publicKey"/>
    /// </summary>
    /// <remarks>
    /// False for any reason at all, including a key or signature of the
    /// wrong length.
    /// </remarks>
    public static bool Verify(
        ReadOnlySpan<byte> publicKey,
        byte[] message,
        ReadOnlySpan<byte> signature)
    {
        // Wrong lengths are refused up front, before BouncyCastle would throw on them.
        if (publicKey.Length != KeySize || signature.Length != SignatureSize)
        {
            return false;
        }

        try
        {
            var key = new Ed25519PublicKeyParameters(publicKey.ToArray(), 0);
            var verifier = new Ed25519Signer();

            verifier.Init(false, key);
            verifier.BlockUpdate(message, 0, message.Length);

            // Exceptions of the caught kinds become false, so callers only ever see a bool.
            return verifier.VerifySignature(signature.ToArray());
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>The public half of a 32-byte seed.</summary>
    public static byte[] PublicKeyFor(ReadOnlySpan<byte> privateKey)
    {
        if (privateKey.Length != KeySize)
        {
            throw new ArgumentException("A signing key is 32 bytes.", nameof(privateKey));
        }

        return new Ed25519PrivateKeyParameters(privateKey.ToArray(), 0)
            .GeneratePublicKey()
            .GetEncoded();
    }

    /// <summary>A fresh seed and its public half.</summary>
    public static (byte[] Seed, byte[] PublicKey) NewKeyPair()
    {
        // The seed comes from the system CSPRNG. The caller owns it and its storage.
        var seed = RandomNumberGenerator.GetBytes(KeySize);
        return (seed, PublicKeyFor(seed));
    }

    /// <summary>
    /// A short name for a public key
    /// </summary>
    /// <remarks>Sixteen hex characters: the first eight bytes of its SHA-256.</remarks>
    public static string KeyId(ReadOnlySpan<byte> publicKey) =>
        Convert.ToHexString(SHA256.HashData(publicKey)[..8]).ToLowerInvariant();
}
