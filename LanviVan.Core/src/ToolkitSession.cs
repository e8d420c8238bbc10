using System.Runtime.Versioning;
using System.Text.Json;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Licensing;
using LanviVan.Core.Logging;
using LanviVan.Core.Portable;
using LanviVan.Core.Safety;

namespace LanviVan.Core;

/// <summary>Inputs to <see cref="ToolkitSession.ExecuteAsync"/> that control safety behavior.</summary>
public sealed record ExecutePreconditions(
    bool RestorePointRequired = true,
    bool OverrideRestoreFrequencyLimit = false,
    bool ProceedWithoutRestorePoint = false,
    string? RestorePointDescription = null,
    // The App sets it on its run pages; the restore-point rules here do not depend on it.
    bool OfferLargerPartition = false);

/// <summary>Outcome of <see cref="ToolkitSession.ExecuteAsync"/>, including safety side effects.</summary>
public sealed record ExecuteOutcome(
    ExecutionResult Result,
    RestorePointResult? RestorePoint,
    bool BlockedBySafety)
{
    public string? UndoFile { get; init; }
}

/// <summary>Shared services for one app session.</summary>
[SupportedOSPlatform("windows")]
public sealed class ToolkitSession : IDisposable
{
    /// <summary>
    /// This is set once and never reset, so WillCreateRestorePoint and CreateContext report true
    /// for every later run in the session.
    /// </summary>
    bool _restorePointCreatedThisSession;
    RestorePointResult? _lastRestorePointResult;

    public ActionLogger Logger { get; }
    public SafePathGuard PathGuard { get; }
    public RegistryBackupService RegistryBackup { get; }
    public RestorePointService RestorePoints { get; }
    public IReadOnlyList<IToolModule> Modules { get; }
    public DateTimeOffset StartedAt { get; }

    /// <summary>
    /// What this tool's licensing allows right now. Set once the license on
    /// this computer has been checked. Null until then, which is treated as
    /// full access.
    /// </summary>
    public Func<TechnicianAccess>? EditionAccess { get; set; }

    /// <summary>
    /// The reason this module may not be used under the current license, or
    /// null when it may. A module that belongs to another edition says so
    /// plainly rather than appearing to find nothing.
    /// </summary>
    public string? EditionBlock(IToolModule module)
    {
        ArgumentNullException.ThrowIfNull(module);

        // Modules of the ShopFloor edition are never blocked. When EditionAccess is still null,
        // nothing is blocked, so every module runs as if fully licensed until the license check
        // sets it.
        if (EditionAccess is null || Editions.EditionFor(module.Category) == Edition.ShopFloor)
        {
            return null;
        }

        return Editions.BlockedReason(EditionAccess(), module.Category);
    }

    /// <summary>
    /// The record of this session's own progress, which a USB session writes
    /// out when it finishes.
    /// </summary>
    public SessionLedger Ledger { get; } = new();

    public ToolkitSession(ActionLogger? logger = null)
    {
        // StartedAt is set before the registry backup service is built, because that service is
        // given it.
        StartedAt = DateTimeOffset.Now;
        LogPaths.EnsureCreated();
        Logger = logger ?? new ActionLogger();
        LogDataRoot(Logger);
        LogDataFolderGuard(Logger);
        PathGuard = new SafePathGuard(Logger);
        RegistryBackup = new RegistryBackupService(Logger, StartedAt);
        RestorePoints = new RestorePointService(Logger, RegistryBackup);
        Modules = ModuleRegistry.CreateAll();
    }

    /// <summary>
    /// Makes it plain where this run keeps its record, which for a portable
    /// copy may stay on the USB drive rather than on the machine it was
    /// plugged into. Any notice about the data folder is logged as a warning.
    /// </summary>
    static void LogDataRoot(ActionLogger logger)
    {
        DataRootInfo root = LogPaths.Current;
        if (root.IsPortable)
        {
            string kept = root.KeepsDataOnPortableDrive
                ? $"Portable mode: records for this PC are in {root.MachineRoot}, shared settings in {root.Root}."
                : $"Portable mode, but the records are on this PC in {root.Root}.";
            logger.Info($"{kept} Brightfix runs from {root.ExeFolder}, on {root.Drive}.", "app");
        }
        else
        {
            logger.Debug($"Records are kept in {root.Root}.", "app");
        }

        if (root.Notice is not null)
        {
            logger.Warning(root.Notice, "app", root.NoticeDetail);
        }
    }

