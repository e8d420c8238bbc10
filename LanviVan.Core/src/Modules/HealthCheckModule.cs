using System.Management;
using System.Runtime.Versioning;
using System.Security.Principal;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Health Check only looks. It changes nothing and stops nothing, so it runs as part of every Tune Up
/// as well as on its own screen.
///
/// What it reports:
///   - Physical disk health, from MSFT_PhysicalDisk in the Microsoft Storage namespace, and the free
///     space on the Windows drive.
///   - Pending restart: Windows servicing or Windows Update is waiting for one, or the computer is
///     being renamed.
///   - Windows Update service state and when updates were last searched for and installed, and whether
///     this Windows 10 still gets security updates.
///   - Antivirus: what is protecting this computer and whether its definitions are current, preferring a
///     third-party antivirus the Security Center knows about over Defender being switched off.
///   - Firewall profiles, with the same check for a third-party firewall taking over.
///   - Stability index, Windows' own 1 to 10 score for crashes and failures over the last 30 days.
///   - Errors in the System event log over the last week.
///   - Whether Windows' own files are damaged, which Dism.exe /Online /Cleanup-Image /CheckHealth reads
///     from what Windows has already noticed. It is fast and changes nothing.
///   - Whether Windows can repair itself when it cannot start, point in time restore and System Restore.
///
/// The reads run side by side, and each reports as it finishes so the wait says what is still being read.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HealthCheckModule : IToolModule
{
    private const int EventLogDays = 7;

    // The groups the Recover page reads back
    private const string WindowsGroup = "Windows";
    private const string RecoveryGroup = "Recovery";

    /// <summary>The Settings page that switches quick machine recovery and point in time restore on.</summary>
    internal const string RecoverySettingsPage = "ms-settings:recovery";

    /// <summary>Where the Microsoft help for System Restore lives, the one advice page all of this points at.</summary>
    internal const string SystemRestoreHelpPage = "https://support.microsoft.com/windows/experience/backup-recovery/system-restore";

    public string Id => "health-check";
    public string Name => "Health Check";
    public ToolCategory Category => ToolCategory.Health;
    public string Description => "Checks the things that usually go wrong: disk health, errors, updates, damaged Windows files, antivirus and firewall. Changes nothing.";
    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => true;
    public bool SupportsUndo => false;

    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        ActionLogger log = context.Logger;

        // Nine reads, and they do not all take the same time. Each is reported as it finishes and the
        // wait is spent saying what is still being read, rather than sitting silent until all nine are in.
        //
        // 5% to start, 90% spread over the reads in the order they finish, and the rest once the report
        // is built.
        (string Status, Func<List<Finding>, List<string>, Task> Read)[] parts =
        [
            ("Checking disk health", (f, w) => Sync(() => { AddDiskHealth(f, w, log); AddFreeSpace(f, log); })),
            ("Checking whether a restart is owed", (f, _) => Sync(() => AddPendingReboot(f, log))),
            ("Checking Windows Update", (f, w) => Sync(() => { AddWindowsUpdate(f, w, log); AddWindows10(f); })),
            ("Checking antivirus", (f, w) => Sync(() => AddDefender(f, w, log))),
            ("Checking the firewall", (f, w) => Sync(() => AddFirewall(f, w, log))),
            ("Checking system stability", (f, _) => Sync(() => AddReliability(f, log))),
            ("Asking Windows whether its own files are damaged", (f, _) => AddWindowsImageAsync(f, context, cancellationToken)),
            ("Checking how Windows can recover", (f, _) => AddRecoveryAsync(f, context, cancellationToken)),
            ($"Reading the last {EventLogDays} days of errors", (f, w) => Sync(() => AddEventLog(f, w, log))),
        ];

        (List<Finding> Findings, List<string> Warnings)[] found = [.. parts.Select(_ => (new List<Finding>(), new List<string>()))];
        // Shared by every read and written only under the gate below. The count and the next
        // status are taken from it together.
        var finished = new bool[parts.Length];
        object gate = new();
        context.Report(Id, parts[0].Status, 5);

        // Each read gets its own Findings and Warnings lists, so a read checking its own list's
        // count sees only what it added itself.
        await Task.WhenAll(parts.Select((part, i) => Task.Run(async () =>
        {
            // Each read runs on a thread from the pool, so the slow ones overlap.
            await part.Read(found[i].Findings, found[i].Warnings).ConfigureAwait(false);

            // Another of these reporting at the same moment must not overwrite this one, and the count
            // and the line being read have to be taken together.
            lock (gate)
            {
                finished[i] = true;
                // The bar tells the user which read is still going, so it names the first
                // unfinished read in list order. That read may not be the one running longest.
                // Example: after 3 of 9 finish, the bar shows 5 + 90 * 3 / 9 = 35.
                int done = finished.Count(x => x);
                int next = Array.FindIndex(finished, x => !x);
                // Once all nine are finished, nothing is reported here, so the bar holds at 95
                // until the report is built and "Done" sets it to 100.
                if (next >= 0)
                {
                    context.Report(Id, parts[next].Status, 5 + 90.0 * done / parts.Length);
                }
            }
        }, cancellationToken))).ConfigureAwait(false);
        // A read can return normally even after cancellation was asked for. This makes sure a
        // cancelled check never goes on to produce a summary.
        cancellationToken.ThrowIfCancellationRequested();

        // Kept in the order this has always been built in, not in the order they finished, so the
        // report does not change only by luck.
        List<Finding> findings = [.. found.SelectMany(x => x.Findings)];
        List<string> warnings = [.. found.SelectMany(x => x.Warnings)];
        context.Report(Id, "Done", 100);

        // Only Problem and Warning count toward the summary. Good and Info findings never change
        // it.
        int problems = findings.Count(f => f.Severity == FindingSeverity.Problem);
        int concerns = findings.Count(f => f.Severity == FindingSeverity.Warning);

        string summary;
        if (problems == 0 && concerns == 0)
        {
            summary = "No problems found.";
        }
        else if (problems == 0)
        {
            summary = "No problems, but " + Plural(concerns, "thing", "things") + " worth a look.";
        }
        else if (concerns == 0)
        {
            summary = "Found " + Plural(problems, "problem", "problems") + ".";
        }
        else
        {
            summary = $"Found {Plural(problems, "problem", "problems")} and {Plural(concerns, "thing", "things")} worth a look.";
        }

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = summary,
            Findings = findings,
            Warnings = warnings
        };

        // Example: Plural(1, "problem", "problems") gives "1 problem", and 0 or 2 give the plural.
        static string Plural(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";
    }

    /// <summary>
    /// A read that takes nothing long, wrapped so it can sit in the same list as the two that do.
    /// </summary>
    private static Task Sync(Action part)
    {
        // Runs the work on the calling thread. Inside the Task.Run above, that is a pool thread,
        // so these reads still overlap with each other.
        part();
        return Task.CompletedTask;
    }

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        // Keeps the method async without doing anything. This module never changes the machine, so
        // executing just hands back the analysis summary.
        await Task.CompletedTask;

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = analysis.Summary
        };
    }

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionResult.Blocked(Id, "Health Check only looks, so there is nothing to undo."));

    private async Task AddWindowsImageAsync(List<Finding> findings, ModuleContext context, CancellationToken cancellationToken)
    {
        // Only ever asks whether the component store is damaged. Nothing rewrites the store.
        //
        // Forced to English, because the reason it reports is matched with a pattern.
        ProcessResult result = await ProcessRunner.RunAsync(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Dism.exe"),
            "/Online /Cleanup-Image /CheckHealth /English",
            context.Logger, Id, TimeSpan.FromMinutes(2), cancellationToken);

        // Output from a run that failed or timed out is never parsed. It is reported as Unknown,
        // which shows as "Could not check" with Info severity.
        SystemFileRepairModule.StoreHealth value = result.Succeeded
            ? SystemFileRepairModule.ReadStoreHealth(result.CombinedOutput)
            : SystemFileRepairModule.StoreHealth.Unknown;
        if (!result.Succeeded)
        {
            context.Logger.Warning("CheckHealth failed", Id, $"exit {result.ExitCode}: {result.CombinedOutput}");
        }

        findings.Add(new Finding
        {
            Key = "win.image",
            Group = WindowsGroup,
            Label = "Windows' own files",
            Value = value switch
            {
                SystemFileRepairModule.StoreHealth.Healthy => "No damage reported",
                SystemFileRepairModule.StoreHealth.Repairable => "Damage reported, can be repaired",
                SystemFileRepairModule.StoreHealth.Unrepairable => "Damage reported, a repair did not fix it",
                _ => "Could not check"
            },
            Severity = value switch
            {
                SystemFileRepairModule.StoreHealth.Healthy => FindingSeverity.Good,
                SystemFileRepairModule.StoreHealth.Repairable => FindingSeverity.Warning,
                SystemFileRepairModule.StoreHealth.Unrepairable => FindingSeverity.Problem,
                _ => FindingSeverity.Info
            },
            Detail = value switch
            {
                SystemFileRepairModule.StoreHealth.Healthy => "A quick check of what Windows has already noticed. It is not a full scan.",
                SystemFileRepairModule.StoreHealth.Repairable => "System File Repair can fix this. It takes 10 to 30 minutes.",
                SystemFileRepairModule.StoreHealth.Unrepairable => "A previous repair did not fix it. System File Repair is still worth trying, and if it fails too, Windows needs a repair install.",
                _ => "Dism.exe /Online /Cleanup-Image /CheckHealth did not answer."
            }
        });
    }

    private void AddDiskHealth(List<Finding> findings, List<string> warnings, ActionLogger logger)
    {
        // MSFT_PhysicalDisk is in the Storage namespace, not cimv2
        IReadOnlyList<ManagementBaseObject> disks = CimQuery.Query(
            "SELECT DeviceId, FriendlyName, HealthStatus, OperationalStatus, MediaType, Size FROM MSFT_PhysicalDisk",
            logger, Id, @"root\Microsoft\Windows\Storage");

        // When the Storage namespace gives nothing, the coarser Win32_DiskDrive status is used
        // instead. Only "OK" counts as good there.
        if (disks.Count == 0)
        {
            foreach (ManagementBaseObject d in CimQuery.Query("SELECT Model, Status FROM Win32_DiskDrive", logger, Id, @"root\cimv2"))
            {
                string? status = CimQuery.GetString(d, "Status");

                findings.Add(new Finding
                {
                    Group = "Disk health",
                    Key = "disk.health",
                    Label = CimQuery.GetString(d, "Model") ?? "Disk",
                    Value = status ?? "Unknown",
                    Severity = status == "OK" ? FindingSeverity.Good : FindingSeverity.Warning,
                    Detail = "Detailed health is not available on this version of Windows."
                });
            }

            // This list belongs to the disk read alone, so it is empty only when the fallback
            // query also returned nothing.
            if (findings.Count == 0)
            {
                warnings.Add("Could not read disk health.");
            }

            return;
        }

        foreach (ManagementBaseObject d in disks)
        {
            string name = CimQuery.GetString(d, "FriendlyName") ?? "Disk";
            string? deviceId = CimQuery.GetString(d, "DeviceId");
            int? health = CimQuery.GetInt32(d, "HealthStatus");

            (string Text, FindingSeverity Severity) = health switch
            {
                0 => ("Healthy", FindingSeverity.Good),
                1 => ("Warning, this disk is reporting problems", FindingSeverity.Warning),
                2 => ("Unhealthy, back up anything important now", FindingSeverity.Problem),
                _ => ("Unknown", FindingSeverity.Info)
            };

            string? detail = ReadReliability(deviceId, logger);

            findings.Add(new Finding
            {
                Group = "Disk health",
                Key = "disk.health",
                Label = name,
                Value = Text,
                Severity = Severity,
                Detail = detail
            });
        }
    }

    private string? ReadReliability(string? deviceId, ActionLogger logger)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return null;
        }

        foreach (ManagementBaseObject counters in CimQuery.Query(
            "SELECT DeviceId, Wear, Temperature, PowerOnHours, ReadErrorsTotal, WriteErrorsTotal FROM MSFT_StorageReliabilityCounter",
            logger, Id, @"root\Microsoft\Windows\Storage"))
        {
            // The counters of every disk come back, so only this disk's are read
            string? counterId = CimQuery.GetString(counters, "DeviceId");
            // A counter entry with no DeviceId is not skipped. It can be used for this disk. The
            // first entry that yields any notes is the one returned.
            if (counterId is not null && !string.Equals(counterId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var notes = new List<string>();

            int? wear = CimQuery.GetInt32(counters, "Wear");
            // Unlike hours and temperature, a wear of 0 is still shown, as "0% of rated write life
            // used".
            if (wear is not null)
            {
                notes.Add($"{wear}% of rated write life used");
            }

            long? hours = CimQuery.GetInt64(counters, "PowerOnHours");
            // Zero hours and zero degrees are treated as not reported, so they add no note.
            if (hours is > 0)
            {
                // 8760 is 365 * 24 hours in a year. Example: 17520 hours shows as "17,520 hours
                // powered on (2.0 years)".
                notes.Add($"{hours:N0} hours powered on ({hours / 8760.0:N1} years)");
            }

            int? temperature = CimQuery.GetInt32(counters, "Temperature");
            if (temperature is > 0)
            {
                notes.Add($"{temperature} degrees C");
            }

            long? readErrors = CimQuery.GetInt64(counters, "ReadErrorsTotal");
            long? writeErrors = CimQuery.GetInt64(counters, "WriteErrorsTotal");
            // Both counts are shown together once either one is above zero, with a missing count
            // shown as 0.
            if (readErrors is > 0 || writeErrors is > 0)
            {
                notes.Add($"{readErrors ?? 0} read errors, {writeErrors ?? 0} write errors");
            }

            if (notes.Count > 0)
            {
                return string.Join(", ", notes);
            }
        }

        return null;
    }

    /// <summary>How much free space on the Windows drive is worth reporting, and what to say about it.</summary>
    internal static (FindingSeverity Severity, string Detail) ClassifyFreeSpace(long freeBytes, long? totalBytes = null)
    {
        // The true argument is passed to both calls, so the free space is judged and explained as
        // the Windows drive.
        FreeSpaceLevel level = DiskSpace.Classify(freeBytes, totalBytes, true);
        return (DiskSpace.SeverityOf(level), DiskSpace.Explain(level, true));
    }

    private void AddFreeSpace(List<Finding> findings, ActionLogger logger)
    {
        try
        {
            string? root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // Any failure here, whether no root, the drive not ready or an exception, leaves out
            // the free space line without a warning.
            if (string.IsNullOrWhiteSpace(root))
            {
                return;
            }

            var drive = new DriveInfo(root);
            if (!drive.IsReady)
            {
                return;
            }

            long free = drive.TotalFreeSpace;
            (FindingSeverity severity, string detail) = ClassifyFreeSpace(free, drive.TotalSize);

            findings.Add(new Finding
            {
                Key = "disk.free",
                Group = "Disk space",
                Label = "Free space on " + root.TrimEnd('\\'),
                Value = ByteSize.Format(free) + " free of " + ByteSize.Format(drive.TotalSize),
                Severity = severity,
                Detail = detail
            });
        }
        catch (Exception ex)
        {
            logger.Debug("Could not read free space: " + ex.Message, Id);
        }
    }

    private void AddPendingReboot(List<Finding> findings, ActionLogger logger)
    {
        var reasons = new List<string>();

        // Component Based Servicing and Windows Update each record their own pending restart
        RestartState state = ServicingState.Read();

        // Either flag is enough on its own. Each adds its own line to the detail.
        if (state.ServicingRestartPending)
        {
            reasons.Add("Windows servicing finished installing something");
        }

        if (state.UpdateRestartRequired)
        {
            reasons.Add("Windows Update installed updates");
        }

        // A rename waiting for the next boot shows as two different computer names
        try
        {
            const string activeKey = @"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName";
            const string pendingKey = @"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName";

            using Microsoft.Win32. RegistryKey? active = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(activeKey);
            using Microsoft.Win32. RegistryKey? pending = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(pendingKey);

            object? activeName = active?.GetValue("ComputerName");
            object? pendingName = pending?.GetValue("ComputerName");

            // A rename is reported only when both names could be read as strings and they differ,
            // ignoring case. If either key is missing, nothing is said about renaming.
            if (activeName is string a && pendingName is string p &&
                !string.Equals(a, p, StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add("The computer is being renamed to " + p);
            }
        }
        catch (Exception ex)
        {
            logger.Debug("Could not compare computer names: " + ex.Message, Id);
        }

        // A restart is owed if at least one reason was found. A failed name comparison alone does
        // not count as one.
        bool restartOwed = reasons.Count > 0;

        findings.Add(new Finding
        {
            Group = "Restart",
            Key = "restart.pending",
            Label = "Restart needed",
            Value = restartOwed ? "Yes" : "No",
            Severity = restartOwed ? FindingSeverity.Warning : FindingSeverity.Good,
            Detail = restartOwed
                ? string.Join(Environment.NewLine, reasons) + Environment.NewLine +
                  "Some repairs will not work properly until the computer restarts." +
                  (state.RestartPending ? " System File Repair, Windows Update Repair and Schedule a Disk Check wait until then." : "")
                : null
        });
    }

    /// <summary>
    /// The age of an update time in plain words.
    /// </summary>
    internal static string DaysAgo(int days) => days switch
    {
        <= 0 => "today",
        1 => "yesterday",
        _ => $"{days} days ago"
    };

    private void AddWindowsUpdate(List<Finding> findings, List<string> warnings, ActionLogger logger)
    {
        ManagementBaseObject? service = CimQuery.QueryFirst(
            "SELECT State, StartMode FROM Win32_Service WHERE Name = 'wuauserv'", logger, Id, @"root\cimv2");

        var startMode = service is null ? null : CimQuery.GetString(service, "StartMode");
        string? state = service is null ? null : CimQuery.GetString(service, "State");

        // Only a Disabled startup type is a Problem. A stopped service with a Manual startup is
        // still Good, because the service starts when it is needed.
        bool disabled = string.Equals(startMode, "Disabled", StringComparison.OrdinalIgnoreCase);

        findings.Add(new Finding
        {
            Group = "Windows Update",
            Key = "wu.service",
            Label = "Update service",
            Value = disabled ? "Disabled" : state ?? "Unknown",
            Severity = disabled ? FindingSeverity.Problem : FindingSeverity.Good,
            Detail = disabled
                ? "Windows Update has been switched off on this computer, so it is not getting security fixes."
                : "Startup type: " + (startMode ?? "unknown")
        });

        UpdateTimes times = WindowsUpdateInfo.GetTimes(logger, Id);

        void AddTime(DateTime? when, string label, string key)
        {
            if (when is null)
            {
                findings.Add(new Finding
                {
                    Group = "Windows Update",
                    Key = key,
                    Label = label,
                    Value = "Not recorded",
                    Severity = FindingSeverity.Info,
                    Detail = "Windows does not always keep this. It does not mean updates are not happening."
                });
                return;
            }

            // Assumes the recorded time is local, like DateTime.Now. A time in the future gives a
            // negative age, which DaysAgo reports as "today".
            TimeSpan age = DateTime.Now - when.Value;
            // Example: 45 days old is a Warning, 61 days old is a Problem, and exactly 30 days is
            // still Good.
            FindingSeverity severity = age.TotalDays switch
            {
                <= 30 => FindingSeverity.Good,
                <= 60 => FindingSeverity.Warning,
                _ => FindingSeverity.Problem
            };

            findings.Add(new Finding
            {
                Group = "Windows Update",
                Key = key,
                Label = label,
                Value = $"{when.Value:d} ({DaysAgo((int)age.TotalDays)})",
                Severity = severity,
                Detail = "Source: " + times.Source
            });
        }

        AddTime(times.LastSearch, "Last checked for updates", "wu.lastsearch");
        AddTime(times.LastInstall, "Last installed updates", "wu.lastinstall");

        // The warning depends on this exact source text. Any other source, even with both times
        // missing, adds no warning.
        if (times.Source == "unavailable")
        {
            warnings.Add("Could not work out when Windows last checked for updates.");
        }
    }

    private void AddDefender(List<Finding> findings, List<string> warnings, ActionLogger logger)
    {
        // Read here, once, so the status and the owner below come from the same picture
        AntivirusPicture picture = AntivirusStatus.Read(logger, Id);
        bool elevated = ElevationService.IsElevated();

        // Defender's own namespace is queried only when running elevated. Otherwise realTimeOn
        // stays null and the owner is decided from Security Center alone.
        ManagementBaseObject? defender = elevated
            // Microsoft Defender's own status, in the Defender namespace
            ? CimQuery.QueryFirst("SELECT * FROM MSFT_MpComputerStatus", logger, Id, @"root\Microsoft\Windows\Defender")
            : null;

        // Whether Defender itself is scanning, when its status could be read at all
        bool? realTimeOn = defender is null
            ? null
            : CimQuery.GetBool(defender, "AntivirusEnabled") == true
                && CimQuery.GetBool(defender, "RealTimeProtectionEnabled") == true;

        ProtectionOwner owner = AntivirusStatus.WhoIsProtecting(picture, realTimeOn);

        switch (owner)
        {
            case ProtectionOwner.ThirdParty:
                // A ThirdParty owner is taken to mean an active third-party product was found, so
                // the null-forgiving read relies on WhoIsProtecting keeping to that.
                AntivirusProduct running = picture.ActiveThirdParty!;
                findings.Add(new Finding
                {
                    Key = "av.protection",
                    Group = "Antivirus",
                    Label = "Antivirus",
                    Value = running.Name + " is protecting this computer",
                    Severity = FindingSeverity.Good,
                    Detail = "Microsoft Defender steps aside when another antivirus takes over. That is how Windows is designed to work, not a problem. " +
                             $"Security Center state 0x{running.State:X6}."
                });

                // What Security Center says about the running antivirus's own definitions. A product
                // that gives no answer for them says nothing here.
                if (running.UpToDate is { } current)
                {
                    findings.Add(new Finding
                    {
                        Key = "av.definitions",
                        Group = "Antivirus",
                        Label = "Virus definitions",
                        Value = current ? "Up to date" : "Out of date",
                        Severity = current ? FindingSeverity.Good : FindingSeverity.Problem,
                        Detail = current
                            ? Words.Sentence("As reported by " + running.Name)
                            : running.Name + " reports that its virus definitions are out of date. Open it and check for updates. If its subscription has ended, renew it, or uninstall it so Microsoft Defender takes over."
                    });
                }

                // Returns before the Defender details, since a third-party product owns protection
                // and Defender's rows would only repeat its stepping aside.
                return;

            case ProtectionOwner.Defender:
                findings.Add(new Finding
                {
                    Key = "av.protection",
                    Group = "Antivirus",
                    Label = "Antivirus",
                    Value = "Microsoft Defender is protecting this computer",
                    Severity = FindingSeverity.Good
                });
                // Falls through to the Defender details below, graded as scanning.
                break;

            case ProtectionOwner.Nobody:
                // Its own reason when an antivirus Security Center lists is not working
                string detail = AntivirusStatus.ExplainThirdPartyNotWorking(picture)
                    ?? (picture.Readable
                        ? "Microsoft Defender is switched off and no other antivirus is installed. "
                        : "Microsoft Defender is switched off and Windows did not report any other antivirus. ")
                    + "Security Sweep can switch Defender back on.";

                findings.Add(new Finding
                {
                    Key = "av.protection",
                    Group = "Antivirus",
                    Label = "Antivirus",
                    Value = "Nothing is scanning for viruses",
                    Severity = FindingSeverity.Problem,
                    Detail = detail
                });
                break;

            // Any other owner value means protection could not be determined. Leftover entries are
            // named because they are the likely reason.
            default:
                // An antivirus Windows lists as switched on whose program could not be found is named,
                // so the answer is something a user can act on rather than a failure.
                List<string> switchedOn = picture.ThirdParty
                    .Where(p => p.IsLeftOver)
                    .Select(p => p.Name)
                    .ToList();

                findings.Add(new Finding
                {
                    Key = "av.protection",
                    Group = "Antivirus",
                    Label = "Antivirus",
                    Value = "Could not check",
                    Severity = FindingSeverity.Info,
                    Detail = switchedOn.Count > 0
                        ? "Windows lists " + AntivirusStatus.JoinNames(switchedOn) + " as switched on, but its program could not be found. " +
                          (elevated ? "Open Windows Security to see what is protecting this computer." : "Run Brightfix as administrator for a full check.")
                        : elevated
                            ? "Windows did not say which antivirus is running."
                            : "Antivirus status can only be read fully with administrator rights. Run Brightfix as administrator to see it."
                });

                // Without elevation, not knowing is expected and already explained in the detail,
                // so only an elevated failure adds a warning.
                if (elevated)
                {
                    warnings.Add("Could not read antivirus status.");
                }

                return;
        }

        // Non-elevated runs and failed Defender reads end here, so Defender's detail rows never
        // appear without its status.
        if (defender is null)
        {
            // Nothing more to read
            return;
        }

        // Defender's own details say nothing useful when another antivirus is installed but not working,
        // which already has its own line above.
        if (owner == ProtectionOwner.Nobody && picture.ThirdParty.Count > 0)
        {
            return;
        }

        // When Defender is not the owner, its definitions and scan rows are graded Info only, so
        // they never raise the problem count.
        AddDefenderDetails(findings, defender, scanning: owner == ProtectionOwner.Defender);
    }

    private static void AddDefenderDetails(List<Finding> findings, ManagementBaseObject status, bool scanning)
    {
        bool protection = CimQuery.GetBool(status, "RealTimeProtectionEnabled") == true;
        bool? tamper = CimQuery.GetBool(status, "IsTamperProtected");

        findings.Add(new Finding
        {
            Key = "av.realtime",
            Group = "Antivirus",
            Label = "Real time protection",
            Value = protection ? "On" : "Off",
            Severity = protection ? FindingSeverity.Good : FindingSeverity.Problem,
            Detail = protection ? null : "Nothing is scanning files as they are opened."
        });

        if (tamper is not null)
        {
            findings.Add(new Finding
            {
                Key = "av.tamper",
                Group = "Antivirus",
                Label = "Tamper protection",
                Value = (bool)tamper ? "On" : "Off",
                Severity = (bool)tamper ? FindingSeverity.Good : FindingSeverity.Warning
            });
        }

        int? signatureAge = CimQuery.GetInt32(status, "AntivirusSignatureAge");

        // Checking the age with >= also covers a missing value, since a null age compares false
        // and is left as it is.
        if (signatureAge >= 65535)
        {
            // Windows' own marker for a value it does not have, not a real age
            signatureAge = null;
        }

        bool? outOfDate = CimQuery.GetBool(status, "DefenderSignaturesOutOfDate");

        FindingSeverity? definitions = ClassifyDefinitions(outOfDate, signatureAge);
        if (definitions is not null)
        {
            // The arms run in order, so 0 and 1 get their own wording before the general case.
            // Null stays null, leaving the age out of the value.
            string? age = signatureAge switch
            {
                0 => "updated today",
                1 => "1 day old",
                int d => $"{d} days old",
                null => null
            };

            findings.Add(new Finding
            {
                Key = "av.definitions",
                Group = "Antivirus",
                Label = "Virus definitions",
                Value = outOfDate == true
                    ? "Out of date" + (age is null ? null : ", " + age)
                    : age is null ? "Up to date" : char.ToUpperInvariant(age[0]) + age[1..],
                // Out of date definitions behind a different antivirus are that antivirus's concern.
                Severity = scanning ? definitions.Value : FindingSeverity.Info,
                Detail = CimQuery.GetString(status, "AntivirusSignatureVersion") is string version
                    ? "Version " + version
                    : null
            });
        }

        int? quickScanAge = CimQuery.GetInt32(status, "QuickScanAge");
        // Ages of 1000 days or more are taken as never run, so they show as "Not run yet". This
        // can only happen when Windows also says the scan is overdue, since otherwise
        // ClassifyQuickScan returns null with no age.
        if (quickScanAge >= 1000)
        {
            // Windows' marker for a scan that has never run
            quickScanAge = null;
        }

        bool? quickScanOverdue = CimQuery.GetBool(status, "QuickScanOverdue");

        FindingSeverity? scan = ClassifyQuickScan(quickScanOverdue, quickScanAge);
        if (scan is not null)
        {
            findings.Add(new Finding
            {
                Key = "av.quickscan",
                Group = "Antivirus",
                Label = "Last quick scan",
                Value = quickScanAge switch
                {
                    null => "Not run yet",
                    0 => "Today",
                    1 => "1 day ago",
                    int d => $"{d} days ago"
                },
                Severity = scanning ? scan.Value : FindingSeverity.Info,
                Detail = quickScanOverdue == true ? "Windows says a scheduled scan is overdue." : null
            });
        }
    }

    /// <summary>
    /// How to report whether the virus definitions are current.
    ///
    /// Out of date is always a problem. Without an age, only a reading of current is good, and nothing is
    /// reported when neither reading was given. With an age, more than two weeks is a problem when Windows
    /// gave no out of date reading, more than a week is worth a look, and anything newer is fine.
    /// </summary>
    internal static FindingSeverity? ClassifyDefinitions(bool? outOfDate, int? ageDays)
    {
        // Examples: (true, 2) gives Problem, (null, 20) gives Problem, (false, 20) gives Warning,
        // (null, 10) gives Warning, (false, null) gives Good, and (null, null) gives nothing.
        if (outOfDate == true)
        {
            return FindingSeverity.Problem;
        }

        if (ageDays is null)
        {
            return outOfDate == false ? FindingSeverity.Good : null;
        }

        if (outOfDate is null && ageDays > 14)
        {
            return FindingSeverity.Problem;
        }

        return ageDays > 7 ? FindingSeverity.Warning : FindingSeverity.Good;
    }

    /// <summary>
    /// How to report the last quick scan.
    ///
    /// Overdue is worth a look. Without an age there is nothing to report. When Windows says the scan is
    /// not overdue that is taken as it stands; otherwise a scan more than two weeks old is worth a look.
    /// </summary>
    internal static FindingSeverity? ClassifyQuickScan(bool? overdue, int? ageDays)
    {
        // Examples: (true, null) gives Warning, (false, 30) gives Good, (null, 15) gives Warning,
        // and (null, null) gives nothing.
        if (overdue == true)
        {
            return FindingSeverity.Warning;
        }

        if (ageDays is null)
        {
            return null;
        }

        // A reading of not overdue outranks the age, so a 30-day-old scan is still Good when
        // Windows says it is on schedule.
        if (overdue == false)
        {
            return FindingSeverity.Good;
        }

        // Two weeks, Windows' own default for the quick scan
        return ageDays > 14 ? FindingSeverity.Warning : FindingSeverity.Good;
    }

    private void AddFirewall(List<Finding> findings, List<string> warnings, ActionLogger logger)
    {
        // One snapshot, so the profile rows beneath can tell "Windows Firewall is off because another
        // firewall runs this computer" apart from "nothing is covering this network".
        FirewallPicture picture = FirewallStatus.Read(logger, Id);
        FirewallProduct? thirdParty = picture.ActiveProduct;

        // This line is added before the profiles are read, so it stays even if the profile query
        // fails.
        if (thirdParty is not null)
        {
            findings.Add(new Finding
            {
                Group = "Firewall",
                Key = "fw.product",
                Label = "Firewall",
                Value = thirdParty.Name + " is handling the firewall",
                Severity = FindingSeverity.Good,
                Detail = "Windows Firewall can stay off while another firewall is in charge. That is normal. " +
                         $"Security Center state 0x{thirdParty.State:X6}."
            });
        }

        IReadOnlyList<ManagementBaseObject> profiles = CimQuery.Query(
            "SELECT Name, Enabled FROM MSFT_NetFirewallProfile", logger, Id, @"root\StandardCimv2");

        // With no profiles to read, a known third-party firewall is answer enough, and no warning
        // is added.
        if (profiles.Count == 0)
        {
            if (thirdParty is null)
            {
                warnings.Add("Could not read firewall status.");
            }

            return;
        }

        // A domain join is how Windows decides which of its three profiles this computer is on
        ManagementBaseObject? computer = CimQuery.QueryFirst(
            "SELECT PartOfDomain FROM Win32_ComputerSystem", logger, Id, @"root\cimv2");
        bool? domainJoined = computer is null ? null : CimQuery.GetBool(computer, "PartOfDomain");

        bool wereOff = false;

        foreach (ManagementBaseObject profile in profiles)
        {
            string name = CimQuery.GetString(profile, "Name") ?? "Profile";
            string key = FirewallStatus.ProfileKey(name);
            int? enabled = CimQuery.GetInt32(profile, "Enabled");

            (FindingSeverity severity, string detail) = FirewallStatus.ClassifyProfile(key, enabled, thirdParty?.Name, domainJoined);
            // Only a Problem grade counts as switched off. A profile that is off under a
            // third-party firewall is graded otherwise and does not trigger the summary.
            if (severity == FindingSeverity.Problem)
            {
                wereOff = true;
            }

            findings.Add(new Finding
            {
                Group = "Firewall",
                Key = key,
                Label = name + " network",
                Value = enabled switch
                {
                    0 => "Off",
                    1 => "On",
                    _ => "Unknown"
                },
                Severity = severity,
                Detail = detail
            });
        }

        if (wereOff)
        {
            // The summary row has no Key and is Info, so it explains the profile problems without
            // adding one more to the count.
            findings.Add(new Finding
            {
                Group = "Firewall",
                Label = "Summary",
                Value = "Part of the firewall is switched off",
                Severity = FindingSeverity.Info,
                Detail = "Security Sweep can switch it back on, unless your organisation manages it. You can also do it in Windows Security."
            });
        }
    }

    private void AddReliability(List<Finding> findings, ActionLogger logger)
    {
        // WMI compares TimeGenerated as a DMTF string, so the cut-off is converted into that form.
        string since = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-30));

        IReadOnlyList<ManagementBaseObject> metrics = CimQuery.Query(
            "SELECT SystemStabilityIndex, TimeGenerated FROM Win32_ReliabilityStabilityMetrics WHERE TimeGenerated > '" + since + "'",
            logger, Id, @"root\cimv2");

        // With nothing in the last 30 days, the whole history is read, so an older score is still
        // shown rather than none. It carries its own date.
        if (metrics.Count == 0)
        {
            metrics = CimQuery.Query("SELECT SystemStabilityIndex, TimeGenerated FROM Win32_ReliabilityStabilityMetrics", logger, Id, @"root\cimv2");
        }

        double? index = null;
        var latest = DateTime.MinValue;

        foreach (ManagementBaseObject metric in metrics)
        {
            try
            {
                var when = CimQuery.GetDateTime(metric, "TimeGenerated") ?? DateTime.MinValue;
                // Keeps the newest entry. On equal times the later row wins. An entry with no time
                // counts as MinValue and is replaced by any dated entry after it.
                if (when < latest)
                {
                    continue;
                }

                // If the value cannot be converted, the exception is caught below and the entry is
                // skipped whole, so the date shown always belongs to the index shown.
                index = Convert.ToDouble(metric["SystemStabilityIndex"]);
                latest = when;
            }
            catch
            {
                // An entry that cannot be read is skipped
            }
        }

        if (index is null)
        {
            findings.Add(new Finding
            {
                Group = "Stability",
                Key = "stability.index",
                Label = "Stability index",
                Value = "Not being recorded",
                Severity = FindingSeverity.Info,
                Detail = "Windows keeps a stability score only while the RACAgent scheduled task is enabled. It is often switched off by other tune up software."
            });

            return;
        }

        FindingSeverity severity = ClassifyStability(index.Value);

        findings.Add(new Finding
        {
            Group = "Stability",
            Key = "stability.index",
            Label = "Stability index",
            Value = $"{index:N1} out of 10",
            Severity = severity,
            Detail = "Measured " + (latest == DateTime.MinValue ? "recently" : latest.ToString("d")) +
                     ". Windows scores this from crashes and failures. Ten means nothing went wrong."
        });
    }

    /// <summary>
    /// How Windows' own 1 to 10 stability score should be reported.
    ///
    /// Below 3 is warning orange rather than red: a low score on an old machine is not automatically an
    /// emergency, but it is worth a look.
    /// </summary>
    internal static FindingSeverity ClassifyStability(double index) => index switch
    {
        < 3d => FindingSeverity.Warning,
        < 8d => FindingSeverity.Info,
        _ => FindingSeverity.Good
    };

    private void AddEventLog(List<Finding> findings, List<string> warnings, ActionLogger logger)
    {
        // Event log SystemTime is matched in UTC, which is why UtcNow is used and the filter ends
        // in Z.
        DateTime since = DateTime.UtcNow.AddDays(-EventLogDays);

        // Only error and critical events, the rest is noise
        string query = $"*[System[(Level=1 or Level=2) and TimeCreated[@SystemTime>='{since:yyyy-MM-ddTHH:mm:ss.fffZ}']]]";

        try
        {
            var log = new System.Diagnostics.Eventing.Reader.EventLogQuery("System", System.Diagnostics.Eventing.Reader.PathType.LogName, query)
            {
                ReverseDirection = true
            };

            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(log);

            // Counted by provider rather than by event, since one provider usually accounts for most of it
            var counts = new Dictionary<string, (int Count, string? Example, bool Critical)>(StringComparer.OrdinalIgnoreCase);
            var total = 0;

            for (System.Diagnostics.Eventing.Reader.EventRecord? record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            {
                using (record)
                {
                    total++;
                    string provider = record.ProviderName ?? "Unknown";
                    var critical = (int?)record.Level == 1;

                    // A provider not seen yet gives the default tuple: Count 0 and no example,
                    // which the branches below rely on.
                    counts.TryGetValue(provider, out (int Count, string? Example, bool Critical) existing);
                    string? example = null;

                    // Formatting a message can be slow or fail, so it is tried only until one
                    // provider has an example. A provider whose messages always fail is retried on
                    // every event.
                    if (existing.Example is null)
                    {
                        try
                        {
                            example = record.FormatDescription();
                        }
                        catch
                        {
                            // Provider not installed, or the message needs DLLs that are not on this machine
                        }
                    }

                    if (existing.Count > 0)
                    {
                        counts[provider] = (existing.Count + 1, existing.Example ?? example, existing.Critical || critical);
                    }
                    else
                    {
                        counts[provider] = (1, example, critical);
                    }
                }

                // Cap it so a badly broken machine does not turn this into an hour long scan
                if (total >= 2000)
                {
                    break;
                }
            }

            if (total == 0)
            {
                findings.Add(new Finding
                {
                    Group = "Recent errors",
                    Label = $"Errors in the last {EventLogDays} days",
                    Value = "None",
                    Severity = FindingSeverity.Good
                });

                return;
            }

            findings.Add(new Finding
            {
                Group = "Recent errors",
                Label = $"Errors in the last {EventLogDays} days",
                Value = total >= 2000 ? "2000 or more" : total.ToString(),
                Severity = total > 200 ? FindingSeverity.Warning : FindingSeverity.Info,
                Detail = "Some errors are normal. What matters is anything repeating often."
            });

            // Top five on its own, so one noisy driver cannot drown out the rest
            foreach (KeyValuePair<string, (int Count, string? Example, bool Critical)> item in counts
                .OrderByDescending(e => e.Value.Count)
                .Take(5))
            {
                findings.Add(new Finding
                {
                    Group = "Recent errors",
                    Label = item.Key,
                    Value = item.Value.Count == 1 ? "Once" : $"{item.Value.Count} times",
                    Severity = item.Value.Critical ? FindingSeverity.Warning : FindingSeverity.Info,
                    Detail = item.Value.Example?.Split('\n').FirstOrDefault()?.Trim()
                });
            }
        }
        catch (UnauthorizedAccessException)
        {
            warnings.Add("Reading the event log needs administrator rights.");
        }
        catch (System.Diagnostics.Eventing.Reader.EventLogException ex)
        {
            logger.Debug("Event log query failed: " + ex.Message, Id);
            warnings.Add("Could not read the Windows event log.");
        }
        catch (Exception ex)
        {
            logger.Debug("Event log error: " + ex.Message, Id);
            warnings.Add("Could not read the Windows event log.");
        }
    }

    /// <summary>Extended Security Updates, for when upgrading is not an option.</summary>
    private const string EsuUrl = "https://www.microsoft.com/windows/extended-security-updates";

    private static void AddWindows10(List<Finding> findings)
    {
        // Anywhere this cannot read the version number says nothing
        if (ServicingPackages.CurrentBuild() is not { } build)
        {
            return;
        }

        string edition = ElevationService.GetEditionName();

        Finding? finding = Windows10Finding(
            WindowsLifecycle.Classify(build.Item1, edition), WindowsLifecycle.IsConsumerEdition(edition), DateTime.Today);

        if (finding is not null)
        {
            findings.Add(finding);
        }
    }

    /// <summary>
    /// A date in plain words. The invariant culture, since this is shown to English readers only.
    /// </summary>
    private static string LongDate(DateTime date) =>
        date.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// What to say about Windows 10, or null when update support is not an issue. Testable without Windows,
    /// see <see cref="Windows10Status"/>.
    /// </summary>
    internal static Finding? Windows10Finding(Windows10Status status, bool consumerEdition, DateTime today)
    {
        // Only an unsupported older release or a release that could not be checked gets a line.
        // Every other status returns null.
        if (status is not (Windows10Status.OlderThan22H2 or Windows10Status.CouldNotCheck))
        {
            return null;
        }

        string endDate = LongDate(WindowsLifecycle.Windows10EndOfSupport);
        string esuEnd = LongDate(WindowsLifecycle.ExtendedSecurityUpdatesEnd);

        return status == Windows10Status.OlderThan22H2
            ? new Finding
            {
                Key = "win.support",
                Group = WindowsGroup,
                Label = "Windows 10 security updates",
                Value = "Not getting security updates",
                Severity = FindingSeverity.Warning,
                Note = "This computer has an older version of Windows 10 that no longer gets security updates and cannot join Extended Security Updates. Updating to Windows 10 version 22H2, or to Windows 11 if this computer can run it, fixes that.",
                Detail = "Extended Security Updates cover Windows 10 version 22H2 (build 19045) only.",
                Link = EsuUrl,
                LinkText = "About Extended Security Updates"
            }
            : today.Date > WindowsLifecycle.ExtendedSecurityUpdatesEnd
            ? new Finding
            {
                Key = "win.support",
                Group = WindowsGroup,
                Label = "Windows 10 security updates",
                Value = "No longer getting security updates",
                Severity = FindingSeverity.Warning,
                Note = $"Windows 10 stopped getting regular security updates on {endDate}, and Extended Security " +
                       $"Updates for home users ended on {esuEnd}. Moving to Windows 11, if this computer can " +
                       "run it, is the way to keep getting them.",
                Detail = "Dates from Microsoft's Extended Security Updates page.",
                Link = EsuUrl,
                LinkText = "About Extended Security Updates"
            }
            : new Finding
            {
                Key = "win.support",
                Group = WindowsGroup,
                Label = "Windows 10 security updates",
                Value = "Regular updates ended on " + endDate,
                Severity = FindingSeverity.Info,
                Note = consumerEdition
                    ? $"Windows 10 stopped getting regular security updates on {endDate}. Home users can keep getting " +
                      $"them until {esuEnd} by joining Extended Security Updates. You can check or join in " +
                      "Settings, Windows Update."
                    : "Windows 10 stopped getting regular security updates on " + endDate + ". Organisations can buy Extended Security Updates from Microsoft for this edition.",
                Detail = "Whether this computer has joined Extended Security Updates is shown in Settings, Windows Update. Brightfix cannot read it.",
                Link = EsuUrl,
                LinkText = "About Extended Security Updates"
            };
    }

    /// <summary>
    /// Shows whether Windows can repair itself when it cannot start, whether point in time restore is
    /// keeping copies of this computer, and what System Restore is doing.
    /// </summary>
    private async Task AddRecoveryAsync(List<Finding> findings, ModuleContext context, CancellationToken cancellationToken)
    {
        (int Build, int Ubr)? build = ServicingPackages.CurrentBuild();

        // A failed read becomes a "could not check" line rather than ending the whole check
        RecoveryEnvironmentStatus? winre = null;
        // A failed or cancelled read of one recovery feature must not hide the others.
        // Cancellation alone is passed on.
        try
        {
            winre = await RecoveryFeatures.ReadRecoveryEnvironmentAsync(context.Logger, Id, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            context.Logger.Debug("Could not read the recovery environment: " + ex.Message, Id);
        }

        findings.Add(RecoveryEnvironmentFinding(winre));

        QuickMachineRecoveryStatus quick;
        try
        {
            quick = await RecoveryFeatures.ReadQuickMachineRecoveryAsync(build, context.Logger, Id, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            context.Logger.Debug("Could not read quick machine recovery: " + ex.Message, Id);
            quick = new QuickMachineRecoveryStatus(FeatureState.CouldNotCheck, ex.Message, null);
        }

        // An unread recovery environment passes null, which does not block a Good grade. Only a
        // known-off environment does.
        findings.Add(QuickMachineRecoveryFinding(quick, winre?.Enabled));

        PointInTimeRestoreStatus pit;
        // This read makes no await, so its catch takes every exception.
        try
        {
            ManagementBaseObject? computer = CimQuery.QueryFirst("SELECT PartOfDomain FROM Win32_ComputerSystem", context.Logger, Id, @"root\cimv2");
            bool? domainJoined = computer is null ? null : CimQuery.GetBool(computer, "PartOfDomain");

            pit = RecoveryFeatures.ReadPointInTimeRestore(build, domainJoined, context.Logger, Id);
        }
        catch (Exception ex)
        {
            context.Logger.Debug("Could not read point-in-time restore: " + ex.Message, Id);
            pit = new PointInTimeRestoreStatus(FeatureState.CouldNotCheck, ex.Message);
        }

        findings.Add(PointInTimeRestoreFinding(pit));

        (DateTime When, string Description)? latest = null;
        SystemProtectionStatus restore;
        try
        {
            var service = new RestorePointService(context.Logger, context.RegistryBackup);

            // Only an edition without System Restore means no restore point can be made
            restore = RecoveryFeatures.ReadSystemProtection(
                service.CheckAvailability().Outcome != RestorePointOutcome.NotSupportedOnThisEdition,
                context.Logger, Id);

            // The latest restore point is looked up only when System Restore is on, so its claim
            // never describes a switched-off feature.
            if (restore.State == FeatureState.On &&
                service.GetLatestRestorePoint() is { } point)
            {
                // Keeps the time and description of the latest restore point.
                latest = (point.Item2, point.Item3);
            }
        }
        catch (Exception ex)
        {
            context.Logger.Debug("Could not read System Restore: " + ex.Message, Id);
            restore = new SystemProtectionStatus(FeatureState.CouldNotCheck, ex.Message, false);
        }

        findings.Add(SystemRestoreFinding(restore, latest));
    }

    /// <summary>
    /// Every state other than On, Off or NotAvailable is shown as "Could not check".
    /// </summary>
    internal static string StateText(FeatureState state) => state switch
    {
        FeatureState.On => "Turned on",
        FeatureState.Off => "Turned off",
        FeatureState.NotAvailable => "Not available on this version of Windows",
        _ => "Could not check"
    };

    /// <summary>Whether Windows has a recovery copy to fall back on when it cannot start.</summary>
    internal static Finding RecoveryEnvironmentFinding(RecoveryEnvironmentStatus? status)
    {
        // Null means neither source answered. It stays Info, so an unreadable environment is never
        // a problem.
        if (status is null)
        {
            return new Finding
            {
                Key = "recovery.winre",
                Group = RecoveryGroup,
                Label = "Recovery environment",
                Value = StateText(FeatureState.CouldNotCheck),
                Severity = FindingSeverity.Info,
                Detail = "Neither reagentc /info nor ReAgent.xml gave an answer."
            };
        }

        return new Finding
        {
            Key = "recovery.winre",
            Group = RecoveryGroup,
            Label = "Recovery environment",
            Value = StateText(status.Enabled ? FeatureState.On : FeatureState.Off),
            Severity = status.Enabled ? FindingSeverity.Good : FindingSeverity.Warning,
            Note = status.Enabled
                ? null
                : "The tools Windows uses to repair itself when it cannot start are turned off. " +
                  "A technician can turn them back on with reagentc /enable.",
            Detail = "From " + status.Source + (status.Disk is { } disk ? $", disk {disk} partition {status.Partition}" : "") + "."
        };
    }

    /// <summary>Whether Windows can connect to the internet to look for a fix while it cannot start.</summary>
    internal static Finding QuickMachineRecoveryFinding(QuickMachineRecoveryStatus status, bool? recoveryEnvironmentOn)
    {
        // Turned on is only a claim about what recovery will do when the recovery environment can run
        // at all: with that turned off, there is nothing to start the fix from.
        string? claim = status.State switch
        {
            FeatureState.On when recoveryEnvironmentOn == false => "It is switched on, but it cannot work while the recovery environment is turned off.",
            FeatureState.On => "If Windows cannot start, it can look for a fix from Microsoft by itself.",
            FeatureState.Off => "When it is on, Windows can look for a fix from Microsoft if it cannot start. You can switch it on under Recovery in Settings.",
            _ => null
        };

        // Only a setting that can be read can be changed in Settings, so only then is there a link
        bool actionable = status.State is FeatureState.On or FeatureState.Off;

        return new Finding
        {
            Key = "recovery.qmr",
            Group = RecoveryGroup,
            Label = "Quick machine recovery",
            Value = StateText(status.State),
            Severity = status.State == FeatureState.On && recoveryEnvironmentOn != false
                ? FindingSeverity.Good
                : FindingSeverity.Info,
            Note = claim,
            Detail = status.Detail,
            Link = actionable ? RecoverySettingsPage : null,
            LinkText = actionable ? "Open Recovery settings" : null
        };
    }

    /// <summary>Whether point in time restore is keeping copies of this computer.</summary>
    internal static Finding PointInTimeRestoreFinding(PointInTimeRestoreStatus status)
    {
        string? claim = status.State switch
        {
            FeatureState.On => "Windows keeps copies of the whole computer from the last few days, so it can go back to an earlier time if something goes wrong.",
            FeatureState.Off => "When it is on, Windows can take the whole computer back to a time in the last few days. You can switch it on in Settings, System, Recovery.",
            FeatureState.CouldNotCheck => "You can see whether it is on in Settings, System, Recovery.",
            _ => null
        };

        // Unlike quick machine recovery, CouldNotCheck still links, because its note sends the
        // user to Settings to look.
        bool actionable = status.State != FeatureState.NotAvailable;

        return new Finding
        {
            Key = "recovery.pitr",
            Group = RecoveryGroup,
            Label = "Point-in-time restore",
            Value = StateText(status.State),
            Severity = status.State == FeatureState.On ? FindingSeverity.Good : FindingSeverity.Info,
            Note = claim,
            Detail = status.Detail,
            Link = actionable ? RecoverySettingsPage : null,
            LinkText = actionable ? "Open Recovery settings" : null
        };
    }

    /// <summary>Whether System Restore is on, and how old its most recent restore point is.</summary>
    internal static Finding SystemRestoreFinding(SystemProtectionStatus status, (DateTime When, string Description)? latest)
    {
        string? claim = status.State switch
        {
            FeatureState.On => latest is { } point && point.When != DateTime.MinValue
                ? $"Latest restore point: {(point.When.Kind == DateTimeKind.Utc ? point.When.ToLocalTime() : point.When):g}, " +
                  $"\"{point.Description}\"."
                : null,
            FeatureState.Off => status.DisabledByPolicy
                ? "A policy on this computer has switched it off, so Windows cannot make restore points."
                : "Windows cannot make restore points, so a bad driver or update cannot be undone with System Restore. You can switch it on under System Protection in System Properties.",
            FeatureState.CouldNotCheck => "Run Brightfix as administrator to check.",
            _ => null
        };

        // Every state except NotAvailable links to the System Restore help page.
        bool actionable = status.State != FeatureState.NotAvailable;

        return new Finding
        {
            Key = "recovery.restore",
            Group = RecoveryGroup,
            Label = "System Restore",
            Value = StateText(status.State),
            Severity = status.State == FeatureState.On ? FindingSeverity.Good : FindingSeverity.Info,
            Note = claim,
            Detail = status.Detail,
            Link = actionable ? SystemRestoreHelpPage : null,
            LinkText = actionable ? "About System Restore" : null
        };
    }
}
