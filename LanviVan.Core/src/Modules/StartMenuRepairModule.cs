/*
 * Diagnoses and repairs a Start menu and Windows search that will not open, as a tool module with
 * analyze, execute and undo steps. AnalyzeAsync reads a StartMenuSnapshot through StartMenuSystem.
 * The snapshot holds the build, the signed-in account, package status from a PowerShell
 * Get-AppxPackage query, the running shell processes, the search service and any pending restart.
 * The static BuildPlan turns it into findings, warnings and up to two planned changes, each
 * carrying a StartTarget as its State. ExecuteAsync takes the selected targets, registers packages
 * again through PowerShell Add-AppxPackage, then ends the shell processes, acts on the search
 * service and waits for the Start menu process to return. Analysis and execution reach the machine
 * only through the delegates in StartMenuSystem, and undo is always refused.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Restarts the Start menu and Windows search, and registers them again when Windows says they are broken.
/// </summary>
/// <remarks>
/// <para>
/// The Start menu is two pieces of Windows, <c>StartMenuExperienceHost</c> for the menu and
/// <c>SearchHost</c> for the search box. Closing them makes Windows start them again the next time the key is pressed.
/// </para>
/// <para>
/// If that does not work, the copy of the program that Windows keeps for this account may be damaged, and
/// registering the packages again with <c>Add-AppxPackage -Register -DisableDevelopmentMode</c> is offered.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class StartMenuRepairModule : IToolModule
{
    /// <summary>
    /// The machine actions this module uses. Analysis and execution call only through this field,
    /// so replacing it replaces every process, service and PowerShell call they make.
    /// </summary>
    private readonly StartMenuSystem _system;

    /// <summary>
    /// Uses a new instance of the real actions.
    /// </summary>
    public StartMenuRepairModule() : this(StartMenuSystem.Real) { }

    /// <summary>
    /// Accepts any StartMenuSystem, so each delegate can be swapped for one that returns prepared
    /// results.
    /// </summary>
    internal StartMenuRepairModule(StartMenuSystem system)
    {
        _system = system;
    }

    public string Id => "repair-start-menu";
    public string Name => "Start Menu and Search Repair";
    public ToolCategory Category => ToolCategory.Repair;

    public string Description =>
        "For a Start menu or search box that will not open. Restarts them first, and can register them again for your account, which is Microsoft's own fix. Your files are not touched.";

    public RiskLevel RiskLevel => RiskLevel.Medium;

    /// <summary>Not part of a one-click tune-up. Closing these shows on screen and causes a short delay.</summary>
    public bool IncludeInTuneUp => false;

    /// <summary>
    /// Nothing is recorded for undo, and UndoAsync always returns a blocked result.
    /// </summary>
    public bool SupportsUndo => false;

    /// <summary>
    /// Group names that findings are filed under. Package, process and restart findings share
    /// PackagesGroup.
    /// </summary>
    private const string AccountGroup = "Account";
    private const string PackagesGroup = "Start menu and search";
    private const string ServiceGroup = "Windows Search";

    /// <summary>The package the Start menu is supplied by.</summary>
    internal const string StartPackage = "Microsoft.Windows.StartMenuExperienceHost";

    /// <summary>The package that contains the search experience on Windows 11.</summary>
    internal const string SearchPackageWindows11 = "MicrosoftWindows.Client.CBS";

    /// <summary>The package that contains the search experience on Windows 10.</summary>
    internal const string SearchPackageWindows10 = "Microsoft.Windows.Search";

    /// <summary>
    /// Builds older than this are only offered the restart.
    /// </summary>
    internal const int OldestKnownBuild = 19041;

    /// <summary>
    /// Process name without ".exe", as Process.GetProcessesByName expects. Its return after the
    /// restart is what decides success.
    /// </summary>
    internal const string StartProcess = "StartMenuExperienceHost";
    /// <summary>
    /// Service name passed to ServiceControl for query, stop and start.
    /// </summary>
    internal const string SearchService = "WSearch";

    /// <summary>
    /// Full path to Windows PowerShell under the system folder, so the program that runs is fixed
    /// by location and not found by name.
    /// </summary>
    internal static string PowerShell =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// Manifests must sit one folder below this, and processes are only counted when their file
    /// lies under it.
    /// </summary>
    internal static string SystemAppsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemApps");

    /// <summary>
    /// Returns false with a reason when the process is not elevated. Otherwise the reason is null
    /// and the result is true.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        // Ending the shell processes and registering packages both need administrator rights.
        if (!Safety.ElevationService.IsElevated())
        {
            unavailableReason = "Start Menu and Search Repair needs to run as administrator.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    /// <summary>
    /// The two packages Windows supplies the Start menu and search from, in the order shown.
    /// </summary>
    internal static IReadOnlyList<string> PackagesFor(int build) =>
        [StartPackage, SearchPackageFor(build)];

    /// <summary>
    /// The search package is a different one on Windows 11 (build 22000 and later).
    /// </summary>
    internal static string SearchPackageFor(int build) =>
        build >= WindowsLifecycle.FirstWindows11Build ? SearchPackageWindows11 : SearchPackageWindows10;

    /// <summary>The name a package is shown under.</summary>
    private static string LabelFor(string package) =>
        package == StartPackage ? "Start menu" : "Search";

    /// <summary>
    /// Progress goes from 10 to 100 here. Reading is left to _system.Read, and the plan is copied
    /// field by field into the AnalysisResult.
    /// </summary>
    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        context.Report(Id, "Checking the Start menu and search", 10);

        var plan = BuildPlan(await _system.Read(context, cancellationToken).ConfigureAwait(false));

        context.Report(Id, "Done", 100);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = plan.Summary,
            Findings = plan.Findings,
            Changes = plan.Changes,
            Warnings = plan.Warnings
        };
    }

    /// <summary>
    /// A pure function of the snapshot, with no machine access. The same snapshot always gives the
    /// same findings, changes and summary.
    /// </summary>
    internal static StartPlan BuildPlan(StartMenuSnapshot s)
    {
        var findings = new List<Finding>();
        var changes = new List<PlannedChange>();
        var warnings = new List<string>();

        // The account finding is a problem when the process runs as someone other than the
        // signed-in user. That same flag later decides whether registration is offered.
        var user = s.User;
        findings.Add(new Finding
        {
            Group = AccountGroup,
            Label = "Repairs are for",
            Value = user.AccountName,
            Severity = user.IsProcessUser ? FindingSeverity.Info : FindingSeverity.Problem,
            Note = user.IsProcessUser
                ? null
                : "Brightfix is running as a different account, so registering the Start menu again is not offered: "
                  + $"it would register it for that account instead. Run Brightfix while signed in as {user.AccountName}, approving it with their own password, to get it.",
            Detail = user.Description
        });

        // packages collects only entries whose manifest passed the snapshot checks. anyProblem is
        // set by any missing or unhealthy package and marks registration as suggested.
        // notInstalled is set only for a missing Start package and takes priority in the summary.
        var packages = new List<PackageToRegister>();
        var anyProblem = false;
        var notInstalled = false;

        // A null list means the query failed or never ran. No package findings are made and
        // nothing can be queued for registration. A null Error is shown as "no answer".
        if (s.Packages.Packages is null)
        {
            findings.Add(new Finding
            {
                Group = PackagesGroup,
                Label = "Start menu and search apps",
                Value = "Could not check",
                Severity = FindingSeverity.Info,
                Note = "Only the restart is offered.",
                Detail = $"Get-AppxPackage failed: {s.Packages.Error ?? "no answer"}"
            });
            warnings.Add("Windows would not say how the Start menu and search are installed, so registering them again is not offered.");
        }
        else if (s.Build < OldestKnownBuild)
        {
            warnings.Add("This is an older version of Windows 10, so only the restart is offered.");
        }
        else
        {
            // Both packages for this build are matched by name, ignoring case, and the first match
            // is used.
            foreach (var name in PackagesFor(s.Build))
            {
                var p = s.Packages.Packages.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                var label = LabelFor(name);

                if (p is null)
                {
                    // A missing search package is a problem, but only a missing Start package
                    // changes the summary to say a restart will not help.
                    if (name == StartPackage) notInstalled = true;
                    anyProblem = true;
                    findings.Add(new Finding
                    {
                        Group = PackagesGroup,
                        Label = label,
                        Value = "Not installed for this account",
                        Severity = FindingSeverity.Problem,
                        Note = name == StartPackage
                            ? "Microsoft says there is no supported way to put the Start menu back. Use System Restore, or Reset this PC keeping your files."
                            : "Registering it again needs it to be installed. Windows Update or Reset this PC puts it back.",
                        Detail = $"Get-AppxPackage -Name {name} returned nothing."
                    });
                    // A missing package has no manifest, so the registration step below is skipped
                    // for it.
                    continue;
                }

                // Any status other than Ok marks a problem. See ShellPackage.IsOk.
                if (!p.IsOk) anyProblem = true;

                findings.Add(new Finding
                {
                    Group = PackagesGroup,
                    Label = label,
                    Value = p.IsOk ? "Installed, no problems reported" : $"Installed, Windows reports a problem ({p.Status})",
                    Severity = p.IsOk ? FindingSeverity.Ok : FindingSeverity.Problem,
                    Note = p.IsOk ? null : "Registering it again is the fix for this.",
                    Detail = $"{p.Name} {p.Version}, status {p.Status}, {p.InstallLocation}"
                });

                // Queued only when the manifest path is in ManifestsFound. The real snapshot adds
                // a manifest there only when it exists and passes RegisterScript. A healthy
                // package is still queued, so registration can be offered when nothing is wrong.
                if (p.Manifest is { } manifest && s.ManifestsFound.Contains(manifest))
                {
                    packages.Add(new PackageToRegister(p.Name, label, manifest));
                }
            }
        }

        // A name absent from Running or with a count of zero means not running. Unlike the search
        // process, this is marked as a problem.
        var running = s.Running.TryGetValue(StartProcess, out var startCount) && startCount > 0;
        findings.Add(new Finding
        {
            Group = PackagesGroup,
            Label = "Start menu process",
            Value = running ? "Running" : "Not running",
            Severity = running ? FindingSeverity.Info : FindingSeverity.Problem,
            Note = running ? null : "Windows normally keeps it running. Restarting it is the first fix.",
            Detail = "StartMenuExperienceHost.exe"
        });

        // Any of three search process names counts. If only SearchHost is running, the detail
        // reads "SearchHost.exe".
        var searchRunning = new[] { "SearchHost", "SearchApp", "SearchUI" }
            .Where(n => s.Running.TryGetValue(n, out var c) && c > 0).ToList();
        findings.Add(new Finding
        {
            Group = PackagesGroup,
            Label = "Search process",
            Value = searchRunning.Count > 0 ? "Running" : "Not running",
            Severity = FindingSeverity.Info,
            Note = searchRunning.Count > 0 ? null : "It starts when search is opened, so this is normal.",
            Detail = searchRunning.Count > 0 ? string.Join(", ", searchRunning.Select(n => $"{n}.exe")) : "SearchHost.exe, SearchApp.exe or SearchUI.exe"
        });

        // Computed once and used for both this finding's note and the restart change's
        // StartTarget, so the preview and the action match.
        var service = ServiceActionFor(s.Search);
        // Missing is tested before disabled, so a missing service reads "Not installed". Severity
        // is Info when missing, Problem when disabled or in any state but Running, and Ok
        // otherwise.
        findings.Add(new Finding
        {
            Group = ServiceGroup,
            Label = "Windows Search service",
            Value = s.Search.State switch
            {
                ServiceState.Missing => "Not installed",
                _ when s.Search.IsDisabled => "Turned off",
                ServiceState.Running => "Running",
                ServiceState.Stopped => "Stopped",
                _ => "Stuck starting or stopping"
            },
            Severity = s.Search.State == ServiceState.Missing ? FindingSeverity.Info
                : s.Search.IsDisabled || s.Search.State != ServiceState.Running ? FindingSeverity.Problem
                : FindingSeverity.Ok,
            Note = s.Search.State == ServiceState.Missing ? null
                : s.Search.IsDisabled
                    ? "Search still finds apps and settings, but not files. Someone turned it off on purpose, and Brightfix does not change that setting."
                    : service switch
                    {
                        ServiceAction.Start => "Restarting the Start menu and search starts it again.",
                        ServiceAction.Restart => "Restarting the Start menu and search restarts it.",
                        _ => null
                    },
            Detail = $"WSearch, start type {s.Search.StartType}"
        });

        // Informational only. A pending restart changes no change and no summary.
        if (s.Restart.RestartPending)
        {
            findings.Add(new Finding
            {
                Group = PackagesGroup,
                Label = "Waiting for a restart",
                Value = "Yes",
                Severity = FindingSeverity.Info,
                Note = "Windows is waiting to finish an update. A restart alone often fixes a Start menu that will not open.",
                Detail = "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired, HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending"
            });
        }

        // One sentence is added when the service will be started or restarted.
        var restartDescription = new List<string>
        {
            "Restart the Start menu and search. They close and come back by themselves within a few seconds. Nothing is lost."
        };
        if (service == ServiceAction.Start) restartDescription.Add("The Windows Search service is started again too.");
        if (service == ServiceAction.Restart) restartDescription.Add("The Windows Search service is restarted too.");

        // Always added and selected by default. Target lists every name in ShellProcesses with
        // ".exe", then "; start service WSearch" when the service is stopped, or "; stop and start
        // service WSearch" when it is stuck.
        changes.Add(new PlannedChange
        {
            Kind = ChangeKind.ProcessCommand,
            Description = string.Join(" ", restartDescription),
            Target = $"End {string.Join(", ", ShellProcesses.Select(p => $"{p}.exe"))} in this session, Windows starts them again"
                     + service switch { ServiceAction.Start => "; start service WSearch", ServiceAction.Restart => "; stop and start service WSearch", _ => "" },
            IsReversible = false,
            Selected = true,
            State = new StartTarget(StartStep.Restart) { Service = service }
        });

        // Offered only when the process runs as the signed-in account and at least one manifest
        // qualified. It is never preselected, and is suggested only when a problem was found.
        // Target is display text only; the script run comes from RegisterScript at run time.
        if (user.IsProcessUser && packages.Count > 0)
        {
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Description = $"Register the Start menu and search again for {user.AccountName}. This is Microsoft's fix when they will not open at all. "
                              + "They close and reopen while it runs, which takes under a minute. Your files are not touched, and pinned apps normally stay as they are.",
                Target = string.Join("; ", packages.Select(p => $"Add-AppxPackage -Path '{p.Manifest}' -Register -DisableDevelopmentMode")),
                IsReversible = false,
                Selected = false,
                Suggested = anyProblem,
                State = new StartTarget(StartStep.Register)
                {
                    Packages = packages,
                    Service = ServiceAction.None,
                    Account = user.AccountName
                }
            });
        }

        // Precedence runs: missing Start package, then any package problem, then a stopped Start
        // process, then nothing wrong. For example, a missing Start package with the process also
        // stopped gives the first text.
        var summary = notInstalled
            ? "The Start menu is not installed for this account. Restarting it will not help."
            : anyProblem
                ? "Windows reports a problem with the Start menu or search. Registering them again is the fix."
                : !running
                    ? "The Start menu is not running. Restarting it is the first thing to try."
                    : "Nothing looks wrong from here. If Start or search will not open, restart them first.";

        return new StartPlan(summary, findings, changes, warnings);
    }

    /// <summary>
    /// The single action the search service needs when the two processes are closed, decided the same way
    /// for the preview and for what is done.
    /// </summary>
    internal static ServiceAction ServiceActionFor(ServiceSnapshot service) =>
        service.State == ServiceState.Missing || service.IsDisabled ? ServiceAction.None
        : service.State == ServiceState.Stopped ? ServiceAction.Start
        : service.State == ServiceState.Other ? ServiceAction.Restart
        : ServiceAction.None;

    /// <summary>
    /// None covers a running, missing or disabled service. Start is for a stopped one, and Restart
    /// is for the state ServiceState.Other.
    /// </summary>
    internal enum ServiceAction { None, Start, Restart }
    /// <summary>
    /// Register is declared before Restart, so ordering the steps by Step in ExecuteAsync puts
    /// registration first.
    /// </summary>
    internal enum StartStep { Register, Restart }

    // ---------------------------------------------------------------------
    // Execution
    // ---------------------------------------------------------------------

    /// <summary>
    /// Registration first, so that it can finish before the shell processes are closed.
    /// </summary>
    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Only selected changes whose State is a StartTarget are used, so other modules' changes
        // in the same analysis are ignored.
        var steps = analysis.Changes
            .Where(c => c.Selected && c.State is StartTarget)
            .Select(c => (StartTarget)c.State!)
            .OrderBy(t => t.Step)
            .ToList();

        // Nothing selected counts as success, with zero changes applied.
        if (steps.Count == 0)
        {
            return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was selected, so nothing was changed." };
        }

        var done = new List<string>();
        var warnings = new List<string>();
        var errors = new List<string>();
        var applied = 0;

        // Only the first target of each kind is acted on.
        var register = steps.FirstOrDefault(t => t.Step == StartStep.Register);
        var restart = steps.FirstOrDefault(t => t.Step == StartStep.Restart);

        if (register is not null)
        {
            context.Report(Id, "Registering the Start menu and search again", 20);
            if (await RegisterAsync(context, register, done, errors, cancellationToken).ConfigureAwait(false)) applied++;
        }

        // The restart also runs when only registration was selected. It then takes no service
        // action and, because restart is null, adds nothing to applied. Example: registration
        // alone selected and succeeding gives one step, one applied, none skipped. Cancellation is
        // checked once here, and RestartAsync then runs to its end.
        if (restart is not null || register is not null)
        {
            // Restarted last, so nothing else is running against it any more.
            cancellationToken.ThrowIfCancellationRequested();
            context.Report(Id, "Restarting the Start menu and search", 70);
            if (await RestartAsync(context, restart?.Service ?? ServiceAction.None, done, warnings, errors).ConfigureAwait(false) && restart is not null) applied++;
        }

        context.Report(Id, "Done", 100);

        // Success means no errors, so a warning such as a process that could not be closed does
        // not fail the run. ChangesSkipped counts selected steps that did not succeed.
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = done.Count > 0 ? string.Join(" ", done) : "Nothing was changed.",
            ChangesApplied = applied,
            ChangesSkipped = steps.Count - applied,
            Warnings = warnings,
            Errors = errors
        };
    }

    /// <summary>
    /// Each package is registered in its own PowerShell run with a three-minute limit. One failure
    /// does not stop the others. True is returned when at least one succeeded, while every failure
    /// still lands in errors.
    /// </summary>
    private async Task<bool> RegisterAsync(ModuleContext context, StartTarget target, List<string> done, List<string> errors, CancellationToken cancellationToken)
    {
        // The account is checked again rather than trusting the plan, because registering as a different
        // account would put the packages in the wrong place.
        var user = _system.User(context);
        // Returns before any package is touched, so nothing is registered when the account no
        // longer matches.
        if (!user.IsProcessUser)
        {
            errors.Add($"The Start menu was not registered again, because Brightfix is now running as a different account from {user.AccountName}. It would have been registered for the wrong person.");
            return false;
        }

        var succeeded = 0;

        foreach (var package in target.Packages)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The script is built again from the stored manifest against the current
            // SystemAppsFolder. A path that no longer passes is reported, not run.
            var script = RegisterScript(package.Manifest);
            if (script is null)
            {
                errors.Add($"{package.Label} was not registered again: its location is not where Windows keeps it.");
                continue;
            }

            var result = await _system.Run(PowerShell, PowerShellArguments(script), TimeSpan.FromMinutes(3), context, cancellationToken).ConfigureAwait(false);
            // Success adds a message to done and failure adds one to errors, so the summary and
            // error list show each package separately.
            var (ok, message) = DescribeRegister(package.Label, result);

            if (ok)
            {
                succeeded++;
                done.Add(message);
            }
            else
            {
                errors.Add(message);
            }
        }

        return succeeded > 0;
    }

    private async Task<bool> RestartAsync(ModuleContext context, ServiceAction service, List<string> done, List<string> warnings, List<string> errors)
    {
        // Closed lists names where at least one instance was ended. Failed lists names where
        // ending any instance threw.
        var ended = _system.EndProcesses(ShellProcesses, context);

        if (ended.Failed.Count > 0)
        {
            // Processes that would not close are warnings, not errors. Success is judged only by
            // whether the Start menu comes back.
            warnings.Add($"Windows would not let Brightfix close {Words.List(ended.Failed.Select(f => $"{f}.exe").ToList(), 3)}. Signing out and back in restarts them.");
        }

        // A search service stuck starting or stopping is stopped first, then started; a stopped one is only started.
        var serviceOk = true;
        // A stuck service is restarted and a stopped one is started. Any other action leaves it
        // alone.
        if (service == ServiceAction.Restart) await _system.StopService(SearchService, context).ConfigureAwait(false);
        if (service is ServiceAction.Start or ServiceAction.Restart)
        {
            serviceOk = await _system.StartService(SearchService, context).ConfigureAwait(false);
            // A failed start adds a warning, and the missing service suffix in DescribeRestart is
            // the only other sign of it.
            if (!serviceOk) warnings.Add("The Windows Search service did not start. Search still finds apps and settings. A restart normally brings it back.");
        }

        // Windows takes a few seconds to notice the close and open the menu again, and nothing has to be done
        // for that to happen. The process being absent here is the expected state while it works.
        var startBack = false;
        // Checks once a second, for at most 15 tries or about 15 seconds. It stops as soon as
        // IsRunning sees the Start menu process again. The real IsRunning applies the same session
        // and folder filter as the snapshot.
        for (var attempt = 0; attempt < 15 && !startBack; attempt++)
        {
            await _system.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            startBack = _system.IsRunning(StartProcess);
        }

        // The search process is not waited for, since it only starts when search is opened.
        var message = DescribeRestart(ended.Closed, startBack, service, serviceOk);

        if (startBack)
        {
            done.Add(message);
            return true;
        }

        errors.Add(message);
        return false;
    }

    /// <summary>
    /// The service suffix is added only when that action succeeded, whether or not the menu came
    /// back. An empty closed list with startBack true gives the "were not running" sentence.
    /// </summary>
    internal static string DescribeRestart(IReadOnlyList<string> closed, bool startBack, ServiceAction service, bool serviceOk)
    {
        var suffix = service switch
        {
            ServiceAction.Start when serviceOk => " Started the Windows Search service.",
            ServiceAction.Restart when serviceOk => " Restarted the Windows Search service.",
            _ => ""
        };

        return startBack
            ? (closed.Count == 0
                ? "The Start menu and search were not running, and Windows has started the Start menu again."
                : "Restarted the Start menu and search. Search starts again the next time you open it.") + suffix
            : "The Start menu has not come back by itself yet. Press the Windows key. If nothing opens, sign out and back in, or restart the computer." + suffix;
    }

    /// <summary>
    /// Registers a package from the copy of it that Windows keeps in the system apps folder. Any other
    /// manifest location is refused.
    /// </summary>
    internal static string? RegisterScript(string manifest, string? systemApps = null)
    {
        // A different root can be passed in, and the real SystemApps folder is the default.
        systemApps ??= SystemAppsFolder;

        string full;
        try
        {
            // GetFullPath resolves ".." segments, so a path such as
            // SystemApps\X\..\..\Other\AppxManifest.xml is judged by where it really points. A
            // path it cannot resolve is refused.
            full = Path.GetFullPath(manifest);
        }
        catch
        {
            return null;
        }

        var folder = Path.GetDirectoryName(full);
        // The file must be AppxManifest.xml sitting directly in a subfolder of the root.
        // <root>\Pkg\AppxManifest.xml passes, while <root>\Pkg\Sub\AppxManifest.xml fails because
        // its grandparent is Pkg. TrimEnd makes the root match the form GetDirectoryName returns.
        if (folder is null
            || !Path.GetFileName(full).Equals("AppxManifest.xml", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetDirectoryName(folder), Path.GetFullPath(systemApps).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            // This string is pasted into a command line below, so it may not contain the one character that
            // ends a quoted string there. Real paths cannot either.
            || full.Contains('"'))
        {
            return null;
        }

        // The path goes inside a single-quoted PowerShell string, where a quote is written twice:
        // a'b becomes a''b. The script exits 0 on success and 2 on failure, and doubled braces are
        // literal braces in the C# string.
        var quoted = full.Replace("'", "''");

        // A failure reason is written to standard error as a code, because the exception text is localised.
        return $"try {{ Add-AppxPackage -Path '{quoted}' -Register -DisableDevelopmentMode -ErrorAction Stop; exit 0 }} " +
               $"catch {{ [Console]::Error.WriteLine(('0x{{0:X8}}' -f $_.Exception.HResult)); exit 2 }}";
    }

    /// <summary>
    /// Asked of Windows rather than read from its files, because Windows knows which apps are registered for an account.
    /// </summary>
    /// <remarks>
    /// The package names and the SID are written into the script, so each is checked for shape first.
    /// </remarks>
    internal static string? QueryScript(IReadOnlyList<string> packages, string? userSid)
    {
        // Names may hold only letters, digits, dots and hyphens, so none can close the single
        // quotes around it. One bad name refuses the whole script.
        if (packages.Any(p => !Regex.IsMatch(p, @"^[A-Za-z0-9.\-]+$")))
        {
            return null;
        }

        // A SID is checked for shape before it is written into a command line, for the same reason as above.
        if (userSid is not null && !Regex.IsMatch(userSid, @"^S-1-[0-9\-]+$"))
        {
            // ReadSnapshotAsync treats a null script as an account that could not be identified.
            return null;
        }

        // Two names A and B become 'A','B' inside @( ).
        var list = string.Join(",", packages.Select(p => $"'{p}'"));
        // Without a SID, no -User is passed, and Get-AppxPackage reports for the account running
        // PowerShell.
        var user = userSid is null ? "" : $" -User '{userSid}'";

        // Each match becomes an object with four string fields. Passing @($r) as -InputObject
        // keeps the output a JSON array even for zero or one package, which ParsePackages
        // requires. -Compress keeps it on one line.
        return $"$ErrorActionPreference = 'Stop'; try {{ $r = foreach ($n in @({list})) {{ Get-AppxPackage -Name $n{user} | ForEach-Object {{ [pscustomobject]@{{ Name = [string]$_.Name; Version = [string]$_.Version; Status = [string]$_.Status; InstallLocation = [string]$_.InstallLocation }} }} }}; ConvertTo-Json -InputObject @($r) -Compress; exit 0 }} catch {{ [Console]::Error.WriteLine(('0x{{0:X8}}' -f $_.Exception.HResult)); exit 2 }}";
    }

    /// <summary>
    /// The whole script is one double-quoted -Command argument. This is why RegisterScript refuses
    /// paths containing a double quote.
    /// </summary>
    internal static string PowerShellArguments(string script) =>
        $"-NoProfile -NonInteractive -Command \"{script}\"";

    /// <summary>
    /// Exactly one of Packages and Error is set. Start failure and timeout are checked before the
    /// exit code. A nonzero exit shows "error" with the code from standard error when one is found,
    /// and otherwise "exit code" with the number.
    /// </summary>
    internal static PackageQuery ReadQuery(ProcessResult result)
    {
        if (result.StartFailed) return new PackageQuery(null, "PowerShell would not start");
        if (result.TimedOut) return new PackageQuery(null, "PowerShell did not answer in time");

        if (result.ExitCode != 0)
        {
            var code = ErrorCode(result.StandardError);
            return new PackageQuery(null, code is null ? $"exit code {result.ExitCode}" : $"error {code}");
        }

        // Output that cannot be parsed is an error even after a clean exit.
        var packages = ParsePackages(result.StandardOutput);
        return packages is null
            ? new PackageQuery(null, "the answer could not be read")
            : new PackageQuery(packages, null);
    }

    /// <summary>
    /// One package, as Windows reports it.
    /// </summary>
    internal sealed record ShellPackage(string Name, string Version, string Status, string InstallLocation)
    {
        /// <summary>
        /// Only the text "Ok", in any case, counts as healthy. Any other status, including empty or
        /// missing, is a problem.
        /// </summary>
        public bool IsOk => string.Equals(Status, "Ok", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null when no install location was reported. Otherwise it is that folder with
        /// AppxManifest.xml added.
        /// </summary>
        public string? Manifest => string.IsNullOrWhiteSpace(InstallLocation)
            ? null
            : Path.Combine(InstallLocation, "AppxManifest.xml");
    }

    internal sealed record PackageQuery(IReadOnlyList<ShellPackage>? Packages, string? Error);

    internal static IReadOnlyList<ShellPackage>? ParsePackages(string output)
    {
        // The last trimmed line beginning with '[' is used, so anything PowerShell printed before
        // the JSON is ignored. No such line gives null.
        var line = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith('['));
        if (line is null) return null;

        try
        {
            using var document = JsonDocument.Parse(line);
            // A root that is not an array gives null, while an empty array gives an empty list.
            if (document.RootElement.ValueKind != JsonValueKind.Array) return null;

            var packages = new List<ShellPackage>();

            foreach (var item in document.RootElement.EnumerateArray())
            {
                // Items that are not objects, or lack a non-blank string Name, are skipped. Text
                // returns null for a field that is absent or not a string.
                if (item.ValueKind != JsonValueKind.Object) continue;

                static string? Text(JsonElement e, string name) =>
                    e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

                var name = Text(item, "Name");
                if (string.IsNullOrWhiteSpace(name)) continue;

                packages.Add(new ShellPackage(name, Text(item, "Version"), Text(item, "Status"), Text(item, "InstallLocation")));
            }

            return packages;
        }
        catch (JsonException)
        {
            // Malformed JSON gives null, the same as missing output, which ReadQuery reports as
            // unreadable.
            return null;
        }
    }

    /// <summary>The error code written to standard error, in the form 0x followed by eight hex digits.</summary>
    internal static string? ErrorCode(string? standardError)
    {
        // The first match anywhere in the text is used, and null text is treated as empty.
        // "0xabcdef12" becomes "0xABCDEF12": the whole match is uppercased and then the prefix is
        // set back to "0x".
        var match = Regex.Match(standardError ?? "", "0x[0-9A-Fa-f]{8}");
        return match.Success ? match.Value.ToUpperInvariant().Replace("0X", "0x") : null;
    }

    /// <summary>
    /// The label sets the wording: "Start menu" becomes "the Start menu" mid-sentence and "The
    /// Start menu" at the start, while "Search" becomes "search" and "Search". Success, start
    /// failure and timeout are checked in that order before the error code is used.
    /// </summary>
    internal static (bool Ok, string Message) DescribeRegister(string label, ProcessResult result)
    {
        var what = label == "Start menu" ? "the Start menu" : label.ToLowerInvariant();
        var sentence = label == "Start menu" ? "The Start menu" : label;

        if (result.Succeeded)
        {
            return (true, $"Registered {what} again.");
        }
        if (result.StartFailed)
        {
            return (false, $"Windows would not start PowerShell, so {what} was not registered again.");
        }
        if (result.TimedOut)
        {
            return (false, $"Registering {what} again did not finish within three minutes. Restart the computer and try again.");
        }

        var code = ErrorCode(result.StandardError);
        return (false, $"{sentence} was not registered again. {ExplainDeploymentError(code)}");
    }

    /// <summary>
    /// A plain explanation for a few known deployment errors; any other code is shown as it is.
    /// </summary>
    internal static string ExplainDeploymentError(string? code) => code?.ToUpperInvariant() switch
    {
        "0X80073D02" => "Windows was using it and would not let go. Restart the computer and try again.",
        "0X80070005" => "Windows refused permission. Make sure Brightfix runs as the person who is signed in.",
        "0X80073CF6" or "0X80073CF9" => $"Windows could not register it (error {code}). Run System File Repair, then try again.",
        "0X80073D05" => $"Windows could not replace its saved data (error {code}). Sign out and back in, then try again.",
        "0X80073CFA" => $"Windows could not update it (error {code}). Run Windows Update, then try again.",
        null => "Windows did not say why. The log has the details.",
        _ => $"Windows reported error {code}. The log has the details."
    };

    // ---------------------------------------------------------------------
    // Undo
    // ---------------------------------------------------------------------

    /// <remarks>
    /// Neither closing a process nor registering a package again leaves anything behind for an undo to put back.
    /// </remarks>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionResult.Blocked(Id, "There is nothing to undo. Restarting the Start menu and registering it again change nothing that stays."));

    /// <summary>
    /// Carries one planned step from analysis to execution. Packages defaults to empty and Service
    /// to None. The registration step sets None because the restart step carries the service
    /// action, and RegisterAsync checks the current account again rather than relying on Account.
    /// </summary>
    internal sealed record StartTarget(StartStep Step)
    {
        public IReadOnlyList<PackageToRegister> Packages { get; init; } = [];
        public ServiceAction Service { get; init; }
        public string? Account { get; init; }
    }

    /// <summary>
    /// Manifest is the path RegisterScript is rebuilt from at run time. Label picks the message
    /// wording in DescribeRegister.
    /// </summary>
    internal sealed record PackageToRegister(string Name, string Label, string Manifest);

    internal sealed record StartPlan(
        string Summary,
        IReadOnlyList<Finding> Findings,
        IReadOnlyList<PlannedChange> Changes,
        IReadOnlyList<string> Warnings);

    /// <summary>Everything the plan is built from, gathered in one place so it can be tested on any machine.</summary>
    internal sealed record StartMenuSnapshot(
        int Build,
        InteractiveUser User,
        PackageQuery Packages,
        IReadOnlySet<string> ManifestsFound,
        IReadOnlyDictionary<string, int> Running,
        ServiceSnapshot Search,
        RestartState Restart);

    /// <summary>
    /// The Windows processes behind the Start menu and the search box.
    /// </summary>
    internal static readonly string[] ShellProcesses = ["StartMenuExperienceHost", "SearchHost", "SearchApp", "SearchUI", "ShellExperienceHost"];

    /// <summary>
    /// A name can appear in both lists when one instance closed and another would not.
    /// </summary>
    internal sealed record EndResult(IReadOnlyList<string> Closed, IReadOnlyList<string> Failed);

    /// <summary>
    /// Collects every input BuildPlan needs, reporting progress at 30 and 70. The build comes from
    /// Environment.OSVersion, and the two package names for that build are queried in one
    /// PowerShell run.
    /// </summary>
    private static async Task<StartMenuSnapshot> ReadSnapshotAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var build = Environment.OSVersion.Version.Build;
        var user = UserContext.Resolve(context.Logger);

        var packages = PackagesFor(build);

        context.Report("repair-start-menu", "Asking Windows how the Start menu and search are installed", 30);

        PackageQuery query;
        // A SID is passed only when the signed-in account differs from the process account, so
        // Get-AppxPackage reports for the right person.
        var script = QueryScript(packages, user.IsProcessUser ? null : user.Sid);

        // If the script was refused, or a different account has no SID, PowerShell is not run.
        // BuildPlan then shows "Could not check" and offers only the restart.
        if (script is null || (!user.IsProcessUser && user.Sid is null))
        {
            query = new PackageQuery(null, "the signed-in account could not be identified");
        }
        else
        {
            // The query has a 60-second limit, which is shorter than registration.
            var result = await ProcessRunner.RunAsync(PowerShell, PowerShellArguments(script), context.Logger, "repair-start-menu",
                TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
            query = ReadQuery(result);
        }

        // A manifest qualifies only when it passes RegisterScript and exists on disk. The set
        // ignores case, like the paths it holds.
        var manifests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in query.Packages ?? Array.Empty<ShellPackage>())
        {
            if (p.Manifest is not null && RegisterScript(p.Manifest) is not null && File.Exists(p.Manifest))
            {
                manifests.Add(p.Manifest);
            }
        }

        context.Report("repair-start-menu", "Checking what is running", 70);

        // Only processes in this session that run from the system apps folder are counted, so a program
        // elsewhere that happens to share a name is left alone.
        var counts = ShellProcesses.ToDictionary(n => n, CountShellProcesses, StringComparer.OrdinalIgnoreCase);

        // The service state and pending-restart state are read last, directly rather than through
        // PowerShell.
        return new StartMenuSnapshot(build, user, query, manifests, counts,
            ServiceControl.Query(SearchService), ServicingState.Read());
    }

    /// <summary>The open processes belonging to one of Windows' own shell programs.</summary>
    private static List<Process> ShellProcessesNamed(string name)
    {
        // Processes in other sessions, such as another signed-in user's, are excluded.
        int session;
        using (var current = Process.GetCurrentProcess()) session = current.SessionId;

        // The trailing backslash keeps a sibling folder whose name begins with SystemApps from
        // matching the prefix.
        var folder = SystemAppsFolder.TrimEnd('\\') + "\\";
        var found = new List<Process>();

        // The caller owns the returned Process objects and must dispose them. Rejected ones are
        // disposed here.
        foreach (var process in Process.GetProcessesByName(name))
        {
            var ours = false;
            try
            {
                ours = process.SessionId == session
                    && process.MainModule?.FileName is { } file
                    && file.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A process whose path cannot be read is not counted as ours.
            }

            if (ours)
            {
                found.Add(process);
            }
            else
            {
                process.Dispose();
            }
        }

        return found;
    }

    /// <summary>
    /// Disposes every process found and returns only the count. It is used both for the snapshot
    /// and for IsRunning.
    /// </summary>
    private static int CountShellProcesses(string name)
    {
        var found = ShellProcessesNamed(name);
        foreach (var process in found) process.Dispose();
        return found.Count;
    }

    /// <summary>
    /// Works through each name and each matching instance, killing it and logging the outcome with
    /// result 0 or 1. A name is added to closed or failed at most once.
    /// </summary>
    private static EndResult EndShellProcesses(IReadOnlyList<string> names, ModuleContext context)
    {
        var closed = new List<string>();
        var failed = new List<string>();

        foreach (var name in names)
        {
            foreach (var process in ShellProcessesNamed(name))
            {
                var id = process.Id;
                try
                {
                    // Kill is followed by a wait of up to five seconds. The name counts as closed
                    // once Kill returns without throwing.
                    process.Kill();
                    process.WaitForExit(5000);
                    if (!closed.Contains(name)) closed.Add(name);
                    context.Logger.Action($"Ended {name}.exe so Windows starts it again", "repair-start-menu", $"end process {name}.exe (process {id})", "ended", 0);
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Only these three exception types are caught, and any other propagates out of
                    // the restart.
                    if (!failed.Contains(name)) failed.Add(name);
                    context.Logger.Action($"Could not end {name}.exe", "repair-start-menu", $"end process {name}.exe (process {id})", ex.Message, 1);
                }
                finally
                {
                    // Disposed whether or not Kill succeeded, since ShellProcessesNamed handed
                    // ownership here.
                    process.Dispose();
                }
            }
        }

        return new EndResult(closed, failed);
    }

    /// <summary>
    /// One delegate per machine action. Every property is required, so an instance cannot exist
    /// with an action left out.
    /// </summary>
    internal sealed class StartMenuSystem
    {
        public required Func<ModuleContext, CancellationToken, Task<StartMenuSnapshot>> Read { get; init; }
        public required Func<ModuleContext, InteractiveUser> User { get; init; }
        public required Func<string, string, TimeSpan, ModuleContext, CancellationToken, Task<ProcessResult>> Run { get; init; }
        public required Func<IReadOnlyList<string>, ModuleContext, EndResult> EndProcesses { get; init; }
        public required Func<string, bool> IsRunning { get; init; }
        public required Func<string, ModuleContext, Task<bool>> StopService { get; init; }
        public required Func<string, ModuleContext, Task<bool>> StartService { get; init; }
        public required Func<TimeSpan, Task> Delay { get; init; }

        /// <summary>
        /// Returns a new instance on each access. Service stop and start use 60-second limits with
        /// CancellationToken.None, so the caller's token cannot stop them partway.
        /// </summary>
        public static StartMenuSystem Real => new()
        {
            Read = ReadSnapshotAsync,
            User = context => UserContext.Resolve(context.Logger),
            Run = (file, arguments, timeout, context, ct) => ProcessRunner.RunAsync(file, arguments, context.Logger,
                "repair-start-menu", timeout, ct),
            EndProcesses = EndShellProcesses,
            IsRunning = name => CountShellProcesses(name) > 0,
            StopService = (name, context) => ServiceControl.StopAsync(name, TimeSpan.FromSeconds(60), context.Logger, "repair-start-menu", CancellationToken.None),
            StartService = (name, context) => ServiceControl.StartAsync(name, TimeSpan.FromSeconds(60), context.Logger, "repair-start-menu", CancellationToken.None),
            Delay = t => Task.Delay(t)
        };
    }
}
