namespace LanviVan.Core.Logging;

/// <summary>
/// A temporary file LanviVan made: whether it <see cref="Existed"/> when it was deleted,
/// and whether it has been <see cref="Removed"/>.
/// </summary>
public sealed record TempFileRecord(string Path, bool Existed, bool Removed);

/// <summary>
/// Hands out temporary file paths and remembers them, so they can be removed and reported
/// in one place. An instance rather than one static list, so a test can watch one run
/// without picking up whatever else in the process had already done the same.
/// </summary>
public sealed class TempFileTracker
{
    private readonly string _folder;
    private readonly object _gate = new();
    /// <summary>
    /// Keys ignore case, so two spellings of one Windows path share a single record.
    /// </summary>
    private readonly Dictionary<string, (bool Existed, bool Removed)> _files = new(StringComparer.OrdinalIgnoreCase);

    public TempFileTracker(string? folder = null) => _folder = folder ?? Path.GetTempPath();

    /// <summary>
    /// Choose a unique path in the folder and remember it.
    /// </summary>
    public string NewPath(string purpose, string extension)
    {
        // The purpose is sanitized and a GUID added, so paths never clash. The extension is used
        // as given and should include its dot.
        var path = System.IO.Path.Combine(_folder,
            $"brightfix-{LogPaths.Sanitize(purpose)}-{Guid.NewGuid():N}{extension}");

        // Only a path still unknown is recorded as new; nothing is created on disk here.
        lock (_gate) _files[path] = (false, false);
        return path;
    }

    /// <summary>Delete one file now, keeping the record.</summary>
    public void Delete(string path)
    {
        // A failed delete is swallowed, and whether the file is still there decides the result.
        var existed = File.Exists(path);
        try { if (existed) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var removed = !File.Exists(path);
        lock (_gate)
        {
            // Only paths handed out by NewPath are updated; any other path is deleted but not
            // recorded. Existed stays true once seen.
            if (_files.TryGetValue(path, out var f))
                _files[path] = (f.Existed || existed, removed);
        }
    }

    /// <summary>Remove whatever is still on disk and report the whole list.</summary>
    public IReadOnlyList<TempFileRecord> CleanUp()
    {
        // Records is a snapshot copy, so calling Delete while iterating over it is fine. Files
        // recreated after removal are deleted again.
        foreach (var record in Records.Where(r => !r.Removed || File.Exists(r.Path)))
            Delete(record.Path);
        return Records;
    }

    public IReadOnlyList<TempFileRecord> Records
    {
        get
        {
            // Sorted for stable, readable reports.
            lock (_gate)
                return _files.Select(p => new TempFileRecord(p.Key, p.Value.Existed, p.Value.Removed))
                             .OrderBy(r => r.Path, StringComparer.OrdinalIgnoreCase)
                             .ToList();
        }
    }
}

public static class TempFiles
{
    /// <summary>
    /// One tracker for the whole process, writing to the system temp folder.
    /// </summary>
    public static TempFileTracker Default { get; } = new();
}
