namespace LanviVan.Core.Licensing;

/// <summary>The public key that licences are checked against.</summary>
public static class LicenseKeys
{
    /// <summary>
    /// Null: this build carries no key, so it cannot check licences and
    /// <see cref="LicenseVerifier"/> reports that instead of accepting any.
    /// </summary>
    public static byte[]? Production => null;
}
