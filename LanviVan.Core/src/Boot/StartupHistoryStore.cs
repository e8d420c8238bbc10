/*
 * Reads and writes the startup history as a single JSON file, by default under this PC's log
 * folder. Load returns an empty history instead of throwing when the file is missing, unreadable,
 * refused as untrusted or written by a newer build. Load and Save share a version rule. A
 * newer-version history comes back empty but keeps its version number, and Save refuses any such
 * history, so the newer file stays in place.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Boot;

[SupportedOSPlatform("windows")]
public sealed class StartupHistoryStore
{
    public const string FileName = "startup-history.json";

    /// <summary>The most startups the record keeps.</summary>
    public const int MaxRecords = 1000;

    /// <summary>
    /// Enums are written by name rather than by number, so stored values keep their meaning if enum
    /// members are reordered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ActionLogger? _logger;
    /// <summary>
    /// When set, Load ignores any file that DataFolderGuard.IsTrustedFile rejects and starts from
    /// an empty history.
    /// </summary>
    private readonly bool _requireTrusted;

    public StartupHistoryStore(string path, ActionLogger? logger = null, bool requireTrusted = false)
    {
        FilePath = path ?? throw new ArgumentNullException(nameof(path));
        _logger = logger;
        _requireTrusted = requireTrusted;
    }

    public static StartupHistoryStore ForThisPc(ActionLogger? logger = null, bool requireTrusted = false)
        => new(DefaultPath, logger, requireTrusted);

    public static string DefaultPath =>
        PathIn(LogPaths.ForThisPc(Path.Combine("Background", "startup-history")));

    public static string PathIn(string folder) => Path.Combine(folder, FileName);

    public string FilePath { get; }
    public bool Exists => File.Exists(FilePath);

    public StartupHistory Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return StartupHistory.Empty;

            if (_requireTrusted && !DataFolderGuard.IsTrustedFile(FilePath))
            {
                _logger?.Warning(
                    "The startup history was not written by an administrator, so it was not used.",
                    "startup-history", FilePath);
                return StartupHistory.Empty;
            }

            // A file that holds the JSON literal null deserializes to null, which is treated as an
            // empty history.
            var h = JsonSerializer.Deserialize<StartupHistory>(File.ReadAllText(FilePath), Json)
                    ?? StartupHistory.Empty;

            // Forward-incompatible: a record from a later build cannot be read whole,
            // and reading it as an older one would forget measurements.
            return h.Version <= StartupHistory.CurrentVersion
                ? h
                : StartupHistory.Empty with { Version = h.Version };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            _logger?.Warning("Could not read the startup history.", "startup-history", e.Message);
            return StartupHistory.Empty;
        }
    }

    public bool Save(StartupHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);
        // This pairs with Load. The empty history that Load returns for a newer file still carries
        // the newer Version, so it stops here and cannot replace that file.
        if (history.Version > StartupHistory.CurrentVersion) return false;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            // The text is written to a side file and then moved over the target. If the write
            // fails partway, the previous history stays whole instead of being half-written. A
            // leftover side file is overwritten by the next save.
            var tmp = FilePath + ".new";
            File.WriteAllText(tmp, JsonSerializer.Serialize(history, Json));
            File.Move(tmp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger?.Warning("Could not save the startup history.", "startup-history", e.Message);
            return false;
        }
    }
}
