using System.Diagnostics;
using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Modules;
using LanviVan.Core.Processes;
using Microsoft.Win32;

namespace LanviVan.Core.Background;

/// <summary>
/// The <see cref="IAppUpdateMachine" /> that does the work through winget, by way of the Update
/// your programs tool (<see cref="AppUpdateModule" />) run in the background session, so the
/// listing, the restore point and every install are the same as when the person runs that tool.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WingetAppUpdateMachine : IAppUpdateMachine
{
    private const string LogId = AppAutoUpdateRules.ModuleId;

    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private readonly ToolkitSession _session;

    public WingetAppUpdateMachine(ToolkitSession session)
        => _session = session ?? throw new ArgumentNullException(nameof(session));

    /// <summary>The apps a check of Update your programs found with an update, in the order it listed them.</summary>
    public static IReadOnlyList<AppUpdateCandidate> Candidates(AnalysisResult analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        // Each change carries the winget row it was made from; a change without one is not an app.
        return analysis.Changes
            .Select(c => c.State)
            .OfType<UpgradeRow>()
            .Select(r => new AppUpdateCandidate(r.PackageId, r.Name, r.CurrentVersion, r.AvailableVersion))
            .ToList();
    }

    public async Task<AppUpdateScan> ScanAsync(CancellationToken cancellationToken)
    {
        var analysis = await _session.AnalyzeAsync(new AppUpdateModule(), cancellationToken: cancellationToken).ConfigureAwait(false);
        // A blocked check (no winget, no connection, a failed listing) is not an empty list.
        return analysis.BlockedReason is { } problem
            ? new AppUpdateScan([], problem)
            : new AppUpdateScan(Candidates(analysis));
    }

    public async Task<AppUpdateInstallResult> InstallAsync(
        IReadOnlyList<AppUpdateCandidate> apps,
        Func<AppUpdateCandidate, AppUpdateOutcomeKind?> before,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(apps);
        ArgumentNullException.ThrowIfNull(before);

        var byId = apps.ToDictionary(a => a.Id, StringComparer.OrdinalIgnoreCase);
        var skippedAs = new Dictionary<string, AppUpdateOutcomeKind>(StringComparer.OrdinalIgnoreCase);
        var outcomes = new List<AppUpdateAppOutcome>();

        var module = new AppUpdateModule
        {
            // Asked just before each install, so power and an open app are judged at that moment.
            BeforePackage = row =>
            {
                if (!byId.TryGetValue(row.PackageId, out var app) || before(app) is not { } kind)
                {
                    return null;
                }

                skippedAs[row.PackageId] = kind;
                return AppAutoUpdateWording.SkipWords(kind);
            },
            PackageFinished = result =>
            {
                if (byId.TryGetValue(result.Row.PackageId, out var app))
                {
                    lock (outcomes)
                    {
                        outcomes.Add(Outcome(app, result, skippedAs));
                    }
                }
            },
        };

        var analysis = new AnalysisResult
        {
            ModuleId = module.Id,
            Summary = AppAutoUpdateRules.Title,
            Changes = apps.Select(a => new PlannedChange
            {
                Kind = ChangeKind.ProcessCommand,
                Description = $"Update {a.Name} to {a.AvailableVersion}.",
                Target = $"winget {AppUpdateModule.UpgradeArguments(a.Id)}",
                IsReversible = false,
                Selected = true,
                State = new UpgradeRow(a.Name, a.Id, a.CurrentVersion, a.AvailableVersion, "winget"),
            }).ToList(),
        };

        var preconditions = new ExecutePreconditions(
            RestorePointRequired: true,
            OverrideRestoreFrequencyLimit: false,
            ProceedWithoutRestorePoint: false,
            RestorePointDescription: AppAutoUpdateWording.RestorePointDescription);
        var run = await _session.ExecuteAsync(module, analysis, preconditions, cancellationToken: cancellationToken).ConfigureAwait(false);

        // Refused before any app was touched: the restore point could not be made.
        if (run.BlockedBySafety)
        {
            return new AppUpdateInstallResult(false, run.RestorePoint?.Message ?? run.Result.Summary, []);
        }

        // Apps the run stopped before (cancelled, or the run failed) are said to be not reached.
        List<AppUpdateAppOutcome> all;
        lock (outcomes)
        {
            all = apps.Select(a => outcomes.FirstOrDefault(o => string.Equals(o.App.Id, a.Id, StringComparison.OrdinalIgnoreCase))
                    ?? new AppUpdateAppOutcome(a, AppUpdateOutcomeKind.NotReached, AppAutoUpdateWording.SkipWords(AppUpdateOutcomeKind.NotReached), null))
                .ToList();
        }

        return new AppUpdateInstallResult(true, run.Result.Succeeded ? null : run.Result.Summary, all);
    }

    public bool? IsRunning(AppUpdateCandidate app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Only a folder that belongs to this one app can tell; without one, winget is left to refuse an open app.
        var folder = AppFolderRules.FolderFor(InstalledEntries(), app.Name, SharedFolders());
        if (folder is null)
        {
            return null;
        }

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                using var handle = ProcessNative.OpenForQuery(process.Id);
                if (handle is not null && AppFolderRules.IsInside(ProcessNative.ImagePath(handle), folder))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>How one app's install turned out, in the terms of an app updates run.</summary>
    private static AppUpdateAppOutcome Outcome(
        AppUpdateCandidate app, AppUpdatePackageResult result, IReadOnlyDictionary<string, AppUpdateOutcomeKind> skippedAs)
    {
        switch (result.State)
        {
            case AppUpdatePackageState.Updated:
                return new AppUpdateAppOutcome(app, AppUpdateOutcomeKind.Updated, result.Detail, result.ExitCode);
            case AppUpdatePackageState.Skipped:
                var kind = skippedAs.TryGetValue(app.Id, out var k) ? k : AppUpdateOutcomeKind.NotReached;
                return new AppUpdateAppOutcome(app, kind, AppAutoUpdateWording.SkipWords(kind), null);
            default:
                // winget's "still in use" answers mean the app was open: skipped, not failed.
                return result.ExitCode is { } code && AppAutoUpdateRules.MeansOpen(code)
                    ? new AppUpdateAppOutcome(app, AppUpdateOutcomeKind.SkippedOpen, AppAutoUpdateWording.SkipWords(AppUpdateOutcomeKind.SkippedOpen), code)
                    : new AppUpdateAppOutcome(app, AppUpdateOutcomeKind.Failed, result.Detail, result.ExitCode);
        }
    }

    /// <summary>Every program Windows lists as installed, for both registry views and the signed-in account.</summary>
    private static List<InstalledEntry> InstalledEntries()
    {
        var entries = new List<InstalledEntry>();
        var roots = new (RegistryHive Hive, RegistryView View)[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default),
        };
        foreach (var (hive, view) in roots)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(UninstallPath);
                if (uninstall is null)
                {
                    continue;
                }

                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var entry = uninstall.OpenSubKey(name);
                    if (entry is not null)
                    {
                        entries.Add(new InstalledEntry(
                            entry.GetValue("DisplayName") as string,
                            entry.GetValue("InstallLocation") as string,
                            entry.GetValue("DisplayIcon") as string));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // One unreadable view only means fewer entries to match against.
            }
        }

        return entries;
    }

    /// <summary>Folders that hold far more than one program, so never stand for one app.</summary>
    private static IReadOnlyCollection<string> SharedFolders()
        => new[]
            {
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.UserProfile,
            }
            .Select(Environment.GetFolderPath)
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Concat(new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps"),
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
