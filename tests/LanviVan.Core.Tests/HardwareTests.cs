/*
 * Tests for the hardware readers and advisors. Each test builds a reading by hand, either as fact
 * records or as raw byte buffers laid out the way the parsers expect. It then checks what the
 * rules make of that reading: the fixes offered, a drive's verdict, where a network connection
 * fails, how worn a battery is, and which files an inventory export writes. The byte-level tests
 * write each value at the offset its parser reads from, so moving a field in a parser breaks the
 * matching test.
 */
using System.Buffers.Binary;
using System.Text;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Hardware;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Tests;

/// <summary>Memory and devices, drive health, network details, the battery report and the system inventory: what each makes of a reading.</summary>
public sealed class HardwareTests : TempFolderTest
{
    // ---- memory-devices -----------------------------------------------------------------------

    [Fact]
    public void MemoryAndDevicesOfferTheFixesTheirReadingCallsFor()
    {
        // One page-file setting of 256 to 512 MB that is not automatic and has nothing in use, so
        // the advisor should offer a page-file change.
        var memory = new MemoryFacts
        {
            PageFile = new PageFileFacts(false, [new PageFileSettingInfo(@"C:\pagefile.sys", 256, 512)], [], 50L << 30),
        };
        // Only the camera's problem and the printer that is offline should lead to a change. The
        // phone's problem and the online printer are there to check that they add nothing.
        var devices = new DeviceFacts
        {
            Problems = [new PnpProblem("Integrated Camera", @"USB\VID_1\1", "Camera", "Maker", 22), new PnpProblem("Phone", @"USB\X", "Ports", "Maker", 45)],
            Printers = [new PrinterInfo("Office printer", WorkOffline: true), new PrinterInfo("PDF", WorkOffline: false)],
        };

        var report = MemoryDevicesAdvisor.Build(memory, devices);

        // The advisor gives its changes in this order: the page file, the memory test, the device,
        // then the printer. The assertion depends on that order, not just on which changes appear.
        Assert.Equal([typeof(PageFileChange), typeof(MemoryTestChange), typeof(TurnOnDeviceChange), typeof(PrinterOnlineChange)], report.Changes.Select(c => c.State!.GetType()));
        // The fourth change must carry the name of the offline printer, not the online one.
        Assert.Equal("Office printer", Assert.IsType<PrinterOnlineChange>(report.Changes[3].State).PrinterName);
        // The phone's problem code produces no finding at all, so the rules leave some codes out.
        Assert.DoesNotContain(report.Findings, f => f.Label.Contains("Phone", StringComparison.Ordinal));
    }

    /// <summary>
    /// Each row gives whether the page file is automatic, a minimum and maximum size in MB (or
    /// none), how many page files are in use, and the expected state. For example, 200 to 800 MB
    /// counts as tiny, while 4096 to 8192 MB counts as custom.
    /// </summary>
    [Theory]
    [InlineData(true, new int[0], 0, PageFileState.Automatic)]
    [InlineData(false, new int[0], 1, PageFileState.Custom)]
    [InlineData(false, new int[0], 0, PageFileState.NoPageFile)]
    [InlineData(false, new[] { 0, 0 }, 1, PageFileState.PerDriveAutomatic)]
    [InlineData(false, new[] { 200, 800 }, 1, PageFileState.TinyFixed)]
    [InlineData(false, new[] { 4096, 8192 }, 1, PageFileState.Custom)]
    public void ThePageFileSetUpIsJudgedFromItsSettings(bool automatic, int[] sizes, int inUse, PageFileState expected)
    {
        // An empty array means no setting at all. Two zero sizes stand for a drive whose size the
        // system manages.
        var settings = sizes.Length == 0 ? [] : new[] { new PageFileSettingInfo("C:\\pagefile.sys", sizes[0], sizes[1]) };
        var used = Enumerable.Range(0, inUse).Select(_ => new PageFileInUse("C:\\pagefile.sys", 2048)).ToList();

        // With no settings, the in-use count alone decides: one page file in use gives Custom,
        // none gives NoPageFile.
        Assert.Equal(expected, MemoryDevicesAdvisor.JudgePageFile(new PageFileFacts(automatic, settings, used, null)));
        // No facts at all gives Unknown rather than an exception.
        Assert.Equal(PageFileState.Unknown, MemoryDevicesAdvisor.JudgePageFile(null));
    }

