/*
 * Tests for the browser-hijack plan, hosts-file decoding and line removal, the network repair
 * plan, and the Windows caches part of system cleanup. Readings builds one fixed set of made-up
 * browser readings, and most tests start from it and change one part with `with`. BuildPlan turns
 * those readings into findings, plus Changes whose State holds a typed fix (PolicyFix, HostsFix,
 * ShortcutFix, ProxyFix) that names exactly what to change. The hosts tests write real files into
 * the per-test Folder and compare raw bytes, so the encoding, BOM and line endings must survive a
 * round trip. The cache test stubs every system hook with a delegate and builds real files for the
 * module to measure and delete.
 */
using System.Text;
using LanviVan.Core.Abstractions;
using LanviVan.Core.BrowserHijack;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Technician;
using static LanviVan.Core.Modules.BrowserHijackModule;

namespace LanviVan.Core.Tests;

public sealed class BrowserHijackTests : TempFolderTest
{
    /// <summary>
    /// Four CRLF-ended lines. The plan flags the lines at indexes 1 and 2, counted from zero: the
    /// blocking line and the redirect line. It leaves the localhost line at index 0 and the LAN
    /// name at index 3.
    /// </summary>
    private const string HostsText =
        "127.0.0.1 localhost\r\n0.0.0.0 www.malwarebytes.com\r\n10.1.1.1 www.google.com # x\r\n192.168.1.5 nas.local\r\n";

    /// <summary>
    /// One policy reading, two browser profiles, a user proxy, the hosts file, two shortcuts and
    /// one launch entry. `managed` swaps only the ManagementState, so the managed and unmanaged
    /// tests differ in that value alone.
    /// </summary>
    private static HijackReadings Readings(bool managed)
    {
        // Policy values are keyed by name. `ExtensionInstallForcelist\1` is one numbered entry of
        // a list policy, and the plan reports it under the list's name.
        var tree = new PolicyTree();
        tree.Add("DefaultSearchProviderSearchURL", "http://search.evil.example/?q={searchTerms}");
        tree.Add("DefaultSearchProviderEnabled", "1");
        tree.Add(@"ExtensionInstallForcelist\1", "abcdefgh;https://evil.example/update.xml");
        // This is not a hijack sign. HijackReadingsBecomeFindingsAndFixes expects it only in the
        // "other policies" finding, and the PolicyFix never includes it.
        tree.Add("BookmarkBarEnabled", "1");
        // The hash is taken over the same bytes as the text, so the reading matches the file it
        // describes.
        var bytes = Encoding.UTF8.GetBytes(HostsText);
        // The second profile uses an ordinary search engine with no start page. The plan marks it
        // Good rather than raising a warning.
        return new HijackReadings(
            managed ? new ManagementState(true, false, [], true) : ManagementState.Unmanaged,
            "HKCU",
            [new PolicyReading("Google Chrome", "for everyone on this computer", @"HKLM\SOFTWARE\Policies\Google\Chrome", false, false, tree)],
            [
                new ProfileReading("Google Chrome", "Default",
                    new StartSettings("Search", "https://find.evil.example/?q={searchTerms}", "https://start.evil.example", false, false, []), []),
                new ProfileReading("Microsoft Edge", "Default",
                    new StartSettings("Bing", "https://www.bing.com/search?q={searchTerms}", null, true, false, []), []),
            ],
            new ProxyReading(new NetworkResetModule.UserProxy(true, "127.0.0.1:8080", null), 3, new NetworkResetModule.WinHttpProxy(null, null)),
            [],
            new HostsReading(@"C:\Windows\System32\drivers\etc\hosts", HostsText, HashOf(bytes), null, null),
            [
                new ShortcutReading(@"C:\Users\sam\Start Menu\Chrome.lnk", "Start menu", "Google Chrome",
                    @"--profile-directory=Default --load-extension=C:\ext https://evil.example", true),
                new ShortcutReading(@"C:\Users\Public\Desktop\Chrome.lnk", "desktop", "Google Chrome", "https://evil.example", false),
            ],
            [new LaunchReading("Updater", "Run", "your default browser", "https://evil.example", true)]);
    }

