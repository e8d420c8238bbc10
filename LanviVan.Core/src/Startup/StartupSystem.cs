using System.Collections.Concurrent;
using System.Runtime.Versioning;
using LanviVan.Core.DeepStartup;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Startup;

/// <summary>
/// What the startup judging may ask about this machine: where Windows lives, which files exist,
/// which folders security products own or any account can change, and who signed a file. Each
/// part can be replaced, so a test can describe a machine without being on one.
/// </summary>
public sealed class StartupSystem
{
    private readonly ConcurrentDictionary<string, SignatureInfo> _signatures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The Windows folder, e.g. <c>C:\Windows</c>.</summary>
    public required string WindowsDirectory { get; init; }

    /// <summary>Where a bare program name is looked for, in order.</summary>
    public IReadOnlyList<string> SearchDirectories { get; init; } = [];

    /// <summary>Whether a file exists, by path.</summary>
    public Func<string, bool> FileExists { get; init; } = File.Exists;

    /// <summary>The folders registered antivirus and firewall products live in.</summary>
    public IReadOnlyList<string> SecurityProductFolders { get; init; } = [];

    /// <summary>The folders any account or program can write to.</summary>
    public WritableFolders Writable { get; init; } = WritableFolders.Empty;

    /// <summary>How a file's signature is read; the answers are kept, one per path.</summary>
    public Func<string, SignatureInfo> ReadSignature { get; init; } = _ => SignatureInfo.Unsigned;

    /// <summary>
    /// The real machine: its Windows folder and search path, the signed-in person's writable
    /// folders, Security Center's product folders and Authenticode signatures. May throw when
    /// Windows cannot be asked; the caller then skips tasks and services.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static StartupSystem ForThisComputer(ActionLogger logger, string moduleId)
    {
        ArgumentNullException.ThrowIfNull(logger);
        var paths = AutorunPaths.ForThisComputer();
        var user = UserContext.Resolve(logger);
        return new StartupSystem
        {
            WindowsDirectory = paths.WindowsDirectory,
            SearchDirectories = paths.SearchDirectories,
            FileExists = AutorunSources.FileExists,
            SecurityProductFolders = SecurityCenter.ProductFolders(logger, moduleId),
            Writable = AutorunSources.WritableFoldersFor(user),
            ReadSignature = AuthenticodeInfo.GetSignature
        };
    }

    /// <summary>
    /// The program file a command line runs, or null when the line names nothing that can be
    /// placed. A program that is missing is still returned by its full path, so a caller can say
    /// it is missing; a bare name found in no search folder cannot be placed and gives null.
    /// </summary>
    public string? ProgramOf(string? command, string? workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        // A task's own working folder is where Windows looks first for a bare program name.
        var search = string.IsNullOrWhiteSpace(workingDirectory)
            ? SearchDirectories
            : new[] { Environment.ExpandEnvironmentVariables(workingDirectory.Trim().Trim('"')) }.Concat(SearchDirectories).ToList();
        var resolved = AutorunCommand.Resolve(command, FileExists, search, WindowsDirectory);
        var path = resolved.Path;
        if (string.IsNullOrWhiteSpace(path)) return null;
        return resolved.Exists || IsRooted(path) ? path : null;
    }

    /// <summary>The path sits under the Windows folder.</summary>
    public bool IsUnderWindows(string path) => IsUnder(path, WindowsDirectory);

    /// <summary>The path sits in a folder a registered antivirus or firewall product owns.</summary>
    public bool IsUnderSecurityProduct(string path)
        => SecurityProductFolders.Any(folder => IsUnder(path, folder));

    /// <summary>The path sits in a folder any account can change.</summary>
    public bool IsUserWritable(string path) => Writable.Reason(path) is not null;

    /// <summary>Who signed the file, read once per path.</summary>
    public SignatureInfo Signature(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return SignatureInfo.Unsigned;
        return _signatures.GetOrAdd(path, ReadSignature);
    }

    /// <summary>The separator is added so <c>C:\WindowsApps</c> is not under <c>C:\Windows</c>.</summary>
    private static bool IsUnder(string? path, string? folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder)) return false;
        var root = folder.Trim().TrimEnd('\\');
        return root.Length > 0 && path.Trim().Trim('"').StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRooted(string path)
        => path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\'
           || path.StartsWith(@"\\", StringComparison.Ordinal);
}
