using LanviVan.Core.Logging;

namespace LanviVan.App.ViewModels;

/// <summary>One line of the visible log: anything this session wrote except its diagnostic lines.</summary>
public sealed class LogLineViewModel
{
    public LogLineViewModel(LogEntry entry) => Entry = entry;

    public LogEntry Entry { get; }

    /// <summary>The time of day it was written.</summary>
    public string TimeText => Entry.TimestampLocal.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);

    public string Message => Entry.Message;

    /// <summary>The colour, as the styles name it.</summary>
    public string Tone => Entry.Level switch
    {
        LanviVan.Core.Logging.LogLevel.Error => "Problem",
        LanviVan.Core.Logging.LogLevel.Warning => "Warning",
        LanviVan.Core.Logging.LogLevel.Action => "Accent",
        _ => "Quiet",
    };

    /// <summary>The line exactly as the log file has it.</summary>
    public override string ToString() => Entry.ToLogLine();
}
