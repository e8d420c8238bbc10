using System;
using System.IO;
using System.Linq;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Licensing;

public sealed record LicenseEntryResult(
    bool Saved,
    string Message,
    LicenseCheck Check,
    TechnicianAccess Access);

/// <summary>
/// Where the license, the trial and the Founders year live, and how to get at
/// them.
/// </summary>
public sealed class LicenseService
{
    public const string LogId = "license";

    private readonly ActionLogger? _logger;
    private readonly ITrialRegistry? _registry;
    private readonly bool _writeRegistry;
    private readonly LicenseVerifier _verifier;
    private readonly Func<DateTimeOffset> _clock;
    private readonly DateOnly _releaseDate;
    private readonly Action? _ensureDataFolder;
    private readonly ITrialRegistry? _foundersRegistry;
    private readonly bool _keepFounders;
    private readonly Func<DateTimeOffset?>? _earliestEvidence;
    private readonly object _gate = new();
    private AccessKind? _loggedKind;
    private PlusAccess? _loggedPlus;
    private FoundersStatus? _loggedFounders;

    public LicenseService(LicensePaths paths, ITrialRegistry? registry, bool writeRegistry,
        LicenseVerifier verifier, DateOnly releaseDate, ActionLogger? logger = null,
        Func<DateTimeOffset>? clock = null, Action? ensureDataFolder = null,
        ITrialRegistry? foundersRegistry = null, bool keepFounders = false,
        Func<DateTimeOffset?>? earliestEvidence = null)
    {
        Paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _registry = registry;
        // Registry writes happen only when a registry is given and writing was asked for. This
        // lets WriteTrial rely on _registry being non-null whenever this flag is set.
        _writeRegistry = writeRegistry && registry != null;
        _foundersRegistry = foundersRegistry;
        // Without a Founders file path there is no Founders year. ResolveFounders then reports
        // NotOnThisCopy, and ClaimFounders does nothing.
        _keepFounders = keepFounders && paths.FoundersFile != null;
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _releaseDate = releaseDate;
        _logger = logger;
        _clock = clock ?? (() => DateTimeOffset.Now);
        _ensureDataFolder = ensureDataFolder;
        _earliestEvidence = earliestEvidence;
    }

