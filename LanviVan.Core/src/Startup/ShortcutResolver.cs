using System.Runtime.InteropServices;
using System.Text;

namespace LanviVan.Core.Platform;

/// <summary>What kind of thing a shortcut opens.</summary>
public enum ShortcutTargetKind
{
    /// <summary>The shortcut could not be read, or names nothing this can place.</summary>
    Unknown,

    /// <summary>A file on disk.</summary>
    File,

    /// <summary>A Windows Installer advertised shortcut, which names a product and component rather than a file.</summary>
    MsiAdvertised,

    /// <summary>A Store (packaged) app, named by its app id.</summary>
    PackagedApp
}

/// <summary>Where a shortcut leads.</summary>
public sealed record ShortcutTarget(ShortcutTargetKind Kind, string? Path, string? AppUserModelId)
{
    /// <summary>
    /// The package name inside a packaged app's id, e.g. <c>Microsoft.WindowsTerminal</c> for
    /// <c>Microsoft.WindowsTerminal_8wekyb3d8bbwe!App</c>; null when there is no app id.
    /// </summary>
    public string? PackageName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(AppUserModelId)) return null;
            var family = AppUserModelId.Split('!')[0];
            var name = family.Split('_')[0].Trim();
            return name.Length == 0 ? null : name;
        }
    }
}

/// <summary>
/// Reads Windows shortcut (.lnk) files in their published binary layout (MS-SHLLINK): the
/// target path, the arguments, and the Installer or packaged-app identity a shortcut may carry
/// instead of a path. Reading the file itself needs no shell and starts nothing.
/// </summary>
public static class ShortcutResolver
{
    private const int HeaderSize = 0x4C;
    private const uint HasLinkTargetIdList = 0x1;
    private const uint HasLinkInfo = 0x2;
    private const uint HasName = 0x4;
    private const uint HasRelativePath = 0x8;
    private const uint HasWorkingDir = 0x10;
    private const uint HasArguments = 0x20;
    private const uint HasIconLocation = 0x40;
    private const uint IsUnicode = 0x80;
    private const uint EnvironmentBlock = 0xA0000001;
    private const uint DarwinBlock = 0xA0000006;
    private const uint PropertyStoreBlock = 0xA0000009;
    private const ushort VtLpwstr = 0x1F;

    /// <summary>System.AppUserModel.ID's format id; the app id is property 5.</summary>
    private static readonly Guid AppUserModelFormat = new("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");