    /// <summary>Logs what the data folder guard found at startup.</summary>
    static void LogDataFolderGuard(ActionLogger logger)
    {
        DataFolderGuardResult? guard = LogPaths.GuardResult;
        if (guard is null)
        {
            return;
        }

        // On a drive without permissions, the checks after this one are never logged.
        if (guard.NoPermissions)
        {
            logger.Debug("Data folder is on a drive without file permissions, so it was not locked down.", "safety");
            return;
        }

        // There is no return here, so a folder that was moved aside can also report Problem and
        // log both warnings.
        if (guard.MovedAsideTo is not null)
        {
            logger.Warning(
                $"Brightfix's data folder could not be trusted because {guard.Reason}. " +
                "It was moved aside, unchanged, and a new one was made.",
                "safety",
                guard.MovedAsideTo);
        }

        if (guard.Problem is not null)
        {
            logger.Warning("Brightfix's data folder could not be locked down.", "safety", guard.Problem);
            return;
        }

        if (guard.Secured)
        {
            logger.Debug("Data folder checked: only administrators can change it.", "safety");
        }
    }

    /// <summary>
    /// Whether a restore point will be created before running a module.
    /// </summary>
    public bool WillCreateRestorePoint(ExecutePreconditions preconditions) =>
        preconditions.RestorePointRequired && !_restorePointCreatedThisSession;

    /// <summary>Undoes a completed run, given the token it produced.</summary>
    public async Task<ExecutionResult> UndoAsync(
        IToolModule module,
        UndoToken token,
        IProgress<ToolProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Logger.Info($"Undoing {module.Name}", module.Id);

        ExecutionResult result;
        try
        {
            // Unlike ExecuteAsync, cancellation and failures are rethrown to the caller. The
            // ledger records the undo only when the module returns.
            result = await OffCaller(
                () => module.UndoAsync(CreateContext(progress), token, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Logger.Info($"Undo of {module.Name} was stopped part way.", module.Id);
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"Undo of {module.Name} failed", module.Id, ex);
            throw;
        }

        Ledger.Undid(module.Id, module.Name, result, DateTimeOffset.Now);
        if (result.Succeeded)
        {
            Logger.Info($"Undo of {module.Name}: {result.Summary}", module.Id);
        }
        else
        {
            Logger.Warning(
                $"Undo of {module.Name} did not fully work: {result.Summary}",
                module.Id,
                result.Errors.Count > 0 ? string.Join("; ", result.Errors) : null);
        }

        return result;
    }

    /// <summary>Builds the context a module receives, including the restore point flag.</summary>
    public ModuleContext CreateContext(
        IProgress<ToolProgress>? progress = null,
        IReadOnlyDictionary<string, string>? options = null) =>
        new()
        {
            Logger = Logger,
            PathGuard = PathGuard,
            RegistryBackup = RegistryBackup,
            Progress = progress ?? new Progress<ToolProgress>(),
            RestorePointCreated = _restorePointCreatedThisSession,
            Options = options ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        };

    /// <summary>
    /// Runs <paramref name="work"/> on a thread that is not the caller's.
    /// </summary>
    /// <remarks>
    /// A module is free to start its work by calling something that waits
    /// for the result (<c>.Result</c>, <c>.Wait()</c>,
    /// <c>GetAwaiter().GetResult()</c>). Those calls block the thread they
    /// run on. Called straight from a button press that would be the user
    /// interface thread, freezing the window. <see cref="Task.Run"/>
    /// puts the work on a thread it is safe to block, so whatever a module
    /// does the window still moves.
    /// </remarks>
    static Task<T> OffCaller<T>(Func<Task<T>> work, CancellationToken cancellationToken) =>
        Task.Run(work, cancellationToken);

    /// <summary>Runs preview analysis without changing anything.</summary>
    public async Task<AnalysisResult> AnalyzeAsync(
        IToolModule module,
        IProgress<ToolProgress>? progress = null,
        IReadOnlyDictionary<string, string>? options = null,
        CancellationToken cancellationToken = default)
    {
        // Availability is checked before the license, so a module missing from this computer
        // reports that reason even if it is also license-blocked.
        if (!module.IsAvailable(out string? unavailable))
        {
            Logger.Info($"{module.Name} is not available on this computer: {unavailable}", module.Id);
            return new AnalysisResult
            {
                ModuleId = module.Id,
                Summary = unavailable ?? "Not available on this computer.",
                BlockedReason = unavailable
            };
        }

        if (EditionBlock(module) is { } editionReason)
        {
            Logger.Info($"{module.Name} needs a Technician license, so it was not checked.", module.Id);
            return new AnalysisResult
            {
                ModuleId = module.Id,
                Summary = "Needs a Technician license.",
                BlockedReason = editionReason
            };
        }

        Logger.Info($"Checking {module.Name} (preview only, nothing is being changed)", module.Id);

        // Staged can yield null when no progress was given, hence the conditional Report.
        IProgress<ToolProgress>? staged = ToolProgress.Staged(progress, ProgressStage.Analyze);

        staged?.Report(new ToolProgress { ModuleId = module.Id, Message = $"Checking {module.Name}", PercentComplete = 0 });

        try
        {
            AnalysisResult result = await OffCaller(
                () => module.AnalyzeAsync(CreateContext(staged, options), cancellationToken),
                cancellationToken).ConfigureAwait(false);
            Logger.Info($"{module.Name}: {result.Summary}", module.Id);
            return result;
        }
        catch (OperationCanceledException)
        {
            Logger.Info($"{module.Name} was cancelled.", module.Id);
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"{module.Name} could not be checked", module.Id, ex);
            return new AnalysisResult
            {
                ModuleId = module.Id,
                Summary = "This check could not be completed.",
                BlockedReason = ex.Message
            };
        }
    }

