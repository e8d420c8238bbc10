/*
 * Immutable positional record describing one wireless connection's state, identifiers, signal
 * quality and link rates.
 */
namespace LanviVan.Core.Technician;

public sealed record WlanConnection(
    int State,
    string? Ssid,
    string? Bssid,
    int PhyType,
    int SignalQuality,
    long ReceiveKbps,
    long TransmitKbps);
