using System.Text.Json;
using System.Text.Json.Serialization;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Background;

/// <summary>
/// Reads and writes <c>plus.json</c>, this PC's Plus settings. Reading never throws: a missing or
/// unreadable file gives the defaults, where everything is off.
/// </summary>
public sealed class PlusSettingsStore
{
    /// <summary>The file's name in this PC's folder.</summary>
    public const string FileName = "plus.json";

    private const string LogId = "plus";

    private readonly ActionLogger? _logger;
    private readonly bool _requireTrusted;

    /// <summary>
    /// The JSON options shared with <see cref="BackgroundStateStore" />: indented, and enums by
    /// name so reordering one never changes what a saved file means.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <param name="logger">Where read and write problems are written.</param>
    /// <param name="path">The file; null for this PC's own.</param>
    /// <param name="requireTrusted">
    /// True for an elevated background run: it only believes a file written by an administrator,
    /// so a standard user cannot switch on work that then runs elevated.
    /// </param>
    public PlusSettingsStore(ActionLogger? logger = null, string? path = null, bool requireTrusted = false)
    {
        _logger = logger;
        _requireTrusted = requireTrusted;
        FilePath = path ?? LogPaths.ForThisPc(FileName);
    }

    public string FilePath { get; }

    /// <summary>The saved settings, or the defaults when there are none that can be used.</summary>
    public PlusSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return new PlusSettings();
            }

            // A refused file is treated as no settings and left where it is.
            if (_requireTrusted && !DataFolderGuard.IsTrustedFile(FilePath))
            {
                _logger?.Warning("The Plus settings were not written by an administrator, so they were not used.", LogId, FilePath);
                return new PlusSettings();
            }

            // The JSON literal null reads as no settings.
            return JsonSerializer.Deserialize<PlusSettings>(File.ReadAllText(FilePath), Json) ?? new PlusSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            _logger?.Warning("Could not read the Plus settings.", LogId, ex.Message);
            return new PlusSettings();
        }
    }

    /// <summary>Saves the settings; false when the file could not be written.</summary>
    public bool Save(PlusSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            // This PC's folder is set up the first time anything is saved to it.
            if (FilePath == LogPaths.ForThisPc(FileName))
            {
                LogPaths.EnsureCreated();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            // Written beside the file and moved over it, so a failed write leaves the old settings whole.
            var temp = FilePath + ".new";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
            File.Move(temp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.Warning("Could not save the Plus settings.", LogId, ex.Message);
            return false;
        }
    }
}
