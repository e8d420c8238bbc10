// NETWORK MODULE
//
// HOSTS FILE
// Facts about the Windows hosts file: where it is, whether it reads, and
// which entries for well‑known sites point somewhere other than the real host.

using System.Collections.Generic;

namespace LanviVan.Core.Technician;

/// <summary>One line of the Windows hosts file: <c>Address Name</c>.</summary>
public sealed record HostsEntry(string Address, string Name);

/// <summary>Facts about the Windows hosts file.</summary>
/// <param name="ActiveLines">The number of non‑blank, uncommented lines in the file.</param>
/// <param name="CommonSiteEntries">
/// Among those lines, the entries for a well‑known site that point elsewhere
/// rather than resolving to the real host.
/// </param>
public sealed record HostsFacts(
    bool                     Readable,
    string                   Path,
    bool                     DefaultLocation,
    int                      ActiveLines,
    IReadOnlyList<HostsEntry> CommonSiteEntries);

// NETWORK PROXIES
// What's configured for the WinHTTP proxy (machine scope) and for the
// current interactive user's WinINET/Internet Settings, reported side by side.

/// <summary>Facts about the configured proxies.</summary>
/// <param name="WinHttpSet">Whether a WinHTTP proxy is configured (machine scope). Null if it could not be read.</param>
/// <param name="WinHttpServer">The WinHTTP proxy server, if one is set.</param>
/// <param name="WinHttpBypass">The WinHTTP bypass list, if any.</param>
/// <param name="Account">The interactive identity the user‑proxy fields belong to.</param>
/// <param name="UserProxyOn">Whether the current <b>interactive user's</b> WinINET proxy is in use. Null if unreadable.</param>
/// <param name="UserProxyServer">The current interactive user's WinINET proxy server.</param>
/// <param name="UserSetupScript">The current interactive user's WinINET setup script (auto‑config URL).</param>
public sealed record ProxyFacts(
    bool?  WinHttpSet,
    string? WinHttpServer,
    string? WinHttpBypass,
    string? Account,
    bool?  UserProxyOn,
    string? UserProxyServer,
    string? UserSetupScript);

// WiFi
// Facts about the Wi‑Fi adapter: what it's connected to, its SSID/BSSID, signal
// strength, and its negotiated rates (receive/transmit kbps).

/// <summary>Facts about the Wi‑Fi adapter.</summary>
/// <param name="Adapter">The interface's name or description.</param>
/// <param name="Connected">Whether the adapter is connected to a wireless network.</param>
/// <param name="Ssid">The connected network's SSID, if one is connected.</param>
/// <param name="Bssid">The access point's BSSID, if one is connected.</param>
/// <param name="SignalPercent">Signal strength as a percentage (0‑100), if connected.</param>
/// <param name="RssiDbm">Signal strength in dBm, when an RSSI is reported; null when it isn't. Weaker is e.g. −85, stronger e.g. −50.</param>
/// <param name="RadioType">The negotiated radio/standard (e.g. <c>802.11ax</c>), if one is connected.</param>
/// <param name="Channel">The channel in use, if one is connected.</param>
/// <param name="Band">The band in use (e.g. <c>5 GHz</c>), if one is connected.</param>
/// <param name="ReceiveKbps">Receive (rx) rate in kilobits per second, negotiated, if one is connected.</param>
/// <param name="TransmitKbps">Transmit (tx) rate in kilobits per second, negotiated, if one is connected.</param>
public sealed record WifiInfo(
    string    Adapter,
    bool      Connected,
    string?   Ssid,
    string?   Bssid,
    int?      SignalPercent,
    int?      RssiDbm,
    string?   RadioType,
    int?      Channel,
    string?   Band,
    long?     ReceiveKbps,
    long?     TransmitKbps);
