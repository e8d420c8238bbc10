using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Technician;

/// <summary>
/// Network Diagnostics building a finding set out of a <see cref="NetworkFacts"/>. Kept apart from
/// <see cref="NetworkWindows"/> so the verdict and the wording can be tested on a computer that is offline,
/// has no Wi-Fi, and whatever proxy it likes.
///
/// The verdict is the point of this tool. "How bad is it?" gets answered in one line — connected and
/// working, connected but something is in the way (DNS, a proxy, a sign-in page, a weak signal), or
/// not connected at all — before anyone starts reading adapter details.
/// </summary>
public static class NetworkDetails
{
    public const string VerdictGroup = "Verdict";
    public const string AdaptersGroup = "Network adapters";
    public const string TestsGroup = "Connection tests";
    public const string WifiGroup = "Wi-Fi";
    public const string ProxyGroup = "Proxy";
    public const string HostsGroup = "Hosts file";

    /// <summary>
    /// The address Windows itself uses to decide whether it has the internet at all. The body is fixed, so it
    /// can be checked byte for byte; some sign-in pages and some captive networks answer with HTML instead.
    /// </summary>
    public const string ConnectTestUrl = "http://www.msftconnecttest.com/connecttest.txt";
    public const string ConnectTestBody = "Microsoft Connect Test";

    /// <summary>DNS averaging longer than this is slow enough to feel like a broken connection.</summary>
    public const double SlowDnsMs = 250;

    /// <summary>A home router pings in a couple of milliseconds; 50 ms to it means the trouble is between this computer and it.</summary>
    public const double SlowRouterMs = 50;

    public const int WeakSignalPercent = 40;

    // ---- Pure helpers, tested directly ------------------------------------

