using System.Buffers.Binary;
using System.Runtime.Versioning;
using LanviVan.Core.DeepStartup;

namespace LanviVan.Core.Platform;

/// <summary>
/// The StartupApproved values Windows keeps beside the Run keys and Startup folders, the same
/// switches Task Manager's Startup tab flips, and the small helpers that read an entry's program.
/// A value is twelve bytes: a first byte that is even when the entry is on and odd when it is
/// off, three zero bytes, and when it was switched off as a FILETIME.
/// </summary>
public static class StartupApproval
{
    private const byte EnabledByte = 0x02;
    private const byte DisabledByte = 0x03;
    private const int BlobLength = 12;

    /// <summary>
    /// Whether the entry starts. No value at all means Windows never recorded a switch, so the
    /// entry starts.
    /// </summary>
    public static bool IsEnabled(byte[]? approved)
        => approved is null || approved.Length == 0 || (approved[0] & 1) == 0;

    /// <summary>The value that switches an entry off, stamped with when.</summary>
    public static byte[] BuildDisabledBlob(DateTime utc)
    {
        var blob = new byte[BlobLength];
        blob[0] = DisabledByte;
        BinaryPrimitives.WriteInt64LittleEndian(blob.AsSpan(4), utc.ToUniversalTime().ToFileTimeUtc());
        return blob;
    }

    /// <summary>The value that switches an entry back on; it carries no time.</summary>
    public static byte[] BuildEnabledBlob()
    {
        var blob = new byte[BlobLength];
        blob[0] = EnabledByte;
        return blob;
    }

    /// <summary>Who signed the program, or the unsigned answer when there is no program to check.</summary>
    [SupportedOSPlatform("windows")]
    public static SignatureInfo GetSignature(string? imagePath)
        => string.IsNullOrWhiteSpace(imagePath) ? SignatureInfo.Unsigned : AuthenticodeInfo.GetSignature(imagePath);

    /// <summary>
    /// The program a Run command starts. A command that points at a shortcut is followed to what
    /// the shortcut opens, and the shortcut is returned beside it.
    /// </summary>
    /// <param name="command">The Run value as written.</param>
    /// <param name="workingDirectory">A folder to look in first for a bare program name, or null.</param>
    [SupportedOSPlatform("windows")]
    public static (string? ImagePath, string? ShortcutPath, ShortcutTarget? Shortcut) ResolveCommand(
        string command, string? workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(command)) return (null, null, null);
        var paths = AutorunPaths.ForThisComputer();
        var search = string.IsNullOrWhiteSpace(workingDirectory)
            ? paths.SearchDirectories
            : new[] { workingDirectory }.Concat(paths.SearchDirectories).ToList();
        var resolved = AutorunCommand.Resolve(command, AutorunSources.FileExists, search, paths.WindowsDirectory);
        if (string.IsNullOrWhiteSpace(resolved.Path)) return (null, null, null);
        if (ShortcutResolver.IsShortcut(resolved.Path))
        {
            var target = ShortcutResolver.Resolve(resolved.Path);
            return (target.Path, resolved.Path, target);
        }
        return (resolved.Path, null, null);
    }
}
