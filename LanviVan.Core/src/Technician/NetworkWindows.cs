using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LanviVan.Core.Technician;

/// <summary>
/// The Win32 calls behind Network Details: the WLAN service for the Wi-Fi connection and the access points it
/// hears, and a DNS lookup that skips the cache. The buffers are read by <see cref="NetworkDetails"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class NetworkWindows
{
    private const int ConnectedState = 1;          // wlan_interface_state_connected
    private const int CurrentConnectionOpcode = 7;  // wlan_intf_opcode_current_connection
    private const int AnyBssType = 3;               // dot11_BSS_type_any
    private const int InterfaceInfoSize = 532;      // GUID, WCHAR[256] description, state

    /// <summary>Every Wi-Fi adapter and what it is connected to, or why Wi-Fi could not be read.</summary>
    public static (IReadOnlyList<WifiInfo> Wifi, string? Unavailable) ReadWifi()
    {
        IntPtr client;
        try
        {
            uint opened = WlanOpenHandle(2, IntPtr.Zero, out _, out client);
            if (opened != 0)
            {
                return ([], opened == 1062
                    ? "The WLAN AutoConfig service is not running, so Wi-Fi could not be checked."
                    : $"Windows could not open the Wi-Fi service (error {opened}).");
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return ([], "This PC has no Wi-Fi support installed.");
        }

        try
        {
            if (WlanEnumInterfaces(client, IntPtr.Zero, out IntPtr list) != 0)
            {
                return ([], "Windows could not list the Wi-Fi adapters.");
            }

            var wifi = new List<WifiInfo>();
            try
            {
                int count = Marshal.ReadInt32(list);
                for (int i = 0; i < count; i++)
                {
                    IntPtr entry = list + 8 + i * InterfaceInfoSize;
                    Guid id = Marshal.PtrToStructure<Guid>(entry);
                    string adapter = Marshal.PtrToStringUni(entry + 16, 256).TrimEnd('\0');
                    wifi.Add(ReadInterface(client, id, adapter));
                }
            }
            finally
            {
                WlanFreeMemory(list);
            }

            return (wifi, null);
        }
        finally
        {
            WlanCloseHandle(client, IntPtr.Zero);
        }
    }

    private static WifiInfo ReadInterface(IntPtr client, Guid id, string adapter)
    {
        WlanConnection? connection = null;
        if (WlanQueryInterface(client, ref id, CurrentConnectionOpcode, IntPtr.Zero, out int size, out IntPtr data, out _) == 0)
        {
            try
            {
                connection = NetworkDetails.ParseConnection(Copy(data, size));
            }
            finally
            {
                WlanFreeMemory(data);
            }
        }

        if (connection is not { State: ConnectedState })
        {
            return new WifiInfo(adapter, false, null, null, null, null, null, null, null, null, null);
        }

        // The BSS entry of the access point in use gives the RSSI and the frequency, so the channel and band.
        int? rssi = null;
        long? frequency = null;
        if (connection.Bssid is { } bssid
            && WlanGetNetworkBssList(client, ref id, IntPtr.Zero, AnyBssType, false, IntPtr.Zero, out IntPtr bssList) == 0)
        {
            try
            {
                (rssi, frequency) = NetworkDetails.FindBss(Copy(bssList, Marshal.ReadInt32(bssList)), bssid);
            }
            finally
            {
                WlanFreeMemory(bssList);
            }
        }

        int? channel = Channel(frequency);
        return new WifiInfo(adapter, true, connection.Ssid, connection.Bssid, connection.SignalQuality, rssi,
            NetworkDetails.RadioType(connection.PhyType), channel, NetworkDetails.Band(frequency, channel),
            connection.ReceiveKbps, connection.TransmitKbps);
    }

    /// <summary>The Wi-Fi channel of a centre frequency in kHz, by the 2.4, 5 and 6 GHz channel plans.</summary>
    internal static int? Channel(long? frequencyKhz)
    {
        if (frequencyKhz is not > 0)
        {
            return null;
        }

        long mhz = frequencyKhz.Value / 1000;
        return mhz switch
        {
            2484 => 14,
            >= 2412 and < 2484 => (int)((mhz - 2407) / 5),
            >= 5160 and < 5925 => (int)((mhz - 5000) / 5),
            >= 5955 and < 7200 => (int)((mhz - 5950) / 5),
            _ => null,
        };
    }

    /// <summary>
    /// Looks a name up with the DNS client's cache bypassed, so the time is the resolver's own. Null when the
    /// call itself is not there.
    /// </summary>
    public static DnsTiming? LookUpBypassingCache(string host)
    {
        try
        {
            var clock = Stopwatch.StartNew();
            int status = DnsQuery(host, 1, DnsQueryBypassCache, IntPtr.Zero, out IntPtr results, IntPtr.Zero);
            clock.Stop();
            if (results != IntPtr.Zero)
            {
                DnsRecordListFree(results, 1);
            }

            return new DnsTiming(host, status == 0, status == 0 ? clock.Elapsed.TotalMilliseconds : null, BypassedCache: true);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static byte[] Copy(IntPtr data, int size)
    {
        var bytes = new byte[Math.Max(0, size)];
        Marshal.Copy(data, bytes, 0, bytes.Length);
        return bytes;
    }

    private const uint DnsQueryBypassCache = 0x8;

    [DllImport("wlanapi.dll")]
    private static extern uint WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanQueryInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opCode, IntPtr reserved,
        out int dataSize, out IntPtr data, out int opcodeValueType);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanGetNetworkBssList(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr ssid, int bssType,
        [MarshalAs(UnmanagedType.Bool)] bool securityEnabled, IntPtr reserved, out IntPtr bssList);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr memory);

    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode)]
    private static extern int DnsQuery(string name, ushort type, uint options, IntPtr extra, out IntPtr results, IntPtr reserved);

    [DllImport("dnsapi.dll")]
    private static extern void DnsRecordListFree(IntPtr records, int freeType);
}
