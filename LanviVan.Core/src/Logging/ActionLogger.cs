using System.Text;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Logging;

/// <summary>
/// Writes <see cref="LogEntry"/> records to a file and keeps them in memory so an open window can
/// show them.
///
/// Thread-safe. If the file cannot be opened, logging continues in memory and the problem is raised
/// as a warning entry.
/// </summary>
public sealed class ActionLogger : IDisposable
{
    private readonly object _gate = new();
    private readonly List<LogEntry> _entries = new();
    private readonly string _filePath;
    private StreamWriter? _writer;
    private bool _fileWriteFailed;

    /// <summary>Raised after every entry, for windows that show a live activity list.</summary>
    public event EventHandler<LogEntry>? EntryWritten;

    /// <param name="filePath">Defaults to a new file named after this moment.</param>
    public ActionLogger(string? filePath = null)
    {
        // The folder must exist before the default path is built and the file opened, or the open
        // fails and the session logs to memory only.
        LogPaths.EnsureCreated();
        _filePath = filePath ?? LogPaths.NewSessionLogFile(DateTimeOffset.Now);

        try
        {
            // Append with FileShare.Read lets another program read the log while it is open.
            // AutoFlush puts each line on disk at once, so a crash loses at most the line being
            // written.
            _writer = new StreamWriter(
                new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read),
                new UTF8Encoding(false)) { AutoFlush = true };
        }
        catch (Exception ex)
        {
            // The writer stays null from here on, so Write skips the file and never retries the
            // open.
            _fileWriteFailed = true;
            _writer = null;
            // The entry is still kept in memory, so the activity window shows it.
            Write(new LogEntry
            {
                TimestampLocal = DateTimeOffset.Now,
                Level = LogLevel.Warning,
                Message = "Could not open the log file. Logging to screen only.",
                Result = ex.Message
            });
        }
    }

    /// <summary>The file being written.</summary>
    public string FilePath => _filePath;

    /// <summary>Every entry recorded this session.</summary>
    public IReadOnlyList<LogEntry> Entries
    {
        // A copy is returned so callers can enumerate while other threads keep adding entries.
        get { lock (_gate) return _entries.ToArray(); }
    }

    public void Debug(string message, string? moduleId = null) =>
        Write(Make(LogLevel.Debug, message, moduleId));

    public void Info(string message, string? moduleId = null) =>
        Write(Make(LogLevel.Info, message, moduleId));

    public void Warning(string message, string? moduleId = null, string? detail = null) =>
        Write(Make(LogLevel.Warning, message, moduleId, detail));

    /// <summary>An error, with the whole exception text as its result.</summary>
    public void Error(string message, string? moduleId = null, Exception? ex = null) =>
        Write(Make(LogLevel.Error, message, moduleId, ex?.ToString()));

    /// <summary>
    /// Records a change the user approved: the exact command that ran and what changed. This is the
    /// record of what the program did, in plain words.
    /// </summary>
    /// <param name="path">A file the action wrote, kept with the result so the log says where.</param>
    /// <param name="detail">Words about what the action means from now on, kept with the result.</param>
    public void Action(string message, string moduleId, string? command = null,
        string? result = null, int? exitCode = null, string? path = null, string? detail = null) =>
        Write(new LogEntry
        {
            TimestampLocal = DateTimeOffset.Now,
            Level = LogLevel.Action,
            Message = message,
            ModuleId = moduleId,
            Command = command,
            // A log entry has one result line; the file and the detail join it rather than being lost.
            Result = JoinResult(result, detail, path is null ? null : "file: " + path),
            ExitCode = exitCode
        });

    private static string? JoinResult(params string?[] parts)
    {
        var kept = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        return kept.Length == 0 ? null : string.Join("; ", kept);
    }

    private static LogEntry Make(LogLevel level, string message, string? moduleId, string? result = null) =>
        new()
        {
            TimestampLocal = DateTimeOffset.Now,
            Level = level,
            Message = message,
            ModuleId = moduleId,
            Result = result
        };

    /// <summary>Writes any entry. Safe to call from any thread.</summary>
    public void Write(LogEntry entry)
    {
        // Adding to the list and writing the line happen under one lock, so file order matches
        // list order.
        lock (_gate)
        {
            _entries.Add(entry);

            if (_writer is not null)
            {
                try
                {
                    _writer.WriteLine(entry.ToLogLine());
                }
                catch (Exception)
                {
                    // The file went away (deleted, disk full). Disable it so a broken file is not
                    // retried. The in-memory list keeps recording.
                    if (!_fileWriteFailed)
                    {
                        _fileWriteFailed = true;
                        // Deliberately not written into _entries: this is about the file itself.
                    }
                    // The broken writer is closed and dropped; later entries go to memory only for
                    // the rest of the session.
                    try { _writer.Dispose(); } catch { /* ignore */ }
                    _writer = null;
                }
            }
        }

        // Raised outside the lock, so a handler that logs again or takes a long time cannot
        // deadlock or stall other writers. Handlers may run on any thread.
        EntryWritten?.Invoke(this, entry);
    }

    /// <summary>Records a short session header: when the program started, whether it is elevated, and on what.</summary>
    public void WriteSessionHeader(string appVersion, bool isElevated, string osDescription)
    {
        Info("Brightfix session started");
        Info($"Version {appVersion}");
        Info($"Running as administrator: {isElevated}");
        Info($"Operating system: {osDescription}");
        Info($"Log file: {_filePath}");
    }

    public void Dispose()
    {
        // Taken with the same lock as Write, so a final entry is not written into a writer that is
        // being closed.
        lock (_gate)
        {
            try
            {
                _writer?.Flush();
                _writer?.Dispose();
            }
            catch
            {
                // Closing the file must never throw into a shutdown path.
            }
            // Later Write calls after Dispose still record in memory, since a null writer is
            // skipped.
            _writer = null;
        }
    }
}