    // ---- drive-health -------------------------------------------------------------------------

    private static PhysicalDriveFacts Drive(params SmartAttribute[] smart) => new() { DeviceId = "0", Name = "Disk", Smart = smart };

    [Fact]
    public void DriveHealthReadsTheNvmeHealthLogAndCallsEachDrive()
    {
        // The query buffer is reused as the answer. The health log starts at byte 48, and both
        // header integers are set to match that.
        byte[] answer = DriveHealthRules.BuildNvmeHealthQuery();
        BinaryPrimitives.WriteInt32LittleEndian(answer, 48);
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(4), 48);
        Span<byte> log = answer.AsSpan(48);
        // The temperature is written as 310 at log offset 1 and read back below as 37, which is
        // 310 minus 273.
        BinaryPrimitives.WriteUInt16LittleEndian(log[1..], 310);
        (log[3], log[4], log[5]) = (100, 10, 3);
        // The 2,000,000 written at log offset 48 comes back as 1,024,000,000,000 bytes, which is
        // 512,000 bytes per unit.
        BinaryPrimitives.WriteUInt64LittleEndian(log[48..], 2_000_000);

        NvmeHealth nvme = DriveHealthRules.ParseNvmeAnswer(answer, answer.Length)!;

        Assert.Equal((37, 3, 1_024_000_000_000L), (nvme.TemperatureC!.Value, nvme.PercentageUsed, nvme.BytesWritten!.Value));
        // Given a length of 100, the parser returns null instead of reading past the stated
        // answer.
        Assert.Null(DriveHealthRules.ParseNvmeAnswer(answer, 100));
        var healthy = new PhysicalDriveFacts { DeviceId = "1", Name = "NVMe", BusType = 17, Nvme = nvme };
        Assert.Equal(DriveVerdict.Good, DriveHealthRules.Assess(healthy).Verdict);
        // A drive with no SMART rows and no NVMe log, and a health status of 0, gets Unknown
        // rather than Good.
        Assert.Equal(DriveVerdict.Unknown, DriveHealthRules.Assess(Drive() with { HealthStatus = 0, BusType = 7 }).Verdict);
        // Media errors together with a critical-warning bit are enough for the advisor's first
        // line to say "Back up now".
        var failing = healthy with { Nvme = nvme with { MediaErrors = 2, CriticalWarning = 0x04 } };
        Assert.Equal("Back up now", DriveHealthAdvisor.Build([failing])[0].Value);
    }

    /// <summary>
    /// Each row gives an attribute id, its current value, its raw count, its threshold, the
    /// verdict, and the first reason if one is checked. For id 5, a raw count of 10 means Watch and
    /// 60 means Back up now. For id 1, a current value of 5 against a threshold of 6 means Back up
    /// now.
    /// </summary>
    [Theory]
    [InlineData(197, 100, 8, 0, DriveVerdict.BackUpNow, "8 sectors are waiting to be reallocated")]
    [InlineData(5, 100, 10, 10, DriveVerdict.Watch, null)]
    [InlineData(5, 100, 60, 10, DriveVerdict.BackUpNow, null)]
    [InlineData(1, 5, 0, 6, DriveVerdict.BackUpNow, null)]
    [InlineData(9, 100, 4000, 0, DriveVerdict.Good, null)]
    public void SmartCountersDecideBetweenBackUpWatchAndGood(int id, int current, long raw, int threshold, DriveVerdict verdict, string? reason)
    {
        // The current value is passed twice, so that the row is judged only by raw count and
        // threshold.
        var assessed = DriveHealthRules.Assess(Drive(new SmartAttribute(id, current, current, raw, threshold)));

        Assert.Equal(verdict, assessed.Verdict);
        if (reason is not null) Assert.Equal(reason, assessed.Reasons[0]);
    }

    [Fact]
    public void TheSmartTableIsReadRowByRowWithItsThresholds()
    {
        // The data has a 2-byte header and then 30 rows of 12 bytes each. Each row holds the id at
        // offset 0, two values at offsets 3 and 4, and a little-endian raw count from offset 5.
        // The limits table uses the same row layout, with the threshold right after the id.
        byte[] data = new byte[2 + 30 * 12];
        byte[] limits = new byte[data.Length];
        (data[2], data[5], data[6]) = (194, 100, 90);
        (data[7], data[8]) = (0x21, 0x14);
        (limits[2], limits[3]) = (194, 0);
        (data[14], data[17], data[19]) = (5, 99, 3);
        (limits[14], limits[15]) = (5, 36);

        var smart = DriveHealthRules.ParseSmart(data, limits);

        // The raw bytes 0x21 and 0x14 are read as 0x1421. The 28 rows with id 0 are dropped, which
        // leaves exactly two attributes.
        Assert.Equal([new SmartAttribute(194, 100, 90, 0x1421, 0), new SmartAttribute(5, 99, 0, 3, 36)], smart);
        // The temperature comes from the low byte of attribute 194's raw count: 0x21 is 33.
        Assert.Equal(33, DriveHealthRules.SmartTemperature(smart));
    }

    // ---- network-diagnostics ------------------------------------------------------------------

    private static NetAdapterInfo Adapter(string kind, string ipv4) => new(
        "{1}", kind, kind + " adapter", kind, true, true, 1_000_000_000, "AA:BB:CC:DD:EE:FF", "Maker", "1.0", "2024-01-01",
        [ipv4], [], ["192.168.1.1"], ["192.168.1.1"], true, ["192.168.1.1"]);

    [Fact]
    public void NetworkDetailsSayWhichPartOfTheConnectionFails()
    {
        // Every part works here, so each later assertion changes one fact with a record `with` and
        // checks which failure the verdict names.
        var working = new NetworkFacts
        {
            Adapters = [Adapter("Ethernet", "192.168.1.20")],
            Router = new PingResult("192.168.1.1", 4, 4, 1.5, 3),
            Dns = [new DnsTiming("www.microsoft.com", true, 20, true)],
            Internet = new InternetCheck(InternetResult.Working, 200, 40, null),
        };

        Assert.Equal("Connected and working.", NetworkDetails.Build(working)[0].Value);
        // A DNS reply taking 400 ms instead of 20 is reported as slow DNS, even though everything
        // else works.
        Assert.Equal("Connected, but DNS is slow, so websites take a moment to start loading.",
            NetworkDetails.Verdict(working with { Dns = [new DnsTiming("www.microsoft.com", true, 400, true)] }).Text);
        // A link-local 169.254 address means the adapter got no address from the router.
        Assert.Equal("Connected, but the router did not give this computer an address.",
            NetworkDetails.Verdict(working with { Adapters = [Adapter("Wi-Fi", "169.254.3.4")] }).Text);
        // A default NetworkFacts has an Internet value meaning the test was not run, and the
        // verdict says so instead of calling the connection working.
        Assert.Equal("Connected. The internet test was not run.", NetworkDetails.Verdict(working with { Internet = new NetworkFacts().Internet }).Text);
    }

    [Fact]
    public void TheHostsFileIsReadForBlocksOfWellKnownSites()
    {
        // The lines cover a comment, a normal entry, a blocking entry with two names and a
        // trailing comment, a blank line, and an address with no name.
        var (active, entries) = NetworkDetails.ParseHosts(
        [
            "# comment",
            "127.0.0.1 localhost",
            "0.0.0.0 update.microsoft.com notmicrosoft.com # blocked",
            "",
            "10.0.0.5",
        ]);

        Assert.Equal(3, active);
        // Only the well-known update site matches. A name that merely contains the same text is
        // not counted as that site.
        var common = Assert.Single(NetworkDetails.CommonSiteEntries(entries));
        Assert.Equal(new HostsEntry("0.0.0.0", "update.microsoft.com"), common);
        Assert.True(NetworkDetails.IsBlocking(common.Address));
    }

    [Fact]
    public void TheWiFiConnectionAndTheWinHttpProxyAreReadFromWindowsBuffers()
    {
        // The buffer is 588 bytes. The SSID length is at offset 520 and its bytes start at 524.
        // The BSSID starts at 560, the radio type is at 568, and 576 and 580 hold two more
        // counters.
        byte[] connection = new byte[588];
        connection[0] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(connection.AsSpan(520), 4);
        Encoding.UTF8.GetBytes("Home").CopyTo(connection, 524);
        new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60 }.CopyTo(connection, 560);
        BinaryPrimitives.WriteInt32LittleEndian(connection.AsSpan(568), 10);
        BinaryPrimitives.WriteUInt32LittleEndian(connection.AsSpan(576), 150);
        BinaryPrimitives.WriteUInt32LittleEndian(connection.AsSpan(580), 866_000);

        var wlan = NetworkDetails.ParseConnection(connection)!;
        // The 150 written at offset 576 comes back as a signal quality of 100, so the parser caps
        // it. Radio type 10 reads as the Wi-Fi 6 text.
        Assert.Equal(("Home", "10:20:30:40:50:60", 100, "802.11ax (Wi-Fi 6 or 6E)"), (wlan.Ssid, wlan.Bssid, wlan.SignalQuality, NetworkDetails.RadioType(wlan.PhyType)));
        // 5,180,000 kHz is 5.18 GHz, which is channel 36 in the 5 GHz band.
        Assert.Equal((36, "5 GHz"), (NetworkWindows.Channel(5_180_000)!.Value, NetworkDetails.Band(5_180_000, 36)));

        // After 8 leading bytes come a flag word of 3, then two length-prefixed ASCII strings: the
        // proxy server and the bypass list.
        byte[] proxy = [.. new byte[8], 3, 0, 0, 0, 14, 0, 0, 0, .. Encoding.ASCII.GetBytes("proxy.lan:8080"), 7, 0, 0, 0, .. Encoding.ASCII.GetBytes("<local>")];
        Assert.Equal((true, "proxy.lan:8080", "<local>"), NetworkProbe.ParseWinHttpSettings(proxy));
        // A flag of 1 with an empty string gives no proxy, and both strings come back null.
        Assert.Equal((false, null, null), NetworkProbe.ParseWinHttpSettings([.. new byte[8], 1, 0, 0, 0, 0, 0, 0, 0]));
    }

    // ---- battery-report and system-inventory --------------------------------------------------

    [Fact]
    public void TheBatteryReportSaysHowMuchChargeAWornBatteryStillHolds()
    {
        // The two capacities are 50,000 and 28,000. The 612 is not used by the check below.
        var facts = new BatteryFacts { Batteries = [new BatteryDetails("BAT0", "Maker", "Li-ion", 50_000, 28_000, 612)], ChargePercent = 80 };

        var health = BatteryReportRules.Build(facts, DateTime.Now)[0];

        // 28,000 out of 50,000 is 56%, which is low enough for a Warning.
        Assert.Equal(("Holds 56% of its original charge", FindingSeverity.Warning), (health.Value, health.Severity));
    }

    [Fact]
    public void TheSystemInventoryIsSavedWithTheChosenNamesLeftOut()
    {
        // The user name is set so the test can check that redaction removes it while the computer
        // name stays.
        var report = new InventoryReport
        {
            CollectedLocal = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
            Windows = new WindowsInfo("Windows 11 Pro", "Professional", "24H2", "26100", "64-bit", null, "SHOP-PC-7", "alice"),
            Programs = [new ProgramInfo("Editor, Pro", "2.1", "Maker", new DateTime(2025, 5, 6), null, 4096, "Machine")],
        };

        // Leaving out the user name is an option of the export, not something the report decides.
        var result = InventoryExport.Write(report, new InventoryExportOptions(RedactUserName: true), Log, Folder);

        Assert.True(result.Succeeded);
        // Five files are written in a fixed order. The indexes used below rely on that order.
        Assert.Equal(["inventory.json", "inventory.txt", "inventory.html", "programs.csv", "drivers.csv"], result.Files.Select(Path.GetFileName));
        string json = File.ReadAllText(result.Files[0]);
        // The user name is missing from the JSON file, but the computer name is not.
        Assert.DoesNotContain("alice", json, StringComparison.Ordinal);
        Assert.Contains("SHOP-PC-7", json, StringComparison.Ordinal);
        // Every CSV field is quoted, so the comma inside the program name stays within one field.
        // The date is written as yyyy-MM-dd, and the row ends with CRLF.
        Assert.Contains("\"Editor, Pro\",\"2.1\",\"Maker\",\"2025-05-06\",\"4096\",\"Machine\"\r\n", File.ReadAllText(result.Files[3]), StringComparison.Ordinal);
        Assert.Contains("SHOP-PC-7", File.ReadAllText(result.Files[2]), StringComparison.Ordinal);
        Assert.Equal($"Saved 5 files in {result.Folder}.", InventoryExportWording.Result(result));
        // Named by the time of saving, so a second save of the same reading keeps the first.
        Assert.DoesNotContain("20260102-030405", result.Folder, StringComparison.Ordinal);
    }
}
