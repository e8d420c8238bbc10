using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Processes;

/// <summary>A process and everything the sampler knows about it.</summary>
public sealed class ProcessInfo
{
    public required RawProcess Raw { get; init; }

    public ProcessKey Key => new(Raw.Pid, Raw.CreateTime);
    public int Pid => Raw.Pid;
    public string Name => Raw.Name;

    /// <summary>The recorded parent, as validated against the live process list.</summary>
    public int? ParentPid { get; init; }

    // ------------------------------------------------------------------ identity

    public ProcessIdentity Identity { get; init; } = ProcessIdentity.Unknown;
    public string? Path => Identity.Path;

    public FileFacts File { get; init; } = FileFacts.None;

    /// <summary><c>null</c> until the signature check has run.</summary>
    public SignatureInfo? Signature { get; init; }

    // ------------------------------------------------------------------ rates
    //
    // Null for a process seen only once: a rate needs two samples, and saying
    // "0% CPU" for it would be a lie about the one that did some work.

    public double? CpuPercent { get; init; }
    public double? ReadRate { get; init; }
    public double? WriteRate { get; init; }

    /// <summary>
    /// A zero creation time gives no start time instead of the FILETIME epoch.
    /// </summary>
    public DateTimeOffset? StartTime => Raw.CreateTime > 0 ? DateTimeOffset.FromFileTime(Raw.CreateTime) : null;

    // ------------------------------------------------------------------ network and services

    public IReadOnlyList<HostedService> Services { get; init; } = Array.Empty<HostedService>();
    public IReadOnlyList<NetConnection> Connections { get; init; } = Array.Empty<NetConnection>();

    /// <summary>
    /// Counted again on every access; the connection list is not cached.
    /// </summary>
    public int ExternalConnectionCount => Connections.Count(c => c.IsExternal);

    // ------------------------------------------------------------------ verdict

    public IReadOnlyList<ProcessFlag> Flags { get; init; } = Array.Empty<ProcessFlag>();
    public bool IsFlagged => Flags.Count > 0;
    /// <summary>
    /// With no flags the severity is Info, the lowest level, rather than an error from Max on an
    /// empty list.
    /// </summary>
    public FindingSeverity FlagSeverity => Flags.Count == 0 ? FindingSeverity.Info : Flags.Max(f => f.Severity);

    /// <summary>
    /// Pid 0 is the idle pseudo-process, which has no image or owner.
    /// </summary>
    public bool IsIdle => Raw.Pid == 0;
}
