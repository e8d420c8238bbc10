using System.IO;
using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Repairs Windows Update by rebuilding the folders it keeps its working files in.
///
/// It has one target, rebuilding Windows Update's working folders, and both phases
/// work for it: analyze detects, plans, reports size, blocks; execute requires the plan,
/// runs, returns a result object, and logs. Other modules can follow the same structure.
///
/// <para>Why a repair rather than a tune-up: the single biggest reason a normal user's
/// Windows Update goes wrong is that its working folders have got into a confused state
/// - a download half finished, the same update sitting there twice, or Windows updating
/// fine but remembering "Failed" next to it for ever. It is also the riskiest job in
/// the app.</para>
///
/// <para>What "safe and reversible" means for a folder rebuild. A Windows Update
/// working folder is a download-and-index area, not a program. Deleting its contents
/// while the Windows Update service is still holding files open either half-deletes
/// them or leaves Windows with nothing to find updates in, so the service is stopped
/// first - which the elevation gate is there for. Rebuilding the
/// database folder discards Windows' memory of "where were we?", so Windows then scans
/// afresh, which for a broken machine is the point. None of it touches Windows itself,
/// and the two folders this may move aside are fixed paths under %WINDIR%, never a value
/// read back out of a registry key.</para>
///
/// <para>"Nothing a restart cannot repair" - Windows restarts its own Windows Update
/// services when it next needs to check, so the worst outcome of getting this wrong is
/// another check or two, never a machine that cannot update itself.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUpdateRepairModule : IToolModule
{
    /// <summary>Stopped in this order, which Microsoft's own reset script uses.</summary>
    private static readonly string[] Services = ["wuauserv", "cryptsvc", "msiserver", "bits"];

    /// <summary>
    /// How this asks whether Windows is waiting on a restart. Injectable so a test can
    /// say Yes, which lets it reach the part it would otherwise never be able to test -
    /// that this stops and starts the services it is told about, and not one more. It
    /// means the caught-up case never writes log lines on a dev machine that built
    /// Brightfix yesterday, so the check cannot be made around in a test. In the app it
    /// is ServicingState.Read and nothing else will ever pass a different one.
    /// </summary>
    private readonly Func<RestartState> _restartState;

    /// <summary>
    /// The app always uses the real servicing-state read; the other constructor is internal.
    /// </summary>
    public WindowsUpdateRepairModule()
        : this(ServicingState.Read)
    {
    }

    /// <summary>Lets code test the real module without a key read. Not for the app.</summary>
    internal WindowsUpdateRepairModule(Func<RestartState> restartState)
    {
        _restartState = restartState;
    }

    public string Id => "repair-windows-update";
    public string Name => "Windows Update Repair";
    public ToolCategory Category => ToolCategory.Repair;

    public string Description =>
        "Fixes Windows Update when it is stuck, failing, or downloading the same update over and over. " +
        "Clears out its working files and lets Windows build them again. Your installed updates are not removed.";

    public RiskLevel RiskLevel => RiskLevel.High;

    /// <summary>Fixing updates is never part of a tune-up you did not ask for.</summary>
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        // Stopping the update services and renaming folders under the Windows directory both need
        // administrator rights, so the module is hidden without them.
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Windows Update Repair needs to run as administrator.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    /// <summary>
    /// Resolved on each read from the Windows folder, so the path follows the machine's actual
    /// Windows directory.
    /// </summary>
    private static string SoftwareDistribution =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution");

    /// <summary>
    /// The System folder, so this is catroot2 inside system32 on a normal install.
    /// </summary>
    private static string CatRoot2 =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "catroot2");

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        // A half-installed Windows is RestartNeeded, and every planned change is blocked
        // until it is resolved.
        AnalysisResult? servicingGate = ServicingState.Gate(Id, _restartState());
        // The restart gate comes before any service query or folder walk, so a machine waiting on
        // a restart gets no plan at all.
        if (servicingGate is not null)
        {
            context.Logger.Info("Windows is waiting for a restart, so Windows Update Repair is not offered.", Id);
            return servicingGate;
        }

        var findings = new List<Finding>();
        var warnings = new List<string>();

        context.Report(Id, "Checking the Windows Update services", 20);
        // Queried in the same order as Services, so findings list the services in stop order.
        var services = Services.Select(ServiceControl.Query).ToList();
        foreach (ServiceSnapshot s in services)
        {
            findings.Add(new Finding
            {
                Group = "Windows Update services",
                Label = s.DisplayName,
                Value = s.State switch
                {
                    ServiceState.Running => "Running",
                    ServiceState.Stopped => "Stopped",
                    ServiceState.Missing => "Not installed",
                    _ => "In between"
                },
                Severity = s.IsDisabled ? FindingSeverity.Issue : FindingSeverity.Info,
                Detail = $"{s.Name}, start type {s.StartType}"
            });
        }

        // A disabled service is not something this can wish into starting, and pretending
        // it can would be the dishonest green light the rule against one exists to prevent.
        var disabled = services.Where(s => s.IsDisabled).ToList();
        // Any one disabled service blocks the whole repair, because execution stops and restarts
        // all four and a disabled one could not come back up.
        if (disabled.Count > 0)
        {
            string names = string.Join(", ", disabled.Select(d => d.DisplayName));
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = $"{names} is switched off, so this repair cannot run.",
                Findings = findings,
                BlockedReason =
                    $"{names} is set to Disabled. This repair needs to stop and start it, and " +
                    "Brightfix does not change that setting on its own. Someone, or a policy on this " +
                    "computer, turned it off deliberately. Turn it back on first."
            };
        }

        context.Report(Id, "Measuring the Windows Update working folders", 60);
        var folders = new List<string>();
        long onDisk = 0;
        foreach (string folder in new[] { SoftwareDistribution, CatRoot2 })
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A folder that does not exist is skipped, not reported, and never becomes part of the
            // plan.
            if (!Directory.Exists(folder))
            {
                continue;
            }

            folders.Add(folder);

            // SoftwareDistribution can hold thousands of small files; measuring it on the
            // UI thread would make the window feel frozen, so it is measured off it.
            // Each folder is paired with its own size in the cell itself, because an empty
            // cell says nothing.
            long size = await Task.Run(() => Measure(folder, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            // Example: 1.5 GB in SoftwareDistribution and 20 MB in catroot2 give an onDisk total
            // of about 1.52 GB for the summary.
            onDisk += size;
            findings.Add(new Finding
            {
                Group = "Working folders",
                Label = Path.GetFileName(folder),
                Value = ByteSize.Format(size),
                Severity = FindingSeverity.Info,
                Detail = folder
            });
        }

        // With neither folder present there is nothing to move, so no change is planned and no
        // warnings are added.
        if (folders.Count == 0)
        {
            return new AnalysisResult
            {
                ModuleId = Id,
                Summary = "Windows Update's working folders are already gone. Nothing to repair here.",
                Findings = findings,
                Warnings = warnings
            };
        }

        warnings.Add(
            "The old folders are moved aside rather than deleted, so this uses no extra space straight " +
            "away but frees none either. Delete them once Windows Update is working again. The exact " +
            "paths are in the log.");

        context.Report(Id, "Done", 100);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = $"Ready to reset Windows Update. Its working folders hold {ByteSize.Format(onDisk)}.",
            Findings = findings,
            Warnings = warnings,
            Changes =
            [
                new PlannedChange
                {
                    // Selected is false, so the user must choose this change before ExecuteAsync
                    // will do anything.
                    Kind = ChangeKind.ProcessCommand,
                    Description =
                        $"Reset Windows Update. Its download folders are moved aside and rebuilt from " +
                        $"scratch ({ByteSize.Format(onDisk)}). Windows Update stops for about a minute " +
                        $"while this happens, then starts again. Updates you have already installed stay " +
                        $"installed. The next update check will be slower than usual.",
                    Target = string.Join(", ", folders),
                    BytesReclaimed = 0, // it frees nothing, however much it moves aside
                    IsReversible = false,
                    Selected = false,
                    State = new UpdateRepairTarget(folders)
                }
            ]
        };
    }

    /// <summary>On disk, so a cluster of small updates counts what it really uses.</summary>
    private static long Measure(string root, CancellationToken cancellationToken)
    {
        // Walked with an explicit stack instead of recursion, so a deep tree cannot exhaust the
        // call stack.
        long total = 0;
        var pending = new Stack<DirectoryInfo>();
        try
        {
            pending.Push(new DirectoryInfo(root));
        }
        catch
        {
            // If the root cannot be opened the folder counts as zero bytes instead of failing the
            // analysis.
            return 0;
        }

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            DirectoryInfo dir = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            try
            {
                // An unreadable directory is skipped and the walk continues with the rest; its
                // size is left out of the total.
                entries = dir.EnumerateFileSystemInfos();
            }
            catch
            {
                continue;
            }

            foreach (FileSystemInfo entry in entries)
            {
                // Links are not followed, so space outside the folder is never counted and a loop
                // cannot make the walk run forever.
                if (SafePathGuard.IsReparsePoint(entry))
                {
                    continue;
                }

                try
                {
                    if (entry is FileInfo file)
                    {
                        // Allocated size rather than length, so many small files count whole
                        // clusters.
                        total += FileSpace.OnDisk(file);
                    }
                    else if (entry is DirectoryInfo subDirectory)
                    {
                        pending.Push(subDirectory);
                    }
                }
                catch
                {
                }
            }
        }

        return total;
    }

    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Only the first selected change carrying this module's target is used; an unselected plan
        // counts as success with nothing done.
        PlannedChange? planned = analysis.Changes.FirstOrDefault(
            c => c.Selected && c.State is UpdateRepairTarget);
        if (planned?.State is not UpdateRepairTarget target)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was selected, so nothing was changed."
            };
        }

        // The state is checked again immediately before running, and the run is refused if
        // Windows has gone into a restart state since.
        ExecutionResult? gateResult = ServicingState.GateExecution(Id, _restartState());
        // The restart state is read again here because it may have changed since analysis; if it
        // has, no service is touched.
        if (gateResult is not null)
        {
            context.Logger.Info("Windows is waiting for a restart, so Windows Update Repair did not start.", Id);
            return gateResult;
        }

        var warnings = new List<string>();
        var errors = new List<string>();
        var moved = new List<string>();
        var stopped = new List<string>();

        try
        {
            // Stop the services that hold these folders before touching their contents.
            // In this order, which is the order Microsoft's own reset uses.
            for (int i = 0; i < Services.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string name = Services[i];
                // Stopping fills progress up to 30: with four services the steps report 7.5, 15,
                // 22.5 and 30.
                context.Report(Id, $"Stopping {name}", (i + 1) * 30d / Services.Length);

                if (await ServiceControl.StopAsync(name, TimeSpan.FromSeconds(60), context.Logger, Id, cancellationToken)
                        .ConfigureAwait(false))
                {
                    stopped.Add(name);
                }
                else
                {
                    // A service that will not stop does not end the run; the folder moves are
                    // still attempted and may fail as in use.
                    warnings.Add($"{name} would not stop, so part of this may not have worked.");
                }
            }

            // Moved aside rather than deleted: a "reset" that deletes its only copy of the
            // working files is a reset with no way back, which is exactly what this rule
            // refuses. The old folders are in the log.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            foreach (string folder in target.Folders)
            {
                cancellationToken.ThrowIfCancellationRequested();
                context.Report(Id, $"Moving {Path.GetFileName(folder)} aside", 50);

                // A timestamp down to the second keeps each run's renamed folder distinct, so an
                // earlier kept copy is never overwritten.
                string destination = folder + ".gstk-old-" + stamp;
                try
                {
                    // A rename, not a copy, so it is quick and uses no extra space, and Windows
                    // creates a fresh folder in its place.
                    Directory.Move(folder, destination);
                    moved.Add(destination);
                    context.Logger.Action(
                        "Moved a Windows Update working folder aside", Id,
                        $"move {folder} -> {destination}", "renamed", 0);
                }
                catch (IOException ex)
                {
                    // In use. Said plainly rather than as a stack trace, because this is
                    // the ordinary case and the fix is "restart and try again".
                    errors.Add(
                        $"{Path.GetFileName(folder)} is still in use and could not be moved. " +
                        "Restart the computer and run this again.");
                    // Each folder is tried on its own, so one that is in use does not stop the
                    // other from being moved.
                    context.Logger.Error($"Could not move {folder}", Id, ex);
                }
                catch (Exception ex)
                {
                    errors.Add($"{Path.GetFileName(folder)} could not be moved: {ex.Message}");
                    context.Logger.Error($"Could not move {folder}", Id, ex);
                }
            }
        }
        finally
        {
            // Whatever happened above, Windows Update is put back on from here, and in
            // the reverse order it was stopped in.
            await RestartServicesAsync(context, warnings, errors).ConfigureAwait(false);
        }

        // Reached only after the services have been started again in the finally block.
        context.Report(Id, "Done", 100);

        if (moved.Count > 0)
        {
            // Moving the folders aside frees no space, so this must not be allowed to sound as
            // if it did.
            warnings.Add(
                $"The old folders were kept, not deleted, in case this made things worse: {string.Join(" and ", moved)}. " +
                "Delete them once updates are working.");
        }

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = moved.Count == 0
                ? "Nothing was moved aside, so Windows Update is unchanged."
                : $"Reset Windows Update. {moved.Count} working folder{(moved.Count == 1 ? " was" : "s were")} " +
                  "moved aside and Windows will rebuild them on the next update check.",
            ChangesApplied = moved.Count,
            ChangesSkipped = target.Folders.Count - moved.Count,
            Warnings = warnings,
            Errors = errors
        };
    }

    /// <summary>
    /// Starts the four back up again, and always asks, rather than trusting that they
    /// came up. Whatever else fails, this is what keeps a computer able to take an update.
    /// </summary>
    private async Task RestartServicesAsync(ModuleContext context, List<string> warnings, List<string> errors)
    {
        // Started in reverse of the stop order, so bits comes back first and wuauserv last.
        for (int i = Services.Length - 1; i >= 0; i--)
        {
            string name = Services[i];
            // Every service restart reports 85, because the progress bar does not track individual
            // restarts.
            context.Report(Id, $"Starting {name} again", 85);

            bool started;
            try
            {
                // CancellationToken.None so that cancelling the repair cannot leave the update
                // services switched off.
                started = await ServiceControl.StartAsync(
                        name, TimeSpan.FromSeconds(60), context.Logger, Id, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A throwing start is treated the same as a failed one, so the loop still goes on
                // to try the other services.
                started = false;
                context.Logger.Error($"Could not start {name} again", Id, ex);
            }

            if (!started)
            {
                // Only wuauserv is the one that leaves the machine unable to update. The
                // others restart on their own, so a failure there is a note, not a stop.
                if (name.Equals("wuauserv", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(
                        "Windows Update did not start again. This computer is not receiving updates right now. " +
                        "Restart it, and if that does not fix it, start the Windows Update service by hand in Services.");
                }
                else
                {
                    warnings.Add($"{name} did not start again. A restart will normally bring it back.");
                }
            }
        }
    }

    /// <summary>
    /// Not reversible, said plainly. The old folders go
    /// back if someone renames them by hand, but that is a restore they have to do
    /// themselves, and pretending otherwise is how a tool loses someone's trust.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(
        ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        return Task.FromResult(ExecutionResult.Blocked(
            Id,
            "This repair cannot be undone from here. The old folders were kept, and their paths are in " +
            "the log if you need to put them back by hand."));
    }

    private sealed record UpdateRepairTarget(IReadOnlyList<string> Folders);
}
