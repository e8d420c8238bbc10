using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanviVan.Core.Jobs;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Procedures;

/// <summary>
/// Where procedures are kept: the built-in ones from <see cref="BuiltInProcedures"/>, never on disk,
/// and the ones people saved, one JSON file each in the shared Procedures folder.
/// </summary>
/// <remarks>
/// A procedure decides what the program changes, elevated, on a customer's PC. So with
/// <c>restrictAccess</c> the folder is limited to administrators, and a file that was not written
/// by an administrator is ignored rather than offered. A built-in procedure can be copied, but its
/// id can never be saved over or deleted: a file could otherwise change what "Quick check" does.
/// </remarks>
public sealed class ProcedureStore
{
    /// <summary>What every procedure file is named with.</summary>
    public const string Extension = ".json";

    private const string LogId = "procedure";

    /// <summary>The most characters a name may have; longer ones are a pasted paragraph, not a name.</summary>
    private const int MaxNameLength = 100;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ActionLogger? _logger;
    private readonly bool _restrictAccess;
    private readonly object _gate = new();

    /// <param name="folder">The folder the files are in; null for the shared Procedures folder.</param>
    /// <param name="logger">Where skipped files and saves are recorded, if anywhere.</param>
    /// <param name="restrictAccess">
    /// Lock the folder to administrators and ignore files an administrator did not write.
    /// </param>
    public ProcedureStore(string? folder, ActionLogger? logger, bool restrictAccess)
    {
        Folder = folder ?? LogPaths.Procedures;
        _logger = logger;
        _restrictAccess = restrictAccess;
    }

    /// <summary>The folder the saved procedures are in.</summary>
    public string Folder { get; }

    /// <summary>
    /// A fresh id for a new procedure. Plain hex digits, so it is a safe file name and can never
    /// start with <see cref="BuiltInProcedures.IdPrefix"/>.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// A copy that is the person's own: a new id, not built in, and a name no listed procedure has,
    /// such as "Quick check (copy)", then "Quick check (copy 2)".
    /// </summary>
    public static Procedure CopyOf(Procedure source, IEnumerable<string> existingNames)
    {
        ArgumentNullException.ThrowIfNull(source);
        var taken = new HashSet<string>(existingNames ?? [], StringComparer.OrdinalIgnoreCase);

        string name = $"{source.Name} (copy)";
        for (int n = 2; taken.Contains(name); n++)
        {
            name = $"{source.Name} (copy {n})";
        }

        return source with
        {
            Id = NewId(),
            Name = name,
            IsBuiltIn = false,
            Format = Procedure.CurrentFormat,
            Steps = [.. source.Steps],
        };
    }

    /// <summary>
    /// Every procedure to offer: the built-in ones first, in their own order, then the saved ones
    /// by name. A file that cannot be read, is from a newer version of the program, claims a built-in id or (with
    /// <c>restrictAccess</c>) was not written by an administrator is skipped and logged.
    /// </summary>
    public IReadOnlyList<Procedure> LoadAll()
    {
        var all = new List<Procedure>(BuiltInProcedures.All);
        var saved = new List<Procedure>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        lock (_gate)
        {
            IEnumerable<string> files;
            try
            {
                if (!Directory.Exists(Folder)) return all;
                files = Directory.EnumerateFiles(Folder, "*" + Extension).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.Warning("Could not read the saved procedures.", LogId, ex.Message);
                return all;
            }

            foreach (string file in files)
            {
                if (Read(file) is { } procedure && seen.Add(procedure.Id))
                {
                    saved.Add(procedure);
                }
            }
        }

        all.AddRange(saved.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                          .ThenBy(p => p.Id, StringComparer.Ordinal));
        return all;
    }

