using LanviVan.Core.Logging;

namespace LanviVan.App.ViewModels;

/// <summary>One line of the visible log: the warnings, errors and actions of this session.</summary>
public sealed class LogLineViewModel
{
    public LogLineViewModel(LogEntry entry) => Entry = entry;

    public LogEntry Entry { get; }

    /// <summary>The time of day it was written.</summary>
    public string TimeText => Entry.TimestampLocal.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);

    public string LevelText => Entry.Level.ToString();

    public string Message => Entry.Message;

    /// <summary>The tool that wrote it, empty for the program itself.</summary>
    public string ModuleId => Entry.ModuleId ?? string.Empty;

    /// <summary>The colour, as the styles name it.</summary>
    public string Tone => Entry.Level switch
    {
        LanviVan.Core.Logging.LogLevel.Error => "Problem",
        LanviVan.Core.Logging.LogLevel.Warning => "Warning",
        LanviVan.Core.Logging.LogLevel.Action => "Accent",
        _ => "Quiet",
    };

    /// <summary>The line exactly as the log file has it, for copying.</summary>
    public string Text => Entry.ToLogLine();

    public override string ToString() => Text;
}
