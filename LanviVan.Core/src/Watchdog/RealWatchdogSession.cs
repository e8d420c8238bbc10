/*
 * Gathers live readings for a watchdog: startup entries, browser settings, remote-access tools,
 * drive health, free space on the Windows drive and recent crashes. Read methods that need the
 * interactive user or the module context take them from two lazily built values, so the first call
 * pays for them and later calls reuse them. Raw results come from other modules' readers and are
 * shaped by WatchdogFacts into records that also say which groups could not be read. Startup
 * sources run in parallel and may partly fail, while a crash read fails outright if any of its
 * sources cannot be read.
 */
using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.BrowserHijack;
using LanviVan.Core.DeepStartup;
using LanviVan.Core.Diagnostics;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Watchdog;

/// <summary>Live readers for watchdog. Nothing in here writes — every call is a read.</summary>
[SupportedOSPlatform("windows")]
internal sealed partial class RealWatchdogSession : IWatchdogSession, IDisposable
{
    /// <summary>The log these reads, and any read failure, are written to.</summary>
    internal const string LogId = "watchdog";

    private readonly ActionLogger _logger;
    /// <summary>
    /// Resolved once, on first use; ExecutionAndPublication lets only one thread run the factory,
    /// and every caller gets the same result.
    /// </summary>
    private readonly Lazy<InteractiveUser> _user;
    private readonly Lazy<ModuleContext> _context;
    /// <summary>
    /// Set when the context is first built, and written only under _gate.
    /// </summary>
    private string? _scratch;
    private readonly object _gate = new();