    /// <summary>
    /// Portable copies write no trial registry entry and keep no Founders year, so nothing is left
    /// on a machine the program only visits.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static LicenseService CreateDefault(ActionLogger? logger = null) => new(
        LicensePaths.Default,
        new MachineTrialRegistry(),
        writeRegistry: !LogPaths.IsPortable,
        LicenseVerifier.Production(),
        ReleaseInfo.ReleaseDate,
        logger,
        ensureDataFolder: LogPaths.EnsureCreated,
        foundersRegistry: new MachineFoundersRegistry(),
        keepFounders: !LogPaths.IsPortable,
        earliestEvidence: OldestLog);

    public LicensePaths Paths { get; }
    public DateOnly ReleaseDate => _releaseDate;

    public bool CanCheckLicenses => _verifier.HasKey;

    /// <summary>
    /// With persist false, the records are read and judged but never written back.
    /// </summary>
    public TechnicianAccess Evaluate(bool persist = true)
    {
        lock (_gate)
        {
            var now = _clock();
            // The trial is resolved first because Today() uses its LastSeen. The license's expiry
            // is then judged against the latest date this machine has seen, not just the clock.
            var trial = ResolveTrial(now, persist);
            var check = _verifier.Verify(ReadText(Paths.LicenseFile), Today(now, trial));
            var founders = ResolveFounders(now, persist);
            var access = TechnicianAccess.Evaluate(check, trial, _releaseDate, founders);
            LogIfChanged(access);
            return access;
        }
    }

    public TechnicianAccess StartTrialIfNotStarted()
    {
        lock (_gate)
        {
            var now = _clock();
            var resolution = TrialLogic.Resolve(
                ReadText(Paths.TrialFile),
                _registry?.Read(),
                HasTechnicianRecords(),
                now);
            // Only a trial that was never started gets a record. A running or ended trial is left
            // as it is.
            if (resolution.State.Status == TrialStatus.NotStarted)
            {
                var record = TrialLogic.Start(now);
                WriteTrial(TrialCodec.Encode(record), file: true, registry: true);
                _logger?.Info($"Technician mode trial started: {14} days.", LogId);
            }
            return Evaluate();
        }
    }

    public TechnicianAccess ClaimFounders()
    {
        lock (_gate)
        {
            if (!_keepFounders) return Evaluate();

            var now = _clock();
            var resolution = FoundersYear.Resolve(
                ReadText(Paths.FoundersFile),
                _foundersRegistry?.Read(),
                now,
                EarliestEvidence(),
                canRecord: true);
            // If there is no record to claim from, nothing is written.
            if (resolution.Record is not { } stated) return Evaluate();

            // Claim returns null when this record cannot be claimed now. In that case no record is
            // written and no claim is logged.
            if (FoundersYear.Claim(stated, now) is { } claimed)
            {
                var encoded = FoundersCodec.Encode(claimed);
                WriteFounders(encoded, file: true, registry: true);
                var state = FoundersYear.StateOf(claimed, now);
                _logger?.Info($"Founders Plus year claimed. It ends on {state.EndsOn:yyyy-MM-dd}.", LogId);
            }
            return Evaluate();
        }
    }

    public bool HasTechnicianRecords() => HasFiles(Paths.JobsFolder) || HasFiles(Paths.ProceduresFolder);

    /// <summary>
    /// This judges expiry by the clock alone, without the trial's LastSeen that Evaluate uses.
    /// </summary>
    public LicenseCheck Check(string? text) => _verifier.Verify(text, DateOnly.FromDateTime(_clock().DateTime));

    public LicenseEntryResult Enter(string? text)
    {
        lock (_gate)
        {
            var check = Check(text);
            if (!check.IsValid)
            {
                _logger?.Info($"A license was entered and not accepted: {check.Status}.", LogId);
                return new LicenseEntryResult(false, LicenseWording.CheckResult(check), check, Evaluate());
            }

            try
            {
                // text is non-null here, because a valid check needs non-blank text. The key is
                // stored trimmed, with one line ending.
                SaveText(Paths.LicenseFile, text!.Trim() + "\r\n");
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                _logger?.Warning("The license could not be saved.", LogId, exception.Message);
                return new LicenseEntryResult(false,
                    "The license is fine, but it could not be saved: " + exception.Message, check, Evaluate());
            }

            // A valid check always carries a License.
            var license = check.License!;
            _logger?.Info($"License {license.Id} ({license.Edition}) added.", LogId);
            var access = Evaluate();
            // A license may be valid yet past its updates date. The message then says so, for the
            // main access or for Plus, instead of the plain check result.
            var result = access.Kind == AccessKind.UpdatesEnded
                ? "License added. " + LicenseWording.UpdatesEnded(license.UpdatesUntil)
                : access.Kind != AccessKind.None && access.Plus == PlusAccess.UpdatesEnded
                    ? "License added. " + LicenseWording.PlusUpdatesEnded(license.UpdatesUntil)
                    : LicenseWording.CheckResult(check);
            return new LicenseEntryResult(true, result, check, access);
        }
    }

    public TechnicianAccess Remove()
    {
        lock (_gate)
        {
            // The license is read before deleting, so the log can still name the license that was
            // removed.
            var check = _verifier.Verify(ReadText(Paths.LicenseFile), DateOnly.FromDateTime(_clock().DateTime));
            try
            {
                if (File.Exists(Paths.LicenseFile)) File.Delete(Paths.LicenseFile);
                _logger?.Info(check.License is { } license
                    ? $"License {license.Id} ({license.Edition}) removed."
                    : "The saved license file was removed.", LogId);
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                _logger?.Warning("The license file could not be removed.", LogId, exception.Message);
            }
            return Evaluate();
        }
    }

    private TrialState ResolveTrial(DateTimeOffset now, bool persist)
    {
        var file = ReadText(Paths.TrialFile);
        var registry = _registry?.Read();
        var resolution = TrialLogic.Resolve(file, registry, HasTechnicianRecords(), now);
        // Only the copies the resolution marks as needing it are rewritten. Nothing is written
        // when there is no record.
        if (persist && resolution.Record is { } record && (resolution.WriteFile || resolution.WriteRegistry))
            WriteTrial(TrialCodec.Encode(record), resolution.WriteFile, resolution.WriteRegistry);
        return resolution.State;
    }

    private void WriteTrial(string encoded, bool file, bool registry)
    {
        if (file)
        {
            try
            {
                SaveText(Paths.TrialFile, encoded + "\r\n");
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                _logger?.Debug("Could not save the trial record: " + exception.Message, LogId);
            }
        }
        // The null-forgiving operator holds because _writeRegistry is false whenever _registry is
        // null.
        if (registry && _writeRegistry && !_registry!.Write(encoded))
            _logger?.Debug("Could not save the trial record in the registry.", LogId);
    }

    private FoundersState ResolveFounders(DateTimeOffset now, bool persist)
    {
        if (!_keepFounders) return FoundersState.NotOnThisCopy;

        var resolution = FoundersYear.Resolve(
            ReadText(Paths.FoundersFile),
            _foundersRegistry?.Read(),
            now,
            EarliestEvidence(),
            canRecord: true);
        if (persist && resolution.Record is { } record && (resolution.WriteFile || resolution.WriteRegistry))
            WriteFounders(FoundersCodec.Encode(record), resolution.WriteFile, resolution.WriteRegistry);
        return resolution.State;
    }

    private void WriteFounders(string encoded, bool file, bool registry)
    {
        if (file)
        {
            try
            {
                SaveText(Paths.FoundersFile, encoded + "\r\n");
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                _logger?.Debug("Could not save the Founders record: " + exception.Message, LogId);
            }
        }
        if (registry && _foundersRegistry != null && !_foundersRegistry.Write(encoded))
            _logger?.Debug("Could not save the Founders record in the registry.", LogId);
    }

    /// <summary>
    /// This returns the earliest sign of use on this machine: the first-use time of each valid
    /// trial record (file and registry) and the oldest log file. It returns null when none is
    /// found.
    /// </summary>
    private DateTimeOffset? EarliestEvidence()
    {
        var times = new System.Collections.Generic.List<DateTimeOffset>();
        foreach (var text in new[] { ReadText(Paths.TrialFile), _registry?.Read() })
        {
            if (TrialCodec.Decode(text) is (TrialSlot.Valid, { } record)) times.Add(record.FirstUse);
        }
        try
        {
            // Failing to search the log folder is not fatal. That source is simply skipped.
            if (_earliestEvidence?.Invoke() is { } log) times.Add(log);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger?.Debug("Could not look for earlier use: " + exception.Message, LogId);
        }
        return times.Count == 0 ? null : times.Min();
    }

    /// <summary>
    /// The creation time of the oldest file in the log folder.
    /// </summary>
    private static DateTimeOffset? OldestLog()
    {
        if (!Directory.Exists(LogPaths.Logs)) return null;
        DateTime? oldest = null;
        foreach (var file in new DirectoryInfo(LogPaths.Logs).EnumerateFiles())
        {
            var created = file.CreationTime;
            // CreationTime is local time, so the result carries the local offset.
            if (oldest is not { } known || created < known) oldest = created;
        }
        return oldest is { } time ? new DateTimeOffset(time) : null;
    }

    private static DateOnly Today(DateTimeOffset now, TrialState trial)
    {
        // If the clock reads earlier than a date already seen, the seen date wins. For example,
        // now is 3 Jan and LastSeen is 5 Jan, so today is 5 Jan. Moving the clock back cannot
        // revive an expired license.
        var last = trial.LastSeen is { } lastSeen && lastSeen > now ? lastSeen.ToOffset(now.Offset) : now;
        return DateOnly.FromDateTime(last.DateTime);
    }

    private void LogIfChanged(TechnicianAccess access)
    {
        // Access is logged only when kind, Plus or Founders status changes. This state is kept per
        // instance, so each new service logs once.
        if (_loggedKind == access.Kind && _loggedPlus == access.Plus && _loggedFounders == access.Founders.Status) return;
        _loggedKind = access.Kind;
        _loggedPlus = access.Plus;
        _loggedFounders = access.Founders.Status;
        var who = access.ValidLicense is { } license ? $", license {license.Id} ({license.Edition})" : string.Empty;
        _logger?.Info($"Technician mode: {access.Kind}, Plus: {access.Plus}, Founders: {access.Founders.Status}{who}.", LogId);
    }

    private string? ReadText(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            // A file over 16 KiB (16,384 bytes) is treated as absent, the same as an unreadable
            // one, rather than read.
            return info.Length > 16 * 1024 ? null : File.ReadAllText(path);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            _logger?.Debug("Could not read " + Path.GetFileName(path) + ": " + exception.Message, LogId);
            return null;
        }
    }

    private void SaveText(string path, string text)
    {
        // This can throw. Callers catch IOException and UnauthorizedAccessException.
        _ensureDataFolder?.Invoke();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing to a side file and then moving it over means a reader sees either the old text
        // or the new, never a half-written file.
        var temporary = path + ".new";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }

    private static bool HasFiles(string folder)
    {
        try
        {
            // Any file at any depth counts. A folder that cannot be searched counts as having no
            // records.
            return Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