    /// <summary>The file is a shell shortcut, by its extension.</summary>
    public static bool IsShortcut(string path)
        => !string.IsNullOrWhiteSpace(path) && path.Trim().Trim('"').EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);

    /// <summary>Where the shortcut leads. Never null: an unreadable shortcut gives <see cref="ShortcutTargetKind.Unknown"/>.</summary>
    public static ShortcutTarget Resolve(string path)
    {
        var link = Read(path);
        if (link is null) return new ShortcutTarget(ShortcutTargetKind.Unknown, null, null);

        if (link.Darwin)
        {
            // An advertised shortcut names a product, not a file; Windows Installer says where the
            // component is installed, or nothing when it is not installed here.
            return new ShortcutTarget(ShortcutTargetKind.MsiAdvertised, MsiTarget(path), link.AppUserModelId);
        }

        var target = link.TargetPath(path);
        if (target is not null) return new ShortcutTarget(ShortcutTargetKind.File, target, link.AppUserModelId);
        if (link.AppUserModelId is not null) return new ShortcutTarget(ShortcutTargetKind.PackagedApp, null, link.AppUserModelId);
        return new ShortcutTarget(ShortcutTargetKind.Unknown, null, null);
    }

    /// <summary>The arguments the shortcut passes, or null when it passes none or cannot be read.</summary>
    public static string? ReadArguments(string path)
    {
        var arguments = Read(path)?.Arguments?.Trim();
        return string.IsNullOrEmpty(arguments) ? null : arguments;
    }

    /// <summary>The parts of a shortcut this reads, from the file's bytes.</summary>
    internal sealed record LinkData(string? LocalPath, string? RelativePath,
        string? Arguments, string? EnvironmentTarget, bool Darwin, string? AppUserModelId)
    {
        /// <summary>
        /// The file path: the local path first, then the path written with variables, then the
        /// relative path taken from the shortcut's own folder.
        /// </summary>
        public string? TargetPath(string linkPath)
        {
            if (!string.IsNullOrWhiteSpace(LocalPath)) return LocalPath;
            if (!string.IsNullOrWhiteSpace(EnvironmentTarget)) return Environment.ExpandEnvironmentVariables(EnvironmentTarget);
            if (!string.IsNullOrWhiteSpace(RelativePath))
            {
                var slash = linkPath.LastIndexOfAny(['\\', '/']);
                if (slash < 0) return null;
                return linkPath[..(slash + 1)] + RelativePath.TrimStart('.', '\\');
            }
            return null;
        }
    }

    internal static LinkData? Read(string path)
    {
        if (!IsShortcut(path)) return null;
        try
        {
            var info = new FileInfo(path.Trim().Trim('"'));
            // Shortcuts are small; a huge file with the extension is not one worth reading.
            if (!info.Exists || info.Length > 1024 * 1024) return null;
            return Parse(File.ReadAllBytes(info.FullName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Parses the shortcut's bytes, or returns null when they are not a shortcut.</summary>
    internal static LinkData? Parse(byte[] data)
    {
        try
        {
            if (data.Length < HeaderSize || BitConverter.ToUInt32(data, 0) != HeaderSize) return null;
            var flags = BitConverter.ToUInt32(data, 20);
            var at = HeaderSize;

            if ((flags & HasLinkTargetIdList) != 0)
                at += 2 + BitConverter.ToUInt16(data, at);

            string? localPath = null;
            if ((flags & HasLinkInfo) != 0)
            {
                var infoSize = (int)BitConverter.ToUInt32(data, at);
                localPath = LinkInfoPath(data, at);
                at += infoSize;
            }

            var unicode = (flags & IsUnicode) != 0;
            string? Next(uint flag)
            {
                if ((flags & flag) == 0) return null;
                int count = BitConverter.ToUInt16(data, at);
                at += 2;
                var bytes = unicode ? count * 2 : count;
                var text = unicode ? Encoding.Unicode.GetString(data, at, bytes) : Encoding.Latin1.GetString(data, at, bytes);
                at += bytes;
                return text;
            }

            Next(HasName);
            var relative = Next(HasRelativePath);
            Next(HasWorkingDir);
            var arguments = Next(HasArguments);
            Next(HasIconLocation);

            string? environmentTarget = null;
            string? appId = null;
            var darwin = false;
            // Extra data blocks follow until a block smaller than its own header ends the list.
            while (at + 8 <= data.Length)
            {
                var size = (int)BitConverter.ToUInt32(data, at);
                if (size < 8 || at + size > data.Length) break;
                var signature = BitConverter.ToUInt32(data, at + 4);
                if (signature == EnvironmentBlock && size >= 0x314)
                    environmentTarget = NullTerminated(Encoding.Unicode.GetString(data, at + 8 + 260, 520));
                else if (signature == DarwinBlock)
                    darwin = true;
                else if (signature == PropertyStoreBlock)
                    appId ??= AppUserModelId(data, at + 8, at + size);
                at += size;
            }

            return new LinkData(localPath, relative, arguments, environmentTarget, darwin, appId);
        }
        catch (ArgumentException)
        {
            // A length that runs past the end of the file: the bytes are not a shortcut after all.
            return null;
        }
    }

    /// <summary>LinkInfo's local base path plus its suffix, or the network share plus its suffix.</summary>
    private static string? LinkInfoPath(byte[] data, int start)
    {
        var headerSize = BitConverter.ToUInt32(data, start + 4);
        var infoFlags = BitConverter.ToUInt32(data, start + 8);
        var localOffset = BitConverter.ToUInt32(data, start + 16);
        var networkOffset = BitConverter.ToUInt32(data, start + 20);
        var suffixOffset = BitConverter.ToUInt32(data, start + 24);
        var wide = headerSize >= 0x24;

        var suffix = wide
            ? WideAt(data, start + (int)BitConverter.ToUInt32(data, start + 32))
            : AnsiAt(data, start + (int)suffixOffset);

        if ((infoFlags & 1) != 0)
        {
            var basePath = wide
                ? WideAt(data, start + (int)BitConverter.ToUInt32(data, start + 28))
                : AnsiAt(data, start + (int)localOffset);
            return Join(basePath, suffix);
        }

        if ((infoFlags & 2) != 0)
        {
            var link = start + (int)networkOffset;
            var netNameOffset = BitConverter.ToUInt32(data, link + 8);
            var netName = netNameOffset > 0x14
                ? WideAt(data, link + (int)BitConverter.ToUInt32(data, link + 20))
                : AnsiAt(data, link + (int)netNameOffset);
            return Join(netName, suffix);
        }

        return null;
    }

    private static string? Join(string basePath, string suffix)
    {
        if (basePath.Length == 0) return null;
        if (suffix.Length == 0) return basePath;
        return basePath.EndsWith('\\') ? basePath + suffix : basePath + "\\" + suffix;
    }

    /// <summary>System.AppUserModel.ID from the serialized property store, when present.</summary>
    private static string? AppUserModelId(byte[] data, int at, int end)
    {
        // Each storage: size, "1SPS", format id, then values until a zero size.
        while (at + 24 <= end)
        {
            var storageSize = (int)BitConverter.ToUInt32(data, at);
            if (storageSize == 0 || at + storageSize > end) break;
            var format = new Guid(new ReadOnlySpan<byte>(data, at + 8, 16));
            var value = at + 24;
            var storageEnd = at + storageSize;
            // Storages keyed by name, not number, use a different layout and never hold the app id.
            if (format == AppUserModelFormat)
            {
                while (value + 9 <= storageEnd)
                {
                    var valueSize = (int)BitConverter.ToUInt32(data, value);
                    if (valueSize == 0 || value + valueSize > storageEnd) break;
                    var id = BitConverter.ToUInt32(data, value + 4);
                    var type = BitConverter.ToUInt16(data, value + 9);
                    if (id == 5 && type == VtLpwstr)
                    {
                        var chars = (int)BitConverter.ToUInt32(data, value + 13);
                        var text = NullTerminated(Encoding.Unicode.GetString(data, value + 17, Math.Max(0, chars * 2)));
                        return text.Length == 0 ? null : text;
                    }
                    value += valueSize;
                }
            }
            at = storageEnd;
        }
        return null;
    }

    private static string AnsiAt(byte[] data, int at)
    {
        var end = Array.IndexOf(data, (byte)0, at);
        return Encoding.Latin1.GetString(data, at, (end < 0 ? data.Length : end) - at);
    }

    private static string WideAt(byte[] data, int at)
    {
        var end = at;
        while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0)) end += 2;
        return Encoding.Unicode.GetString(data, at, end - at);
    }

    private static string NullTerminated(string text)
    {
        var zero = text.IndexOf('\0');
        return (zero < 0 ? text : text[..zero]).Trim();
    }

    // ---- Windows Installer: where an advertised shortcut's component is installed ---------------

    [DllImport("msi.dll", EntryPoint = "MsiGetShortcutTargetW", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetShortcutTarget(string shortcutPath, StringBuilder productCode,
        StringBuilder featureId, StringBuilder componentCode);

    [DllImport("msi.dll", EntryPoint = "MsiGetComponentPathW", CharSet = CharSet.Unicode)]
    private static extern int MsiGetComponentPath(string product, string component, StringBuilder? path, ref uint length);

    /// <summary>INSTALLSTATE_LOCAL: the component is installed on this PC.</summary>
    private const int InstallStateLocal = 3;

    /// <summary>The installed file an advertised shortcut starts, or null when it is not installed or cannot be asked.</summary>
    private static string? MsiTarget(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var product = new StringBuilder(39);
            var feature = new StringBuilder(39);
            var component = new StringBuilder(39);
            if (MsiGetShortcutTarget(path, product, feature, component) != 0) return null;
            uint length = 1024;
            var buffer = new StringBuilder((int)length);
            var state = MsiGetComponentPath(product.ToString(), component.ToString(), buffer, ref length);
            return state == InstallStateLocal && buffer.Length > 0 ? buffer.ToString() : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
