namespace LanviVan.Core.Jobs;

/// <summary>
/// Keeps job files in one place so a job that crashed in the middle is still open next time. Every
/// file is packed with the store's protector, so a copy taken off the machine cannot be read. Writes
/// go to a temporary file and are swapped in, so a power cut never leaves half a job behind.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class JobStore
{
    public const string Extension = ".bfjob";
    public const string ActiveFileName = "active.json";
    private const string LogId = "jobs";

    internal static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly LanviVan.Core.Logging.ActionLogger? _logger;

    /// <summary>
    /// Whether the jobs folder is limited to the system and administrators. A folder that is already
    /// limited that way is left alone; one that is new or looser gets the rules set.
    /// </summary>
    private readonly bool _restrictAccess;

    /// <summary>
    /// Set once the first save from this program instance has created and checked the folder, whether
    /// or not it created it. A folder can already be there before any job is saved, because the log
    /// writes into the same root (<see cref="LanviVan.Core.Logging.LogPaths.EnsureCreated()"/>), so
    /// the check runs on the first save rather than only when the folder is created. Later saves skip
    /// it while the folder is still there.
    /// </summary>
    private bool _folderReady;
    /// <summary>
    /// Who is allowed into the jobs folder: the system and the Administrators group. Ordinary visitors
    /// elsewhere on the counter are locked out. Everything is inherited, so files written later follow it.
    /// </summary>
    internal static System.Security.AccessControl.DirectorySecurity RestrictedSecurity()
    {
        var security = new System.Security.AccessControl.DirectorySecurity();
        // This stops rules being inherited from the parent folder and drops the copies already
        // inherited. Only the two rules added below remain.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[]
        {
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
        })
        {
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                sid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        }
        return security;
    }

    /// <summary>
    /// The folder is already locked down if its rules are protected (not inherited from somewhere
    /// looser) and everyone it lets in is the system or an administrator.
    /// </summary>
    internal static bool IsRestricted(System.Security.AccessControl.DirectorySecurity security)
    {
        // A folder that still inherits rules counts as open, because a looser parent could let
        // others in.
        if (!security.AreAccessRulesProtected)
        {
            return false;
        }
        // SecurityIdentifier compares by value, so a new instance matches the SID inside a rule.
        var trusted = new System.Collections.Generic.HashSet<System.Security.Principal.SecurityIdentifier>
        {
            new(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            new(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
        };
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in security.GetAccessRules(
            includeExplicit: true, includeInherited: true, typeof(System.Security.Principal.SecurityIdentifier)))
        {
            // Only Allow rules are checked. A Deny rule for any account is left in place and does
            // not make the folder count as open.
            if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow &&
                !trusted.Contains((System.Security.Principal.SecurityIdentifier)rule.IdentityReference))
            {
                return false;
            }
        }
        return true;
    }
    public const string PortableActiveFileName = "open-job.json";

    private readonly object _gate = new();

    /// <summary>Where the jobs live, and where the "which one is open" file is kept.</summary>
    public static System.ValueTuple<string, string> DefaultLocations(LanviVan.Core.Logging.DataRootInfo info)
    {
        var folder = System.IO.Path.Combine(info.Root, "Jobs");

        // On the counter the pointer sits with the jobs. When the data root is elsewhere, such as
        // on a stick, the pointer is kept in this machine's own folder instead.
        var portable = !string.Equals(info.Root, info.MachineRoot, System.StringComparison.OrdinalIgnoreCase);
        var active = portable
            ? System.IO.Path.Combine(info.MachineRoot, PortableActiveFileName)
            : System.IO.Path.Combine(folder, ActiveFileName);

        return (folder, active);
    }

    public static JobStore CreateDefault(LanviVan.Core.Logging.ActionLogger logger)
    {
        var (folder, active) = DefaultLocations(LanviVan.Core.Logging.LogPaths.Current);
        return new JobStore(new MachineJobProtector(), logger, folder, restrictAccess: true, activeFile: active);
    }

    public JobStore(IJobProtector protector, LanviVan.Core.Logging.ActionLogger? logger = null,
        string? folder = null, bool restrictAccess = true, string? activeFile = null)
    {
        Protector = protector;
        _logger = logger;
        _restrictAccess = restrictAccess;
        Folder = folder ?? LanviVan.Core.Logging.LogPaths.Jobs;
        ActivePath = activeFile ?? System.IO.Path.Combine(Folder, ActiveFileName);
    }

    public IJobProtector Protector { get; }

    public string Folder { get; }
    /// <summary>
    /// The id is sanitised before it becomes a file name. Read compares against the same sanitised
    /// form, so the two must stay in step.
    /// </summary>
    public string PathFor(string id) => System.IO.Path.Combine(Folder,
        LanviVan.Core.Logging.LogPaths.Sanitize(id) + Extension);

    /// <summary>
    /// Saves a job, or returns <c>false</c> and logs why. A job that could not be saved must never
    /// look saved, so the caller can say so and try again.
    /// </summary>
    /// <remarks>
    /// The body is packed with <see cref="JobFile"/>, using the protector the store was constructed
    /// with. <see cref="CreateDefault"/> passes <see cref="MachineJobProtector"/>.
    /// </remarks>
    public bool Save(JobRecord job)
    {
        System.ArgumentNullException.ThrowIfNull(job);
        // This check runs before the lock and before any file work, so a newer job file on disk is
        // never touched.
        if (job.IsFromNewerVersion)
        {
            // A newer version of the program wrote this job, so it has fields this one cannot
            // carry across. Saving would throw them away forever. Leave it exactly as it was.
            _logger?.Warning($"{job.Title} was saved by a newer version of Brightfix, so this version did not change it.",
                LogId);
            return false;
        }

        try
        {
            // The lock makes saves from this instance run one after another. Two saves of the same
            // job cannot write the same .tmp file at once.
            lock (_gate)
            {
                EnsureFolder();
                var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(job, Json);
                var packed = JobFile.Pack(body, Protector);

                var path = PathFor(job.Id);
                var writing = path + ".tmp";
                // The temporary file sits beside the target, in the same folder and on the same
                // volume. That lets the Move below replace the old file in one step.
                System.IO.File.WriteAllBytes(writing, packed);
                System.IO.File.Move(writing, path, overwrite: true);
            }
            _logger?.Debug($"Saved {job.Title}.", LogId);
            return true;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or System.Security.Cryptography.CryptographicException)
        {
            _logger?.Warning($"Could not save {job.Title}.", LogId, ex.Message);
            return false;
        }
    }

    public JobRecord? Load(string id)
    {
        var path = PathFor(id);
        try
        {
            return System.IO.File.Exists(path) ? Read(path) : null;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or JobLockedException or System.Text.Json.JsonException)
        {
            _logger?.Warning("A saved job could not be opened.", LogId, System.IO.Path.GetFileName(path) + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Every readable job, and how many files there were that could not be read. A file that will not
    /// unpack (opened on another computer, or damaged) is skipped rather than crashing the screen that
    /// lists them, and the count lets the screen say so.
    /// </summary>
    public JobLoadResult LoadAll()
    {
        var list = new System.Collections.Generic.List<JobRecord>();
        var unreadable = 0;
        try
        {
            // A folder that is missing means nothing has been saved yet. That returns an empty
            // list with no unreadable count.
            if (!System.IO.Directory.Exists(Folder))
            {
                return new JobLoadResult(list, 0);
            }

            foreach (var file in System.IO.Directory.EnumerateFiles(Folder, "*" + Extension))
            {
                try
                {
                    var job = Read(file);
                    if (job is not null)
                    {
                        list.Add(job);
                    }
                    else
                    {
                        // A file that will not unpack is as good as gone for this computer, but
                        // "0 saved" while a file is sitting there reads as the jobs having vanished.
                        unreadable++;
                    }
                }
                catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
                    or JobLockedException or System.Text.Json.JsonException)
                {
                    // One bad file does not take the whole list down with it.
                    unreadable++;
                    _logger?.Debug("Skipped a job file that could not be opened: " + System.IO.Path.GetFileName(file) + ": " + ex.Message, LogId);
                }
            }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            _logger?.Warning("Could not read the jobs folder.", LogId, ex.Message);
        }

        // The newest job comes first. List.Sort is not stable, so two jobs with the same CreatedAt
        // may come out in either order.
        list.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
        return new JobLoadResult(list, unreadable);
    }

    public bool Delete(JobRecord job)
    {
        var path = PathFor(job.Id);
        try
        {
            // Deleting a file that is not there still counts as success and is logged as a delete.
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            // Deleting an open job must not leave the whole program pointing at a file that no
            // longer exists.
            if (string.Equals(ActiveJobId, job.Id, System.StringComparison.Ordinal))
            {
                SetActive(null);
            }
            _logger?.Action($"Deleted {job.Title}", LogId, null, "the job file was removed from this computer");
            return true;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            _logger?.Warning($"Could not delete {job.Title}.", LogId, ex.Message);
            return false;
        }
    }

    private JobRecord? Read(string path)
    {
        var packed = System.IO.File.ReadAllBytes(path);
        var body = JobFile.Unpack(packed, Protector);
        var job = System.Text.Json.JsonSerializer.Deserialize<JobRecord>(body, Json);
        // A record with no id is treated as unreadable, not as a job. LoadAll counts it in the
        // unreadable total.
        if (job is null || string.IsNullOrWhiteSpace(job.Id))
        {
            return null;
        }

        // The upgrade runs before the name check, which then compares against the id as it stands
        // after the upgrade.
        job.UpgradeAfterLoad();
        // A copied or renamed file must not be able to impersonate another job.
        if (!string.Equals(System.IO.Path.GetFileNameWithoutExtension(path),
                LanviVan.Core.Logging.LogPaths.Sanitize(job.Id), System.StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return job;
    }

    /// <summary>The one file that names the open job, written alongside the jobs rather than inside each.</summary>
    public string ActivePath { get; }

    /// <summary>
    /// The open job's id, or nothing. Read fresh rather than cached.
    /// </summary>
    public string? ActiveJobId
    {
        get
        {
            try
            {
                if (!System.IO.File.Exists(ActivePath)) return null;
                var pointer = System.Text.Json.JsonSerializer.Deserialize<ActivePointer>(
                    System.IO.File.ReadAllText(ActivePath), Json);
                // A pointer whose id is blank or only spaces counts as no open job, the same as a
                // missing file.
                return string.IsNullOrWhiteSpace(pointer?.JobId) ? null : pointer!.JobId;
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
                or System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }

    private void EnsureFolder()
    {
        // Checking that the folder still exists covers it being removed while the program runs. A
        // later save then makes it again and sets the rules again.
        if (_folderReady && System.IO.Directory.Exists(Folder))
        {
            return; // Only skipped once this folder is actually there, see _folderReady.
        }
        // This is read before CreateDirectory, which succeeds whether or not the folder is already
        // there. Only a folder this call created is called new.
        var isNew = !System.IO.Directory.Exists(Folder);
        System.IO.Directory.CreateDirectory(Folder);
        if (_restrictAccess)
        {
            Restrict(isNew);
        }
        _folderReady = true;
    }

    private void Restrict(bool isNew)
    {
        try
        {
            var info = new System.IO.DirectoryInfo(Folder);
            var security = info.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
            // An existing folder that is already limited to the system and administrators is not
            // rewritten. A new folder, or one with looser rules, gets the restricted rules.
            if (!isNew && IsRestricted(security))
            {
                return;
            }
            // The folder's whole rule set is replaced, not merged. Any explicit rule it had
            // before, such as one for the current user, is removed.
            info.SetAccessControl(RestrictedSecurity());
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            // The files inside are locked to this computer regardless, so failing to set the folder
            // is reported plainly rather than treated as a reason to lose the job.
            _logger?.Warning("Could not limit the jobs folder to administrators. Each job file is still locked.", LogId, ex.Message);
        }
    }

    // ---- which job is open --------------------------------------------------------------------

    /// <summary>The pointer is deliberately tiny, so it can never mean two things.</summary>
    private sealed record ActivePointer(string JobId);
}
