using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.Modules;

/// <summary>
/// Two repairs people ask for by name: clearing a print queue that will not give up its documents, and
/// rebuilding the icon cache when icons show the wrong picture.
///
/// <para>
/// Both are rare when they are needed, so neither is part of the tune-up. Anyone who wants them can
/// still select them here.
/// </para>
///
/// <para>
/// Both are real changes, and both are flagged as such. The print queue bit deletes people's documents if
/// it is wrong, and the icon one closes every file explorer window on the machine. Neither runs until the
/// person selects it.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CommonRepairsModule : IToolModule
{
    public string Id => "repair-common";
    /// <summary>
    /// Id is also the module name passed to every Report and every log call in this class.
    /// </summary>
    public string Name => "Common Repairs";
    public ToolCategory Category => ToolCategory.Repair;

    public string Description =>
        "Two quick fixes: clear a stuck print queue, and rebuild the icon cache when icons go blank or show " +
        "the wrong picture. Both take a few seconds.";

    public RiskLevel RiskLevel => RiskLevel.Medium;
    /// <summary>
    /// Kept out of the tune-up, so these changes only ever come from an explicit selection.
    /// </summary>
    public bool IncludeInTuneUp => false;
    /// <summary>
    /// Both repairs delete files for good, so there is nothing to undo, and UndoAsync always
    /// returns Blocked.
    /// </summary>
    public bool SupportsUndo => false;

    /// <summary>The print spool folder. Everything touched here is under it, and nothing is recursive.</summary>
    private static string PrintQueueFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");

    public bool IsAvailable(out string? unavailableReason)
    {
        // The answer depends on elevation alone. Without it, neither repair is offered.
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Common Repairs needs to run as administrator.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        List<PlannedChange> changes = [];
        List<Finding> findings = [];
        List<string> warnings = [];

        context.Report(Id, "Checking the print queue", 30);
        ServiceSnapshot spooler = ServiceControl.Query("Spooler");

        // Stays 0 when the folder is missing or unreadable, so the summary then reads as if
        // nothing is stuck.
        int jobCount = 0;
        long queueBytes = 0;
        try
        {
            if (Directory.Exists(PrintQueueFolder))
            {
                var folder = new DirectoryInfo(PrintQueueFolder);
                foreach (FileInfo file in folder.EnumerateFiles())
                {
                    if (IsPrintJob(file))
                    {
                        jobCount++;
                    }

                    // Every file in the folder is added to the size, shadows and anything else
                    // included, while jobCount only counts .SPL files.
                    queueBytes += FileSpace.OnDisk(file);
                }
            }
        }
        catch (Exception ex)
        {
            warnings.Add("The print queue folder could not be read.");
            context.Logger.Warning("Could not read the print queue", Id, ex.Message);
        }

        // The print service has to be running for a queue to exist at all, and a stopped one is the thing
        // this repair puts right. A disabled one is the person's choice, so it is never switched back on.
        findings.Add(new Finding
        {
            Group = "Printing",
            Label = "Print service",
            Value = spooler.State switch
            {
                ServiceState.Running => "Running",
                ServiceState.Stopped => "Stopped",
                ServiceState.Missing => "Not installed",
                _ => "In between",
            },
            Severity = spooler.State == ServiceState.Stopped ? FindingSeverity.AdviceNotAll : FindingSeverity.Information,
            Detail = "Spooler, start type " + spooler.StartType,
        });
        findings.Add(new Finding
        {
            Group = "Printing",
            Label = "Documents waiting to print",
            Value = jobCount == 0 ? "None" : jobCount.ToString(),
            Severity = jobCount > 0 ? FindingSeverity.AdviceNotAll : FindingSeverity.Good,
            Detail = PrintQueueFolder,
        });

        // A missing service offers nothing and gives no warning. Only a disabled service gets a
        // warning, and neither case changes the service.
        if (spooler.State != ServiceState.Missing && !spooler.IsDisabled)
        {
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ServiceChange,
                Description = "Clear the print queue and restart the print service. " +
                              (jobCount > 0
                                  ? $"{jobCount} document{(jobCount == 1 ? "" : "s")} waiting to print will be lost " +
                                    "and will need printing again."
                                  : "Nothing is waiting to print, so nothing will be lost."),
                Target = PrintQueueFolder,
                BytesReclaimed = queueBytes,
                IsReversible = false,
                Selected = false,
                State = new CommonTarget(Repair.PrintQueue),
            });
        }
        else if (spooler.IsDisabled)
        {
            warnings.Add("The print service is switched off on this computer, so the print repair is not " +
                         "offered. Alberio does not change that setting.");
        }

        context.Report(Id, "Checking the icon cache", 70);

        // There is nothing here to measure, and the folder count does not say whether the cache is any
        // good, so this is always offered. It is plainly flagged as restarting Explorer, which is the
        // bit people worry about.
        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Description =
                "Rebuild the icon cache. Use this when icons are blank, wrong, or showing the old picture for a " +
                "program. Windows Explorer restarts, so any File Explorer windows you have open will close and the " +
                "taskbar will blink. Nothing is lost.",
            Target = "iconcache and thumbcache files, then restart Explorer",
            BytesReclaimed = 0,
            IsReversible = false,
            Selected = false,
            State = new CommonTarget(Repair.IconCache),
        });

        context.Report(Id, "Done", 100);

        // The method has no real awaits. This keeps it async so it matches the interface
        // signature.
        await Task.CompletedTask;

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = jobCount > 0
                ? $"{jobCount} document{(jobCount == 1 ? " is" : "s are")} stuck in the print queue."
                : "Nothing looks stuck. Both repairs are here if you need them.",
            Changes = changes,
            Findings = findings,
            Warnings = warnings,
        };
    }

    public async Task<ExecutionResult> ExecuteAsync(
        ModuleContext context,
        AnalysisResult analysis,
        CancellationToken cancellationToken)
    {
        // Changes whose State is not a CommonTarget are ignored, so only changes built by
        // AnalyzeAsync here are acted on, and only the ones the person selected.
        IReadOnlyList<PlannedChange> selected = analysis.Changes
            .Where(c => c.Selected && c.State is CommonTarget)
            .ToList();

        var warnings = new List<string>();
        var errors = new List<string>();
        var done = new List<string>();

        if (selected.Count == 0)
        {
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was selected, so nothing was changed.",
            };
        }

        foreach (PlannedChange change in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // There is no default branch. A Kind outside the two repairs does nothing, and it then
            // shows up in ChangesSkipped.
            switch (((CommonTarget)change.State!).Kind)
            {
                case Repair.PrintQueue:
                    await ClearPrintQueueAsync(context, done, warnings, errors, cancellationToken).ConfigureAwait(false);
                    break;

                case Repair.IconCache:
                    RebuildIconCache(context, done, warnings, errors);
                    break;
            }
        }

        context.Report(Id, "Done", 100);

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = done.Count == 0 ? "Nothing was changed." : string.Join(" ", done),
            ChangesApplied = done.Count,
            ChangesSkipped = selected.Count - done.Count,
            Warnings = warnings,
            Errors = errors,
        };
    }

    /// <summary>
    /// Stops the print service, deletes what is in its queue, and starts the service again.
    ///
    /// <para>
    /// The queue is only ever the two file types a print job is made of: the .SPL and its .SHD. Anything
    /// else that lands in that folder is somebody's problem, not this tool's to delete. Nothing is
    /// recursive, and the folder is a fixed path under System32, so there is nothing here for the path
    /// guard to refuse.
    /// </para>
    ///
    /// <para>
    /// The service is restarted in a finally block, because silently leaving printing switched off is far
    /// worse than a no-op run.
    /// </para>
    /// </summary>
    private async Task ClearPrintQueueAsync(
        ModuleContext context,
        List<string> done,
        List<string> warnings,
        List<string> errors,
        CancellationToken cancellationToken)
    {
        // Set before the stop is even tried. If StopAsync throws or gives up partway, the finally
        // below still tries to start the service again.
        bool stopAttempted = false;
        bool cleared = false;
        bool running = false;
        int before = 0;
        int gone = 0;
        int left = 0;

        try
        {
            try
            {
                context.Report(Id, "Stopping the print service", 20);

                // Captured before the stop, because once the service is down the process is gone and there is
                // nothing left to wait for.
                Process[] processes = Process.GetProcessesByName("spoolsv");
                try
                {
                    stopAttempted = true;
                    bool stopped = await ServiceControl.StopAsync(
                            "Spooler",
                            TimeSpan.FromSeconds(45),
                            context.Logger,
                            Id,
                            cancellationToken)
                        .ConfigureAwait(false);

                    context.Logger.Action(
                        stopped ? "Stopped the print service" : "Could not stop the print service",
                        Id,
                        "stop service Spooler",
                        stopped ? "stopped" : "still running",
                        stopped ? 0 : 1);

                    if (!stopped)
                    {
                        errors.Add("The print service would not stop, so the queue was left alone.");
                        // Leaving from inside the try still runs the outer finally, so the service
                        // is started again even though nothing was deleted.
                        return;
                    }

                    // A service reports stopped while its process is still winding down, and the files are locked
                    // until it is actually gone.
                    await WaitForExitAsync(processes, TimeSpan.FromSeconds(15), context, cancellationToken)
                        .ConfigureAwait(false);
                }
                finally
                {
                    foreach (Process p in processes)
                    {
                        p.Dispose();
                    }
                }

                context.Report(Id, "Clearing the queue", 45);

                // Counted first, otherwise the report never says how many documents there were, only how many
                // could not be removed.
                (before, gone, left) = await DeleteJobFilesAsync(context, cancellationToken)
                    .ConfigureAwait(false);
                // Only set once the deletes have finished. If anything before this throws, no done
                // entry is written, so the run does not count this repair as applied.
                cleared = true;

                context.Logger.Action(
                    "Cleared the print queue",
                    Id,
                    $"delete *.SPL and *.SHD in {PrintQueueFolder}",
                    $"{Words.Count(gone, "document", "documents")} removed, {Words.Count(left, "document", "documents")} still in use",
                    left > 0 ? 1 : 0);
            }
            catch (Exception ex)
            {
                errors.Add($"The print queue could not be cleared: {ex.Message}");
                context.Logger.Error("Could not clear the print queue", Id, ex);
            }
        }
        finally
        {
            // Keyed on the attempt rather than on the stop succeeding. A stop that timed out still
            // gets a start call, which leaves the service in a running state either way.
            if (stopAttempted)
            {
                context.Report(Id, "Starting the print service again", 70);

                // CancellationToken.None deliberately: cancelling has to be able to cancel a run, and it must
                // not be able to leave this machine without a print service.
                running = await ServiceControl.StartAsync(
                        "Spooler",
                        TimeSpan.FromSeconds(45),
                        context.Logger,
                        Id,
                        CancellationToken.None)
                    .ConfigureAwait(false);

                context.Logger.Action(
                    running ? "The print service is running" : "Could not start the print service",
                    Id,
                    "start service Spooler",
                    running ? "running" : "not running",
                    running ? 0 : 1);

                if (!running)
                {
                    errors.Add(
                        "The print service did not start again. Printing will not work until it does. " +
                        "Restart the computer, or start Print Spooler by hand in Services.");
                }
            }
        }

        // Built after the restart, so the summary says whether the print service is actually running again.
        if (cleared)
        {
            done.Add(DescribePrintQueue(before, gone, left, running));

            if (left > 0)
            {
                // Added as an error rather than a warning, so Succeeded is false whenever any
                // document is left behind, even though the repair still counts as done.
                errors.Add($"Restart the computer to let go of the stuck {(left == 1 ? "document" : "documents")}, then run this again if it is still there.");
            }
        }
    }

    /// <summary>
    /// Describes the outcome of clearing the print queue: how many documents there were, how many were
    /// removed, how many are still in use, and whether the print service was restarted.
    /// </summary>
    internal static string DescribePrintQueue(int jobsBefore, int jobsRemoved, int jobsLeft, bool serviceRunningAgain)
    {
        // Example: Them(1) is "it" and Them(2) is "them". Docs(1) gives "1 stuck document".
        string Them(int n) => n == 1 ? "it" : "them";
        string Docs(int n) => Words.Count(n, "stuck document", "stuck documents");
        string restarted = serviceRunningAgain ? " The print service was restarted." : "";

        // before 0 and left 0 reads as already empty. Example: (0, 0, 0, true) gives "The print
        // queue was already empty. The print service was restarted."
        if (jobsBefore == 0 && jobsLeft == 0)
        {
            return $"The print queue was already empty.{restarted}";
        }

        if (jobsLeft == 0)
        {
            return $"Removed {Docs(jobsRemoved)} from the print queue.{restarted}";
        }

        // Example: (2, 0, 2, true) gives "Could not remove 2 stuck documents because Windows was
        // still using them. The print service was restarted."
        if (jobsRemoved == 0)
        {
            return $"Could not remove {Docs(jobsLeft)} because Windows was still using {Them(jobsLeft)}." + restarted;
        }

        // Example: (3, 2, 1, false) gives "Removed 2 stuck documents. Could not remove 1 more
        // because Windows was still using it.", with no restart sentence because the service is
        // not running again.
        return $"Removed {Docs(jobsRemoved)}. Could not remove {jobsLeft} more because Windows was " +
               $"still using {Them(jobsLeft)}." + restarted;
    }

    private async Task<(int before, int removed, int left)> DeleteJobFilesAsync(
        ModuleContext context,
        CancellationToken cancellationToken)
    {
        // Counted before anything is removed, because once a file is gone it can no longer be counted, and
        // the whole point is to be able to say how many documents there were.
        List<FileInfo> pending = Directory.Exists(PrintQueueFolder)
            ? new DirectoryInfo(PrintQueueFolder).EnumerateFiles()
                .Where(f => f.Extension.Equals(".SPL", StringComparison.OrdinalIgnoreCase) ||
                            f.Extension.Equals(".SHD", StringComparison.OrdinalIgnoreCase))
                .ToList()
            : new List<FileInfo>();
        // Only .SPL files count as documents, so a queue holding 3 .SPL and 3 .SHD files reports 3
        // here, not 6.
        int before = pending.Count(IsPrintJob);

        var failures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Jobs go first, on their own. The list that comes back holds only the .SPL files that are
        // still on disk after every retry, and those are what decide which shadows are kept.
        List<FileInfo> jobs = pending.Where(IsPrintJob).ToList();
        jobs = await DeleteWithRetriesAsync(jobs, failures, cancellationToken).ConfigureAwait(false);

        // A job that is still present after the retries is in use, so its shadow is too. Removing the
        // shadow anyway when the job was refused would leave a half-printed document behind with nothing
        // referring to it, which is the other way of getting the queue stuck.
        var keptJobs = new HashSet<string>(
            jobs.Select(j => Path.GetFileNameWithoutExtension(j.Name)),
            StringComparer.OrdinalIgnoreCase);

        // This takes every .SHD whose job is not in keptJobs. That includes a shadow that never
        // had a .SPL beside it, because its name cannot be in keptJobs.
        await DeleteWithRetriesAsync(
                pending
                    .Where(f => !IsPrintJob(f) && !keptJobs.Contains(Path.GetFileNameWithoutExtension(f.Name)))
                    .ToList(),
                failures,
                cancellationToken)
            .ConfigureAwait(false);

        foreach (KeyValuePair<string, string> failure in failures)
        {
            context.Logger.Warning("Could not delete " + failure.Key, Id, failure.Value);
        }

        // Example: 3 jobs were counted and 1 is still locked after the retries, so this returns
        // (3, 2, 1). removed is derived rather than counted, so it always equals before minus
        // left.
        int left = jobs.Count;
        return (before, before - left, left);
    }

    /// <summary>
    /// Deletes a set of files, retrying briefly because stopping a service does not release its files at
    /// once. Returns whatever is still there after the retries, and records why each one could not go.
    /// </summary>
    private static async Task<List<FileInfo>> DeleteWithRetriesAsync(
        List<FileInfo> files,
        Dictionary<string, string> failures,
        CancellationToken cancellationToken)
    {
        List<FileInfo> pending = files;

        // There are at most 6 passes, with 500 ms before each pass after the first. That caps the
        // waiting at about 2.5 seconds, plus the time the deletes take. The loop ends early once
        // nothing is left.
        for (int attempt = 1; attempt <= 6 && pending.Count > 0; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (attempt > 1)
            {
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            }

            var stillThere = new List<FileInfo>();
            foreach (FileInfo item in pending)
            {
                try
                {
                    item.Delete();

                    // Checked rather than assumed: a delete can return while the file is still there.
                    item.Refresh();
                    if (item.Exists)
                    {
                        stillThere.Add(item);
                    }
                    else
                    {
                        // A file refused on an earlier pass that has now gone loses its earlier
                        // failure entry. That way only files that really stayed behind are logged.
                        failures.Remove(item.Name);
                    }
                }
                catch (FileNotFoundException)
                {
                    // Already gone counts as removed. It is not recorded as a failure and is not
                    // retried.
                    failures.Remove(item.Name);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Keyed by file name, compared without case, so a file that fails on several
                    // passes keeps only its most recent message.
                    failures[item.Name] = ex.Message;
                    stillThere.Add(item);
                }
            }

            pending = stillThere;
        }

        return pending;
    }

    /// <summary>Waits for the given processes to exit, bounded so a wedged process cannot hang the run.</summary>
    private async Task WaitForExitAsync(
        Process[] processes, TimeSpan timeout, ModuleContext context, CancellationToken cancellationToken)
    {
        // One deadline is shared by all the processes, so the 15 seconds is a total, not 15
        // seconds for each one.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);

        foreach (Process process in processes)
        {
            try
            {
                if (!process.HasExited)
                {
                    await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                context.Logger.Warning("The print service's process was still running after it reported stopped", Id);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // The process has already gone, which is what was being waited for.
            }
        }
    }

    /// <summary>
    /// Rebuilds the icon cache and restarts Explorer so it takes effect.
    ///
    /// <para>
    /// Deliberately restricted to <c>iconcache_*.db</c> and <c>thumbcache_*.db</c> in the one folder they
    /// live in, plus the older <c>IconCache.db</c>. Windows rewrites them the next time it needs an icon, so
    /// removing them loses nothing, and a pattern match is safer than listing names for a Windows release
    /// that may not write all of them.
    /// </para>
    /// </summary>
    private void RebuildIconCache(
        ModuleContext context, List<string> done, List<string> warnings, List<string> errors)
    {
        // Explorer comes straight back up when it is killed, which is what makes this rebuild run. When
        // that is switched off the shell goes away and does not return, so killing it would leave the
        // machine without a desktop until it is signed out.
        bool autoRestart = true;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
            // Only a DWORD value, which reads back as an int, can switch the restart off. A
            // missing key, a missing value or any other value type leaves autoRestart true.
            if (key?.GetValue("AutoRestartShell") is int value)
            {
                autoRestart = value != 0;
            }
        }
        catch (Exception ex)
        {
            context.Logger.Warning("Could not read AutoRestartShell", Id, ex.Message);
        }

        // Reported as an error, so the run does not succeed, and Explorer is never killed on this
        // path.
        if (!autoRestart)
        {
            errors.Add(
                "Windows is set not to restart the desktop by itself on this computer, so the icon cache " +
                "was left alone. Sign out and back in to rebuild it.");
            return;
        }

        // Elevated, this resolves to the signed-in account rather than ourselves. The icon cache belongs to
        // one account, so this rebuilds the account the tool is running as, and says so rather than
        // guessing which is meant.
        InteractiveUser? user = UserContext.Resolve(context.Logger);
        // The warning is only given when a different signed-in account was actually resolved. If
        // the resolve fails, there is no warning.
        if (user is not null && !user.IsProcessUser && user.Sid is not null)
        {
            warnings.Add("The icons rebuilt are for the account running this tool, not for the person signed " +
                         "in. Run it as them to fix theirs.");
        }

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string cacheFolder = Path.Combine(localAppData, "Microsoft", "Windows", "Explorer");

        int restarted = 0;
        try
        {
            context.Report(Id, "Closing Explorer for a moment", 30);

            // Explorer restarts itself on its own, which is the whole mechanism here, so the process has
            // to be gone before the cache files are removed or they come straight back.
            var killed = new List<Process>();
            foreach (Process process in Process.GetProcessesByName("explorer"))
            {
                try
                {
                    process.Kill();
                    // Counts processes that were killed, not windows. WaitForShell is only called
                    // when this is above zero.
                    restarted++;
                    killed.Add(process);
                }
                catch (Exception ex)
                {
                    context.Logger.Debug("Could not close an Explorer: " + ex.Message, Id);
                    // A process that could not be killed is disposed of here, because it is never
                    // added to killed and the loop below would not dispose of it.
                    process.Dispose();
                }
            }

            // Bounded against a total deadline, so a wedged Explorer cannot hold up the run.
            var deadline = DateTime.UtcNow.AddMilliseconds(1500);
            foreach (Process process in killed)
            {
                try
                {
                    // Math.Max stops a passed deadline from becoming a negative timeout. Once the
                    // 1.5 seconds are used up, each remaining wait only checks whether the process
                    // has exited.
                    process.WaitForExit((int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds));
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // It has exited, which is what was being waited for.
                }
                finally
                {
                    process.Dispose();
                }
            }

            context.Report(Id, "Removing the old icon files", 55);

            int removed = 0;
            foreach ((string folder, string[] patterns) in new[]
                     {
                         (cacheFolder, new[] { "iconcache_*.db", "thumbcache_*.db" }),
                         (localAppData, new[] { "IconCache.db" }),
                     })
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                // The folder is passed as its own allowed root, so the guard decides on the folder
                // itself. The file patterns below are not checked by it.
                PathVerdict verdict = context.PathGuard.Check(folder, new[] { folder });
                if (!verdict.Allowed)
                {
                    warnings.Add($"Skipped {folder}: {verdict.Reason}");
                    continue;
                }

                foreach (string pattern in patterns)
                {
                    // Patterns are matched in this one folder only, with no subfolders searched.
                    foreach (string file in Directory.EnumerateFiles(folder, pattern))
                    {
                        try
                        {
                            File.Delete(file);
                            removed++;
                        }
                        // A cache file still locked by a half-closed Explorer is expected and harmless:
                        // Windows rebuilds it the moment something asks for it again.
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }
            }

            context.Logger.Action(
                "Rebuilt the icon cache",
                Id,
                $"delete iconcache and thumbcache files in {cacheFolder}",
                $"{Words.Count(removed, "file", "files")} removed, {Words.Count(restarted, "Explorer window", "Explorer windows")} restarted",
                0);

            // removed can be 0 because every file was locked or none existed. Either way Explorer
            // was already restarted, and the message says so.
            done.Add(removed > 0
                ? $"Removed {removed} icon cache file{(removed == 1 ? "" : "s")} and restarted Explorer."
                : "The icon cache files were all in use, so Explorer was restarted without clearing them.");
        }
        catch (Exception ex)
        {
            errors.Add("The icon cache could not be rebuilt: " + ex.Message);
            context.Logger.Error("Could not rebuild the icon cache", Id, ex);
        }
        finally
        {
            // Only needed when Explorer was actually taken down.
            if (restarted > 0)
            {
                WaitForShell(context, warnings);
            }
        }
    }

    private void WaitForShell(ModuleContext context, List<string> warnings)
    {
        context.Report(Id, "Waiting for the desktop to come back", 85);

        // Polls once a second for up to 30 seconds. Thread.Sleep blocks the calling thread for
        // that whole time.
        DateTime limit = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < limit)
        {
            // Any explorer process counts as the desktop being back, whichever account it belongs
            // to.
            Process[] running = Process.GetProcessesByName("explorer");
            try
            {
                if (running.Length > 0)
                {
                    context.Logger.Info("The desktop came back on its own.", Id);
                    return;
                }
            }
            finally
            {
                foreach (Process p in running)
                {
                    p.Dispose();
                }
            }

            Thread.Sleep(1000);
        }

        // Only reached after the full 30 seconds without any explorer process. The run is not
        // failed; a warning is added instead.
        warnings.Add(
            "The desktop has not come back yet. If the taskbar is missing, press Ctrl+Shift+Esc, choose " +
            "Run new task, and type explorer.");
        context.Logger.Warning("Explorer had not restarted within 30 seconds", Id);
    }

    public Task<ExecutionResult> UndoAsync(
        ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionResult.Blocked(
            Id,
            "These repairs cannot be undone. Windows rebuilds the icon cache on its own, and print jobs " +
            "have to be sent again."));

    /// <summary>
    /// A print job is counted by its <c>.SPL</c> file; its matching <c>.SHD</c> is the shadow file that
    /// goes with it.
    /// </summary>
    internal static bool IsPrintJob(FileInfo file) =>
        file.Extension.Equals(".SPL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The only type ExecuteAsync accepts as a change's State, which keeps changes from other
    /// modules out.
    /// </summary>
    private sealed record CommonTarget(Repair Kind);

    private enum Repair
    {
        /// <summary>
        /// Values are explicit so the numbering stays fixed if more repairs are added.
        /// </summary>
        PrintQueue = 0,
        IconCache = 1,
    }
}