    /// <summary>
    /// Windows gives an adapter this address when its DHCP request gets no answer: "you are on the network,
    /// but nobody told you what the gateway is". It is the clearest sign that a connection exists but the
    /// router is not doing its part, and it reads like a normal address until you know it.
    /// </summary>
    public static bool IsSelfAssigned(string ipv4)
    {
        if (!IPAddress.TryParse(ipv4, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        // Only the first two bytes are checked: 169.254.x.y is self-assigned for any x and y.
        // Input that is not IPv4, including IPv6 and unparseable text, gives false.
        return bytes is { Length: >= 2 } && bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>
    /// A global-unicast IPv6 address — the kind a site can actually reach. Link-local (fe80::), loopback
    /// and private ranges do not help there and only confuse a report about a dead connection.
    /// </summary>
    public static bool IsGlobalIPv6(string ipv6)
    {
        if (!IPAddress.TryParse(ipv6, out var address) || address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }

        // Anything that parses as IPv6 and is none of these four kinds counts as global. That
        // includes IPv4-mapped addresses, which no check here leaves out.
        return !address.IsIPv6LinkLocal
               && !address.IsIPv6SiteLocal
               && !IPAddress.IsLoopback(address)
               && !address.IsIPv6UniqueLocal;
    }

    /// <summary>
    /// Readable hosts-file entries out of <paramref name="lines"/>. Comments and blank lines are skipped; a line
    /// with no name still counts as active but gives no entry, and a line with several names gives one entry each.
    /// </summary>
    public static (int ActiveLines, IReadOnlyList<HostsEntry> Entries) ParseHosts(IEnumerable<string> lines)
    {
        var active = 0;
        var entries = new List<HostsEntry>();
        foreach (var raw in lines)
        {
            var comment = raw.IndexOf('#');
            // Everything after the first '#' is dropped, so a trailing comment on an entry line
            // does not become a name.
            var text = (comment >= 0 ? raw[..comment] : raw).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // A line is counted once it has any text left, even if it has too few fields to give
            // an entry. ActiveLines can therefore be larger than the number of lines that produced
            // entries.
            active++;
            var parts = text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                continue;
            }

            foreach (var name in parts.Skip(1))
            {
                // The address is kept as written, while names are lower-cased. Duplicate names are
                // kept here; AddHosts removes them per address.
                entries.Add(new HostsEntry(parts[0], name.ToLowerInvariant()));
            }
        }

        return (active, entries);
    }

    /// <summary>
    /// Whether a hosts-file entry names a real, widely known site — the difference between "your hosts file has
    /// a Windows Update block in it" and "your hosts file has 2000 lines of ad filters".
    /// </summary>
    public static bool IsCommonSite(string name)
    {
        // The match is on a whole label boundary: "update.microsoft.com" matches "microsoft.com",
        // but "notmicrosoft.com" does not, because the suffix check needs the leading dot.
        return CommonSites.Any(site => name.Equals(site, StringComparison.OrdinalIgnoreCase)
                                       || name.EndsWith("." + site, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<HostsEntry> CommonSiteEntries(IEnumerable<HostsEntry> entries)
    {
        return [.. entries.Where(e => IsCommonSite(e.Name))];
    }

    /// <summary>
    /// An address an entry sends a site to that nothing is listening on — how a blocked site looks.
    /// </summary>
    public static bool IsBlocking(string address)
    {
        // Only exact matches on these unspecified and loopback forms, plus anything starting
        // "127.", count as blocking. Any other address, including a private one, is reported as a
        // redirect.
        return address == "0.0.0.0" || address == "::" || address == "::1" || address.StartsWith("127.", StringComparison.Ordinal);
    }

    /// <summary>
    /// The connection details out of a successful <c>WlanQueryInterface(wlan_intf_opcode_current_connection)</c>.
    ///
    /// The layout, from wlanapi.h: a <c>WLAN_CONNECTION_ATTRIBUTES</c> has an <c>isState</c> and a connection mode
    /// (four bytes each), the 512-byte profile name, then the association attributes: SSID length (max 32),
    /// the SSID bytes, the BSS type, the access point's BSSID, the PHY type and index, the signal quality, and
    /// the receive and transmit link rates in kbit/s. If the buffer is too short to hold all that, null.
    /// </summary>
    public static WlanConnection? ParseConnection(ReadOnlySpan<byte> data)
    {
        // Everything up to and including the transmit rate.
        const int MinimumLength = 588;
        if (data.Length < MinimumLength)
        {
            return null;
        }

        // The count at offset 520 comes from the buffer and is capped at 32, so a bad value cannot
        // push the SSID slice past its 32-byte field (524 to 556), which always lies inside the
        // 588 bytes checked above.
        var ssidLength = (int)Math.Min(32, BinaryPrimitives.ReadUInt32LittleEndian(data[520..]));
        var ssid = data.Slice(524, ssidLength);
        string? name = null;
        if (ssidLength > 0)
        {
            try
            {
                // Strict decoding throws on invalid bytes instead of quietly putting in
                // replacement characters, so an SSID that is not UTF-8 falls through to the hex
                // form below and is never shown as garbled text.
                name = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(ssid);
            }
            catch (DecoderFallbackException)
            {
                // An SSID of raw bytes such as FF 00 shows as "FF00", which still tells two
                // networks apart.
                name = Convert.ToHexString(ssid);
            }
        }

        return new WlanConnection(
            BinaryPrimitives.ReadInt32LittleEndian(data),
            name,
            Mac(data.Slice(560, 6)),
            BinaryPrimitives.ReadInt32LittleEndian(data[568..]),
            (int)Math.Min(100, BinaryPrimitives.ReadUInt32LittleEndian(data[576..])),
            BinaryPrimitives.ReadUInt32LittleEndian(data[580..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[584..]));
    }

    public static string? FormatMac(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var hex = new string([.. raw.Where(Uri.IsHexDigit)]).ToUpperInvariant();
        // Separators of any kind are removed first, so "aa-bb-cc-dd-ee-ff" and "AABB.CCDD.EEFF"
        // both become "AA:BB:CC:DD:EE:FF". An all-zero address, or one that does not have exactly
        // 12 hex digits, gives null.
        return hex.Length == 12 && !hex.All(c => c == '0')
            ? string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)))
            : null;
    }

    public static string Mac(ReadOnlySpan<byte> bytes)
    {
        return string.Join(":", bytes.ToArray().Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The signal of <paramref name="bssid"/> out of an <c>WlanGetNetworkBssList</c> result, and the
    /// frequency it is on — a WLAN_BSS_LIST of <c>WLAN_BSS_ENTRY</c> records of 360 bytes, the BSSID at offset 40,
    /// the signal and the centre frequency at offsets 56 and 92. Null where the list is too short or the entry
    /// is not in it.
    /// </summary>
    public static (int? SignalPercent, long? FrequencyKhz) FindBss(ReadOnlySpan<byte> list, string bssid)
    {
        if (list.Length < 8)
        {
            return (null, null);
        }

        // The entry count sits at offset 4. The first four bytes are skipped, and the records
        // start at offset 8.
        var count = BinaryPrimitives.ReadUInt32LittleEndian(list[4..]);
        // Both limits apply: the count in the header may promise more entries than the buffer
        // holds, and the loop stops at the last whole 360-byte record. With a 728-byte buffer and
        // a count of 5, only entries 0 and 1 are read (8 + 2 × 360 = 728).
        for (var i = 0; i < (long)count && 8 + (i + 1) * 360 <= list.Length; i++)
        {
            var entry = list.Slice(8 + i * 360, 360);
            // The comparison ignores case because both sides use the colon-separated, two-digit
            // hex form that Mac produces; a BSSID in any other form never matches.
            if (string.Equals(Mac(entry.Slice(40, 6)), bssid, StringComparison.OrdinalIgnoreCase))
            {
                return (BinaryPrimitives.ReadInt32LittleEndian(entry[56..]),
                        BinaryPrimitives.ReadUInt32LittleEndian(entry[92..]));
            }
        }

        return (null, null);
    }

    /// <summary>
    /// A PHY type (<c>DOT11_PHY_TYPE</c>) as the standard it implements. Null for any other value —
    /// a number beats a wrong name.
    /// </summary>
    public static string? RadioType(int phyType)
    {
        return phyType switch
        {
            1 => "802.11 (FHSS)",
            2 => "802.11 (DSSS)",
            4 => "802.11a",
            5 => "802.11b",
            6 => "802.11g",
            7 => "802.11n (Wi-Fi 4)",
            8 => "802.11ac (Wi-Fi 5)",
            9 => "802.11ad",
            10 => "802.11ax (Wi-Fi 6 or 6E)",
            11 => "802.11be (Wi-Fi 7)",
            _ => null,
        };
    }

    public static string? Band(long? frequencyKhz, int? channel)
    {
        if (frequencyKhz is > 0)
        {
            // Integer division truncates: 2412000 kHz becomes 2412 MHz (2.4 GHz), and 5955000 kHz
            // becomes 5955 MHz (6 GHz).
            var mhz = frequencyKhz.Value / 1000;
            if (mhz is >= 2400 and < 2500)
            {
                return "2.4 GHz";
            }

            // The 5 GHz range stops where 6 GHz begins, so 5925 MHz falls only in the 6 GHz range
            // below.
            if (mhz is >= 4900 and < 5925)
            {
                return "5 GHz";
            }

            if (mhz is >= 5925 and < 7200)
            {
                return "6 GHz";
            }
        }

        // Without a usable frequency, only channels 1 to 14 are taken as 2.4 GHz.
        return channel is >= 1 and <= 14 ? "2.4 GHz" : null;
    }

    // ---- Derived conditions, shared by the verdict and the per-row severities ----

    public static IReadOnlyList<NetAdapterInfo> Connected(NetworkFacts f)
    {
        return [.. f.Adapters.Where(a => a.IsPhysical && a.IsUp && a.HasUsableAddress)];
    }

    /// <summary>
    /// DNS is judged only on what the test hosts averaged between them — never on a single
    /// configured server, because "the router's DNS server" is rarely the resolver that answers.
    /// </summary>
    public static bool DnsSlow(NetworkFacts f)
    {
        var timings = f.Dns.Where(d => d.Milliseconds is not null).Select(d => d.Milliseconds!.Value).ToList();
        // Lookups without a timing are left out of the average. If no lookup has a timing, DNS is
        // never called slow, even if every lookup failed.
        return timings.Count > 0 && timings.Average() >= SlowDnsMs;
    }

    /// <summary>
    /// Every name lookup failed while connected: the connection itself might still be fine (the router
    /// answers), but name resolution is not working.
    /// </summary>
    public static bool DnsFailed(NetworkFacts f)
    {
        // An empty list is not a failure, because All would be true on it. Without this guard, a
        // run with no lookups would read as DNS failing.
        return f.Dns.Count > 0 && f.Dns.All(d => !d.Resolved);
    }

    /// <summary>
    /// The router answered, but lost half of its replies or more, or took <see cref="SlowRouterMs"/> or longer
    /// on average. A router that did not answer at all is not counted here.
    /// </summary>
    public static bool RouterPoor(NetworkFacts f)
    {
        var r = f.Router;
        // With no replies, the average and loss would mean nothing, so a silent router is left to
        // the verdict's own "not answering" branch.
        return r is not null && r.Received > 0 && (r.LossPercent >= 50 || r.AverageMs >= SlowRouterMs);
    }

    public static bool WeakWifi(NetworkFacts f, IReadOnlyList<NetAdapterInfo> connected)
    {
        var weak = f.Wifi.Any(w => w.Connected && w.SignalPercent is < WeakSignalPercent);
        // Any connected adapter of another kind hides a weak Wi-Fi signal, because traffic can go
        // over that adapter.
        var hasWired = connected.Any(a => a.Kind != WifiGroup);
        return weak && !hasWired;
    }

    // ---- The verdict ------------------------------------------------------

    public static (string Text, FindingSeverity Severity) Verdict(NetworkFacts f)
    {
        var connected = Connected(f);
        // Only physical, up adapters with a usable address count. A VPN or other virtual adapter
        // alone still gives "Not connected".
        if (connected.Count == 0)
        {
            var dhcpGhost = f.Adapters.Any(a => a.IsPhysical && a.IsUp && a.OnlySelfAssigned);
            return dhcpGhost
                ? ("Connected, but the router did not give this computer an address.", FindingSeverity.Problem)
                : ("Not connected to a network.", FindingSeverity.Problem);
        }

        // The order of the Working checks sets priority: with slow DNS, a weak signal and a poor
        // router link all present, only slow DNS is named.
        switch (f.Internet.Result)
        {
            case InternetResult.Working:
                if (DnsSlow(f))
                {
                    return ("Connected, but DNS is slow, so websites take a moment to start loading.", FindingSeverity.Warning);
                }

                if (WeakWifi(f, connected))
                {
                    return ("Connected, but the Wi-Fi signal is weak.", FindingSeverity.Warning);
                }

                if (RouterPoor(f))
                {
                    return ("Connected, but the link to the router is slow or dropping replies.", FindingSeverity.Warning);
                }

                return ("Connected and working.", FindingSeverity.Good);

            case InternetResult.SignInPage:
                return ("Connected, but a sign-in page is in the way. Open a browser to sign in to this network.", FindingSeverity.Warning);

            case InternetResult.Failed: // the connection is there, the internet is not reachable.
                if (DnsFailed(f))
                {
                    // The router counts as not answering only if it was pinged and gave zero
                    // replies. If no ping was made, a router that did not reply looks the same as
                    // one that did.
                    return f.Router is { Received: 0 }
                        ? ("Connected, but the router is not answering.", FindingSeverity.Problem)
                        : ("Connected to the router, but website names cannot be looked up (DNS is not working).", FindingSeverity.Problem);
                }

                // A WinHTTP proxy, a user proxy turned on, or a setup script alone is each enough
                // for the proxy wording. A WinHttpSet value of null, meaning it could not be read,
                // does not count.
                if (f.Proxy is { WinHttpSet: true } or { UserProxyOn: true } || f.Proxy?.UserSetupScript is not null)
                {
                    return ("Connected, but the internet cannot be reached. A proxy is set, which may be why.", FindingSeverity.Problem);
                }

                return ("Connected to the router, but the internet cannot be reached.", FindingSeverity.Problem);

            default:
                return ("Connected. The internet test was not run.", FindingSeverity.Info);
        }
    }

    private static string Speed(long bps)
    {
        // Whole gigabits have no decimal part: 1000000000 shows as "1 Gbps", and 2500000000 shows
        // as "2.5 Gbps". Speeds below that round to whole Mbps, so 100000000 shows as "100 Mbps".
        return bps >= 1_000_000_000
            ? ((double)bps / 1_000_000_000).ToString(bps % 1_000_000_000 == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " Gbps"
            : ((double)bps / 1_000_000).ToString("0", CultureInfo.InvariantCulture) + " Mbps";
    }

    // ---- Findings ------------------------------------------------------------

    public static IReadOnlyList<Finding> Build(NetworkFacts f)
    {
        var findings = new List<Finding>();

        var (verdict, verdictSeverity) = Verdict(f);
        // The verdict is always added first, so a caller that shows findings in order puts it at
        // the top.
        findings.Add(new Finding
        {
            Key = "network-diagnostics.verdict",
            Group = VerdictGroup,
            Label = "Connection",
            Value = verdict,
            Severity = verdictSeverity,
            // Phrased as what the next step is for, not as a diagnosis — the wording guardrail.
            Note = verdictSeverity >= FindingSeverity.Warning ? "Network Reset in Repairs can clear the most common causes." : null,
        });

        // Only the first VPN that is up is named, even if more than one is up.
        var vpn = f.Adapters.FirstOrDefault(a => a.IsUp && a.Kind == "VPN");
        if (vpn is not null)
        {
            findings.Add(new Finding
            {
                Key = "network-diagnostics.vpn",
                Group = VerdictGroup,
                Label = "VPN",
                Value = $"{vpn.Name} is connected",
                Note = "Traffic may go through the VPN, so these results describe the VPN as much as this network.",
            });
        }

        AddTests(f, findings);
        AddAdapters(f, findings);
        AddWifi(f, findings);
        AddProxy(f, findings);
        AddHosts(f, findings);
        return findings;
    }

    private static void AddTests(NetworkFacts f, List<Finding> findings)
    {
        if (f.Router is { } router)
        {
            findings.Add(new Finding
            {
                Key = "network-diagnostics.router",
                Group = TestsGroup,
                Label = "Router",
                Value = router.Received > 0
                    ? $"Replied in {router.AverageMs.Value.ToString("0", CultureInfo.InvariantCulture)} ms" +
                      (router.LossPercent > 0 ? $", {router.LossPercent}% of replies lost" : string.Empty)
                    : "No reply",
                Severity = router.Received == 0 || RouterPoor(f) ? FindingSeverity.Warning : FindingSeverity.Good,
                Note = router.Received == 0 ? "Some routers are set not to answer pings, so this alone does not mean the router is down." : null,
                Detail = $"ICMP echo to {router.Target}: {router.Received} of {router.Sent} replies, worst {router.WorstMs?.ToString(CultureInfo.InvariantCulture) ?? "?"} ms",
            });
        }

        foreach (var d in f.Dns)
        {
            findings.Add(new Finding
            {
                Key = "network-diagnostics.dns." + d.Host,
                Group = TestsGroup,
                Label = "Look up " + d.Host,
                Value = d.Resolved
                    ? (d.Milliseconds is { } ms ? ms.ToString("0", CultureInfo.InvariantCulture) + " ms" : "Worked")
                    : "Failed",
                Severity = !d.Resolved || (d.Milliseconds ?? 0) >= SlowDnsMs ? FindingSeverity.Warning : FindingSeverity.Good,
                Detail = d.BypassedCache
                    ? "DnsQuery_W with DNS_QUERY_BYPASS_CACHE, so the time is a real lookup."
                    : "Dns.GetHostAddresses; the time may come from Windows' cache.",
            });
        }

        if (f.Internet is { Result: not InternetResult.NotTried } internet)
        {
            findings.Add(new Finding
            {
                Key = "network-diagnostics.internet",
                Group = TestsGroup,
                Label = "Internet",
                Value = internet.Result switch
                {
                    InternetResult.Working => internet.Milliseconds is { } ms
                        ? "Reachable, " + ms.ToString("0", CultureInfo.InvariantCulture) + " ms"
                        : "Reachable",
                    InternetResult.SignInPage => "A sign-in page answered instead",
                    _ => "Not reachable",
                },
                Severity = internet.Result == InternetResult.Working ? FindingSeverity.Good : FindingSeverity.Warning,
                Detail = "GET " + ConnectTestUrl + ", the probe Windows uses: status " + (internet.StatusCode?.ToString(CultureInfo.InvariantCulture) ?? "none") +
                         (internet.Detail is null ? string.Empty : ", " + internet.Detail),
            });
        }
    }

    private static void AddAdapters(NetworkFacts f, List<Finding> findings)
    {
        // Adapters that are up come first, then physical before virtual, then by name under the
        // current culture. The list order can therefore differ between locales.
        var ordered = f.Adapters.OrderByDescending(a => a.IsUp).ThenBy(a => a.IsPhysical ? 0 : 1)
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        foreach (var a in ordered)
        {
            var status = a.IsUp
                ? (a.LinkSpeedBitsPerSecond is { } speed && speed > 0 ? "Connected at " + Speed(speed) : "Connected")
                : "Not connected";

            var detail = $"{a.Description} ({a.Kind})";
            if (a.MacAddress is not null)
            {
                detail += Environment.NewLine + "MAC " + a.MacAddress;
            }

            if (a.DriverProvider is not null || a.DriverVersion is not null)
            {
                detail += Environment.NewLine + $"Driver {a.DriverProvider} {a.DriverVersion}{(a.DriverDate is null ? "" : ", dated " + a.DriverDate)}";
            }

            if (a.IPv4.Count > 0)
            {
                detail += Environment.NewLine + "IPv4 " + string.Join(", ", a.IPv4);
            }

            if (a.IPv6.Count > 0)
            {
                detail += Environment.NewLine + "IPv6 " + string.Join(", ", a.IPv6);
            }

            if (a.Gateways.Count > 0)
            {
                detail += Environment.NewLine + "Gateway " + string.Join(", ", a.Gateways);
            }

            if (a.DnsServers.Count > 0)
            {
                detail += Environment.NewLine + "DNS servers " + string.Join(", ", a.DnsServers);
            }

            if (a.IsUp)
            {
                detail += Environment.NewLine + "DHCP " + (a.DhcpEnabled ? "on" : "off (set by hand)");
                if (a.DhcpServers.Count > 0)
                {
                    detail += ", server " + string.Join(", ", a.DhcpServers);
                }
            }

            findings.Add(new Finding
            {
                Key = "network-diagnostics.adapter." + a.Id,
                Group = AdaptersGroup,
                Label = a.Name,
                Value = status,
                Severity = a is { IsUp: true, IsPhysical: true, OnlySelfAssigned: true } ? FindingSeverity.Warning : FindingSeverity.Info,
                Note = a is { IsUp: true, IsPhysical: true, OnlySelfAssigned: true }
                    ? "This adapter only has an address Windows made up (169.254), because no router answered."
                    : a.IsPhysical ? null : "A virtual adapter, made by software such as a VPN or virtual machines.",
                Detail = detail,
            });
        }
    }

    private static void AddWifi(NetworkFacts f, List<Finding> findings)
    {
        foreach (var w in f.Wifi)
        {
            if (!w.Connected)
            {
                findings.Add(new Finding { Key = "network-diagnostics.wifi." + w.Adapter, Group = WifiGroup, Label = w.Adapter, Value = "Not connected" });
                continue;
            }

            var badSignal = w.SignalPercent is < WeakSignalPercent;
            findings.Add(new Finding
            {
                Key = "network-diagnostics.wifi." + w.Adapter,
                Group = WifiGroup,
                Label = w.Ssid ?? "Hidden network",
                Value = "Signal " + (w.SignalPercent?.ToString(CultureInfo.InvariantCulture) ?? "?") + "%" +
                        (w.Band is null ? string.Empty : ", " + w.Band) +
                        (w.RadioType is null ? string.Empty : ", " + w.RadioType),
                Severity = badSignal ? FindingSeverity.Warning : FindingSeverity.Info,
                Note = badSignal ? "A weak signal makes Wi-Fi slow and drop out. Moving closer to the router, or away from walls and metal, helps." : null,
                Detail = $"Adapter {w.Adapter}, BSSID {w.Bssid ?? "?"}, channel {w.Channel?.ToString(CultureInfo.InvariantCulture) ?? "?"}, " +
                         $"RSSI {(w.RssiDbm is { } rssi ? rssi.ToString(CultureInfo.InvariantCulture) + " dBm" : "?")}, " +
                         $"link {(w.ReceiveKbps is { } down ? (down / 1000).ToString(CultureInfo.InvariantCulture) : "?")} Mbps down, " +
                         $"{(w.TransmitKbps is { } upload ? (upload / 1000).ToString(CultureInfo.InvariantCulture) : "?")} Mbps up (WlanQueryInterface)",
            });
        }

        // The "Not available" row is added only when no Wi-Fi adapter was found. An unavailability
        // message alongside found adapters is not shown.
        if (f.Wifi.Count == 0 && f.WifiUnavailable is not null)
        {
            findings.Add(new Finding
            {
                Key = "network-diagnostics.wifi",
                Group = WifiGroup,
                Label = WifiGroup,
                Value = "Not available",
                Note = f.WifiUnavailable,
            });
        }
    }

    private static void AddProxy(NetworkFacts f, List<Finding> findings)
    {
        var proxy = f.Proxy;
        if (proxy is null)
        {
            return;
        }

        findings.Add(new Finding
        {
            Key = "network-diagnostics.proxy.winhttp",
            Group = ProxyGroup,
            Label = "Proxy for Windows services",
            Value = proxy.WinHttpSet == true ? (proxy.WinHttpServer ?? "Set") : proxy.WinHttpSet == false ? "None" : "Could not be read",
            Severity = proxy.WinHttpSet == true ? FindingSeverity.Warning : FindingSeverity.Info,
            Note = proxy.WinHttpSet == true ? "Windows Update and other services go through this proxy. Fine at work, unexpected at home." : null,
            Detail = proxy.WinHttpSet == true
                ? $"WinHTTP proxy {proxy.WinHttpServer}, bypass {proxy.WinHttpBypass ?? "(none)"}"
                : "WinHttpGetDefaultProxyConfiguration",
        });

        // The per-user proxy row appears only when the account it belongs to is known.
        if (proxy.Account is not null)
        {
            var set = proxy.UserProxyOn == true || proxy.UserSetupScript is not null;
            findings.Add(new Finding
            {
                Key = "network-diagnostics.proxy.user",
                Group = ProxyGroup,
                Label = "Proxy for " + proxy.Account,
                Value = proxy.UserProxyOn == true ? (proxy.UserProxyServer ?? "On") : proxy.UserSetupScript is not null ? "Setup script" : "None",
                Severity = set ? FindingSeverity.Warning : FindingSeverity.Info,
                Note = set ? "Browsers go through this proxy. If you did not set it up, it may have come with unwanted software." : null,
                Detail = $"Internet Settings ProxyEnable={(proxy.UserProxyOn == true ? 1 : 0)}, ProxyServer={proxy.UserProxyServer ?? "(none)"}, AutoConfigURL={proxy.UserSetupScript ?? "(none)"}",
                Link = set ? "ms-settings:network-proxy" : null, // the Settings app, never the retired Control Panel applets
                LinkText = set ? "Open proxy settings" : null,
            });
        }
    }

    private static void AddHosts(NetworkFacts f, List<Finding> findings)
    {
        var hosts = f.Hosts;
        if (hosts is null)
        {
            return;
        }

        if (!hosts.Readable)
        {
            findings.Add(new Finding
            {
                Key = "network-diagnostics.hosts",
                Group = HostsGroup,
                Label = HostsGroup,
                Value = "Could not be read",
                Detail = hosts.Path,
            });
            return;
        }

        findings.Add(new Finding
        {
            Key = "network-diagnostics.hosts",
            Group = HostsGroup,
            Label = HostsGroup,
            Value = hosts.ActiveLines == 0 ? "No entries" : Words.Count(hosts.ActiveLines, "entry", "entries"),
            Severity = hosts.DefaultLocation ? FindingSeverity.Info : FindingSeverity.Warning,
            Note = hosts.DefaultLocation
                ? "Lines that are not comments. Ad blockers and some programs add entries on purpose."
                : "Windows has been told to read its hosts file from an unusual folder, which some malware does.",
            Detail = hosts.Path,
        });

        // Entries are grouped by address exactly as written, so each address gets its own row. The
        // key includes the address to keep those rows apart.
        foreach (var group in hosts.CommonSiteEntries.GroupBy(e => e.Address))
        {
            // Distinct removes repeats of the same name pointing at the same address, so a name
            // listed twice counts once in the shown list.
            var names = group.Select(e => e.Name).Distinct().ToList();
            var blocking = IsBlocking(group.Key);
            findings.Add(new Finding
            {
                Key = "network-diagnostics.hosts." + group.Key,
                Group = HostsGroup,
                Label = blocking ? "Blocked sites" : "Sent to " + group.Key,
                Value = Words.List(names, 4),
                Severity = FindingSeverity.Warning,
                Note = blocking
                    ? "The hosts file blocks these well-known sites. Malware does this to stop updates and security tools."
                    : "The hosts file sends these well-known sites to a different address, which is how some scams fake a real site.",
                Detail = string.Join(Environment.NewLine, group.Select(e => e.Address + " " + e.Name)),
            });
        }
    }

    /// <summary>One line that sums the whole thing up, for a caller that has nowhere to show the findings.</summary>
    public static string Summarise(NetworkFacts f)
    {
        // The verdict is worked out again here, not taken from Build, so this gives the same text
        // without building any findings.
        return Verdict(f).Text;
    }

    // ---- Data: the test hosts and the well-known sites --------------------

    /// <summary>
    /// The well-known hosts the name lookup test asks for.
    /// </summary>
    public static readonly IReadOnlyList<string> DnsTestHosts = ["www.microsoft.com", "www.cloudflare.com"];

    /// <summary>
    /// Sites whose name in a hosts file means someone decided Windows or the web should not reach them —
    /// Microsoft and Windows Update, everyday sites and banks, then the security vendors.
    /// </summary>
    public static readonly IReadOnlyList<string> CommonSites =
    [
        // The vendors and services a "block this" list in a hosts file is actually about.
        "microsoft.com", "windowsupdate.com", "windows.com", "live.com", "office.com",
        "bing.com", "google.com", "youtube.com", "facebook.com", "amazon.com", "apple.com",
        "paypal.com", "chase.com", "bankofamerica.com", "wellsfargo.com",
        "norton.com", "mcafee.com", "malwarebytes.com", "kaspersky.com", "avast.com",
        "avg.com", "eset.com", "bitdefender.com", "sophos.com", "trendmicro.com", "virustotal.com",
    ];
}
