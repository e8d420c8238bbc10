using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.Technician;

/// <summary>
/// Reads the connection the way a technician checks it, step by step: the adapters, the router, name lookups, the
/// internet, the proxies, the hosts file and Wi-Fi. It only looks: nothing is renewed, flushed or changed. The
/// verdict and the wording are <see cref="NetworkDetails"/>'.
/// </summary>
[SupportedOSPlatform("windows")]
public static class NetworkProbe
{
    private const string StandardCimv2 = @"root\StandardCimv2";
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string TcpipParameters = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";

    /// <summary>Everything Network Details shows, read once.</summary>
    public static async Task<NetworkFacts> ReadAsync(ModuleContext context, string moduleId, CancellationToken cancellationToken)
    {
        ActionLogger logger = context.Logger;
        context.Report(moduleId, "Checking the network adapters", 5);
        IReadOnlyList<NetAdapterInfo> adapters = ReadAdapters(logger, moduleId);
        cancellationToken.ThrowIfCancellationRequested();

        context.Report(moduleId, "Asking the router for a reply", 20);
        var connected = adapters.Where(a => a.IsPhysical && a.IsUp && a.HasUsableAddress).ToList();
        string? gateway = connected.SelectMany(a => a.Gateways).FirstOrDefault(g => g.Contains('.', StringComparison.Ordinal))
                          ?? connected.SelectMany(a => a.Gateways).FirstOrDefault();
        PingResult? router = gateway is null ? null : await PingAsync(gateway, cancellationToken).ConfigureAwait(false);

        context.Report(moduleId, "Looking up website names", 40);
        var dns = new List<DnsTiming>();
        foreach (string host in NetworkDetails.DnsTestHosts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            dns.Add(NetworkWindows.LookUpBypassingCache(host) ?? await LookUpAsync(host, cancellationToken).ConfigureAwait(false));
        }

        context.Report(moduleId, "Trying the internet", 60);
        InternetCheck internet = await CheckInternetAsync(cancellationToken).ConfigureAwait(false);

        context.Report(moduleId, "Reading the proxy settings and the hosts file", 80);
        ProxyFacts proxy = ReadProxy(logger);
        HostsFacts hosts = ReadHosts();

        context.Report(moduleId, "Reading Wi-Fi", 90);
        var (wifi, wifiUnavailable) = NetworkWindows.ReadWifi();

        return new NetworkFacts
        {
            Adapters = adapters,
            Router = router,
            Dns = dns,
            Internet = internet,
            Proxy = proxy,
            Hosts = hosts,
            Wifi = wifi,
            WifiUnavailable = wifiUnavailable,
        };
    }

    // ---- Adapters ---------------------------------------------------------------------------

    internal static IReadOnlyList<NetAdapterInfo> ReadAdapters(ActionLogger? logger, string moduleId)
    {
        // Windows' own adapter view says which are hardware and who made the driver; matched on the interface GUID.
        var hardware = new Dictionary<string, System.Management.ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in CimQuery.Query(
                     "SELECT InterfaceGuid, HardwareInterface, Virtual, DriverProvider, DriverVersionString, DriverDate FROM MSFT_NetAdapter",
                     logger, moduleId, StandardCimv2))
        {
            if (row.GetString("InterfaceGuid") is { } guid)
            {
                hardware.TryAdd(guid, row);
            }
        }

        var adapters = new List<NetAdapterInfo>();
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            hardware.TryGetValue(nic.Id, out var row);
            bool physical = row?.GetBool("HardwareInterface") == true && row.GetBool("Virtual") != true;
            IPInterfaceProperties ip = nic.GetIPProperties();
            IPv4InterfaceProperties? v4 = null;
            try
            {
                v4 = ip.GetIPv4Properties();
            }
            catch (NetworkInformationException)
            {
                // The adapter has no IPv4 at all.
            }

