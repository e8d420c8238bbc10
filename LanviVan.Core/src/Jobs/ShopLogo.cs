namespace LanviVan.Core.Jobs;

/// <summary>
/// The shop's logo, checked and read from disk.
///
/// <para>
/// The logo goes into the report as a Data URI, so the page is whole on
/// its own wherever it ends up.
/// </para>
/// </summary>
public static class ShopLogo
{
    /// <summary>The largest logo that is imported or embedded.</summary>
    public const long MaxBytes = 1024 * 1024;

    /// <summary>
    /// Shown to the person in messages; keep it matching MaxBytes above.
    /// </summary>
    public const string MaxBytesText = "1 MB";

    /// <summary>
    /// The eight-byte PNG file signature; the whole signature must match, not just the letters in
    /// it.
    /// </summary>
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>The files this program itself wrote into the shop folder.</summary>
    internal static readonly IReadOnlyList<string> OwnFileNames = ["logo.png", "logo.jpg"];

    /// <summary>
    /// Works out what an image really is from its first bytes, so a renamed
    /// file cannot pass for an image.
    /// </summary>
    public static LogoKind Detect(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= PngSignature.Length && bytes[..PngSignature.Length].SequenceEqual(PngSignature))
        {
            return LogoKind.Png;
        }

        // JPEG is FF D8 FF. Only the start of the stream is checked, which
        // is enough to tell an image from a renamed document or ZIP.
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return LogoKind.Jpeg;
        }

        return LogoKind.None;
    }

    /// <summary>
    /// Any kind other than Jpeg, None included, maps to the PNG name; callers only pass a detected
    /// kind.
    /// </summary>
    public static string FileNameFor(LogoKind kind) => kind == LogoKind.Jpeg ? OwnFileNames[1] : OwnFileNames[0];

    /// <summary>
    /// Whether a file name is one the shop profile is allowed to name. A
    /// name that could be anything in the folder is refused rather than
    /// embedded.
    /// </summary>
    public static bool IsOwnFileName(string name) => OwnFileNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The logo as a Data URI the report can embed, or
    /// <see langword="null"/> when there is no logo.
    ///
    /// <para>
    /// It reads the contents again rather than checking the extension, an
    /// oversized file is skipped rather than being turned into megabytes of
    /// page, and a file that vanished between import and report just means
    /// the report is made without it instead of failing.
    /// </para>
    /// </summary>
    public static string? DataUri(string? path)
    {
        if (path is null) return null;

        try
        {
            var file = new FileInfo(path);
            // A missing or oversized file yields no logo rather than an exception, so the report
            // is still made.
            if (!file.Exists || file.Length > MaxBytes)
            {
                return null;
            }

            var bytes = File.ReadAllBytes(path);
            var mime = Detect(bytes) switch
            {
                LogoKind.Png => "image/png",
                LogoKind.Jpeg => "image/jpeg",
                _ => null,
            };

            // Content that is neither PNG nor JPG is dropped here too, even if it sits under a
            // logo file name.
            return mime is null ? null : $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
