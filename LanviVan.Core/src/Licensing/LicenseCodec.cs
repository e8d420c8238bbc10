using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LanviVan.Core.Licensing;

/// <summary>The one way a license string is written down.</summary>
public static partial class LicenseCodec
{
    public const string HeaderPrefix = "Brightfix Technician license";
    public const string PlusHeaderPrefix = "Brightfix Plus license";
    public const string BusinessHeaderPrefix = "Brightfix Business license";
    static readonly byte[] Domain = Encoding.ASCII.GetBytes("brightfix-license-v1\n");

    /// <summary>Upper bound on the text the app agrees to find a license in.</summary>
    public const int MaxTextLength = 16384;

    /// <summary>The exact bytes that get inside the signature.</summary>
    public static byte[] MessageToSign(ReadOnlySpan<byte> payload)
    {
        // The domain bytes come before the payload, so a signature made over this format cannot be
        // replayed as one over bare payload bytes.
        var message = new byte[Domain.Length + payload.Length];
        Domain.CopyTo(message, 0);
        payload.CopyTo(message.AsSpan(Domain.Length));
        return message;
    }

    /// <summary>The first line's opening words for <paramref name="edition"/>.</summary>
    public static string HeaderFor(Edition edition) => edition switch
    {
        Edition.Plus => PlusHeaderPrefix,
        Edition.Business => BusinessHeaderPrefix,
        _ => HeaderPrefix,
    };

    /// <summary>Wraps signed bytes into the file's two lines.</summary>
    public static string Encode(
        ReadOnlySpan<byte> payload,
        ReadOnlySpan<byte> signature,
        string licenseId,
        Edition edition = Edition.Technician) =>
        $"{HeaderFor(edition)} {licenseId}\r\n{ToBase64Url(payload)}.{ToBase64Url(signature)}\r\n";

    /// <summary>
    /// Pulls the base64url run out of whatever text it was given, and
    /// splits it into the two parts the signature sits between
    /// </summary>
    /// <remarks>
    /// Returns false when no run is exactly one such block: missing the dot,
    /// empty on either side of it, or holding a character outside the
    /// alphabet. Never throws.
    ///
    /// Each stretch of lines is tried on its own rather than the whole text
    /// joined, so chat in front of the block or a note underneath it does
    /// not get glued onto the license.
    /// </remarks>
    public static bool TryDecode(string text, out byte[] payload, out byte[] signature)
    {
        payload = [];
        signature = [];

        // Oversized text is refused before any line splitting or regex work.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxTextLength)
        {
            return false;
        }

        // The first run that is exactly one block wins. Later candidates are never looked at.
        var block = Runs(text).FirstOrDefault(run => BlockPattern().IsMatch(run));
        if (block is null)
        {
            return false;
        }

        // The pattern guarantees exactly one dot with text on both sides, so the cut always
        // exists.
        var cut = block.IndexOf('.');
        var decodedPayload = FromBase64Url(block[..cut]);
        var decodedSignature = FromBase64Url(block[(cut + 1)..]);

        // An empty payload is rejected. A signature of the wrong length is left for
        // LicenseCrypto.Verify to refuse.
        if (decodedPayload is null || decodedSignature is null || decodedPayload.Length == 0)
        {
            return false;
        }

        payload = decodedPayload;
        signature = decodedSignature;
        return true;
    }

    /// <summary>
    /// Stretches of the text that could run onto one another, in the order
    /// they appear
    /// </summary>
    /// <remarks>
    /// A stretch is a series of consecutive non-empty lines made only of the
    /// block's characters and dots, glued together. Any other line, such as a
    /// chat label or the mail client's quoting, ends it.
    /// </remarks>
    static IEnumerable<string> Runs(string text)
    {
        var run = new StringBuilder();

        // Splitting on '\n' and trimming also strips the '\r' of CRLF files, so a block wrapped
        // across lines joins back up.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();

            if (line.Length > 0 && BlockLinePattern().IsMatch(line))
            {
                run.Append(line);
                continue;
            }

            if (run.Length > 0)
            {
                yield return run.ToString();
            }

            // Any line that is not block characters ends the current run. Text on either side is
            // not glued on.
            run.Clear();
        }

        if (run.Length > 0)
        {
            yield return run.ToString();
        }
    }

    /// <summary>
    /// The dot is outside both character classes, so a match holds exactly one.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+$")]
    private static partial Regex BlockPattern();

    /// <summary>
    /// Dots are allowed per line because the separator may land on any wrapped line.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_.-]+$")]
    private static partial Regex BlockLinePattern();

    /// <summary>
    /// Padding is dropped and the URL-safe alphabet is used, so the block stays one unbroken word.
    /// </summary>
    public static string ToBase64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[]? FromBase64Url(string text)
    {
        var standard = text.Replace('-', '+').Replace('_', '/');
        // Unpadded base64 leaves a remainder of 0, 2 or 3. For example, 22 characters is remainder
        // 2 and takes "==". A remainder of 1 cannot come from whole bytes.
        var remainder = standard.Length % 4;

        switch (remainder)
        {
            case 2:
                standard += "==";
                break;
            case 3:
                standard += "=";
                break;
            case 1:
                return null;
        }

        try
        {
            return Convert.FromBase64String(standard);
        }
        catch (FormatException)
        {
            // A character outside the alphabet, or an interior pad, lands
            // here and is the same answer as a short count: not one of ours.
            return null;
        }
    }
}