            var unicast = ip.UnicastAddresses.Select(u => u.Address).ToList();
            adapters.Add(new NetAdapterInfo(
                nic.Id,
                nic.Name,
                nic.Description,
                Kind(nic, physical),
                physical,
                nic.OperationalStatus == OperationalStatus.Up,
                nic.Speed > 0 ? nic.Speed : null,
                NetworkDetails.FormatMac(nic.GetPhysicalAddress().ToString()) ?? "",
                row?.GetString("DriverProvider")!,
                row?.GetString("DriverVersionString")!,
                row?.GetString("DriverDate")!,
                [.. unicast.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString())],
                [.. unicast.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).Select(a => a.ToString())],
                [.. ip.GatewayAddresses.Select(g => g.Address).Where(a => !a.Equals(System.Net.IPAddress.Any)).Select(a => a.ToString())],
                [.. ip.DnsAddresses.Select(a => a.ToString())],
                v4?.IsDhcpEnabled ?? false,
                [.. ip.DhcpServerAddresses.Select(a => a.ToString())]));
        }

        return adapters;
    }

    /// <summary>The kind of connection in the words the page groups by.</summary>
    private static string Kind(NetworkInterface nic, bool physical)
    {
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
        {
            return NetworkDetails.WifiGroup;
        }

        if (nic.NetworkInterfaceType is NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2)
        {
            return "Mobile broadband";
        }

        string description = nic.Description;
        bool vpnName = new[] { "VPN", "TAP-", "WireGuard", "Wintun", "OpenVPN", "AnyConnect", "GlobalProtect" }
            .Any(word => description.Contains(word, StringComparison.OrdinalIgnoreCase));
        if (!physical && (nic.NetworkInterfaceType == NetworkInterfaceType.Ppp || vpnName))
        {
            return "VPN";
        }

        return nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
            or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit
            ? "Ethernet"
            : "Other";
    }

    // ---- Tests ------------------------------------------------------------------------------

    private static async Task<PingResult> PingAsync(string target, CancellationToken cancellationToken)
    {
        const int sent = 4;
        var times = new List<long>();
        using var ping = new Ping();
        for (int i = 0; i < sent; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                PingReply reply = await ping.SendPingAsync(target, 1000).ConfigureAwait(false);
                if (reply.Status == IPStatus.Success)
                {
                    times.Add(reply.RoundtripTime);
                }
            }
            catch (PingException)
            {
                // Counted as no reply.
            }
        }

        return new PingResult(target, sent, times.Count, times.Count > 0 ? times.Average() : null, times.Count > 0 ? times.Max() : null);
    }

    /// <summary>A lookup through .NET, used where the DNS client's own call is not available; it may be answered from the cache.</summary>
    private static async Task<DnsTiming> LookUpAsync(string host, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
            return new DnsTiming(host, addresses.Length > 0, clock.Elapsed.TotalMilliseconds, BypassedCache: false);
        }
        catch (SocketException)
        {
            return new DnsTiming(host, false, null, BypassedCache: false);
        }
    }

    /// <summary>
    /// Fetches the address Windows itself uses to tell whether it is online. The fixed body word for word means
    /// working; any other answer is a sign-in page in the way; no answer is a failure.
    /// </summary>
    private static async Task<InternetCheck> CheckInternetAsync(CancellationToken cancellationToken)
    {
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        var clock = Stopwatch.StartNew();
        try
        {
            using var response = await client.GetAsync(NetworkDetails.ConnectTestUrl, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            double ms = clock.Elapsed.TotalMilliseconds;
            bool exact = response.IsSuccessStatusCode && body.Trim() == NetworkDetails.ConnectTestBody;
            return new InternetCheck(exact ? InternetResult.Working : InternetResult.SignInPage, (int)response.StatusCode, ms,
                exact ? null : response.Headers.Location?.ToString() ?? Truncate(body));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new InternetCheck(InternetResult.Failed, null, null, ex.Message);
        }
    }

    private static string? Truncate(string text)
    {
        text = text.Trim();
        return text.Length == 0 ? null : text.Length <= 200 ? text : text[..200] + "…";
    }

    // ---- Proxy and hosts --------------------------------------------------------------------

    internal static ProxyFacts ReadProxy(ActionLogger logger)
    {
        bool? winHttpSet = null;
        string? server = null, bypass = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(InternetSettings + @"\Connections");
            // With no saved WinHTTP settings, WinHTTP connects directly.
            (winHttpSet, server, bypass) = key?.GetValue("WinHttpSettings") is byte[] blob ? ParseWinHttpSettings(blob) : (false, null, null);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            logger.Debug("Could not read the WinHTTP proxy: " + ex.Message, "network-diagnostics");
        }

        // The user part belongs to the person signed in, which is not this process's account when elevated
        // over the shoulder.
        InteractiveUser user = UserContext.Resolve(logger);
        string? account = null, userServer = null, script = null;
        bool? userOn = null;
        if (user.IsUsable)
        {
            try
            {
                using RegistryKey? root = user.IsProcessUser
                    ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)
                    : RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64).OpenSubKey(user.Sid!);
                using var settings = root?.OpenSubKey(InternetSettings);
                account = user.AccountName;
                userOn = settings?.GetValue("ProxyEnable") is int enabled ? enabled != 0 : false;
                userServer = settings?.GetValue("ProxyServer") as string is { Length: > 0 } s ? s : null;
                script = settings?.GetValue("AutoConfigURL") as string is { Length: > 0 } a ? a : null;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                logger.Debug("Could not read the signed-in person's proxy: " + ex.Message, "network-diagnostics");
            }
        }

        return new ProxyFacts(winHttpSet, server, bypass, account, userOn, userServer, script);
    }

    /// <summary>
    /// The WinHTTP proxy out of the <c>WinHttpSettings</c> value <c>netsh winhttp set proxy</c> writes: a header,
    /// the flags (bit 2 is "use a proxy"), then the proxy server and the bypass list, each as a length and ASCII
    /// text. A value too short to read says nothing is set.
    /// </summary>
    internal static (bool Set, string? Server, string? Bypass) ParseWinHttpSettings(byte[] blob)
    {
        if (blob.Length < 16)
        {
            return (false, null, null);
        }

        int flags = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(8));
        int at = 12;
        string? Text()
        {
            if (at + 4 > blob.Length)
            {
                return null;
            }

            int length = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(at));
            at += 4;
            if (length <= 0 || at + length > blob.Length)
            {
                return null;
            }

            string text = Encoding.ASCII.GetString(blob, at, length);
            at += length;
            return text;
        }

        string? server = Text();
        string? bypass = Text();
        bool set = (flags & 2) != 0 && server is not null;
        return (set, set ? server : null, set ? bypass : null);
    }

    private static HostsFacts ReadHosts()
    {
        string defaultFolder = Path.Combine(Environment.SystemDirectory, @"drivers\etc");
        string folder = defaultFolder;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(TcpipParameters);
            if (key?.GetValue("DataBasePath") is string configured && configured.Length > 0)
            {
                folder = Environment.ExpandEnvironmentVariables(configured);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // The default location is read instead.
        }

        string path = Path.Combine(folder, "hosts");
        bool atDefault = string.Equals(Path.GetFullPath(folder).TrimEnd('\\'), Path.GetFullPath(defaultFolder).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);
        try
        {
            // A missing hosts file is an empty one: Windows then resolves everything through DNS.
            var (active, entries) = File.Exists(path) ? NetworkDetails.ParseHosts(File.ReadAllLines(path)) : (0, []);
            return new HostsFacts(true, path, atDefault, active, NetworkDetails.CommonSiteEntries(entries));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new HostsFacts(false, path, atDefault, 0, []);
        }
    }
}