    public RealWatchdogSession(ActionLogger logger)
    {
        _logger = logger;
        _user = new Lazy<InteractiveUser>(
            () => UserContext.Resolve(logger), LazyThreadSafetyMode.ExecutionAndPublication);
        _context = new Lazy<ModuleContext>(MakeContext, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Only chooses a unique folder name from a fresh GUID and passes it to the backup service;
    /// nothing here creates the folder. The backup service's timestamp is the moment the context is
    /// first built, not the moment of each read.
    /// </summary>
    private ModuleContext MakeContext()
    {
        // A scratch folder is only created if a reader asks for one; the hijack reader ignores it
        // because it never writes. The registry backup service is here for the same reason every
        // other reader is.
        var scratch = Path.Combine(Path.GetTempPath(), "Alberio-Watchdog-" + Guid.NewGuid().ToString("N"));
        // Storing the path under _gate means code that reads _scratch under the same lock sees a
        // complete value.
        lock (_gate)
        {
            _scratch = scratch;
        }
        return new ModuleContext
        {
            Logger = _logger,
            PathGuard = new SafePathGuard(_logger),
            RegistryBackup = new RegistryBackupService(_logger, DateTimeOffset.Now, scratch),
        };
    }

    // ---- Startup -----------------------------------------------------------------------------

    public StartupRead ReadStartup(CancellationToken cancellationToken)
    {
        // Forcing both lazy values here, before the tasks start, resolves them on this thread, and
        // the four parallel readers share the same instances.
        var user = _user.Value;
        var context = _context.Value;
        var paths = AutorunPaths.ForThisComputer();
        var writable = AutorunSources.WritableFoldersFor(user);

        // Each reader returns null when its source cannot be read. A refused registry key on a locked
        // machine must not hide the services that would have been read fine.
        var sources = new (IReadOnlyList<AutorunArea> Areas, Func<SourceResult?> Read)[]
        {
            (WatchdogFacts.RegistryAreas, () => AutorunSources.ReadRegistry(context, user, paths, cancellationToken)),
            (WatchdogFacts.ServiceAreas, () => AutorunSources.ReadServicesAndDrivers(context, paths, cancellationToken)),
            (WatchdogFacts.TaskAreas, () => AutorunSources.ReadScheduledTasks(context, paths, cancellationToken)),
            (WatchdogFacts.WmiAreas, () => AutorunSources.ReadWmiSubscriptions(context, paths, cancellationToken)),
        };
        var tasks = sources
            .Select(r => Task.Run(() =>
            {
                // Any failure other than cancellation becomes null, so one refused source marks
                // only its own areas unread and the others still count.
                try { return r.Read(); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _logger.Debug(
                        $"Watchdog: a startup reader failed ({e.GetType().Name}).", LogId);
                    return null;
                }
            }, cancellationToken))
            .ToArray();
        // Waits for all four; the token can end the wait early, and a cancellation thrown inside a
        // reader surfaces here instead of being turned into null.
        Task.WaitAll(tasks, cancellationToken);

        var allItems = new List<AutorunItem>();
        var unread = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < sources.Length; i++)
        {
            var result = tasks[i].Result;
            // A result with warnings is partial: its groups are reported unread, yet its items are
            // still kept below. For example, services returning three items and one warning adds
            // those three items and marks every service group unread.
            if (result is null || result.Warnings.Count > 0)
            {
                foreach (var area in sources[i].Areas)
                {
                    unread.Add(WatchdogFacts.GroupOf(area));
                }
            }
            if (result is not null)
            {
                allItems.AddRange(result.Items);
            }
        }
        // The read fails only when every source returned null; one working source is enough for a
        // result with the rest listed as unread.
        if (tasks.All(t => t.Result is null))
        {
            throw new InvalidOperationException("No startup reader could run.");
        }

        // Only files that exist and have a path are checked, and duplicates are removed without
        // regard to case, so each binary is checked once.
        var imagePaths = allItems
            .Where(i => i.File == AutorunFileState.Present && i.ImagePath is not null)
            .Select(i => i.ImagePath!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var signatures = new DeepStartupModule().CheckSignatures(context, imagePaths, cancellationToken);
        foreach (var item in allItems)
        {
            // Items are matched to signatures by path alone.
            if (item.ImagePath is not null && signatures.TryGetValue(item.ImagePath, out var signed))
            {
                item.Signature = signed;
            }
        }

        var scope = WatchdogFacts.UserScope(user);
        // The user scope is claimed as read only when the user could be resolved to a usable
        // account.
        var scopesRead = user.IsUsable ? new[] { "machine", scope } : new[] { "machine" };
        var entries = WatchdogFacts.Startup(allItems, writable, scope);
        return new StartupRead(entries, scopesRead, unread);
    }

    // ---- Browser -----------------------------------------------------------------------------

    public BrowserRead ReadBrowser(CancellationToken cancellationToken)
    {
        // On a managed device nothing is read, and the result only carries the managed flag with
        // empty lists.
        if (DeviceManagement.Read().IsManaged)
        {
            return new BrowserRead(true, [], [], []);
        }

        var user = _user.Value;
        var unread = new HashSet<string>(StringComparer.Ordinal);

        var policyFailures = new List<string>();
        // Failures are collected rather than thrown, so a failed policy read marks only "policy"
        // unread and the other browser reads go on.
        var policies = HijackReaders.ReadPolicies(user, policyFailures);
        if (policyFailures.Count > 0)
        {
            unread.Add("policy");
        }
        cancellationToken.ThrowIfCancellationRequested();

        var profileFailures = new List<string>();
        var profiles = HijackReaders.ReadProfiles(user, profileFailures, cancellationToken);
        // Search engine and start pages both come from the profiles, so one failure marks both
        // groups unread.
        if (profileFailures.Count > 0)
        {
            unread.Add("search");
            unread.Add("pages");
        }
        cancellationToken.ThrowIfCancellationRequested();

        var proxy = HijackReaders.ReadProxy(_context.Value, user);
        // Each proxy part is null when it could not be read, and only that part is reported
        // unread.
        if (proxy.User is null)
        {
            unread.Add("proxy");
        }
        if (proxy.WinHttp is null)
        {
            unread.Add("winhttp");
        }
        var hosts = HijackReaders.ReadHosts();
        if (hosts.Text is null)
        {
            unread.Add("hosts");
        }

        var scope = WatchdogFacts.UserScope(user);
        var scopesRead = user.IsUsable ? new[] { "machine", scope } : new[] { "machine" };
        var entries = WatchdogFacts.Browser(policies, profiles, proxy, hosts, scope);
        return new BrowserRead(false, entries, scopesRead, unread);
    }

    // ---- Remote access -----------------------------------------------------------------------

    public IReadOnlyList<RemoteAccessTool> ReadRemoteAccess(CancellationToken cancellationToken)
        => RemoteAccessTools.Find(_user.Value, _logger, LogId);

    // ---- Drives and space --------------------------------------------------------------------

    public IReadOnlyList<DriveFact> ReadDrives(CancellationToken cancellationToken)
        => DriveHealthProbe.Read(_logger, LogId, onProgress: (_, __) => { }, cancellationToken)
            .Select(WatchdogFacts.Drive)
            .ToList();

    public SpaceFact ReadSpace(CancellationToken cancellationToken)
    {
        // The root comes from the Windows folder, so "C:\Windows" gives "C:\", which is reported
        // below as "C:".
        var windowsRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (string.IsNullOrWhiteSpace(windowsRoot))
        {
            throw new InvalidOperationException("The Windows drive could not be worked out.");
        }
        var drive = new DriveInfo(windowsRoot);
        if (!drive.IsReady)
        {
            throw new IOException("The Windows drive is not ready.");
        }
        // A total size of zero is reported as null rather than as a drive with no room.
        return new SpaceFact(
            windowsRoot.TrimEnd('\\'),
            drive.AvailableFreeSpace,
            drive.TotalSize > 0 ? drive.TotalSize : null);
    }

    // ---- Crashes -----------------------------------------------------------------------------

    public CrashRead ReadCrashes(DateTime nowUtc, CancellationToken cancellationToken)
    {
        // The window reaches back a fixed number of days from the caller's UTC time.
        var since = nowUtc.AddDays(-WatchdogRules.CrashLookbackDays);
        var all = new List<LoggedEvent>();

        // Both queries or neither. Reading one of two is how a busy boot loop looks clean.
        foreach (var (query, _) in CrashAnalyzerModule.Queries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null scan means the log could not be read, and it fails the whole read instead of
            // returning fewer events.
            var scan = EventLogScan.Read("System", query, since, _logger, LogId, cancellationToken: cancellationToken)
                ?? throw new InvalidOperationException("The System log could not be read.");
            all.AddRange(scan.Events);
        }

        // Windows Update history is separate from the System log and says a great deal about a
        // machine that will not stay up. It is a bad-update signal, never a fix signal.
        var updates = UpdateHistory.Read(since.ToLocalTime(), _logger, LogId)
            ?? throw new InvalidOperationException("Windows Update history could not be read.");

        // Events that do not turn into a CrashEvent are dropped by OfType before grouping.
        var crashes = all.Select(CrashEvidence.FromEvent).OfType<CrashEvent>();
        return WatchdogFacts.Crashes(CrashEvidence.Group(crashes), WatchdogFacts.InstalledUpdates(updates), since);
    }
}
