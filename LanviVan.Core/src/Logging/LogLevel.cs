namespace LanviVan.Core.Logging;

/// <summary>How an entry of the action log is written; at most seven letters, as the log line pads to that.</summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Action,
}
