/*
 * Analyses a machine against two fixed catalogues, programs to install through winget and Store
 * apps to remove, then applies only the changes the person ticked. AnalyzeAsync resolves the
 * signed-in user and winget and asks winget about each install offer. It then looks for removable
 * packages in each catalogued family and for desktop trials among the uninstall entries, and
 * passes the install checks and removal candidates to SetupPlanBuilder to form the change list.
 * ExecuteAsync walks the ticked changes in order and sends each to InstallAsync or RemoveAsync,
 * which record every outcome in one shared RunTally that becomes the result. Every machine access
 * goes through INewPcSetupHost, so a test host can replace the Windows one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Procedures;
using LanviVan.Core.Safety;
using LanviVan.Core.Setup;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Modules;

/// <summary>What <see cref="NewPcSetupModule"/> needs of the machine it is working on. Every call is behind here so it can
/// be substituted in tests, and so nothing in the analysis path touches a package manager or the registry itself.</summary>
internal interface INewPcSetupHost
{
    bool IsElevated();
    InteractiveUser ResolveUser(ActionLogger logger);
    string? LocateWinget(InteractiveUser user);
    string PowerShell { get; }
    Task<ProcessResult> RunAsync(string file, string arguments, ActionLogger logger, string moduleId, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the full package names present in a Store family; an empty list means none. It is
    /// used both to treat a Store install as already present and to confirm a removal before and
    /// after it runs.
    /// </summary>
    IReadOnlyList<string> PackagesInFamily(string familyName);
    IReadOnlyList<UninstallEntry> UninstallEntries(InteractiveUser user, ActionLogger logger, string moduleId);
    /// <summary>
    /// Used for the pause before a retried install, so a test host can return at once instead of
    /// waiting.
    /// </summary>
    Task PauseAsync(TimeSpan delay, CancellationToken cancellationToken);
}

/// <summary>
/// Forwards each call to an existing platform helper and adds no logic of its own.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsNewPcSetupHost : INewPcSetupHost
{
    /// <summary>
    /// Shared by the parameterless constructor of NewPcSetupModule; it holds no state.
    /// </summary>
    public static readonly WindowsNewPcSetupHost Instance = new();

    public bool IsElevated() => Safety.ElevationService.IsElevated();

    public InteractiveUser ResolveUser(ActionLogger logger) => UserContext.Resolve(logger);

    /// <summary>
    /// Finds winget for the given user with the same lookup the app update module uses.
    /// </summary>
    public string? LocateWinget(InteractiveUser user) => AppUpdateModule.LocateWinget(user);

    public string PowerShell => StartMenuRepairModule.PowerShell;

    public Task<ProcessResult> RunAsync(string file, string arguments, ActionLogger logger, string moduleId, TimeSpan timeout, CancellationToken cancellationToken)
        => ProcessRunner.RunAsync(file, arguments, logger, moduleId, timeout: timeout, cancellationToken: cancellationToken);

    public IReadOnlyList<string> PackagesInFamily(string familyName) => AppxPackages.FullNamesFor(familyName);

    public IReadOnlyList<UninstallEntry> UninstallEntries(InteractiveUser user, ActionLogger logger, string moduleId)
        => InventoryProbe.ReadUninstallEntries(user, logger, moduleId);

    public Task PauseAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}

/// <summary>
/// Installs the free programs nearly everyone wants (a browser, a PDF reader, and the like) and removes a short list of
/// trial and sponsored apps the person picks.
/// </summary>
/// <remarks>
/// Nothing changes until what a finding proposes is ticked. Both lists are fixed in code, so an install always goes to
/// <c>winget</c> for a known package id and a removal always asks again with the package's full name, which is rebuilt
/// from the catalogue and checked against it before it is used.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NewPcSetupModule : IToolModule, IHasApplyNotice, IHasRiskNote, ISetupListSource
{
    public string Id => "new-pc-setup";
    public string Name => "Set Up Apps";
    public ToolCategory Category => ToolCategory.Performance;

    public string Description =>
        "Installs free programs you pick, such as a web browser or a PDF reader, and removes trial and sponsored apps you pick. "
        + "Nothing is ticked until you choose. Installing accepts each program's license, the same as clicking Accept in its own installer.";

    public RiskLevel RiskLevel => RiskLevel.Medium;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    public string RiskNote =>
        "Moderate: there is no undo here. A program it installs can be removed from Installed apps, and an app it removes "
        + "can be installed again from the Microsoft Store. Removing an app asks you again first.";

    public string ApplyNotice => SetupPlanBuilder.Notice(removing: true, installing: true);

    public string ApplyNoticeFor(IReadOnlyCollection<PlannedChange> ticked) => SetupPlanBuilder.NoticeFor(ticked);

    public Procedure ToSetupList(string name, IReadOnlyCollection<PlannedChange> ticked) => SetupList.ToProcedure(name, ticked);

    private readonly INewPcSetupHost _host;

    /// <summary>
    /// The public constructor binds the Windows host; the internal one below accepts any host.
    /// </summary>
    public NewPcSetupModule() : this(WindowsNewPcSetupHost.Instance)
    {
    }

    internal NewPcSetupModule(INewPcSetupHost host)
    {
        // A null host is rejected here, so no later call needs to check _host.
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>
    /// The three timeouts match the wording of the messages built from them ("two minutes", "30
    /// minutes", "five minutes"), so changing one means changing its message too.
    /// </summary>
    private static readonly TimeSpan ListTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan RemoveTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Wait before the single retry of an install whose exit code is classed as worth trying again.
    /// </summary>
    internal static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(15);

    internal const string AlreadyHereGroup = "Already on this computer";
    /// <summary>
    /// Also used as the Value of the finding for a program whose check failed, so that finding
    /// reads the same as its group.
    /// </summary>
    internal const string NotCheckedGroup = "Could not check";
    internal const string TrialsGroup = "Trial programs to remove yourself";
    internal const string AppInstallerLink = "https://apps.microsoft.com/detail/9NBLGGH4NNS1";
    internal const string InstalledAppsPage = "ms-settings:appsfeatures";

    /// <summary>
    /// Only elevation is checked here; a missing winget is reported as a finding during analysis
    /// instead of making the module unavailable.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        if (!_host.IsElevated())
        {
            unavailableReason = "Set Up Apps needs to run as administrator to install programs.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var findings = new List<Finding>();

        // Progress runs 2, then 5 to 75 across the install checks, then 80, 92 and 100.
        context.Report(Id, "Getting ready", 2);
        var user = _host.ResolveUser(context.Logger);
        var winget = _host.LocateWinget(user);

        var checks = new List<InstallCheck>();
        // Without winget no install check runs, so checks stays empty and nothing from the install
        // list reaches SetupPlanBuilder.Build; the summary is told installing is not possible.
        if (winget is null)
        {
            findings.Add(new Finding
            {
                Label = "App Installer",
                Value = "Missing",
                Severity = FindingSeverity.Warning,
                Group = NotCheckedGroup,
                Note = "Installing programs needs App Installer, a free Windows component from the Microsoft Store.",
                Link = AppInstallerLink,
                LinkText = "Get App Installer"
            });
        }
        else
        {
            // Raised only when winget was found, because per-user installs would run under the
            // process account rather than the signed-in one.
            if (!user.IsProcessUser)
            {
                warnings.Add(
                    $"Some programs install for one person only. Those would go to {Environment.UserName}, the account "
                    + $"Brightfix is running as, not to {user.AccountName}, who is signed in.");
            }

            await CheckInstallsAsync(context, winget, checks, cancellationToken).ConfigureAwait(false);
        }

        context.Report(Id, "Looking for trial and sponsored apps", 80);
        // Runs whether or not winget was found, since removals do not use winget.
        var removals = FindRemovals(context, user, findings, warnings);

        context.Report(Id, "Looking for trial programs", 92);
        FindDesktopTrials(context, user, findings);

        // Only checks that came back true or null become findings here; a false check is left to
        // SetupPlanBuilder.Build, which turns the checks and removals into the change list.
        foreach (var check in checks)
        {
            if (check.Installed == true)
            {
                findings.Add(new Finding
                {
                    Label = check.Offer.Name,
                    Value = "Already installed",
                    Severity = FindingSeverity.Good,
                    Group = AlreadyHereGroup,
                    Note = check.Offer.Group
                });
            }
            else if (check.Installed is null)
            {
                findings.Add(new Finding
                {
                    Label = check.Offer.Name,
                    Value = NotCheckedGroup,
                    Severity = FindingSeverity.Info,
                    Group = NotCheckedGroup,
                    Note = "It is still offered. Installing a program that is already there changes nothing.",
                    Detail = check.Detail
                });
            }
        }

        // Installs and removals are told apart by the type of each change's State.
        var changes = SetupPlanBuilder.Build(checks, removals);
        var installs = changes.Count(c => c.State is InstallOffer);
        var removes = changes.Count(c => c.State is RemovalCandidate);

        context.Logger.Info($"Set Up Apps found {Platform.Words.Count(installs, "program", "programs")} to offer and {Platform.Words.Count(removes, "app", "apps")} that can be removed.", Id);
        context.Report(Id, "Done", 100);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = Summarise(installs, removes, canInstall: winget is not null),
            Changes = changes,
            Findings = findings,
            Warnings = warnings
        };
    }

    /// <summary>
    /// With no installs and no removals, the text depends only on canInstall; otherwise a phrase
    /// for each non-zero count is joined with " and ", so installs 3 and removals 0 yield only the
    /// install phrase followed by the closing sentence.
    /// </summary>
    internal static string Summarise(int installs, int removals, bool canInstall)
    {
        if (installs == 0 && removals == 0)
        {
            return canInstall
                ? "Everything on the list is already here, and no trial or sponsored apps were found."
                : "No trial or sponsored apps were found.";
        }

        var parts = new List<string>();
        if (installs > 0)
        {
            parts.Add(Platform.Words.Count(installs, "program", "programs") + " you can install");
        }
        if (removals > 0)
        {
            parts.Add(Platform.Words.Count(removals, "app", "apps") + " you can remove");
        }

        return string.Join(" and ", parts) + ". Nothing is ticked until you choose.";
    }

    /// <summary>
    /// Asks winget whether each catalogued program is already on the machine, one at a time. winget only answers for the
    /// account whose sources it finds, so a failure here can mean the check did not reach the right place at all.
    /// </summary>
    private async Task CheckInstallsAsync(ModuleContext context, string winget, List<InstallCheck> checks, CancellationToken cancellationToken)
    {
        // Offers are checked one after another in catalogue order, and one InstallCheck is added
        // for each.
        var offers = AppCatalog.Installs;
        string? sourceProblem = null;
        for (var i = 0; i < offers.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var offer = offers[i]!;
            // Progress spreads from 5 to just under 75: with 10 offers, i = 0 reports 5 and i = 9
            // reports 68.
            context.Report(Id, "Looking for " + offer.Name, 5 + 70.0 * i / offers.Count, offer.Name);

            // An offer that also ships as a Store package counts as installed when any package of
            // that family is present, and winget is not asked.
            if (offer.StoreFamily is { } family && _host.PackagesInFamily(family).Count > 0)
            {
                checks.Add(new InstallCheck(offer, true, Detail: null));
                continue;
            }

            // Once winget has shown a problem with its sources, each later offer is marked unknown
            // with the same detail instead of spending up to two minutes on another list call.
            if (sourceProblem is not null)
            {
                checks.Add(new InstallCheck(offer, null, sourceProblem));
                continue;
            }

            // The offer's own id is asked only for winget-sourced offers, and the alternative id
            // whenever one is set; with neither, ids is empty and the offer counts as not
            // installed.
            var ids = new List<string>();
            if (offer.Source == InstallSource.Winget)
            {
                ids.Add(offer.Id);
            }
            if (offer.AlsoInstalledAs is { } alsoId)
            {
                ids.Add(alsoId);
            }

            // A true verdict wins and stops the loop. A null verdict makes the result unknown, but
            // later ids are still asked: a null then a true gives true, while a null then a false
            // stays null, because false never overwrites it.
            bool? installed = false;
            string? detail = null;
            foreach (var id in ids)
            {
                var result = await _host.RunAsync(winget, WingetSetup.ListArguments(id), context.Logger, Id, ListTimeout, cancellationToken).ConfigureAwait(false);
                var verdict = WingetSetup.IsInstalled(result.ExitCode, result.TimedOut, result.StartFailed);
                if (verdict == true)
                {
                    installed = true;
                    break;
                }
                if (verdict is null)
                {
                    installed = null;
                    detail = result.TimedOut
                        ? "winget did not answer within two minutes."
                        : $"winget ended with code 0x{result.ExitCode:X8}. {AppUpdateModule.LastMeaningfulLine(result.CombinedOutput)}".Trim();
                    // A timeout, a failed start or the sources-unavailable code points at winget
                    // itself rather than this one package, so it is latched for the offers that
                    // follow.
                    if (result.TimedOut || result.StartFailed || result.ExitCode == AppUpdateModule.SourcesUnavailable)
                    {
                        sourceProblem = detail;
                    }
                }
            }

            checks.Add(new InstallCheck(offer, installed, detail));
        }
    }

    /// <summary>
    /// Finds the catalogued trial and sponsored apps signed in to the account Brightfix is running as.
    /// </summary>
    /// <remarks>
    /// A removal is a per-user operation, so it reaches only the account it is run for. When Brightfix is running as a
    /// different account than the one signed in, these apps are left alone rather than removed from the wrong one. Each
    /// package found is parsed and validated against the catalogue, and one that fails is left alone with a warning.
    /// </remarks>
    private List<RemovalCandidate> FindRemovals(ModuleContext context, InteractiveUser user, List<Finding> findings, List<string> warnings)
    {
        // When the process account is not the signed-in one, a single "Not checked" finding is
        // added and no candidate is returned, because a removal would reach only the process
        // account.
        var result = new List<RemovalCandidate>();
        if (!user.IsProcessUser)
        {
            findings.Add(new Finding
            {
                Label = "Trial and sponsored apps",
                Value = "Not checked",
                Severity = FindingSeverity.Info,
                Group = NotCheckedGroup,
                Note = "Brightfix is running as " + Environment.UserName + ", not " + user.AccountName + ". Apps are removed for one account "
                    + "at a time, so run Brightfix from the signed-in account to remove theirs."
            });
            return result;
        }

        foreach (var offer in AppCatalog.Removals)
        {
            // A family can hold several packages, and each full name becomes its own candidate.
            foreach (var fullName in _host.PackagesInFamily(offer.FamilyName))
            {
                // A name that does not parse yields a null candidate, which goes to Validate like
                // any other; only a candidate with no refusal is added.
                var package = AppxPackages.Parse(fullName);
                var candidate = package is null ? null : new RemovalCandidate(offer, package);
                var refusal = SetupPlanBuilder.Validate(candidate);
                if (refusal is not null)
                {
                    // A refused package is reported both to the person and to the log, with the
                    // full name in each.
                    warnings.Add($"Left {offer.Name} alone: {refusal} ({fullName})");
                    context.Logger.Warning("Left " + offer.Name + " alone: " + refusal, Id, fullName);
                    continue;
                }

                result.Add(candidate!);
            }
        }

        return result;
    }

    /// <summary>
    /// Finds trials that came with the computer but sit in Installed apps rather than the Microsoft Store. Shown as advice
    /// only: nothing is removed here, and the person is pointed to Installed apps instead.
    /// </summary>
    private void FindDesktopTrials(ModuleContext context, InteractiveUser user, List<Finding> findings)
    {
        // Only access, I/O and security failures are caught, and they end the trial scan with a
        // log warning; any other exception goes up to the caller.
        IReadOnlyList<UninstallEntry> entries;
        try
        {
            entries = _host.UninstallEntries(user, context.Logger, Id);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
        {
            context.Logger.Warning("Could not read the list of installed programs.", Id, ex.Message);
            return;
        }

        // Names are compared trimmed and case-insensitive, so a program listed more than once
        // appears as a single finding.
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            // Entries that are system components, have no name, or name a parent key are skipped.
            if (entry.SystemComponent || string.IsNullOrWhiteSpace(entry.Name) || !string.IsNullOrWhiteSpace(entry.ParentKeyName))
            {
                continue;
            }

            // Matching is by publisher alone. Because the match is tested first, only matched
            // names are added to the reported set.
            var match = AppCatalog.FindDesktopTrial(entry.Publisher);
            if (match is null || !reported.Add(entry.Name!.Trim()))
            {
                continue;
            }

            findings.Add(new Finding
            {
                Label = entry.Name!.Trim(),
                Value = "Remove it yourself",
                Severity = FindingSeverity.Info,
                Group = TrialsGroup,
                Note = "Often comes as a trial on a new computer. If nobody uses " + match.Name + ", remove it from Installed apps.",
                Detail = (entry.Publisher + " " + entry.Version).Trim() + ". " + entry.Scope + ".",
                Link = InstalledAppsPage,
                LinkText = "Open Installed apps"
            });
        }
    }

    /// <summary>
    /// Installs and removes what was ticked.
    /// </summary>
    /// <remarks>
    /// An install asks winget for a known package id, so a program which is already there is recognised and left alone. A
    /// removal checks the package against the catalogue again before it is ever passed to PowerShell, which is what
    /// <c>Remove-AppxPackage</c> wants.
    /// </remarks>
    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Only ticked changes are acted on; the others are not counted as skipped unless nothing
        // at all was ticked.
        var selected = analysis.Changes.Where(c => c.Selected).ToList();
        if (selected.Count == 0)
        {
            // With nothing ticked the run succeeds, and every change from the analysis is counted
            // as skipped.
            return new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                Summary = "Nothing was ticked, so nothing was installed or removed.",
                ChangesSkipped = analysis.Changes.Count
            };
        }

        // The user and winget are resolved again here, because the machine may have changed since
        // analysis.
        var user = _host.ResolveUser(context.Logger);
        // winget is looked up only when an install was ticked; a null here makes each install
        // record an error.
        var winget = selected.Any(c => c.State is InstallOffer) ? _host.LocateWinget(user) : null;

        var run = new RunTally();
        for (var i = 0; i < selected.Count; i++)
        {
            // Cancellation is checked between changes, and everything not yet started is counted
            // as skipped: with 5 ticked and cancellation seen at i = 2, Skipped rises by 3.
            if (cancellationToken.IsCancellationRequested)
            {
                run.Cancelled = true;
                run.Skipped += selected.Count - i;
                break;
            }

            var change = selected[i];
            // With 4 changes, progress reads 0, 25, 50 and 75 before the final 100.
            var progress = 100.0 * i / selected.Count;
            switch (change.State)
            {
                case InstallOffer offer:
                    context.Report(Id, $"Installing {offer.Name} ({i + 1} of {selected.Count})", progress, offer.Name);
                    await InstallAsync(context, winget, offer, run, cancellationToken).ConfigureAwait(false);
                    break;
                case RemovalCandidate candidate:
                    context.Report(Id, $"Removing {candidate.Offer.Name} ({i + 1} of {selected.Count})", progress, candidate.Offer.Name);
                    await RemoveAsync(context, user, candidate, run, cancellationToken).ConfigureAwait(false);
                    break;
                // A change whose State is neither an install offer nor a removal candidate is
                // skipped with a warning.
                default:
                    run.Skipped++;
                    run.Warnings.Add("Skipped \"" + change.Description + "\" because its details were incomplete.");
                    break;
            }
        }

        // Added once, however many installs asked for a restart.
        if (run.RestartNeeded)
        {
            run.Warnings.Add("Restart this computer to finish one or more of these installs.");
        }

        context.Report(Id, "Done", 100);

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = run.Errors.Count == 0,
            Summary = run.Summary(),
            ChangesApplied = run.Installed + run.Removed,
            ChangesSkipped = run.Skipped,
            Warnings = run.Warnings,
            Errors = run.Errors,
            WasCancelled = run.Cancelled,
            Undo = null
        };
    }

    private async Task InstallAsync(ModuleContext context, string? winget, InstallOffer offer, RunTally run, CancellationToken cancellationToken)
    {
        // The ticked offer must still be the catalogue's entry for its id, compared with !=, so an
        // offer missing from the catalogue or different from its entry is skipped.
        var current = AppCatalog.FindInstall(offer.Id);
        if (current is null || current != offer)
        {
            run.Skipped++;
            run.Warnings.Add($"Skipped {offer.Name} because it is not on the install list.");
            return;
        }

        if (winget is null)
        {
            run.Skipped++;
            run.Errors.Add(offer.Name + " was not installed: App Installer is no longer on this computer.");
            return;
        }

        // At most two attempts are made; only an exit classed as TryAgain on the first attempt
        // leads to a second one.
        var attempt = 1;
        while (attempt <= 2)
        {
            ProcessResult result;
            try
            {
                result = await _host.RunAsync(winget, WingetSetup.InstallArguments(offer), context.Logger, Id, InstallTimeout, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                run.Cancelled = true;
                run.Skipped++;
                return;
            }
            catch (Exception ex)
            {
                run.Skipped++;
                run.Errors.Add(offer.Name + " could not be installed: " + ex.Message);
                context.Logger.Error("Install failed for " + offer.Id, Id, ex);
                return;
            }

            // A non-zero exit after cancellation is treated as stopped part way. A zero exit falls
            // through, so an install that finished anyway is still counted.
            if (cancellationToken.IsCancellationRequested && !result.TimedOut && result.ExitCode != 0)
            {
                run.Cancelled = true;
                run.Skipped++;
                run.Warnings.Add(offer.Name + " was stopped part way. It may be partly installed.");
                return;
            }

            if (result.StartFailed)
            {
                run.Skipped++;
                run.Errors.Add(offer.Name + " was not installed: winget would not start.");
                return;
            }

            if (result.TimedOut)
            {
                run.Skipped++;
                run.Warnings.Add(offer.Name + " took longer than 30 minutes and was stopped. It may be partly installed.");
                return;
            }

            // A TryAgain on the second attempt is not handled by any case below and ends in the
            // default case, as an error.
            var outcome = WingetSetup.Classify(result.ExitCode);
            if (outcome == InstallOutcome.TryAgain && attempt == 1)
            {
                context.Logger.Warning("Installing " + offer.Id + " did not finish, trying once more.", Id, $"exit code 0x{result.ExitCode:X8}");
                context.Report(Id, "Trying " + offer.Name + " again", null, offer.Name);
                try
                {
                    // A cancellation during the pause stops this offer without a second attempt
                    // and marks the run cancelled.
                    await _host.PauseAsync(RetryPause, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    run.Cancelled = true;
                    run.Skipped++;
                    return;
                }
                attempt++;
                continue;
            }

            var message = offer.Name + ": " + WingetSetup.Describe(result.ExitCode);
            switch (outcome)
            {
                case InstallOutcome.Installed:
                case InstallOutcome.InstalledRestartNeeded:
                    run.Installed++;
                    run.RestartNeeded |= outcome == InstallOutcome.InstalledRestartNeeded;
                    context.Logger.Info("Installed " + offer.Id + ".", Id);
                    break;
                // An install that winget reports as already present counts as skipped with a
                // warning, not an error.
                case InstallOutcome.AlreadyInstalled:
                    run.Skipped++;
                    run.Warnings.Add(message);
                    break;
                default:
                    run.Skipped++;
                    run.Errors.Add(message);
                    break;
            }
            return;
        }
    }

    private async Task RemoveAsync(ModuleContext context, InteractiveUser user, RemovalCandidate candidate, RunTally run, CancellationToken cancellationToken)
    {
        // Offer can be null on a candidate that fails validation, so a fallback name is used for
        // messages.
        var displayName = candidate.Offer?.Name ?? "An app";
        // The candidate is validated again at apply time, against the catalogue, before anything
        // reaches PowerShell.
        var refusal = SetupPlanBuilder.Validate(candidate);
        if (refusal is not null)
        {
            run.Skipped++;
            run.Warnings.Add("Left " + displayName + " alone: " + refusal);
            context.Logger.Warning("Refused to remove " + displayName + ": " + refusal, Id, candidate.Package?.FullName);
            return;
        }

        // Removal is a per-user operation, so only the account it is removed for is ever asked. When Brightfix is running as
        // one account and another is signed in, those would be missed and then reported as already gone; it refuses that
        // case instead of claiming a removal it could not reach.
        if (!user.IsProcessUser)
        {
            run.Skipped++;
            run.Warnings.Add($"Left {displayName} alone: it would have come off {Environment.UserName}'s account, not {user.AccountName}'s.");
            return;
        }

        // Validate has passed at this point, so Offer and Package are treated as present.
        var family = candidate.Offer!.FamilyName;
        var fullName = candidate.Package!.FullName;
        // If the exact package is already missing before the run, it is reported as already gone
        // and PowerShell is not started.
        if (!HasPackage(family, fullName))
        {
            run.Skipped++;
            run.Warnings.Add(displayName + " was already gone.");
            return;
        }

        // The removal script comes from SetupPlanBuilder.RemoveScript, and the PowerShell
        // arguments are built the same way the Start menu repair builds them.
        var result = await _host.RunAsync(
                _host.PowerShell,
                StartMenuRepairModule.PowerShellArguments(SetupPlanBuilder.RemoveScript(candidate)),
                context.Logger, Id, RemoveTimeout, cancellationToken)
            .ConfigureAwait(false);

        // Success is judged by whether the exact package is still there afterwards, not by the
        // exit code, so a non-zero exit still counts as removed when the package is gone.
        if (!HasPackage(family, fullName))
        {
            run.Removed++;
            context.Logger.Info($"Removed {fullName} for {Environment.UserName}. It can be installed again from {candidate.Offer.StoreLink}", Id);
            return;
        }

        // If the package is still present it counts as skipped, and a cancellation marks the run
        // cancelled without adding an error.
        run.Skipped++;
        if (cancellationToken.IsCancellationRequested)
        {
            run.Cancelled = true;
            return;
        }

        // The reason is chosen in this order: PowerShell failed to start, then a timeout, then an
        // error code found in standard error, and otherwise the plain exit code.
        var code = StartMenuRepairModule.ErrorCode(result.StandardError);
        var reason = result.StartFailed
            ? "PowerShell would not start."
            : result.TimedOut
                ? "Windows did not finish within five minutes."
                : code is null
                    ? $"Windows did not remove it (exit code {result.ExitCode})."
                    : "Windows did not remove it (error " + code + ").";
        run.Errors.Add(displayName + " could not be removed. " + reason);
    }

    /// <summary>Whether the account being worked on still has this exact app.</summary>
    private bool HasPackage(string family, string fullName) => _host.PackagesInFamily(family).Any(p => p.Equals(fullName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// There is no undo here: the person is told to use Settings to remove an installed program and the Microsoft Store
    /// to get a removed app back.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(Id,
            "Set Up Apps has no undo of its own. To remove a program it installed, open Settings, then Apps, then Installed apps. "
            + "To get a removed app back, install it again from the Microsoft Store."));

    /// <summary>What one apply did, in the words that go in the log.</summary>
    internal sealed class RunTally
    {
        /// <summary>
        /// One instance is shared by every change in a single ExecuteAsync call and is changed by
        /// InstallAsync and RemoveAsync as they run.
        /// </summary>
        public int Installed;
        public int Removed;
        /// <summary>
        /// Counts every ticked change that was not applied: cancelled, failed, refused, already
        /// installed or already gone.
        /// </summary>
        public int Skipped;
        public bool RestartNeeded;
        public bool Cancelled;
        public List<string> Warnings { get; } = new();
        /// <summary>
        /// Any entry here makes the run fail, while warnings only inform.
        /// </summary>
        public List<string> Errors { get; } = new();

        public string Summary()
        {
            var did = new List<string>();
            if (Installed > 0)
            {
                did.Add("installed " + Platform.Words.Count(Installed, "program", "programs"));
            }
            if (Removed > 0)
            {
                did.Add("removed " + Platform.Words.Count(Removed, "app", "apps"));
            }

            // The two phrases are joined with " and " and the first letter is raised, so
            // "installed …" and "removed …" become "Installed … and removed …"; with both counts
            // zero a fixed sentence is used.
            var head = did.Count == 0 ? "Nothing was installed or removed" : char.ToUpperInvariant(did[0][0]) + string.Join(" and ", did).Substring(1);
            // A cancelled run is prefixed with "Stopped early." whether or not anything was done.
            return Cancelled ? "Stopped early. " + head + "." : head + ".";
        }
    }
}
