using System.Text;

namespace LanviVan.Core.BrowserHijack;

/// <summary>
/// The WinINET connection settings blob - one REG_BINARY value under a connection's Connections
/// key, shared by every WinINET caller on the machine.
/// </summary>
public static class ConnectionSettings
{
    /// <summary>Bits of the flags field, a DWORD at offset 8 of the blob.</summary>
    public const int Direct = 1, ProxyServer = 2, SetupScript = 4, DetectAutomatically = 8;

    /// <summary>
    /// A blob shorter than 12 bytes carries no flags field and is rejected.
    /// </summary>
    private const int FlagsOffset = 8;   // past the 4-byte version and the 4-byte change counter

    /// <summary>The flags field the blob carries, or <c>null</c> when the stored bytes are not a blob.</summary>
    public static int? Flags(byte[]? blob) => blob is { Length: >= FlagsOffset + 4 } ? BitConverter.ToInt32(blob, FlagsOffset) : null;

    /// <summary>
    /// A copy of the blob with proxy server and setup script switched off, direct switched on and the
    /// change counter advanced, or null when the stored value is not a recognizable blob.
    /// </summary>
    public static byte[]? WithoutProxy(byte[]? blob)
    {
        int? flags = Flags(blob);
        if (flags is null) return null;
        // The caller's array is never modified; changes go to the copy.
        byte[] copy = (byte[])blob!.Clone();
        // Auto-detect is left as it was; only the proxy and script bits are cleared and direct
        // set. Flags 0x7 become 0x1.
        BitConverter.GetBytes((flags.Value & ~(ProxyServer | SetupScript)) | Direct).CopyTo(copy, FlagsOffset);
        // The counter is bumped so WinINET sees the settings as changed; a counter at
        // Int32.MaxValue wraps to negative.
        BitConverter.GetBytes(BitConverter.ToInt32(copy, 4) + 1).CopyTo(copy, 4);   // change counter
        return copy;
    }
}