    // browser-hijack: made-up readings become findings and the fixes it offers, each carrying what to change.
    [Fact]
    public void HijackReadingsBecomeFindingsAndFixes()
    {
        // BuildPlan is the module's static plan builder, imported through `using static`. It needs
        // no module instance or context.
        var plan = BuildPlan(Readings(managed: false));

        // Exactly one PolicyFix is expected for the one policy reading. Its Names list starts with
        // the forced extension list, then the two search-provider values, and leaves out the
        // unrelated policy.
        var policy = Assert.Single(plan.Changes.Select(c => c.State).OfType<PolicyFix>());
        Assert.Equal(["ExtensionInstallForcelist", "DefaultSearchProviderEnabled", "DefaultSearchProviderSearchURL"], policy.Names);
        // The hosts line numbers are zero-based indexes into HostsText.
        Assert.Equal([1, 2], plan.Changes.Select(c => c.State).OfType<HostsFix>().Select(h => h.Line));
        // The first shortcut keeps only its profile switch; the extension-loading switch and the
        // URL are stripped. Single also proves that the second shortcut produces no ShortcutFix.
        Assert.Equal("--profile-directory=Default", Assert.Single(plan.Changes.Select(c => c.State).OfType<ShortcutFix>()).Cleaned);
        // The proxy change is offered but left unticked, so it runs only if the person chooses it.
        var proxy = Assert.Single(plan.Changes, c => c.State is ProxyFix);
        Assert.False(proxy.Selected);
        // The key is built from the "HKCU" hive given in the readings.
        Assert.Equal(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings", ((ProxyFix)proxy.State!).InternetSettingsKey);
        // None of these changes is informational: each one carries an action.
        Assert.DoesNotContain(plan.Changes, c => c.Kind == ChangeKind.Info);

        // Two forced policies, search engine and start page, proxy, two hosts lines, two shortcuts, one launch.
        Assert.Equal(10, plan.Findings.Count(f => f.Severity == FindingSeverity.Warning));
        Assert.Contains(plan.Findings, f => f.Label == "Microsoft Edge (Default)" && f.Severity == FindingSeverity.Good);
        Assert.Contains(plan.Findings, f => f.Label == "Google Chrome: other policies" && f.Detail!.EndsWith("BookmarkBarEnabled"));
        Assert.StartsWith("Found 10 signs", plan.Summary);
    }

    [Fact]
    public void ScriptOnlyProxyIsNamedByItsScript()
    {
        // `with` replaces only the proxy: a script-only setup with no fixed server and no WinHTTP
        // reading.
        var readings = Readings(managed: false) with
        {
            Proxy = new ProxyReading(new NetworkResetModule.UserProxy(false, null, "http://wpad.example/proxy.pac"), null, null),
        };

        // With no server address, the finding must name the proxy by its setup script.
        var proxy = Assert.Single(BuildPlan(readings).Findings, f => f.Label == "Your proxy");
        Assert.Equal("the setup script http://wpad.example/proxy.pac", proxy.Value);
    }

    [Fact]
    public void ManagedPcKeepsItsPolicies()
    {
        // On a managed PC the policies are left alone. No PolicyFix is offered, every policy
        // finding drops to Info, and an extra finding names the management.
        var plan = BuildPlan(Readings(managed: true));

        Assert.DoesNotContain(plan.Changes, c => c.State is PolicyFix);
        Assert.All(plan.Findings.Where(f => f.Group == "Browser policies"), f => Assert.Equal(FindingSeverity.Info, f.Severity));
        Assert.Contains(plan.Findings, f => f.Label == "Managed by an organisation");
    }

    [Theory]
    [InlineData("utf8")]
    [InlineData("utf8-bom")]
    [InlineData("utf16-bom")]
    [InlineData("latin1")]
    public void HostsDecodeKeepsTheBytes(string kind)
    {
        // Each case includes a non-ASCII character. In the Latin-1 case the é is one byte that is
        // not valid UTF-8, so the decoder must choose a single-byte encoding.
        var bytes = kind switch
        {
            "utf8" => Encoding.UTF8.GetBytes("# café\n1.2.3.4 a.example\n"),
            "utf8-bom" => [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("# café\r\n")],
            "utf16-bom" => [0xFF, 0xFE, .. Encoding.Unicode.GetBytes("# café\r\n")],
            _ => Encoding.Latin1.GetBytes("# café\r\n"),
        };

        // DecodeHosts returns the text, the encoding it chose and an error, which is null on
        // success.
        var (text, encoding, error) = DecodeHosts(bytes);

        Assert.Null(error);
        Assert.StartsWith("# café", text);
        // The round trip must rebuild the exact input: the chosen encoding's preamble plus the
        // re-encoded text. With no BOM, the chosen encoding must therefore have an empty preamble.
        Assert.Equal(bytes, encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray());
        // Three bytes with a zero byte in the middle and no BOM fit none of the cases above, so
        // DecodeHosts must report an error.
        Assert.NotNull(DecodeHosts([0x61, 0x00, 0x62]).Error);
    }

    [Fact]
    public void HostsLinesAreRemovedOnlyFromTheFileThatWasChecked()
    {
        var path = Path.Combine(Folder, "hosts");
        // The file on disk has a UTF-8 BOM. The tests below check that the BOM survives the
        // rewrite.
        byte[] original = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(HostsText)];
        File.WriteAllBytes(path, original);
        var backups = Path.Combine(Folder, "copies");

        // The hash does not match the file, which looks like a file changed since it was checked.
        // The removal is refused and the bytes stay exactly as they were.
        var stale = RemoveHostsLines(path, HashOf(Encoding.UTF8.GetBytes("other")), [(1, "www.malwarebytes.com")], backups);
        Assert.NotNull(stale.Error);
        Assert.Equal(original, File.ReadAllBytes(path));

        // Here the hash is over the raw bytes including the BOM, so the check compares the whole
        // file as stored.
        var done = RemoveHostsLines(path, HashOf(original), [(1, "www.malwarebytes.com")], backups);
        Assert.Null(done.Error);
        // Only the named line is gone. The BOM and the CRLF endings of the other lines are kept.
        Assert.Equal([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(HostsText.Replace("0.0.0.0 www.malwarebytes.com\r\n", ""))], File.ReadAllBytes(path));
        // The backup path points at a copy of the bytes as they were before the edit.
        Assert.Equal(original, File.ReadAllBytes(done.Backup!));
    }

