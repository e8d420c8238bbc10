using System;
using System.Net;
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Processes;

// The process understanding layer: what a process IS (identity), the facts baked into its binary,
// what it talks to, whether it is a service, and what is suspicious about it. These types only
// hold data.

/// <summary>
/// Stable identity: PID plus creation time, so a reused PID is never confused with a later
/// process.
/// </summary>
public readonly record struct ProcessKey(int Pid, long CreateTime);

/// <summary>
/// What a process is, independent of what happens to it. Every field is optional, so a partial
/// answer can be represented.
/// </summary>
public sealed record ProcessIdentity(
    string? Path,
    string? CommandLine,
    string? User,
    IntegrityLevel Integrity,
    bool? IsCritical)
{
    /// <summary>
    /// Shared sentinel for a process whose identity could not be read at all. Integrity is Unknown
    /// rather than null because the enum carries its own unknown value.
    /// </summary>
    public static readonly ProcessIdentity Unknown
        = new(null, null, null, IntegrityLevel.Unknown, null);
}

/// <summary>
/// Version-resource facts baked into an executable.
/// </summary>
public sealed record FileFacts(string? Company, string? Description, string? Version)
{
    /// <summary>
    /// Sentinel for a binary with no readable version resource. Every field is null, so callers
    /// test the fields, not reference equality, to tell a partial answer apart.
    /// </summary>
    public static readonly FileFacts None = new(null, null, null);
}

/// <summary>One network endpoint owned by a process.</summary>
public sealed record NetConnection(
    ConnectionProtocol Protocol,
    IPAddress LocalAddress,
    int LocalPort,
    IPAddress? RemoteAddress,
    int RemotePort,
    TcpConnectionState State,
    int Pid)
{
    /// <summary>
    /// An established TCP connection reaching OUT to a public address.
    /// </summary>
    public bool IsExternal =>
        Protocol == ConnectionProtocol.Tcp
        && State == TcpConnectionState.Established
        && RemoteAddress is not null
        && ProcessRules.IsPublicAddress(RemoteAddress);
}

/// <summary>A Windows service and the process that hosts it.</summary>
public sealed record HostedService(string Name, string DisplayName, int Pid);

/// <summary>What was judged notable about one process.</summary>
public sealed record ProcessFlag(ProcessFlagKind Kind, FindingSeverity Severity, string Reason);
