using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Modules;

/// <summary>
/// Saves a copy of every third-party driver package so one can be put back by hand after a bad upgrade.
/// </summary>
/// <remarks>
/// <para>
/// The export does not change the PC. It runs only when its change is ticked.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class DriverBackupModule : IToolModule
{
    /// <summary>What this module is registered under.</summary>
    public const string ModuleId = "driver-backup";

    /// <summary>The option carrying the folder to write to.</summary>
    public const string FolderOption = "folder";

    private readonly Func<int> _countPackages;
    private readonly Func<string, string, ActionLogger, CancellationToken, Task<ProcessResult>> _run;

    /// <summary>
    /// The public constructor uses the real file count and process runner; the internal one lets
    /// both be swapped out.
    /// </summary>
    public DriverBackupModule() : this(CountPackages, RunProcess)
    {
    }

    internal DriverBackupModule(Func<int> countPackages,
        Func<string, string, ActionLogger, CancellationToken, Task<ProcessResult>> run)
    {
        _countPackages = countPackages;
        _run = run;
    }

    /// <summary>Identifies this tool.</summary>
    public string Id => ModuleId;

    /// <summary>Human-readable name.</summary>
    public string Name => "Driver Backup";

    /// <summary>Diagnostics group.</summary>
    public ToolCategory Category => ToolCategory.Diagnostics;

    /// <summary>Shown beneath the name.</summary>
    public string Description => "Saves a copy of every driver that did not come with Windows into " +
                                 "Brightfix's records, so a driver can be put back by hand later. Changes nothing on the PC.";

    /// <summary>Low risk, but the tick still asks.</summary>
    public RiskLevel RiskLevel => RiskLevel.Low;

    /// <summary>Opt-in.</summary>
    public bool IncludeInTuneUp => false;

    /// <summary>Nothing changes, so there is nothing to undo.</summary>
    public bool SupportsUndo => false;

    /// <summary>
    /// Where the copy goes when nothing else is decided, named after the time so a second copy does not replace
    /// the first.
    /// </summary>
    /// <param name="now">The instant to name the folder after.</param>
    public static string DefaultFolder(DateTime now) =>
        LogPaths.ForThisPc(Path.Combine("DriverBackups", now.ToString("yyyyMMdd-HHmmss")));

    /// <summary>The Windows tool that performs the export.</summary>
    public static string PnpUtilPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");

    /// <summary>
    /// The arguments that export every package into a folder.
    /// </summary>
    /// <param name="folder">The folder to write into.</param>
    public static string ExportArguments(string folder) =>
        "/export-driver * \"" + folder.TrimEnd('\\') + "\"";

    /// <inheritdoc />
    public bool IsAvailable(out string? unavailableReason)
    {
        // Build 14393 is the first build whose pnputil accepts /export-driver; older builds would
        // fail the command rather than export.
        if (Environment.OSVersion.Version.Build < 14393)
        {
            unavailableReason = "Saving drivers needs Windows 10 version 1607 or later.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    /// <inheritdoc />
    public Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // Counted at analysis time only to word the plan; the export itself always asks pnputil
        // for every package, so a package added since is still saved.
        int count = _countPackages();
        // A chosen folder that is empty or whitespace falls back to the timestamped default, so
        // the export never targets the working directory.
        string folder = context.Options.TryGetValue(FolderOption, out string? chosen) && !string.IsNullOrWhiteSpace(chosen)
            ? chosen! : DefaultFolder(DateTime.Now);

        // With no packages there is no change to tick, and ExecuteAsync then reports success with
        // nothing saved.
        var changes = count == 0
            ? Array.Empty<PlannedChange>()
            : new[]
            {
                new PlannedChange
                {
                    // IsReversible is true because the export only adds a folder; nothing on the
                    // PC has to be put back.
                    Kind = ChangeKind.ProcessCommand,
                    Description = $"Save a copy of the {count} driver package(s) that did not come with Windows " +
                                  "into Brightfix's records.",
                    Target = PnpUtilPath + " " + ExportArguments(folder),
                    IsReversible = true,
                    Risk = RiskLevel.Low,
                    Selected = true,
                    State = folder
                }
            };

        return Task.FromResult(new AnalysisResult
        {
            ModuleId = Id,
            Summary = count == 0
                ? "There are no third-party drivers to save."
                : $"{count} third-party driver package(s) can be saved.",
            Changes = changes
        });
    }

    /// <inheritdoc />
    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis,
        CancellationToken cancellationToken)
    {
        // The folder travels in State, so a change without a string State is passed over even when
        // ticked.
        PlannedChange? ticked = analysis.Changes.FirstOrDefault(c => c.Selected && c.State is string);
        if (ticked is null)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was ticked, so nothing was saved."
            };
        }

        // The folder is taken from the plan rather than worked out again, so the timestamp shown
        // at analysis is the one written to.
        string folder = (string)ticked.State!;
        return await ExportAsync(folder, context.Logger, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Exports every third-party package into <paramref name="folder"/> with pnputil and records the action.
    /// </summary>
    /// <param name="folder">The folder to write into; created if missing.</param>
    /// <param name="logger">Where the action is recorded.</param>
    /// <param name="cancellationToken">Cancels the export.</param>
    public async Task<ExecutionResult> ExportAsync(string folder, ActionLogger logger,
        CancellationToken cancellationToken)
    {
        // Created before pnputil runs, so the export has a folder to write into; an existing
        // folder is left as it is.
        Directory.CreateDirectory(folder);

        ProcessResult result = await _run(PnpUtilPath, ExportArguments(folder), logger, cancellationToken)
            .ConfigureAwait(false);

        // The outcome word puts timeout ahead of a failed start, and the exit code is logged
        // whatever happened.
        logger.Action("Saved the third-party drivers", Id, PnpUtilPath + " " + ExportArguments(folder),
            result.TimedOut ? "timed out" : result.StartFailed ? "could not start" : "finished",
            result.ExitCode);

        // Success rests on ProcessResult alone; a partial export that still exits cleanly counts
        // as saved.
        bool ok = result.Succeeded;
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = ok,
            Summary = ok
                ? $"Saved the drivers to {folder}."
                : $"The drivers could not all be saved (pnputil exit code {result.ExitCode}). The log has its output.",
            ChangesApplied = ok ? 1 : 0,
            Errors = ok ? Array.Empty<string>() : new[]
            {
                result.CombinedOutput.Trim() is { Length: > 0 } text
                    ? text[..Math.Min(400, text.Length)]
                    : "pnputil gave no output."
            }
        };
    }

    /// <inheritdoc />
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionResult.Blocked(Id,
            "Saving drivers changed nothing on the PC, so there is nothing to undo. Delete the folder if it is not needed."));

    /// <summary>
    /// Every package added beyond the Windows inbox is stored in %WINDIR%\INF as oemN.inf, so
    /// counting those files gives the number pnputil will export.
    /// </summary>
    private static int CountPackages()
    {
        try
        {
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            // A missing INF folder gives 0, which turns into the plan with no changes.
            return Directory.Exists(store) ? Directory.EnumerateFiles(store, "oem*.inf").Count() : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable store also gives 0, so analysis offers nothing instead of throwing.
            return 0;
        }
    }

    /// <summary>
    /// Thirty minutes leaves room for machines with many large packages; after that the result
    /// comes back as timed out.
    /// </summary>
    private static Task<ProcessResult> RunProcess(string file, string args, ActionLogger logger,
        CancellationToken cancellationToken) =>
        ProcessRunner.RunAsync(file, args, logger, source: ModuleId,
            timeout: TimeSpan.FromMinutes(30), cancellationToken: cancellationToken);
}