    // repair-network: the fixes offered follow what the adapters say.
    [Theory]
    [InlineData("169.254.3.4", true, "did not give this PC an address")]
    [InlineData("192.168.1.20", true, "The connection is up")]
    [InlineData("192.168.1.20", false, "not connected")]
    public void NetworkPlanFollowsTheAdapters(string address, bool up, string summary)
    {
        // A single adapter with one gateway. 169.254.x.x is the self-assigned link-local range,
        // which the plan reads as DHCP not giving the PC an address.
        var adapters = new[]
        {
            new NetAdapterInfo("{1}", "Wi-Fi", "Wireless", "Wi-Fi", true, up, null, "", "", "", "",
                [address], [], ["192.168.1.1"], ["192.168.1.1"], true, ["192.168.1.1"]),
        };

        // No user proxy is set, but a WinHTTP proxy is. The WinHTTP reset still ends up unticked,
        // as the next assertions show.
        var plan = NetworkResetModule.BuildPlan(adapters, new NetworkResetModule.UserProxy(false, null, null),
            new NetworkResetModule.WinHttpProxy("proxy.example:8080", null));

        Assert.Contains(summary, plan.Summary);
        // Five changes in a fixed order, with only the first two ticked. The order holds in every
        // case, whatever the adapter state.
        Assert.Equal([true, true, false, false, false], plan.Changes.Select(c => c.Selected));
        Assert.Equal("netsh winhttp reset proxy", plan.Changes[^1].Target);
        // A Problem finding appears exactly when the address is link-local or the adapter is down.
        Assert.Equal(address.StartsWith("169.") || !up, plan.Findings.Any(f => f.Severity == FindingSeverity.Problem));
    }

    // system-cleanup: old Windows Update downloads and the Delivery Optimization cache are offered and cleared,
    // the rest of SoftwareDistribution is left, and nothing of Windows Update's is touched while a restart waits.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WindowsCachesOffersAndClearsTheCaches(bool restartPending)
    {
        var windows = Path.Combine(Folder, "Windows");
        var download = Path.Combine(windows, "SoftwareDistribution", "Download");
        var doFolder = Path.Combine(Folder, "DeliveryOptimization", "Cache");
        Directory.CreateDirectory(download);
        Directory.CreateDirectory(Path.Combine(windows, "SoftwareDistribution", "DataStore"));
        Directory.CreateDirectory(doFolder);
        File.WriteAllBytes(Path.Combine(download, "old.cab"), new byte[1000]);
        // old.cab is dated ten days back and new.cab is left at the current time. Only old.cab is
        // offered, which is why 1000 bytes appear and 500 do not.
        File.SetLastWriteTime(Path.Combine(download, "old.cab"), DateTime.Now.AddDays(-10));
        File.WriteAllBytes(Path.Combine(download, "new.cab"), new byte[500]);
        // DataStore sits in SoftwareDistribution but is not a download. It must survive every run.
        File.WriteAllBytes(Path.Combine(windows, "SoftwareDistribution", "DataStore", "DataStore.edb"), new byte[300]);
        File.WriteAllBytes(Path.Combine(doFolder, "piece.bin"), new byte[2000]);
        // ClearDeliveryOptimization deletes the cache file itself and reports success. The module
        // can only learn the 2000 bytes from its own measurement during analysis.
        var module = new SystemCleanupModule(new SystemCleanupModule.CacheSystem
        {
            WindowsFolder = () => windows,
            RestartState = () => new RestartState(restartPending, false),
            DeliveryOptimizationFolder = () => doFolder,
            DeliveryOptimizationAvailable = () => true,
            ClearDeliveryOptimization = () => { File.Delete(Path.Combine(doFolder, "piece.bin")); return (true, 0, "done"); },
        });

        // No change is ticked by hand, so the offered changes must start ticked for ExecuteAsync
        // to clear them.
        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);
        var result = await module.ExecuteAsync(Context(), analysis, CancellationToken.None);

        // While a restart is pending, the Windows Update download is not offered and a single
        // warning says why. The Delivery Optimization cache is offered in both cases.
        Assert.Equal(restartPending ? [2000] : [1000, 2000], analysis.Changes.Select(c => c.BytesReclaimed));
        Assert.Equal(restartPending, analysis.Warnings.Count == 1);
        Assert.True(result.Succeeded);
        // The bytes reclaimed add up over the applied changes: 1000 + 2000 = 3000, or 2000 alone
        // while a restart waits.
        Assert.Equal(restartPending ? 2000 : 3000, result.BytesReclaimed);
        Assert.Equal(restartPending, File.Exists(Path.Combine(download, "old.cab")));
        Assert.True(File.Exists(Path.Combine(download, "new.cab")));
        Assert.True(File.Exists(Path.Combine(windows, "SoftwareDistribution", "DataStore", "DataStore.edb")));
    }
}
