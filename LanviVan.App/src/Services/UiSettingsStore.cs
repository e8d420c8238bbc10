using System.Text.Json;
using System.Text.Json.Serialization;
using LanviVan.Core.Logging;

namespace LanviVan.App.Services;

/// <summary>
/// Reads and writes <see cref="UiSettings"/> in the shared data folder, so a portable copy carries
/// its look with it.
/// </summary>
public sealed class UiSettingsStore
{
    private const string LogId = "app";

    /// <summary>The file's name inside the data folder.</summary>
    private const string FileName = "ui-settings.json";

    // Enums are written by name so a hand-edited or older file still reads the same choice after
    // the members are reordered.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ActionLogger _logger;

    public UiSettingsStore(ActionLogger logger) => _logger = logger;

    private static string FilePath => Path.Combine(LogPaths.Root, FileName);

    /// <summary>
    /// The saved settings, or the defaults when there are none or they cannot be read; the window
    /// must open either way.
    /// </summary>
    public UiSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return new UiSettings();
            }

            return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath), Json) ?? new UiSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            _logger.Warning("Could not read the window settings, so the defaults are used.", LogId, ex.Message);
            return new UiSettings();
        }
    }

    /// <summary>
    /// Writes the settings. Returns false instead of throwing when the disk refuses, because a
    /// failed save must still leave the new choice on screen. A portable copy that fell back to
    /// this PC saves nothing on it: the choice applies until the program closes.
    /// </summary>
    public bool Save(UiSettings settings)
    {
        if (LogPaths.Current.Mode == DataRootMode.PortableFallback)
        {
            return true;
        }

        try
        {
            Directory.CreateDirectory(LogPaths.Root);
            // Written beside the file and moved over it, so a cut-off write never replaces good
            // settings with half a file.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
            File.Move(temp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _logger.Warning("Could not save the window settings.", LogId, ex.Message);
            return false;
        }
    }
}
