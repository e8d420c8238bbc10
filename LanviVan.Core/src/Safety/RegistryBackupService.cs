using System.Globalization;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Safety;

/// <summary>The outcome of one registry export. Success with no path means the key did not exist.</summary>
public sealed record RegistryBackupResult(bool Succeeded, string? BackupPath, string? Error);

/// <summary>
/// Exports registry keys to .reg files before a tool changes them, one folder a session, so any
/// change can be put back by hand from there.
/// </summary>
public sealed class RegistryBackupService
{
    private readonly ActionLogger _logger;
    private readonly object _gate = new();
    private int _counter;

    public RegistryBackupService(ActionLogger logger, DateTimeOffset sessionStarted, string? rootFolder = null)
    {
        _logger = logger;
        // The folder is only created when a backup is written, so a session that changes nothing
        // leaves nothing behind.
        SessionFolder = Path.Combine(rootFolder ?? LogPaths.Backups,
            sessionStarted.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-registry");
    }

    public string SessionFolder { get; }

    /// <param name="keyPath">With a hive abbreviation, e.g. <c>HKLM\SOFTWARE\…</c> or <c>HKU\&lt;sid&gt;\…</c>.</param>
    public async Task<RegistryBackupResult> ExportAsync(string keyPath, string moduleId, CancellationToken cancellationToken = default)
    {
        if (!KeyExists(keyPath))
        {
            _logger.Info($"Nothing to back up: {keyPath} does not exist", moduleId);
            return new RegistryBackupResult(true, null, null);
        }

        string file;
        lock (_gate)
        {
            Directory.CreateDirectory(SessionFolder);
            _counter++;
            // Numbered, so two backups of one key in a session never overwrite each other.
            file = Path.Combine(SessionFolder, $"{_counter:D3}-{LogPaths.Sanitize(moduleId)}-{LogPaths.Sanitize(LastPart(keyPath))}.reg");
        }

        var reg = Path.Combine(Environment.SystemDirectory, "reg.exe");
        var result = await ProcessRunner.RunAsync(reg, $"export \"{keyPath}\" \"{file}\" /y", _logger, moduleId,
            TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
        if (result.Succeeded && File.Exists(file))
            return new RegistryBackupResult(true, file, null);

        var error = result.StartFailed ? "reg.exe could not start"
            : result.TimedOut ? "reg.exe did not finish in time"
            : result.CombinedOutput.Trim();
        _logger.Warning($"Could not back up {keyPath}", moduleId, error);
        return new RegistryBackupResult(false, null, error);
    }

    private static string LastPart(string keyPath)
    {
        var trimmed = keyPath.TrimEnd('\\');
        var slash = trimmed.LastIndexOf('\\');
        return slash < 0 ? trimmed : trimmed[(slash + 1)..];
    }

    private static bool KeyExists(string keyPath)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        var slash = keyPath.IndexOf('\\');
        var hive = slash < 0 ? keyPath : keyPath[..slash];
        var rest = slash < 0 ? string.Empty : keyPath[(slash + 1)..];
        var root = hive.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => Microsoft.Win32.Registry.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => Microsoft.Win32.Registry.CurrentUser,
            "HKU" or "HKEY_USERS" => Microsoft.Win32.Registry.Users,
            "HKCR" or "HKEY_CLASSES_ROOT" => Microsoft.Win32.Registry.ClassesRoot,
            "HKCC" or "HKEY_CURRENT_CONFIG" => Microsoft.Win32.Registry.CurrentConfig,
            _ => null
        };
        if (root is null)
            return true; // Unknown spelling: let reg.exe decide and report.
        try
        {
            using var key = root.OpenSubKey(rest);
            return key is not null;
        }
        catch (System.Security.SecurityException)
        {
            return true;
        }
    }
}