    /// <summary>
    /// Runs selected actions for a module.
    /// </summary>
    public async Task<ExecuteOutcome> ExecuteAsync(
        IToolModule module,
        AnalysisResult analysis,
        ExecutePreconditions preconditions,
        IProgress<ToolProgress>? progress = null,
        IReadOnlyDictionary<string, string>? options = null,
        CancellationToken cancellationToken = default)
    {
        if (EditionBlock(module) is { } editionReason)
        {
            Logger.Info($"{module.Name} needs a Technician license, so nothing was run.", module.Id);
            return new ExecuteOutcome(ExecutionResult.Blocked(module.Id, editionReason), null, BlockedBySafety: false);
        }

        RestorePointResult? restorePoint = null;

        // A module that requires a restore point never runs without one,
        // whatever the caller asked for.
        if (module is IRequiresRestorePoint)
        {
            // The with expression makes a new record, so the caller's preconditions object is left
            // unchanged. Only this run sees the forced values.
            preconditions = preconditions with
            {
                RestorePointRequired = true,
                ProceedWithoutRestorePoint = false
            };
        }

        bool anySelectedAction = analysis.Changes.Any(c => c.Selected && c.Kind != ActionKind.Info);

        // At most one restore point is attempted per session, and only when some selected change
        // is more than Info. A run whose selected changes are all Info never triggers one.
        if (anySelectedAction && preconditions.RestorePointRequired && !_restorePointCreatedThisSession)
        {
            // The raw progress is used here with the RestorePoint stage set directly, so this
            // message is not tagged as the Execute stage.
            progress?.Report(new ToolProgress
            {
                ModuleId = module.Id,
                Message = "Creating a restore point first",
                Stage = ProgressStage.RestorePoint
            });

            string description = preconditions.RestorePointDescription ?? $"Brightfix before {module.Name}";

            // The || short-circuits, so Windows is asked about recent points only when the caller
            // did not already lift the limit. That is also why the log line below fires only when
            // the check itself caused the lift.
            bool liftLimit = preconditions.OverrideRestoreFrequencyLimit
                             || await Task.Run(RestorePoints.WouldWindowsSkipANewPoint).ConfigureAwait(false);

            if (liftLimit && !preconditions.OverrideRestoreFrequencyLimit)
            {
                Logger.Info(
                    "The newest restore point is less than a day old, so Windows would skip a new one. " +
                    "Lifting that limit for this one point.",
                    module.Id);
            }

            // Restore point creation runs on a pool thread for the same reason as OffCaller: so
            // that blocking work does not freeze the window.
            restorePoint = await Task.Run(
                () => RestorePoints.CreateAsync(description, liftLimit, cancellationToken)).ConfigureAwait(false);

            // This retries once, with the limit lifted. If the retry fails, the first result is
            // kept, so the block message and the ledger describe the original attempt.
            if (RestorePointService.ShouldAskAgainWithoutLimit(restorePoint, liftLimit))
            {
                Logger.Info(
                    "Windows skipped the restore point because it made one recently. " +
                    "Asking again with the 24 hour limit lifted for this one point.",
                    module.Id);

                RestorePointResult lifted = await Task.Run(
                    () => RestorePoints.CreateAsync(description, true, cancellationToken)).ConfigureAwait(false);

                if (lifted.IsSuccess)
                {
                    restorePoint = lifted;
                }
            }

            _lastRestorePointResult = restorePoint;

            if (restorePoint.IsSuccess)
            {
                Ledger.RestorePointMade(restorePoint.Description ?? description, DateTimeOffset.Now);
            }

            // A point that Windows suppressed because of its frequency limit still counts as made
            // for this session. Later runs then make no further attempts, and this run goes ahead
            // even when ProceedWithoutRestorePoint is false.
            if (restorePoint.IsSuccess ||
                restorePoint.Outcome == RestorePointOutcome.SuppressedByFrequencyLimit)
            {
                _restorePointCreatedThisSession = true;
            }
            else if (!preconditions.ProceedWithoutRestorePoint)
            {
                Logger.Warning($"{module.Name} was not run because no restore point could be created.", module.Id, restorePoint.Message);
                return new ExecuteOutcome(
                    ExecutionResult.Blocked(
                        module.Id,
                        "Nothing was changed because Windows could not create a restore point first. " +
                        restorePoint.Message),
                    restorePoint,
                    BlockedBySafety: true);
            }
            else
            {
                Logger.Warning(
                    $"Running {module.Name} without a restore point because the user chose to continue.",
                    module.Id);
            }
        }

        Logger.Info($"Running {module.Name}", module.Id);

        IProgress<ToolProgress>? executeProgress = ToolProgress.Staged(progress, ProgressStage.Execute);

        executeProgress?.Report(new ToolProgress { ModuleId = module.Id, Message = $"Running {module.Name}", PercentComplete = 0 });

        try
        {
            // The context is built after the restore point step, so RestorePointCreated reflects a
            // point made in this run.
            ModuleContext context = CreateContext(executeProgress, options);
            ExecutionResult result = await OffCaller(
                () => module.ExecuteAsync(context, analysis, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            Logger.Info($"{module.Name}: {result.Summary}", module.Id);

            // The run goes into the ledger before any restart handling. That way a portable exit
            // summary written for the restart includes this run.
            Ledger.Ran(module.Id, module.Name, result, DateTimeOffset.Now);

            // A restart ends the session, so note it before the machine goes
            // down.
            if (result.RestartsNow)
            {
                NoteRestartStarting(module.Name);
            }

            // The undo token is saved after the restart is noted and the portable session
            // finished. A failed save returns null rather than failing the run.
            string? undoFile = result.Undo is null ? null : SaveUndoToken(result.Undo);

            // When no point was made in this run, this returns the last restore point result from
            // an earlier run in the session. It may be null if none was ever attempted.
            return new ExecuteOutcome(result, restorePoint ?? _lastRestorePointResult, BlockedBySafety: false) { UndoFile = undoFile };
        }
        catch (OperationCanceledException)
        {
            Logger.Info($"{module.Name} was stopped by the user.", module.Id);
            return new ExecuteOutcome(
                new ExecutionResult
                {
                    ModuleId = module.Id,
                    Succeeded = false,
                    Summary = "Stopped before finishing.",
                    WasCancelled = true
                },
                restorePoint,
                BlockedBySafety: false);
        }
        catch (Exception ex)
        {
            Logger.Error($"{module.Name} failed", module.Id, ex);
            return new ExecuteOutcome(
                ExecutionResult.Blocked(module.Id, $"Something went wrong: {ex.Message}"),
                restorePoint,
                BlockedBySafety: false);
        }
    }

    /// <summary>
    /// Saves an undo token under the operations folder and returns its path.
    /// </summary>
    public string? SaveUndoToken(UndoToken token)
    {
        try
        {
            LogPaths.EnsureCreated();
            string dir = LogPaths.Undo;
            // The file name starts with the local creation stamp, for example
            // 20240102-030405-module.json. That makes ordinal descending order in LoadUndoTokens
            // newest first. Two tokens from the same module in the same second share a name, and
            // the later overwrites the earlier.
            string file = Path.Combine(dir, $"{token.CreatedUtc.ToLocalTime():yyyyMMdd-HHmmss}-{LogPaths.Sanitize(token.ModuleId)}.json");
            File.WriteAllText(file, JsonSerializer.Serialize(token, new JsonSerializerOptions { WriteIndented = true }));
            Logger.Info($"Saved undo information to {file}", token.ModuleId);
            return file;
        }
        catch (Exception ex)
        {
            Logger.Error("Could not save the undo information", token.ModuleId, ex);
            return null;
        }
    }

    /// <summary>Loads a previously saved undo token.</summary>
    /// <remarks>
    /// Undoing changes things on a computer that is then used as-is, so a
    /// record is only applied when it is trusted as written by an
    /// administrator. One that is not is skipped rather than believed.
    /// </remarks>
    public UndoToken? LoadUndoToken(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            if (!DataFolderGuard.IsTrustedFile(path))
            {
                Logger.Warning("Skipped an undo record that was not written by an administrator.", "app", path);
                return null;
            }

            // Deserialize returns null for a file whose JSON is the literal null, so callers must
            // handle null here as well as when the file is missing.
            return JsonSerializer.Deserialize<UndoToken>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Logger.Warning("Could not read an undo record.", "app", ex.Message);
            return null;
        }
    }

    /// <summary>Recent undo records in the operations folder, newest first.</summary>
    /// <remarks>
    /// A record that was not written by an administrator is not offered for
    /// undo: it could change a computer that is then used as-is.
    /// </remarks>
    public IReadOnlyList<(string Path, UndoToken Token)> LoadUndoTokens()
    {
        var tokens = new List<(string, UndoToken)>();

        try
        {
            if (!Directory.Exists(LogPaths.Undo))
            {
                return tokens;
            }

            // Newest first here depends on the file names beginning with the timestamp that
            // SaveUndoToken writes.
            foreach (string file in Directory.EnumerateFiles(LogPaths.Undo, "*.json").OrderDescending())
            {
                // A record failing the trust check is skipped with a warning before it is read at
                // all.
                if (!DataFolderGuard.IsTrustedFile(file))
                {
                    Logger.Warning("Skipped an undo record that was not written by an administrator.", "app", file);
                    continue;
                }

                try
                {
                    UndoToken? token = JsonSerializer.Deserialize<UndoToken>(File.ReadAllText(file));
                    // A file that parses to null is dropped rather than listed.
                    if (token is not null)
                    {
                        tokens.Add((file, token));
                    }
                }
                catch
                {
                    // Skip unreadable files.
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("Could not read the undo history.", "app", ex.Message);
        }

        return tokens;
    }

    /// <summary>
    /// Finishes a USB session by removing its own temporary files and
    /// writing the exit summary.
    /// </summary>
    public PortableExitSummary FinishPortableSession()
    {
        // Temporary files are removed first, so that files that could not be removed appear in the
        // summary as leftovers.
        IReadOnlyList<TempFileRecord> removed = TempFiles.Default.CleanUp();

        var summary = PortableExitSummaryBuilder.Build(
            LogPaths.Current,
            Ledger.RestorePoints,
            Ledger.Runs,
            CountRegistryBackups(RegistryBackup.SessionFolder),
            RegistryBackup.SessionFolder,
            removed);

        foreach (ExitSummaryItem item in summary.Items)
        {
            Logger.Info($"Left on this PC or the drive: {item.Name}: {item.Note}", "app");
        }

        foreach (string leftover in summary.LeftoverTempFiles)
        {
            Logger.Warning("A temporary file could not be removed.", "app", leftover);
        }

        return summary;
    }

    /// <summary>
    /// Notes that this computer is restarting and, for a portable copy,
    /// finishes the session before it does.
    /// </summary>
    void NoteRestartStarting(string moduleName)
    {
        Logger.Warning($"{moduleName} is restarting this PC now.", "app",
            "Brightfix will be closed by the restart.");

        if (!LogPaths.IsPortable)
        {
            return;
        }

        try
        {
            FinishPortableSession();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warning("Could not write the exit summary before the restart.", "app", ex.Message);
        }
    }

    /// <summary>Number of registry backup files in a folder and its subfolders.</summary>
    static int CountRegistryBackups(string folder)
    {
        try
        {
            // Only *.reg files are counted, and a missing folder counts as 0.
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.reg", SearchOption.AllDirectories).Count() : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Only the logger is disposed. The session owns it even when it was passed in by the caller.
    /// </summary>
    public void Dispose() => Logger.Dispose();
}
