using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LanviVan.Core.Platform;

/// <summary>
/// Asks Windows whether a file is signed, and whether that signature is any good.
///
/// Every responsible publisher signs what it ships - Microsoft included, on
/// every system file - so for most of what gets injected into a build image
/// this answers "really from who it says it is?", which a hash cannot answer:
/// a hash proves the file is the one at the address, not that the address is
/// honest.
///
/// Windows-only by nature: the check is WinVerifyTrust, which is Authenticode
/// itself.
///
/// An expired or revoked certificate is not interchangeable with an unsigned
/// file: one means the publisher was real and something is wrong, the other is
/// much weaker, and a check/expected comparison ought to be able to say which
/// happened.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AuthenticodeVerifier
{
    /// <summary>
    /// These are kept as int so they compare directly with WinVerifyTrust's HRESULT return value
    /// and with Marshal.GetLastPInvokeError. unchecked lets values with the top bit set fit.
    /// </summary>
    internal const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
    internal const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    internal const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    internal const int TRUST_E_EXPLICIT_DISTRUST = unchecked((int)0x800B0111);
    internal const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);
    internal const int CERT_E_EXPIRED = unchecked((int)0x800B0101);
    internal const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
    internal const int CERT_E_CHAINING = unchecked((int)0x800B010A);
    internal const int CERT_E_REVOKED = unchecked((int)0x800B010C);
    internal const int CERT_E_UNTRUSTEDTESTROOT = unchecked((int)0x800B010D);
    internal const int CERT_E_REVOCATION_FAILURE = unchecked((int)0x800B010E);
    internal const int CERT_E_WRONG_USAGE = unchecked((int)0x800B0110);
    internal const int CRYPT_E_FILE_ERROR = unchecked((int)0x80092003);
    internal const int CRYPT_E_REVOKED = unchecked((int)0x80092010);
    internal const int CRYPT_E_NO_REVOCATION_CHECK = unchecked((int)0x80092012);
    internal const int CRYPT_E_REVOCATION_OFFLINE = unchecked((int)0x80092013);
    internal const int CRYPT_E_SECURITY_SETTINGS = unchecked((int)0x80092026);

    // The policy GUID for Authenticode, which is the one that matters here.
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    const uint WTD_UI_NONE = 2;
    const uint WTD_REVOKE_NONE = 0;
    const uint WTD_REVOKE_WHOLECHAIN = 1;
    const uint WTD_CHOICE_FILE = 1;
    const uint WTD_CHOICE_CATALOG = 2;
    const uint WTD_STATEACTION_VERIFY = 1;
    const uint WTD_STATEACTION_CLOSE = 2;
    const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
    const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;
    // MD2 and MD4 are the two signatures a computer should refuse outright:
    // long since broken, and the first sign of an attempt to forge one.
    const uint WTD_DISABLE_MD2_MD4 = 0x00002000;

    /// <summary>
    /// -1 as the window handle means there is no interactive user. Together with WTD_UI_NONE, this
    /// keeps WinVerifyTrust from ever showing a dialog.
    /// </summary>
    static readonly IntPtr NoInteractiveUser = -1;

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    /// <summary>
    /// Checks a file's signature. The file is opened here with share-read and its
    /// handle handed to WinVerifyTrust, so a scanner that has the same file open
    /// at the same time does not turn the check into CRYPT_E_FILE_ERROR.
    /// </summary>
    public static SignatureCheck Verify(string path, bool checkRevocation = true)
    {
        // An empty or blank path is reported as CouldNotCheck rather than throwing.
        if (string.IsNullOrWhiteSpace(path))
            return new(SignatureStatus.CouldNotCheck, default, default, 0, "No file was given.");

        FileStream stream;
        try
        {
            // Open it ourselves rather than letting WinVerifyTrust do it, and
            // with share-read, so a file that an antivirus or anything else
            // has open can still be checked on a handle that is allowed to
            // share it.
            stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Keep the exception's HResult as the native code, so callers get a code even when
            // WinVerifyTrust was never called.
            return new(SignatureStatus.CouldNotCheck, default, default, exception.HResult,
                "The file could not be opened: " + exception.Message);
        }

        // The stream is disposed only after verification returns, so the handle given to
        // WinVerifyTrust stays open for the whole check.
        using (stream)
        {
            return VerifyOpenFile(path, stream.SafeFileHandle, checkRevocation);
        }
    }

    /// <summary>
    /// Checks whether a file is listed in a signed Windows catalog, which the
    /// file's own signature does not settle. Drivers in particular are often not
    /// signed themselves but covered by a catalog that is; looking the file's hash
    /// up in the catalogs Windows knows is the way to say the same thing here.
    /// </summary>
    public static SignatureCheck VerifyCatalog(string path, bool checkRevocation = false)
    {
        // Revocation checking is off by default here, unlike Verify, where it defaults to on.
        if (string.IsNullOrWhiteSpace(path))
            return new(SignatureStatus.CouldNotCheck, default, default, 0, "No file was given.");

        FileStream stream;
        try
        {
            stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return new(SignatureStatus.CouldNotCheck, default, default, exception.HResult,
                "The file could not be opened: " + exception.Message);
        }

        using (stream)
        {
            return VerifyAgainstCatalog(path, stream.SafeFileHandle, checkRevocation);
        }
    }

    static SignatureCheck VerifyAgainstCatalog(string path, Microsoft.Win32.SafeHandles.SafeFileHandle handle, bool checkRevocation)
    {
        var admin = IntPtr.Zero;
        var catalog = IntPtr.Zero;
        var hash = IntPtr.Zero;
        var pathPtr = IntPtr.Zero;
        var catalogPathPtr = IntPtr.Zero;
        var tagPtr = IntPtr.Zero;
        var info = IntPtr.Zero;
        var data = IntPtr.Zero;

        bool addedRef = false;
        bool verified = false;

        try
        {
            // Hold a reference on the handle while native code uses the raw value.
            // DangerousRelease in the finally block runs only if this succeeded.
            handle.DangerousAddRef(ref addedRef);
            var native = handle.DangerousGetHandle();

            if (!CryptCATAdminAcquireContext2(out admin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0))
                return new(SignatureStatus.CouldNotCheck, default, default, Marshal.GetLastPInvokeError(), "Windows' catalog service could not be opened.");

            // The first call only asks for the hash's length, which stays 0 on
            // a file Windows does not catalog.
            uint hashLength = 0;
            // This first call has no buffer and only reports the hash length. Its return value is
            // ignored because the length alone decides what happens next.
            CryptCATAdminCalcHashFromFileHandle2(admin, native, ref hashLength, IntPtr.Zero, 0);
            if (hashLength == 0)
                return new(SignatureStatus.NotSigned, default, default, 0, "The file is not a kind that Windows catalogs cover.");

            // The buffer is sized from the reported length, so a hash algorithm with a different
            // digest size needs no code change.
            hash = Marshal.AllocHGlobal((int)hashLength);
            if (!CryptCATAdminCalcHashFromFileHandle2(admin, native, ref hashLength, hash, 0))
                return new(SignatureStatus.CouldNotCheck, default, default, Marshal.GetLastPInvokeError(), "Windows could not work out the file's hash.");

            IntPtr previous = IntPtr.Zero;
            // A zero cursor starts the enumeration from the first catalog. Only the first matching
            // catalog is checked; the rest are never enumerated.
            catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, hashLength, 0, ref previous);
            if (catalog == IntPtr.Zero)
                return new(SignatureStatus.NotSigned, default, default, 0, "The file is not signed, and no Windows catalog lists it.");

            // The catalog's member tag is the hash rendered as uppercase hex,
            // and the struct wants a pointer to it rather than the bytes
            // themselves.
            var catalogInfo = new CatalogInfo { cbStruct = (uint)Marshal.SizeOf<CatalogInfo>() };
            // CatalogInfo holds the catalog path in a fixed 260-character buffer. An empty path is
            // treated as failure, because WinVerifyTrust would then have no catalog to open.
            if (!CryptCATCatalogInfoFromContext(catalog, ref catalogInfo, 0) || string.IsNullOrWhiteSpace(catalogInfo.wszCatalogFile))
                return new(SignatureStatus.CouldNotCheck, default, default, Marshal.GetLastPInvokeError(), "Windows found a catalog for the file but did not say where it is.");

            var raw = new byte[hashLength];
            Marshal.Copy(hash, raw, 0, (int)hashLength);

            pathPtr = Marshal.StringToHGlobalUni(path);
            catalogPathPtr = Marshal.StringToHGlobalUni(catalogInfo.wszCatalogFile);
            // Convert.ToHexString always produces uppercase hex, which is the form the member tag
            // is matched against. For example, bytes 0xAB 0x01 become "AB01".
            tagPtr = Marshal.StringToHGlobalUni(Convert.ToHexString(raw));

            var catalogData = new WintrustCatalogInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustCatalogInfo>(),
                pcwszCatalogFilePath = catalogPathPtr,
                pcwszMemberTag = tagPtr,
                pcwszMemberFilePath = pathPtr,
                hMemberFile = native,
                pbCalculatedFileHash = hash,
                cbCalculatedFileHash = hashLength,
                hCatAdmin = admin,
            };

            info = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustCatalogInfo>());
            Marshal.StructureToPtr(catalogData, info, false);

            // These are the same UI, revocation and MD2/MD4 settings as the embedded-signature
            // check. Only the union choice and pFile point at catalog data instead of file data.
            var trust = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = checkRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_CATALOG,
                pFile = info,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_DISABLE_MD2_MD4 | (checkRevocation
                    ? WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                    : WTD_REVOCATION_CHECK_NONE),
            };

            data = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustData>());
            Marshal.StructureToPtr(trust, data, false);

            var action = GenericVerifyV2;
            int result = WinVerifyTrust(NoInteractiveUser, ref action, data);
            // Read the last error straight after the call, before any other P/Invoke can overwrite
            // it. Classify needs it to tell a file with no signature from one whose signature
            // could not be read.
            int lastError = Marshal.GetLastPInvokeError();
            // This is set only once the VERIFY call has returned. The finally block sends CLOSE
            // only when it is true, so an early return before the call never closes a state that
            // was never opened.
            verified = true;

            if (result != 0)
                return Classify(result, lastError);

            // Read the signer now, while the VERIFY state is still open. The CLOSE in the finally
            // block frees it.
            var (subject, thumbprint, purposes) = ReadSigner(Marshal.PtrToStructure<WintrustData>(data).hWVTStateData);
            if (subject is null)
                return new(SignatureStatus.CouldNotCheck, default, default, result, "Windows accepted the catalog but did not say who signed it.");

            return new(SignatureStatus.Valid, subject, thumbprint, 0,
                "Listed in a Windows catalog whose signature is valid and trusted.", purposes);
        }
        finally
        {
            // This is the same CLOSE sequence as in VerifyOpenFile. The state is freed only after
            // a VERIFY call actually ran.
            if (verified && data != IntPtr.Zero)
            {
                var closing = Marshal.PtrToStructure<WintrustData>(data);
                closing.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(closing, data, false);
                var action = GenericVerifyV2;
                WinVerifyTrust(NoInteractiveUser, ref action, data);
            }
            if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
            if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
            if (tagPtr != IntPtr.Zero) Marshal.FreeHGlobal(tagPtr);
            if (catalogPathPtr != IntPtr.Zero) Marshal.FreeHGlobal(catalogPathPtr);
            if (pathPtr != IntPtr.Zero) Marshal.FreeHGlobal(pathPtr);
            if (hash != IntPtr.Zero) Marshal.FreeHGlobal(hash);
            // The catalog context belongs to the admin context. Release the catalog first, and
            // only when the admin context was acquired, because the release call needs both.
            if (admin != IntPtr.Zero)
            {
                if (catalog != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
                CryptCATAdminReleaseContext(admin, 0);
            }
            // This must be the last step, after every native call that used the raw handle has
            // finished.
            if (addedRef) handle.DangerousRelease();
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner,
        [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);
    static (string? subject, string? thumbprint, IReadOnlyList<string> purposes) ReadSigner(IntPtr stateData)
    {
        // This is the "no answer" result: a null subject and thumbprint and an empty purpose list,
        // never a null one. Callers treat a null subject as CouldNotCheck.
        var none = ((string?)null, (string?)null, (IReadOnlyList<string>)[]);
        if (stateData == IntPtr.Zero) return none;
        var provData = WTHelperProvDataFromStateData(stateData);
        if (provData == IntPtr.Zero) return none;

        // Signer index 0, not a countersigner. This is the primary signature, not a timestamp
        // countersignature.
        var signerPtr = WTHelperGetProvSignerFromChain(provData, 0, false, 0);
        if (signerPtr == IntPtr.Zero) return none;

        var signer = Marshal.PtrToStructure<ProviderSignerHead>(signerPtr);
        if (signer.csCertChain == 0 || signer.pasCertChain == IntPtr.Zero) return none;

        // The first entry in the provider's certificate chain is the leaf, the certificate the
        // signature was made with.
        var cert = Marshal.PtrToStructure<ProviderCertHead>(signer.pasCertChain);
        if (cert.pCert == IntPtr.Zero) return none;

        // What a certificate says it is allowed to be used for, which is not what
        // it was used for and not what a chain decides either.
        using var certificate = new X509Certificate2(cert.pCert);
        // Collect every EKU OID across all EKU extensions and drop null or empty values. A
        // certificate with no EKU extension gives an empty list.
        string[] purposes = [.. certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>()).Select(o => o.Value).Where(v => !string.IsNullOrEmpty(v)).Select(v => v!)];
        return (certificate.Subject, certificate.Thumbprint, purposes);
    }

    /// <summary>
    /// Who signed a file, after allowing for how one name can be written two ways
    /// that still say the same name.
    ///
    /// A certificate does not spell its own name the same way everywhere, and
    /// comparing the two spellings byte for byte reads as two different
    /// publishers, which is why this compares what the name means rather than
    /// what it is written as.
    /// </summary>
    public static bool SamePublisher(string? a, string? b)
    {
        var x = Normalize(a);
        var y = Normalize(b);
        // Two names match only if both parse. A null, blank or unparseable name never equals
        // anything, not even another null.
        return x is not null && y is not null && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    internal static string? Normalize(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return null;
        try
        {
            // Parsing into X500DistinguishedName and decoding it again gives one canonical
            // spelling. So "CN=A, O=B" and "CN=A,O=B" decode to the same text and compare equal.
            var name = new X500DistinguishedName(subject.Trim())
                .Decode(X500DistinguishedNameFlags.None);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // A name that cannot be parsed counts as no name, so it never matches anything.
            return null;
        }
    }

    static SignatureCheck VerifyOpenFile(string path, Microsoft.Win32.SafeHandles.SafeFileHandle handle, bool checkRevocation)
    {
        var pathPtr = IntPtr.Zero;
        var fileInfo = IntPtr.Zero;
        var data = IntPtr.Zero;
        bool addedRef = false;
        bool verified = false;

        try
        {
            // Hold our own reference for the duration of the call, so the
            // handle cannot be released out from under the native side even
            // if the caller disposes theirs.
            handle.DangerousAddRef(ref addedRef);

            pathPtr = Marshal.StringToHGlobalUni(path);
            var fileData = new WintrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                pcwszFilePath = pathPtr,
                hFile = handle.DangerousGetHandle(),
                pgKnownSubject = IntPtr.Zero,
            };

            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
            Marshal.StructureToPtr(fileData, fileInfo, false);

            var trust = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = checkRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                // Exclude the root from the revocation walk: the default
                // WTD_REVOCATION_CHECK_CHAIN checks every certificate in the
                // chain including the root, which costs time whenever the
                // network is slow or the point is blocked.
                // MD2/MD4 are disabled outright rather than merely warned
                // about: both are long broken.
                dwProvFlags = WTD_DISABLE_MD2_MD4 | (checkRevocation
                    ? WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                    : WTD_REVOCATION_CHECK_NONE),
            };

            data = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustData>());
            Marshal.StructureToPtr(trust, data, false);

            var action = GenericVerifyV2;
            int result = WinVerifyTrust(NoInteractiveUser, ref action, data);
            int lastError = Marshal.GetLastPInvokeError();
            verified = true;

            if (result == 0)
            {
                // Read the signer before the finally block sends CLOSE. After CLOSE, the state
                // data and the certificate pointers hanging off it are no longer there to read.
                var (subject, thumbprint, purposes) = ReadSigner(Marshal.PtrToStructure<WintrustData>(data).hWVTStateData);
                if (subject is null)
                    return new(SignatureStatus.CouldNotCheck, default, default, result,
                        "Windows accepted the signature but did not say who signed the file.");
                return new(SignatureStatus.Valid, subject, thumbprint, 0,
                    "Signed, unchanged since it was signed, and issued by a certificate authority Windows trusts.", purposes);
            }
            // Every non-zero result is turned into a status and reason. Only a zero result with a
            // readable signer is ever reported as Valid.
            return Classify(result, lastError);
        }
        finally
        {
            // StateAction close is not optional - the provider keeps state
            // hanging off this structure until it is told the verification is
            // done with, and leaks it otherwise.
            if (verified && data != IntPtr.Zero)
            {
                // Reread the struct rather than reusing the local copy: WinVerifyTrust wrote
                // hWVTStateData into the unmanaged block, and CLOSE needs that handle to find the
                // state it has to free.
                var closing = Marshal.PtrToStructure<WintrustData>(data);
                closing.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(closing, data, false);
                var action = GenericVerifyV2;
                WinVerifyTrust(NoInteractiveUser, ref action, data);
            }
            if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
            if (fileInfo != IntPtr.Zero) Marshal.FreeHGlobal(fileInfo);
            if (pathPtr != IntPtr.Zero) Marshal.FreeHGlobal(pathPtr);
            if (addedRef) handle.DangerousRelease();
        }
    }

    static SignatureCheck Classify(int result, int lastError)
    {
        // Order matters here. The first arm catches TRUST_E_NOSIGNATURE when the last error
        // confirms there is simply no signature. The bare TRUST_E_NOSIGNATURE arm below catches
        // every other case, where a signature exists but could not be read. Anything not listed
        // falls through to Invalid, never to Valid.
        var (status, why) = result switch
        {
            TRUST_E_NOSIGNATURE when lastError is TRUST_E_PROVIDER_UNKNOWN or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_NOSIGNATURE
                => (SignatureStatus.NotSigned, "The file is not signed."),
            TRUST_E_NOSIGNATURE => (SignatureStatus.Invalid, "The file has a signature, but Windows could not read it."),
            TRUST_E_PROVIDER_UNKNOWN or TRUST_E_SUBJECT_FORM_UNKNOWN
                => (SignatureStatus.NotSigned, "The file is not a kind that carries a signature."),
            TRUST_E_BAD_DIGEST => (SignatureStatus.Invalid, "The file was changed after it was signed."),
            CERT_E_REVOKED or CRYPT_E_REVOKED => (SignatureStatus.Invalid, "The certificate authority has revoked the signing certificate."),
            TRUST_E_EXPLICIT_DISTRUST => (SignatureStatus.Invalid, "Windows has been told not to trust this signer."),
            CERT_E_EXPIRED => (SignatureStatus.Invalid, "The signing certificate has expired and the signature has no timestamp to show it was made in time."),
            CERT_E_UNTRUSTEDROOT or CERT_E_CHAINING or CERT_E_UNTRUSTEDTESTROOT
                => (SignatureStatus.Invalid, "The signature does not lead back to a certificate authority Windows trusts."),
            CERT_E_WRONG_USAGE => (SignatureStatus.Invalid, "The certificate was not issued for signing programs."),
            CRYPT_E_SECURITY_SETTINGS => (SignatureStatus.Invalid, "This computer's security settings do not allow this signature."),
            CERT_E_REVOCATION_FAILURE or CRYPT_E_NO_REVOCATION_CHECK or CRYPT_E_REVOCATION_OFFLINE
                => (SignatureStatus.CouldNotCheck, "Windows could not reach the certificate authority to check whether the certificate was revoked."),
            CRYPT_E_FILE_ERROR => (SignatureStatus.CouldNotCheck, "Windows could not read the file to check it."),
            _ => (SignatureStatus.Invalid, "Windows did not accept the signature."),
        };
        // A failed check carries no subject or thumbprint. The raw result is kept so callers can
        // still tell, for example, an expired certificate from a revoked one.
        return new(status, default, default, result, why);
    }

    /// <summary>
    /// The field order and types of these structs must match the native layouts exactly. cbStruct
    /// is set from Marshal.SizeOf so the native side can tell which version of the struct it was
    /// given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WintrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Every field up to pSignatureSettings must stay in this order. hWVTStateData is written back
    /// by the native side, and the code reads it after VERIFY.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WintrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WintrustCatalogInfo
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public IntPtr pcwszCatalogFilePath;
        public IntPtr pcwszMemberTag;
        public IntPtr pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CatalogInfo
    {
        public uint cbStruct;

        /// <summary>
        /// This is a fixed 260-character inline buffer, matching the native struct's size. The
        /// string is marshalled in place, not by pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    // Just far enough into a WTD_STATEACTION_VERIFY state to reach the
    // certificate chain's leaf certificate, which is the one a signing key was
    // made out of - so the certificate's own purposes say what its holder was
    // permitted to sign with.
    [StructLayout(LayoutKind.Sequential)]
    struct ProviderSignerHead
    {
        public uint cbStruct;
        /// <summary>
        /// The verify-as-of time is split into two uints so that csCertChain and pasCertChain keep
        /// their native offsets. Removing or merging these fields would misread the chain.
        /// </summary>
        public uint sftVerifyAsOfLow;
        public uint sftVerifyAsOfHigh;
        public uint csCertChain;
        public IntPtr pasCertChain;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ProviderCertHead
    {
        /// <summary>
        /// cbStruct must stay ahead of pCert so that pCert is read from its native offset.
        /// </summary>
        public uint cbStruct;
        public IntPtr pCert;
    }

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem,
        [MarshalAs(UnmanagedType.LPWStr)] string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, IntPtr hFile, ref uint pcbHash, IntPtr pbHash, uint dwFlags);

    // Walks every catalog whose hash matches, one per call: 0 to enumerate from
    // the start, then each returned catalog becomes the cursor for the next.
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, IntPtr pbHash, uint cbHash, uint dwFlags, ref IntPtr phPrevCatInfo);

    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CatalogInfo psCatInfo, uint dwFlags);
}
