using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace LanviVan.Core.Platform;

/// <summary>
/// Tells who signed an executable, from its Authenticode signature.
///
/// <para>
/// Cached by path + length + mtime - re-verifying the same binaries is most of the cost, and they do not change between queries.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class AuthenticodeInfo
{
    /// <summary>
    /// Keyed by full path, length and last-write ticks, so a rewritten file gets a new key; old
    /// keys are never removed.
    /// </summary>
    private static readonly Dictionary<string, SignatureInfo> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object CacheGate = new();

    /// <summary>
    /// Verifies a file's Authenticode signature, embedded first and then the OS catalog, without a revocation check.
    ///
    /// <para>
    /// A catalog signature counts: it is how practically every binary Windows ships is signed. A file carrying no signature
    /// at all in either place is reported as <see cref="SignatureStatus.NotSigned"/>.
    /// </para>
    /// </summary>
    public static SignatureInfo GetSignature(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return SignatureInfo.Unsigned;
        }

        string key;
        try
        {
            var info = new FileInfo(imagePath);
            if (!info.Exists)
            {
                return SignatureInfo.Unsigned;
            }

            // Example: a 1024-byte file becomes "C:\x.exe|1024|<ticks>"; comparison ignores case
            // like Windows paths.
            key = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A path that cannot be read is CouldNotCheck, not Unsigned, and is not cached, so a
            // later call tries again.
            return new SignatureInfo(SignatureSource.None, null, SignatureStatus.CouldNotCheck, ex.Message);
        }

        // The lock is released during Resolve so slow verification does not block other callers;
        // two threads may both verify the same file, and the last write wins.
        lock (CacheGate)
        {
            if (Cache.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        var result = Resolve(imagePath);

        lock (CacheGate)
        {
            // CouldNotCheck results are cached too, so a transient failure sticks until the file
            // changes.
            Cache[key] = result;
        }

        return result;
    }

    private static SignatureInfo Resolve(string path)
    {
        var embedded = AuthenticodeVerifier.Verify(path, checkRevocation: false);
        // Only an absent embedded signature falls through to the catalog; an invalid one is never
        // rescued by a catalog entry.
        switch (embedded.Status)
        {
            case SignatureStatus.Valid:
                return new SignatureInfo(SignatureSource.Embedded, embedded.Subject, SignatureStatus.Valid, embedded.Explanation);

            case SignatureStatus.Invalid:
                return new SignatureInfo(SignatureSource.Embedded, null, SignatureStatus.Invalid, embedded.Explanation);

            case SignatureStatus.CouldNotCheck:
                return new SignatureInfo(SignatureSource.None, null, SignatureStatus.CouldNotCheck, embedded.Explanation);
        }

        // No embedded signature at all. Fall back to the OS catalog database - how nearly every binary Windows ships is signed.
        var catalog = AuthenticodeVerifier.VerifyCatalog(path, checkRevocation: false);
        // Any other catalog status, including NotSigned, maps to the shared Unsigned instance.
        return catalog.Status switch
        {
            SignatureStatus.Valid => new SignatureInfo(SignatureSource.Catalog, catalog.Subject, SignatureStatus.Valid, catalog.Explanation),
            SignatureStatus.Invalid => new SignatureInfo(SignatureSource.Catalog, null, SignatureStatus.Invalid, catalog.Explanation),
            SignatureStatus.CouldNotCheck => new SignatureInfo(SignatureSource.None, null, SignatureStatus.CouldNotCheck, catalog.Explanation),
            _ => SignatureInfo.Unsigned,
        };
    }
}