    /// <summary>
    /// Saves a person's procedure over any earlier file with its id, and returns what was saved.
    /// Throws <see cref="ProcedureException"/>, with words to show, for a built-in id, a procedure
    /// that is not complete, or a file that could not be written.
    /// </summary>
    public Procedure Save(Procedure procedure)
    {
        ArgumentNullException.ThrowIfNull(procedure);
        RefuseBuiltIn(procedure.Id, "changed");

        string? problem = Problem(procedure);
        if (problem is not null)
        {
            throw new ProcedureException(problem);
        }

        var saved = procedure with
        {
            Name = procedure.Name.Trim(),
            Description = procedure.Description?.Trim() ?? "",
            Format = Procedure.CurrentFormat,
            IsBuiltIn = false,
        };

        string path = PathFor(saved.Id);
        lock (_gate)
        {
            try
            {
                EnsureFolder();
                // Written beside the target and moved over it, so a power cut leaves the old file or
                // the new one, never half of either.
                string writing = path + ".tmp";
                File.WriteAllText(writing, JsonSerializer.Serialize(saved, Json));
                File.Move(writing, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.Warning($"Could not save the procedure \"{saved.Name}\".", LogId, ex.Message);
                throw new ProcedureException($"Could not save \"{saved.Name}\": {ex.Message}", ex);
            }
        }

        _logger?.Info($"Saved the procedure \"{saved.Name}\".", LogId);
        return saved;
    }

    /// <summary>
    /// Removes a person's saved procedure. Nothing on the computer changes and History keeps its
    /// runs. A procedure that is already gone is not an error.
    /// </summary>
    public void Delete(string id)
    {
        RefuseBuiltIn(id, "deleted");
        if (!IsSafeId(id))
        {
            throw new ProcedureException($"That procedure's name on disk is not one {AppInfo.Name} writes, so it was not deleted.");
        }

        string path = PathFor(id);
        lock (_gate)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    _logger?.Info("Deleted a saved procedure.", LogId);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.Warning("Could not delete a saved procedure.", LogId, ex.Message);
                throw new ProcedureException($"Could not delete the procedure: {ex.Message}", ex);
            }
        }
    }

    private Procedure? Read(string file)
    {
        if (_restrictAccess && !DataFolderGuard.IsTrustedFile(file))
        {
            _logger?.Warning("Skipped a procedure that was not written by an administrator.", LogId, file);
            return null;
        }

        try
        {
            var procedure = JsonSerializer.Deserialize<Procedure>(File.ReadAllText(file), Json);
            if (procedure is null)
            {
                return null;
            }

            // Built in is decided by where a procedure comes from, so a file can never stand in for
            // one, whatever it says.
            if (BuiltInProcedures.IsBuiltInId(procedure.Id) || !IsSafeId(procedure.Id))
            {
                _logger?.Warning($"Skipped a procedure file with an id {AppInfo.Name} does not save.", LogId, file);
                return null;
            }

            if (procedure.Format > Procedure.CurrentFormat)
            {
                _logger?.Warning($"Skipped a procedure saved by a newer {AppInfo.Name}.", LogId, file);
                return null;
            }

            return procedure with { IsBuiltIn = false, Steps = procedure.Steps ?? [] };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            _logger?.Warning("Skipped a procedure file that could not be read.", LogId, $"{file}: {ex.Message}");
            return null;
        }
    }

    private static void RefuseBuiltIn(string id, string verb)
    {
        if (BuiltInProcedures.IsBuiltInId(id))
        {
            throw new ProcedureException($"Built-in procedures cannot be {verb}. Make a copy to have one of your own.");
        }
    }

    /// <summary>What stops the procedure being saved, in words to show, or null when nothing does.</summary>
    private static string? Problem(Procedure procedure)
    {
        if (!IsSafeId(procedure.Id)) return "This procedure has no usable id. Make a new one or a copy.";
        if (string.IsNullOrWhiteSpace(procedure.Name)) return "Give the procedure a name.";
        if (procedure.Name.Trim().Length > MaxNameLength) return $"Keep the name to {MaxNameLength} characters or fewer.";
        if (procedure.Steps is not { Count: > 0 }) return "Add at least one step.";
        if (procedure.Steps.Any(s => s is null || string.IsNullOrWhiteSpace(s.ModuleId)))
            return "Every step needs a tool.";
        return null;
    }

    /// <summary>Letters, digits, dashes and underscores only, so an id is always one file in the folder.</summary>
    private static bool IsSafeId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 64
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private string PathFor(string id) => Path.Combine(Folder, id + Extension);

    private void EnsureFolder()
    {
        bool isNew = !Directory.Exists(Folder);
        Directory.CreateDirectory(Folder);
        if (_restrictAccess && isNew)
        {
            Restrict();
        }
    }

    /// <summary>
    /// Limits a new folder to the system and administrators; everything in it inherits that. A
    /// failure is logged: each file is still judged by who wrote it when it is read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void Restrict()
    {
        try
        {
            new DirectoryInfo(Folder).SetAccessControl(JobStore.RestrictedSecurity());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or PlatformNotSupportedException or PrivilegeNotHeldException)
        {
            _logger?.Warning("Could not limit the procedures folder to administrators.", LogId, ex.Message);
        }
    }
}
