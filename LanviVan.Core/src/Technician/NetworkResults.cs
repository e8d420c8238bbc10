using System.Management;
using System.Net.NetworkInformation;

namespace LanviVan.Core.Technician;

/// <summary>A network adapter and the addressing it carries, as the technician reads it.</summary>
public sealed record NetAdapterInfo(
    string Id,
    string Name,
    string Description,
    string Kind,
    bool IsPhysical,
    bool IsUp,
    long? LinkSpeedBitsPerSecond,
    string MacAddress,
    string DriverProvider,
    string DriverVersion,
    string DriverDate,
    IReadOnlyList<string> IPv4,
    IReadOnlyList<string> IPv6,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers,
    bool DhcpEnabled,
    IReadOnlyList<string> DhcpServers)
{
    /// <summary>True when this adapter carries an address that could actually reach a site.</summary>
    public bool HasUsableAddress =>
        IPv4.Any(a => !NetworkDetails.IsSelfAssigned(a))
        || IPv6.Any(NetworkDetails.IsGlobalIPv6);

    /// <summary>True when this adapter has IPv4 addresses, all of them self-assigned,
    /// and no global IPv6 address.</summary>
    public bool OnlySelfAssigned => IPv4.Count > 0
        && IPv4.All(NetworkDetails.IsSelfAssigned)
        && !IPv6.Any(NetworkDetails.IsGlobalIPv6);
}

/// <summary>The outcome of pinging a single address.</summary>
public sealed record PingResult(
    string Target,
    int Sent,
    int Received,
    double? AverageMs,
    long? WorstMs)
{
    /// <summary>The share of echoes that got no reply, as a whole percent.</summary>
    public int LossPercent => Sent == 0 ? 0 : (int)Math.Round((Sent - Received) * 100d / Sent);
}

/// <summary>One DNS lookup and how long it took to answer.</summary>
public sealed record DnsTiming(string Host, bool Resolved, double? Milliseconds, bool BypassedCache);

/// <summary>The result of fetching one well-known address over HTTP.</summary>
public sealed record InternetCheck(InternetResult Result, int? StatusCode, double? Milliseconds, string? Detail);
