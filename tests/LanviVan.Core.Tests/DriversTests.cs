using LanviVan.Core.Abstractions;
using LanviVan.Core.Drivers;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Tests;

/// <summary>Driver updates, driver inventory, driver backup and the maker's driver tool, over the machine they are handed.</summary>
public sealed class DriversTests : TempFolderTest
{
    private static DriverUpdateInfo Update(string id, string hardwareId, string driverClass = "Net") => new()
    {
        UpdateId = id,
        Title = "Update " + id,
        DriverClass = driverClass,
        DriverHardwareId = hardwareId,
        DriverModel = "Model " + id,
        DriverProvider = "Maker",
    };

    [Fact]
    public async Task DriverUpdatesOfferTheMatchedDriverAndHoldFirmwareBackOnBattery()
    {
        var machine = new Machine
        {
            Updates =
            [
                Update("11111111-1111-1111-1111-111111111111", @"PCI\VEN_8086&DEV_1234"),
                Update("22222222-2222-2222-2222-222222222222", @"UEFI\RES_{AAAA}", "Firmware"),
            ],
            DeviceList = [new DeviceInfo(@"PCI\VEN_8086&DEV_1234\3&1", "Network card", 28, [@"PCI\VEN_8086&DEV_1234"], [])],
            Installed = new InstalledDriver("oem4.inf", "1.0", new DateTime(2020, 1, 2), "Maker"),
            Power = new FirmwareConditions(OnAcPower: false, BatteryPercent: 90, HasBattery: true, OsVolumeBitLocker: null),
        };
        var module = new DriverUpdateModule(_ => machine);

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        var change = Assert.Single(analysis.Changes);
        Assert.Equal((DriverUpdateModule.DevicesGroup, "Network card", true, false), (change.Group, change.Subject, change.IsReversible, change.Selected));
        var firmware = Assert.Single(analysis.Findings, f => f.Group == DriverUpdateModule.FirmwareGroup);
        Assert.Equal(DriverWording.PlugIn, firmware.Note);
        Assert.Contains(analysis.Findings, f => f.Label == "Network card" && f.Value == DriverWording.MatchFound);
        Assert.Equal("Windows Update has 1 driver update. 1 more is not offered now.", analysis.Summary);
    }

    [Fact]
    public async Task DriverUpdatesInstallTheTickedDriverAndUndoRollsItBack()
    {
        var machine = new Machine
        {
            Updates = [Update("11111111-1111-1111-1111-111111111111", @"USB\VID_1")],
            DeviceList = [new DeviceInfo(@"USB\VID_1\5", "Camera", 0, [@"USB\VID_1"], [])],
            Installed = new InstalledDriver("oem9.inf", "2.0", null, "Maker"),
            Install = new DriverInstallOutcome(2, 0, RebootRequired: true, "install"),
            RollbackResult = new DriverRollbackOutcome(false, false, 259),
        };
        var module = new DriverUpdateModule(_ => machine);
        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);
        analysis.Changes[0].Selected = true;

        var done = await module.ExecuteAsync(Context(), analysis, CancellationToken.None);
        Assert.True(done.Succeeded);
        Assert.Equal("Installed 1 update. Restart needed to finish.", done.Summary);
        Assert.Equal(["11111111-1111-1111-1111-111111111111"], machine.Installs);

