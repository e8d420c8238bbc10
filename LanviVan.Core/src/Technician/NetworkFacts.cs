/*
 * Holds gathered network facts in one immutable record whose properties are set once through init
 * accessors.
 */
namespace LanviVan.Core.Technician;

public sealed record NetworkFacts
{
    /// <summary>
    /// List properties default to empty arrays, so readers never receive null lists.
    /// </summary>
    public IReadOnlyList<NetAdapterInfo> Adapters { get; init; } = Array.Empty<NetAdapterInfo>();
    public PingResult? Router { get; init; }
    public IReadOnlyList<DnsTiming> Dns { get; init; } = Array.Empty<DnsTiming>();
    /// <summary>
    /// Internet defaults to NotTried with null details, not to a failure.
    /// </summary>
    public InternetCheck Internet { get; init; } = new(InternetResult.NotTried, null, null, null);
    public ProxyFacts? Proxy { get; init; }
    public HostsFacts? Hosts { get; init; }
    public IReadOnlyList<WifiInfo> Wifi { get; init; } = Array.Empty<WifiInfo>();
    public string? WifiUnavailable { get; init; }
}
