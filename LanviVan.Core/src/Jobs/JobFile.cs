using System.Text;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Decides what is allowed to happen before any of it is asked to, so a file that is not
/// a job is refused rather than interpreted.
/// </summary>
public static class JobFile
{
    /// <summary>
    /// The container format version. A reader seeing any other value refuses rather than guessing.
    /// </summary>
    private const byte FormatByte = 1;

    /// <summary>
    /// The file layout is magic, one format byte, one byte for the scheme length, the scheme in
    /// ASCII, then the sealed body.
    /// </summary>
    private static readonly byte[] Magic = "BFJOB"u8.ToArray();

    public static byte[] Pack(byte[] json, IJobProtector protector)
    {
        var scheme = System.Text.Encoding.ASCII.GetBytes(protector.Scheme);
        // A non-ASCII scheme name is sent as '?' by ASCII encoding, so the header holds that form
        // of the name.
        if (scheme.Length == 0 || scheme.Length > byte.MaxValue)
        {
            // A protector that cannot name itself cannot be checked on the way in, and a
            // name that does not fit the length prefix would write a file nothing reads back.
            throw new ArgumentException("The scheme name must be 1 to 255 ASCII characters.");
        }

        var sealed_ = protector.Protect(json);
        // The two added bytes are the format byte and the length byte. With a 13-byte scheme and a
        // 100-byte body, the file is 5 + 2 + 13 + 100 = 120 bytes.
        var file = new byte[Magic.Length + 2 + scheme.Length + sealed_.Length];

        var at = 0;
        Magic.CopyTo(file, at);
        at += Magic.Length;
        file[at++] = FormatByte;
        file[at++] = (byte)scheme.Length;
        scheme.CopyTo(file, at);
        at += scheme.Length;
        sealed_.CopyTo(file, at);

        return file;
    }

    /// <summary>
    /// The protection scheme an existing file is keyed to, or null when the file is not
    /// recognisably a job. Reads the header only, so it never needs the key.
    /// </summary>
    public static string? SchemeOf(byte[] file)
    {
        // Header checks run in the order the bytes are laid out, so a short or foreign file is
        // refused before any index is read.
        if (file.Length < Magic.Length + 2 || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            return null;
        }

        if (file[Magic.Length] != FormatByte)
        {
            return null;
        }

        var length = file[Magic.Length + 1];
        // A length that runs past the end of the file means a cut-off header, so the file is
        // reported as not a job.
        return length == 0 || file.Length < Magic.Length + 2 + length
            ? null
            : System.Text.Encoding.ASCII.GetString(file, Magic.Length + 2, length);
    }

    public static byte[] Unpack(byte[] file, IJobProtector protector)
    {
        var scheme = SchemeOf(file)
                     ?? throw new JobLockedException("This is not a Alberio job file, or it is damaged.");

        // The schemes are compared before decrypting, so a mismatch gives a clear message instead
        // of a failed decrypt.
        if (!string.Equals(scheme, protector.Scheme, StringComparison.Ordinal))
        {
            // The one case worth a specific message: the file is fine and so is the app,
            // they just do not agree on the key.
            throw new JobLockedException(
                scheme == MachineJobProtector.SchemeName
                    ? "This job was locked with a computer's own key, not the one in use now."
                    : "This job was locked with a password key, not the one in use now.");
        }

        // The body starts after magic, the two header bytes and the scheme. That offset uses the
        // decoded scheme's length, which matches the header byte for ASCII.
        return protector.Unprotect(file[(Magic.Length + 2 + scheme.Length)..].ToArray());
    }
}