        var undo = await module.UndoAsync(Context(), done.Undo!, CancellationToken.None);
        Assert.Equal([@"USB\VID_1\5"], machine.RolledBack);
        Assert.Equal("Camera: Windows has no earlier driver to go back to.", Assert.Single(undo.Errors));
    }

    [Fact]
    public async Task TwoTickedFirmwareUpdatesAreRefusedBeforeAnythingInstalls()
    {
        var machine = new Machine
        {
            Updates = [Update("11111111-1111-1111-1111-111111111111", "A", "Firmware"), Update("22222222-2222-2222-2222-222222222222", "B", "Firmware")],
        };
        var module = new DriverUpdateModule(_ => machine);
        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);
        foreach (var change in analysis.Changes) change.Selected = true;

        var result = await module.ExecuteAsync(Context(ModuleOptions.Confirmed), analysis, CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Empty(machine.Installs);
    }

    [Theory]
    [InlineData(1, null, false, null, true)]
    [InlineData(null, 1, false, null, true)]
    [InlineData(null, null, true, null, true)]
    [InlineData(null, null, true, 0, false)]
    [InlineData(0, 0, false, null, false)]
    public void DriverUpdatesAreManagedByGroupPolicyMdmOrWsus(int? policy, int? mdm, bool wsus, int? source, bool managed)
    {
        var facts = new DriverPolicyFacts { ExcludeDriversPolicy = policy, ExcludeDriversMdm = mdm, UsesWsus = wsus, DriverSourcePolicy = source };

        Assert.Equal(managed ? DriverWording.Managed : null, DriverRules.ManagedReason(facts));
    }

    [Theory]
    [InlineData(false, 90, true, DriverWording.PlugIn)]
    [InlineData(true, 30, true, DriverWording.ChargeFirst)]
    [InlineData(true, 50, true, null)]
    [InlineData(null, null, false, null)]
    public void FirmwareWaitsForMainsAndHalfABattery(bool? onAc, int? percent, bool hasBattery, string? expected)
    {
        Assert.Equal(expected, DriverRules.FirmwareBlock(new FirmwareConditions(onAc, percent, hasBattery, null)));
    }

    [Fact]
    public void DevicesAreMatchedOnHardwareIdsBeforeCompatibleIds()
    {
        var byCompatible = new DeviceInfo("B", "Second", 0, ["X"], [@"HID\1"]);
        var byHardware = new DeviceInfo("A", "First", 0, [@"hid\1"], []);

        var found = DriverRules.DevicesFor(Update("1", @"HID\1"), [byCompatible, byHardware]).Select(d => d.Name);

        Assert.Equal(["First", "Second"], found);
    }

    private const string PnpUtilEnglish = """
        Microsoft PnP Utility

        Published Name:     oem3.inf
        Original Name:      rtux64w10.inf
        Provider Name:      Realtek
        Class Name:         Network adapters
        Class GUID:         {4d36e972-e325-11ce-bfc1-08002be10318}
        Driver Version:     08/14/2023 10.68.815.2023
        Signer Name:        Microsoft Windows Hardware Compatibility Publisher

        Published Name:     oem7.inf
        Original Name:      "odd"name.inf
        Provider Name:      Maker, Inc.
        Class Name:         Printers
        Class GUID:         {4d36e979-e325-11ce-bfc1-08002be10318}
        Driver Version:     01/02/2019 1.2.3.4

        """;

    [Fact]
    public async Task DriverInventoryListsPackagesInUseFirstAndExportsThemQuoted()
    {
        var packages = WindowsDriverStoreReader.ParsePnpUtil(PnpUtilEnglish)
            .Select(p => p.PublishedName == "oem3.inf" ? p with { DevicesUsingIt = 2 } : p).ToList();
        var module = new DriverInventoryModule(_ => new StoreList(packages));

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        Assert.Equal(["In use", "Not in use"], analysis.Findings.Select(f => f.Group));
        Assert.Equal("10.68.815.2023, 2023-08-14", analysis.Findings[0].Value);
        Assert.Equal(FindingSeverity.Concern, analysis.Findings[1].Severity);
        string csv = DriverInventoryModule.ToCsv(module.LastPackages!);
        Assert.Contains("\"oem7.inf\",\"\"\"odd\"\"name.inf\",\"Maker, Inc.\",\"Printers\",\"1.2.3.4\",\"2019-01-02\",\"\",0\r\n", csv);
    }

    [Fact]
    public void PnpUtilOutputInAnotherLanguageIsReadByPosition()
    {
        const string german = """
            Microsoft-PnP-Dienstprogramm

            Veröffentlichter Name:  oem12.inf
            Originalname:           nvlt.inf
            Anbietername:           NVIDIA
            Klassenname:            Grafikkarte
            Klassen-GUID:           {4d36e968-e325-11ce-bfc1-08002be10318}
            Treiberversion:         03/05/2024 31.0.15.5222
            Signaturgebername:      Microsoft Windows Hardware Compatibility Publisher
            """;

        var package = Assert.Single(WindowsDriverStoreReader.ParsePnpUtil(german));

        Assert.Equal(("oem12.inf", "nvlt.inf", "NVIDIA", "Grafikkarte", "31.0.15.5222", new DateTime(2024, 3, 5)),
            (package.PublishedName, package.OriginalName, package.Provider, package.ClassName, package.Version, package.Date!.Value));
        Assert.Equal("Microsoft Windows Hardware Compatibility Publisher", package.Signer);
    }

    [Fact]
    public async Task DriverBackupExportsEveryThirdPartyPackageIntoTheChosenFolder()
    {
        string target = Path.Combine(Folder, "saved");
        string? ran = null;
        var module = new DriverBackupModule(() => 3, (file, args, _, _) =>
        {
            ran = args;
            return Task.FromResult(new ProcessResult(0, "Exported 3 packages", "", TimedOut: false));
        });

        var analysis = await module.AnalyzeAsync(Context(new Dictionary<string, string> { [DriverBackupModule.FolderOption] = target }), CancellationToken.None);
        var result = await module.ExecuteAsync(Context(), analysis, CancellationToken.None);

        Assert.Equal("3 third-party driver package(s) can be saved.", analysis.Summary);
        Assert.True(result.Succeeded);
        Assert.Equal(DriverBackupModule.ExportArguments(target), ran);
        Assert.True(Directory.Exists(target));
    }

    [Fact]
    public async Task MakerToolRunsOnlyWhenSignedAndNeverBiosWithoutInstall()
    {
        var dell = MakerTools.Known.First(t => t.Name == MakerTools.DellCommandUpdate);
        var tools = new Tools([new FoundMakerTool(dell, @"C:\Program Files\Dell\CommandUpdate\dcu-cli.exe", "CN=Dell Inc, O=Dell Inc, C=US")]);
        var module = new MakerDriverToolModule(_ => tools);

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);
        Assert.Equal([MakerToolAction.Scan, MakerToolAction.Install, MakerToolAction.IncludeBios],
            analysis.Changes.Select(c => ((MakerToolChange)c.State!).Action));

        analysis.Changes[2].Selected = true;
        var biosAlone = await module.ExecuteAsync(Context(), analysis, CancellationToken.None);
        Assert.False(biosAlone.Succeeded);
        Assert.Empty(tools.Runs);

        analysis.Changes[1].Selected = true;
        var options = new Dictionary<string, string>(ModuleOptions.Confirmed) { ["folder"] = Folder };
        var install = await module.ExecuteAsync(Context(options), analysis, CancellationToken.None);
        Assert.True(install.Succeeded);
        Assert.Contains("-updateType=bios,firmware", Assert.Single(tools.Runs));

        // BIOS ticked for one of two tools goes with that tool's install only.
        var two = new Tools([tools.Find()[0], new FoundMakerTool(dell, @"D:\Dell\dcu-cli.exe", "CN=Dell Inc, O=Dell Inc, C=US")]);
        var both = new MakerDriverToolModule(_ => two);
        var pair = await both.AnalyzeAsync(Context(), CancellationToken.None);
        pair.Changes[1].Selected = pair.Changes[2].Selected = pair.Changes[4].Selected = true;
        Assert.True((await both.ExecuteAsync(Context(options), pair, CancellationToken.None)).Succeeded);
        Assert.Equal([true, false], two.Runs.Select(r => r.Contains("-updateType=bios")));
        pair.Changes[4].Selected = false;
        pair.Changes[5].Selected = true;
        Assert.False((await both.ExecuteAsync(Context(options), pair, CancellationToken.None)).Succeeded);

        var forged = new MakerDriverToolModule(_ => new Tools([new FoundMakerTool(dell, @"C:\x\dcu-cli.exe", "CN=Someone Else")]));
        var refused = await forged.AnalyzeAsync(Context(), CancellationToken.None);
        Assert.Empty(refused.Changes);
        Assert.Equal("Not run", Assert.Single(refused.Findings).Value);
    }

    /// <summary>A PC whose Windows Update, devices and power are given by the test.</summary>
    private sealed class Machine : IDriverPlatform
    {
        public DriverPolicyFacts Policy { get; init; } = new();
        public IReadOnlyList<DriverUpdateInfo> Updates { get; init; } = [];
        public IReadOnlyList<DeviceInfo> DeviceList { get; init; } = [];
        public InstalledDriver? Installed { get; init; }
        public FirmwareConditions Power { get; init; } = new(true, null, false, false);
        public DriverInstallOutcome Install { get; init; } = new(2, 0, false, "install");
        public DriverRollbackOutcome RollbackResult { get; init; } = new(true, false, 0);
        public List<string> Installs { get; } = [];
        public List<string> RolledBack { get; } = [];

        public DriverPolicyFacts ReadPolicy() => Policy;
        public Task<DriverSearchResult> SearchAsync(CancellationToken cancellationToken) => Task.FromResult(new DriverSearchResult(Updates));
        public IReadOnlyList<DeviceInfo> Devices() => DeviceList;
        public FirmwareConditions Conditions() => Power;
        public InstalledDriver? InstalledDriverFor(string? deviceInstanceId) => Installed;

        public Task<DriverInstallOutcome> InstallAsync(string updateId, CancellationToken cancellationToken)
        {
            Installs.Add(updateId);
            return Task.FromResult(Install);
        }

        public DriverRollbackOutcome Rollback(string deviceInstanceId)
        {
            RolledBack.Add(deviceInstanceId);
            return RollbackResult;
        }
    }

    private sealed class StoreList(IReadOnlyList<DriverPackage> packages) : IDriverStoreReader
    {
        public IReadOnlyList<DriverPackage> Packages() => packages;
    }

    private sealed class Tools(IReadOnlyList<FoundMakerTool> found) : IMakerToolPlatform
    {
        public List<string> Runs { get; } = [];
        public IReadOnlyList<FoundMakerTool> Find() => found;
        public FirmwareConditions Conditions() => new(true, 100, true, null);

        public Task<ProcessResult> RunAsync(string path, string arguments, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Runs.Add(arguments);
            return Task.FromResult(new ProcessResult(0, "", "", TimedOut: false));
        }
    }
}
