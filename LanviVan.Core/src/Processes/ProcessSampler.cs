/*
 * Builds a ProcessSnapshot from one raw process list per capture, joining each process with its
 * cached identity, file version facts, signature, services and connections. Capture takes a lock
 * and hands off to CaptureLocked, which compares this list with the one kept from the previous
 * capture to work out CPU and I/O rates, so the first capture has none; MeasureAsync takes that
 * baseline first. Identity is cached per pid-and-creation-time key and dropped once the process
 * leaves the list, while file facts, signatures and account names are cached by path or SID text.
 * Signatures missing from the cache are queued and checked by at most one background thread at a
 * time, which raises SignaturesUpdated after storing any.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Processes;

/// <summary>
/// Reads live process and connection state.
///
/// Process enumeration and per-process CPU and I/O come from a single kernel
/// system information request. Connections come from the network tables, and
/// services come from the service manager, with WMI as the fallback.
///
/// A process's executable path, command line and token are read per process
/// and cached for as long as that process lives. Executable signatures are
/// checked either straight away or on a background thread, depending on the
/// capture options.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ProcessSampler
{
    private readonly ActionLogger? _logger;
    /// <summary>
    /// Reused on every read of the process list, passed by ref so the reader can swap in a larger
    /// array.
    /// </summary>
    private byte[]? _buffer;
    /// <summary>
    /// Stopwatch timestamp of the last successful capture; 0 means no capture yet, which makes the
    /// next elapsed time 0.
    /// </summary>
    private long _previousTicks;

    // 0 idle, 1 running: a composite N-signature check takes several seconds and
    // the sample timer fires every few — the check queue must not grow without limit.
    private int _workerRunning;

    /// <summary>
    /// Serialises captures and reads of the service cache; the concurrent caches below are also
    /// written by the signature worker outside this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Raw counters from the last successful capture, replaced wholesale at its end; rates are the
    /// difference against this.
    /// </summary>
    private Dictionary<ProcessKey, RawProcess> _previous = [];
    /// <summary>
    /// Keyed by pid and creation time, so a reused pid gets a fresh identity read rather than the
    /// old process's path and account.
    /// </summary>
    private readonly Dictionary<ProcessKey, ProcessIdentity> _identities = [];
    /// <summary>
    /// Version facts by executable path, compared case-insensitively; entries are only added here,
    /// never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileFacts> _files
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, SignatureInfo> _signatures
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _accounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths waiting for the background signature worker; _queued mirrors it so the same path is
    /// enqueued only once until checked.
    /// </summary>
    private readonly ConcurrentQueue<string> _pending = new();
    private readonly ConcurrentDictionary<string, byte> _queued = new(StringComparer.OrdinalIgnoreCase);

    private List<HostedService>? _services;
    /// <summary>
    /// UTC time of the last successful service read; MinValue makes the first age check always
    /// fail.
    /// </summary>
    private DateTime _servicesReadUtc = DateTime.MinValue;
    /// <summary>
    /// svchost.exe pids seen at the last service refresh; a pid not in this set triggers a new
    /// read.
    /// </summary>
    private HashSet<int> _serviceHostPids = [];

    public ProcessSampler(ActionLogger? logger = null, ProcessPathContext? context = null)
    {
        _logger = logger;
        // Passed to ProcessRules.Flags for every process when its flags are computed.
        Context = context ?? ProcessPathContext.Current;
    }

    public ProcessPathContext Context { get; }

    /// <summary>Background signature checks have finished and produced new results.</summary>
    public event EventHandler? SignaturesUpdated;

    // ------------------------------------------------------------------ sampling

    /// <exception cref="OperationCanceledException">The window was closed mid-sample.</exception>
    public ProcessSnapshot Capture(ProcessCaptureOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The lock covers the whole capture, so a second caller waits rather than racing on
        // _previous and the caches.
        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return CaptureLocked(options, cancellationToken);
        }
    }

    /// <summary>
    /// Two samples taken a beat apart, so a performance tab has a first reading and
    /// a real number inside the same call.
    ///
    /// The first sample, taken with light options, is a baseline only. The point
    /// of capturing it is to leave <c>_previous</c> populated, so the second
    /// sample — and every later one — has CPU and I/O rates to report.
    /// </summary>
    public async Task<ProcessSnapshot> MeasureAsync(
        ProcessCaptureOptions options, TimeSpan interval, CancellationToken cancellationToken)
    {
        // The result is discarded: this call exists only to fill _previous and _previousTicks.
        await Task.Run(() => Capture(ProcessCaptureOptions.Light, cancellationToken), cancellationToken)
                  .ConfigureAwait(false);

        await Task.Delay(interval, cancellationToken).ConfigureAwait(false);

        // A cancellation during either capture or the delay ends the call with
        // OperationCanceledException.
        return await Task.Run(() => Capture(options, cancellationToken), cancellationToken)
                         .ConfigureAwait(false);
    }

    public (IReadOnlyList<HostedService> Services, bool Read) ServicesOf(int pid)
    {
        lock (_gate)
        {
            // Read is false only when no service list has ever been read successfully.
            if (_services is null)
                return (Array.Empty<HostedService>(), false);

            return (_services.Where(s => s.Pid == pid).ToList(), true);
        }
    }

    /// <summary>
    /// Re-reads the service list now, rather than trusting a cached read.
    ///
    /// Falls back to the cached read if the direct read fails, so the note never
    /// loses information it already had.
    /// </summary>
    public (IReadOnlyList<HostedService> Services, bool Read) ServicesNow(int pid)
    {
        // Reads without the lock and leaves _services untouched, so the shared cache keeps its
        // last capture-time read.
        var fresh = ProcessNative.ReadServices() ?? ServicesFromWmi();

        // When both readers fail, the answer comes from the cached list, or an empty list with
        // Read false if there is none.
        return fresh is null
            ? ServicesOf(pid)
            : (fresh.Where(s => s.Pid == pid).ToList(), true);
    }

    // ------------------------------------------------------------------ capture

    private ProcessSnapshot CaptureLocked(ProcessCaptureOptions options, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var raw = ProcessNative.ReadProcesses(ref _buffer);

        var ticks = System.Diagnostics.Stopwatch.GetTimestamp();

        // On failure _previous and _previousTicks stay as they were, so the next successful
        // capture measures its rates across the whole gap.
        if (raw is null)
        {
            warnings.Add("Windows did not return the list of processes.");
            _logger?.Warning("What's Running: NtQuerySystemInformation did not return the process list.", "whats-running");

            return new ProcessSnapshot
            {
                Taken = DateTimeOffset.Now,
                Processes = Array.Empty<ProcessInfo>(),
                Warnings = warnings,
            };
        }

        // 100 ns intervals; the first sample has no delta.
        var elapsed = _previousTicks == 0
            ? 0
            : (long)((ticks - _previousTicks) * (1e7 / System.Diagnostics.Stopwatch.Frequency));

        // Example: with Stopwatch.Frequency 3,000,000, a gap of 3,000,000 ticks becomes 3,000,000
        // × (1e7 / 3e6) = 10,000,000 hundred-nanosecond units, so seconds is 1.0; a first capture
        // or a zero gap gives no rates at all.
        var hasCpu = _previous.Count > 0 && elapsed > 0;
        var seconds = elapsed / 1e7;
        // Guards the CPU percentage against a zero processor count.
        var processorCount = Math.Max(1, Environment.ProcessorCount);

        var current = new Dictionary<ProcessKey, RawProcess>(raw.Count);
        foreach (var process in raw)
            current[new ProcessKey(process.Pid, process.CreateTime)] = process;

        // Lookup for parent resolution; if one pid appears twice, only its first entry is kept.
        var byPid = raw.GroupBy(r => r.Pid).ToDictionary(g => g.Key, g => g.First());

        // Services are few and change rarely: the list is read again only when
        // none is held, a new service host has appeared, or the last read is too old.
        var haveServices = false;

        if (options.IncludeServices)
        {
            // Any svchost.exe whose pid was absent at the last refresh counts as new, which is how
            // a newly started shared service host is noticed.
            var newHost = raw.Any(r => r.Name.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase)
                                       && !_serviceHostPids.Contains(r.Pid));

            // ServicesMaxAge comes from the options, so callers decide how stale a held list may
            // be.
            if (_services is null || newHost || DateTime.UtcNow - _servicesReadUtc > options.ServicesMaxAge)
            {
                var read = ProcessNative.ReadServices() ?? ServicesFromWmi();
                // A failed read keeps the older list rather than clearing it, and only adds a
                // warning.
                if (read is not null)
                {
                    _services = read;
                    _servicesReadUtc = DateTime.UtcNow;
                }
                else
                {
                    warnings.Add("The list of running services could not be read.");
                }

                // Rebuilt even when the read failed, so those hosts do not force another read next
                // time; the age check still does.
                _serviceHostPids = raw
                    .Where(r => r.Name.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase))
                    .Select(r => r.Pid)
                    .ToHashSet();
            }

            // True whenever any list is held, including an older one kept after a failed read.
            haveServices = _services is not null;
        }

        var byPidServices = haveServices
            ? _services!.GroupBy(s => s.Pid).ToDictionary(g => g.Key, g => (IReadOnlyList<HostedService>)g.ToList())
            : new Dictionary<int, IReadOnlyList<HostedService>>();

        // The connection tables are cheap to read, so they are read on every
        // capture that asks for them.
        var connections = options.IncludeConnections ? ProcessNative.ReadConnections() : null;
        if (options.IncludeConnections && connections is null)
            warnings.Add("The network connection tables could not be read.");

        var byPidConnections = connections?.GroupBy(c => c.Pid).ToDictionary(g => g.Key, g => (IReadOnlyList<NetConnection>)g.ToList())
                               ?? new Dictionary<int, IReadOnlyList<NetConnection>>();

        // ---- identity
        if (options.IncludeIdentity)
        {
            foreach (var key in current.Keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Identity is read only once per key; a process that changes after that first read
                // keeps its cached identity.
                if (!_identities.ContainsKey(key))
                    _identities[key] = ReadIdentity(key.Pid);
            }

            // Drops keys for processes that have exited, so the cache stays the size of the live
            // list.
            foreach (var dead in _identities.Keys.Where(k => !current.ContainsKey(k)).ToList())
                _identities.Remove(dead);
        }

        // ---- signatures
        if (options.Signatures == SignatureMode.Wait)
            CheckSignaturesNow(cancellationToken);

        var result = new List<ProcessInfo>(raw.Count);
        var pendingCount = 0;

        foreach (var process in raw)
        {
            var key = new ProcessKey(process.Pid, process.CreateTime);

            // A process absent from the previous sample leaves earlier null, so its counters are
            // measured from zero.
            _previous.TryGetValue(key, out var earlier);

            var identity = _identities.TryGetValue(key, out var who) ? who : ProcessIdentity.Unknown;

            var path = identity.Path;
            var file = path is null ? FileFacts.None : _files.GetOrAdd(path, ReadFileFacts);

            SignatureInfo? signature = null;
            // TryGetValue runs only when path is set and signatures are not Off; otherwise
            // signature stays null.
            if (path is not null && options.Signatures != SignatureMode.Off
                && !_signatures.TryGetValue(path, out signature))
            {
                pendingCount++;
                // Queued paths are worked only when a capture runs in Background mode;
                // pendingCount tells the caller how many were still unchecked.
                Queue(path);
            }

            byPid.TryGetValue(process.ParentPid, out var parent);

            result.Add(new ProcessInfo
            {
                Raw = process,
                ParentPid = ProcessRules.ValidParent(process, parent),
                Identity = identity,
                File = file,
                Signature = signature,
                CpuPercent = hasCpu ? ProcessRules.CpuPercent(process.CpuTime - (earlier?.CpuTime ?? 0), elapsed, processorCount) : null,
                ReadRate = hasCpu ? ProcessRules.Rate(process.ReadBytes - (earlier?.ReadBytes ?? 0), seconds) : null,
                WriteRate = hasCpu ? ProcessRules.Rate(process.WriteBytes - (earlier?.WriteBytes ?? 0), seconds) : null,
                Services = byPidServices.GetValueOrDefault(process.Pid, Array.Empty<HostedService>()),
                Connections = byPidConnections.GetValueOrDefault(process.Pid, Array.Empty<NetConnection>()),
                Flags = ProcessRules.Flags(process.Name, path, signature, Context),
            });
        }

        // Stored only after every process is built, so rates throughout this capture use the same
        // previous sample.
        _previous = current;
        _previousTicks = ticks;

        if (options.Signatures == SignatureMode.Background)
            StartWorker();

        return new ProcessSnapshot
        {
            Taken = DateTimeOffset.Now,
            Processes = result,
            HasCpu = hasCpu,
            ProcessorCount = processorCount,
            ConnectionsRead = connections is not null,
            ServicesRead = haveServices,
            SignaturesPending = pendingCount,
            Warnings = warnings,
        };
    }

    // ------------------------------------------------------------------ identity

    private ProcessIdentity ReadIdentity(int pid)
    {
        // A null handle means the process could not be opened; disposing a null handle in the
        // using is harmless.
        using var handle = ProcessNative.OpenForQuery(pid);

        if (handle is null)
            return ProcessIdentity.Unknown;

        try
        {
            var path = ProcessNative.ImagePath(handle);
            var command = ProcessNative.CommandLine(handle);
            var (sid, integrity) = ProcessNative.TokenFacts(handle);
            var critical = ProcessNative.IsCritical(pid, handle);

            return new ProcessIdentity(path, command, sid is null ? null : AccountName(sid), integrity, critical);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or Win32Exception)
        {
            return ProcessIdentity.Unknown;
        }
    }

    private string AccountName(System.Security.Principal.SecurityIdentifier sid)
    {
        // Failures are cached too: an unmapped SID keeps its SID text and is not translated again.
        return _accounts.GetOrAdd(sid.Value, _ =>
        {
            try { return sid.Translate(typeof(System.Security.Principal.NTAccount)).Value; }
            catch (System.Security.Principal.IdentityNotMappedException) { return sid.Value; }
            catch (SystemException) { return sid.Value; }
        });
    }

    /// <summary>
    /// Example: "  ACME  " becomes "ACME", and "" or "   " becomes null.
    /// </summary>
    internal static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ------------------------------------------------------------------ files and signatures

    private static FileFacts ReadFileFacts(string path)
    {
        try
        {
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            return new FileFacts(NullIfBlank(version.CompanyName), NullIfBlank(version.FileDescription), NullIfBlank(version.FileVersion));
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Any of these failures yields FileFacts.None, which is then cached for that path like
            // a real result.
            return FileFacts.None;
        }
    }

    private void Queue(string path)
    {
        // TryAdd fails for a path already waiting, so each path sits in the queue at most once.
        if (_queued.TryAdd(path, 0))
            _pending.Enqueue(path);
    }

    private void StartWorker()
    {
        // CompareExchange moves the flag from 0 to 1 for only one caller; any other returns while
        // a worker is running.
        if (_pending.IsEmpty || Interlocked.CompareExchange(ref _workerRunning, 1, 0) != 0)
            return;

        new Thread(() =>
        {
            try
            {
                var any = false;
                // Drains paths queued even while it runs, since captures keep enqueuing from
                // another thread.
                while (_pending.TryDequeue(out var path))
                {
                    // Skips paths already filled meanwhile, for example by a Wait-mode capture.
                    if (!_signatures.ContainsKey(path))
                        _signatures[path] = SafeSignature(path);
                    // Removed only after the result is stored, so a capture in between sees the
                    // path as queued and does not add it twice.
                    _queued.TryRemove(path, out _);
                    any = true;
                }

                if (any)
                    SignaturesUpdated?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                // Reset in finally so an exception in the loop or in an event handler does not
                // leave the worker marked as running.
                Interlocked.Exchange(ref _workerRunning, 0);
            }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Alberio signature checks" }.Start();
    }

    private void CheckSignaturesNow(CancellationToken cancellationToken)
    {
        // Covers every distinct path among live identities that has no stored result yet.
        var paths = _identities.Values.Select(i => i.Path).OfType<string>()
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .Where(p => !_signatures.ContainsKey(p))
                               .ToList();

        if (paths.Count == 0)
            return;

        // At most four files are checked at once; cancellation stops new checks and throws out of
        // Capture.
        Parallel.ForEach(paths, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken },
            path => _signatures[path] = SafeSignature(path));
    }

    private static SignatureInfo SafeSignature(string path)
    {
        try
        {
            return AuthenticodeInfo.GetSignature(path);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed check is stored as CouldNotCheck with the exception message, so that path
            // is not checked again.
            return new SignatureInfo(SignatureSource.None, null, SignatureStatus.CouldNotCheck, ex.Message);
        }
    }

    // ------------------------------------------------------------------ services

    private List<HostedService>? ServicesFromWmi()
    {
        // Fallback when the service manager read fails; the query gives up after ten seconds.
        var reply = CimQuery.TryQuery("SELECT Name, DisplayName, ProcessId FROM Win32_Service WHERE ProcessId <> 0", _logger, "whats-running", "root\\cimv2", TimeSpan.FromSeconds(10));
        // Rows with no process id or no name are dropped; a failed query returns null so callers
        // can tell it from an empty list.
        return reply?
            .Select(r => new HostedService(
                CimQuery.GetString(r, "Name") ?? string.Empty,
                CimQuery.GetString(r, "DisplayName") ?? string.Empty,
                (int?)CimQuery.GetInt64(r, "ProcessId") ?? 0))
            .Where(s => s.Pid != 0 && s.Name.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Read once when the type is initialised.
    /// </summary>
    public static int OwnPid { get; } = Environment.ProcessId;
}
