using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;

namespace LanviVan.Core.History;

// what the tool has done on this PC
//
// hangs off nothing at all (as an instance, so the tests can point it somewhere else) instead of a
// static: this is about this PC only, so it cannot be shared between computers the way a setting can
// the file is only ever appended to, so it is read back a bit at a time
[SupportedOSPlatform("windows")]
public sealed class RunHistory
{
    public const string FileName = "history.jsonl";

    readonly ActionLogger? _logger;

    // how far into the file has been read, and when it was last written at that point
    long _readTo;
    DateTime _readWriteTime;

    // enough bytes from the ends to prove a cached history is still the same file, instead of
    // remembering the whole of it
    const int Sample = 256;

    readonly object _gate = new();

    // what was taken out of the file so far, oldest first, so the next load picks up where it
    // stopped instead of taking the whole history again
    readonly List<HistoryEntry> _read = new();
    byte[] _readHead = Array.Empty<byte>();
    byte[] _readTail = Array.Empty<byte>();

    public RunHistory(ActionLogger? logger = null, string? path = null)
    {
        _logger = logger;
        FilePath = path ?? LogPaths.ForThisPc(FileName);
    }

    // the file the history is in
    public string FilePath { get; }

    // a new id for a command, kept for the history and for everything recorded while it runs
    public static string NewId() => Guid.NewGuid().ToString("N");

    // the history, newest first, at most max entries; only what was appended since the last load
    // is read, unless the file was replaced or rewritten
    public IReadOnlyList<HistoryEntry> Load(int max = 500, bool requireTrusted = true)
    {
        // One lock covers the cached entries and the read position, which change together.
        lock (_gate)
        {
            try
            {
                var info = new FileInfo(FilePath);
                if (!info.Exists)
                {
                    Forget();
                    return Array.Empty<HistoryEntry>();
                }

                // A history that fails the check is dropped from the cache as well, so nothing
                // read earlier leaks through later.
                if (requireTrusted && !DataFolderGuard.IsTrustedFile(FilePath))
                {
                    Forget();
                    _logger?.Warning("The history was not written by an administrator, so it was not shown.", "history", FilePath);
                    return Array.Empty<HistoryEntry>();
                }

                var length = info.Length;
                var written = info.LastWriteTimeUtc;
                // The file is read again from the start when it got shorter, when it is the same
                // length but was written since, or when the bytes at its start or at the old read
                // end changed; a rewrite of the same length would otherwise keep stale entries.
                if (length < _readTo || (length == _readTo && written != _readWriteTime) || !StillStartsTheSame())
                    Forget();

                if (length > _readTo)
                    ReadFrom(_readTo);

                // The write time is kept even when nothing new was read, so an unchanged length
                // with a later write is noticed next time.
                _readWriteTime = written;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // On a read failure the cache is cleared, so the next load starts again from the
                // beginning.
                Forget();
                _logger?.Warning("Could not read the history.", "history", ex.Message);
                return Array.Empty<HistoryEntry>();
            }

            // The cache is oldest first, so it is walked backwards; with 700 cached and max 500,
            // the newest 500 come back.
            var newestFirst = new List<HistoryEntry>(Math.Min(max, _read.Count));
            for (var i = _read.Count - 1; i >= 0 && newestFirst.Count < max; i--)
                newestFirst.Add(_read[i]);
            return newestFirst;
        }
    }

    // adds one entry as one line at the end of the file; a failure is logged rather than thrown, so
    // a run that already happened is never reported as failed because its history line was not kept
    public void Append(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Serialised before the lock and the file are touched; the line ends in a newline so the
        // reader never takes it for a line still being written.
        var line = JsonSerializer.Serialize(entry, Json) + "\n";
        lock (_gate)
        {
            try
            {
                var folder = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);

                // Append only: what is already in the file, and the read position cached by Load,
                // stay valid.
                using var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                var bytes = Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.Warning("Could not add to the history.", "history", ex.Message);
            }
        }
    }

    void Forget()
    {
        _read.Clear();
        _readTo = 0L;
        _readWriteTime = default;
        _readHead = Array.Empty<byte>();
        _readTail = Array.Empty<byte>();
    }

    // whether the bytes already read are still where they were, at the start and at the end
    bool StillStartsTheSame()
    {
        // Nothing read yet means nothing to compare against.
        if (_readTo == 0L)
            return true;

        using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // The tail is compared at the old read end, not the file's end, so plain appends still
        // pass.
        return SameBytes(stream, 0L, _readHead) && SameBytes(stream, _readTo - _readTail.Length, _readTail);
    }

    static bool SameBytes(FileStream stream, long at, byte[] expected)
    {
        // A file shorter than the sample's place cannot hold the same bytes, and seeking there
        // would read past the end.
        if (stream.Length < at + expected.Length)
            return false;

        var buffer = new byte[expected.Length];
        stream.Seek(at, SeekOrigin.Begin);
        stream.ReadExactly(buffer);
        return buffer.AsSpan().SequenceEqual(expected);
    }

    // reads the whole lines after offset; a last line with no newline yet is left for next time
    void ReadFrom(long offset)
    {
        using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        stream.Seek(offset, SeekOrigin.Begin);
        var bytes = new byte[stream.Length - offset];
        stream.ReadExactly(bytes);

        var lastNewline = Array.LastIndexOf(bytes, (byte)'\n');
        if (lastNewline < 0)
            return;

        foreach (var line in Encoding.UTF8.GetString(bytes, 0, lastNewline + 1).Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            try
            {
                // A carriage return from Windows line endings and a byte order mark on the first
                // line are stripped so those lines still parse.
                var entry = JsonSerializer.Deserialize<HistoryEntry>(line.TrimEnd('\r').TrimStart('\uFEFF'), Json);
                if (entry is not null)
                    _read.Add(entry);
            }
            catch (JsonException)
            {
                // a damaged line is skipped, the rest is still shown
            }
        }

        // Only up to the last newline counts as read, so a line still being written is read whole
        // on the next load, not split across two.
        _readTo = offset + lastNewline + 1L;

        stream.Seek(0L, SeekOrigin.Begin);
        // Both samples are at most 256 bytes and never longer than what was read; with 100 bytes
        // read, head and tail are the same 100 bytes.
        _readHead = new byte[(int)Math.Min(Sample, _readTo)];
        stream.ReadExactly(_readHead);

        _readTail = new byte[(int)Math.Min(Sample, _readTo)];
        // The tail ends exactly at the read point, so bytes appended after it never change the
        // sample.
        stream.Seek(_readTo - _readTail.Length, SeekOrigin.Begin);
        stream.ReadExactly(_readTail);
    }

    static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
