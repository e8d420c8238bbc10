using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Procedures;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Tests;

public sealed class PlatformTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lv-platform-" + Guid.NewGuid().ToString("N"));
    private readonly ActionLogger _log;

    public PlatformTests()
    {
        Directory.CreateDirectory(_folder);
        _log = new ActionLogger(Path.Combine(_folder, "test.log"));
    }

    public void Dispose()
    {
        _log.Dispose();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    private ModuleContext Context() => new()
    {
        Logger = _log,
        PathGuard = new SafePathGuard(_log),
        RegistryBackup = new RegistryBackupService(_log, DateTimeOffset.Now, Path.Combine(_folder, "backups")),
    };

    // The repair tools refuse to run while a restart is pending, and procedures recognise that
    // refusal by its exact sentence.
    [Fact]
    public void RestartGateBlocksWithTheSentenceProceduresWaitFor()
    {
        Assert.Null(ServicingState.Gate("repair-system-files", RestartState.None));

        var gate = ServicingState.Gate("repair-system-files", new RestartState(false, UpdateRestartRequired: true));
        var run = ServicingState.GateExecution("repair-system-files", new RestartState(true, false));

        Assert.NotNull(gate);
        Assert.True(ProcedureRunner.IsWaitingForRestart(gate.BlockedReason));
        Assert.False(run!.Succeeded);
        Assert.True(ProcedureRunner.IsWaitingForRestart(run.Summary));
    }

    // update-doctor: the cumulative update behind the running revision is found, with the newest
    // superseded revision still in the store to go back to.
    [Fact]
    public void DismListingFindsTheRemovableCumulativeUpdate()
    {
        const string listing = """
            Deployment Image Servicing and Management tool

            Package Identity : Package_for_RollupFix~31bf3856ad364e35~amd64~~19041.4170.1.8
            State : Superseded
            Release Type : Security Update

            Package Identity : Package_for_RollupFix~31bf3856ad364e35~amd64~~19041.4291.1.10
            State : Installed
            Release Type : Security Update

            Package Identity : Package_for_KB5011048~31bf3856ad364e35~amd64~~10.0.9.0
            State : Installed
            """;

        var packages = ServicingPackages.Parse(listing);
        var last = ServicingPackages.FindLatestCumulative(packages, 4291);

        Assert.Equal(3, packages.Count);
        Assert.NotNull(last);
        Assert.EndsWith("19041.4291.1.10", last.Package.Identity);
        Assert.Equal(4170, last.PreviousRevision);
        Assert.Null(ServicingPackages.FindLatestCumulative(packages, 5000));
    }

    [Theory]
    [InlineData(-2146498529, "repair-system-files", true)]
    [InlineData(0x1234, null, false)]
    public void UpdateErrorsAreWordedWithTheirCodeAndTool(int hresult, string? tool, bool known)
    {
        var advice = UpdateErrors.Explain(hresult);

        Assert.Equal(UpdateErrors.Format(hresult), advice.Code);
        Assert.Equal(tool, advice.ToolId);
        Assert.Equal(known, UpdateErrors.IsKnown(hresult));
        Assert.False(string.IsNullOrWhiteSpace(advice.NextStep));
    }

    [Theory]
    [InlineData("[==========                 40.0%                          ]", true, 40.0)]
    [InlineData("Verification 45% complete.", true, 45.0)]
    [InlineData("The operation completed successfully.", false, 0.0)]
    public void ToolOutputProgressIsRead(string line, bool found, double percent)
    {
        var read = line.StartsWith("Verification", StringComparison.Ordinal)
            ? OutputProgress.TryParseSfc(line, out var value)
            : OutputProgress.TryParseDism(line, out value);

        Assert.Equal(found, read);
        Assert.Equal(percent, value);
        Assert.Equal(30.0, OutputProgress.Within(20, 40, 50));
    }

    // security-sweep and health-check: a firewall profile that is off is only a problem when nothing
    // else covers the computer and the profile is in use.
    [Theory]
    [InlineData("fw.public", 1, null, false, FindingSeverity.Good)]
    [InlineData("fw.public", 0, null, false, FindingSeverity.Problem)]
    [InlineData("fw.public", 0, "Norton Firewall", false, FindingSeverity.Info)]
    [InlineData("fw.domain", 0, null, false, FindingSeverity.Info)]
    [InlineData("fw.domain", 0, null, true, FindingSeverity.Problem)]
    [InlineData("fw.private", null, null, false, FindingSeverity.Info)]
    public void FirewallProfilesAreGradedAgainstWhoIsInCharge(string key, int? enabled, string? thirdParty, bool domain, FindingSeverity severity)
    {
        Assert.Equal(key, FirewallStatus.ProfileKey(key[3..].ToUpperInvariant()));
        Assert.Equal(severity, FirewallStatus.ClassifyProfile(key, enabled, thirdParty, domain).Severity);
    }

    [Theory]
    [InlineData(true, null, ProtectionOwner.Defender)]
    [InlineData(false, false, ProtectionOwner.Nobody)]
    [InlineData(null, null, ProtectionOwner.Unknown)]
    public void ProtectionOwnerIsUnknownRatherThanNobodyWhenUnread(bool? defenderEnabled, bool? scanning, ProtectionOwner owner)
    {
        var products = defenderEnabled is null
            ? Array.Empty<AntivirusProduct>()
            : [new AntivirusProduct("Windows Defender", defenderEnabled.Value ? 0x61100 : 0x60100) { IsDefender = true }];

        Assert.Equal(owner, AntivirusStatus.WhoIsProtecting(new AntivirusPicture(products, true), scanning));
    }

    // browser-cache: caches stay unticked while the drive has room, unless a profile's cache is
    // over its cap; a nearly full drive ticks them all.
    [Fact]
    public void CachePolicyUnticksCachesOnlyWhenTheDriveHasRoom()
    {
        static List<PlannedChange> Changes() =>
        [
            new() { Target = "/p/a/Cache", BytesReclaimed = 600, Description = "Clear a" },
            new() { Target = "/p/a/GPUCache", BytesReclaimed = 600, Description = "Clear a gpu" },
            new() { Target = "/p/b/Cache", BytesReclaimed = 100, Description = "Clear b" },
        ];
        static string Profile(PlannedChange c) => c.Target.Split('/')[2];
        var roomy = new DriveSpace(500L * DiskSpace.GiB, 1000L * DiskSpace.GiB);
        var full = new DriveSpace(1L * DiskSpace.GiB, 1000L * DiskSpace.GiB);

        var withRoom = Changes();
        var dropped = CachePolicy.Apply(withRoom, Profile, 1000, _ => roomy, "Not needed now.");
        var onFullDrive = Changes();

        Assert.Equal(1, dropped);
        Assert.Equal(new[] { true, true, false }, withRoom.Select(c => c.Selected));
        Assert.EndsWith("Not needed now.", withRoom[2].Description);
        Assert.Equal(0, CachePolicy.Apply(onFullDrive, Profile, 1000, _ => full, "Not needed now."));
    }

    // The shared clean-up scanner: with patterns only matching files directly in the folder go, and
    // the folder and its subfolders stay.
    [Fact]
    public void CleanupScannerClearsOnlyMatchingFilesOfAMadeUpFolder()
    {
        var cache = Directory.CreateDirectory(Path.Combine(_folder, "cache")).FullName;
        File.WriteAllText(Path.Combine(cache, "a.tmp"), "12345");
        File.WriteAllText(Path.Combine(cache, "keep.db"), "123");
        Directory.CreateDirectory(Path.Combine(cache, "sub"));
        File.WriteAllText(Path.Combine(cache, "sub", "b.tmp"), "1234567");
        var context = Context();
        var warnings = new List<string>();
        var errors = new List<string>();

        var changes = CleanupScanner.Scan(
            [new CleanupLocation("Test cache", cache) { FileNamePatterns = ["*.tmp"], DeleteRootItself = true }],
            context, "test", warnings, CancellationToken.None);
        var (cleared, _, freed) = CleanupScanner.Execute(changes, context, "test", warnings, errors, CancellationToken.None);

        var change = Assert.Single(changes);
        Assert.Equal(5, change.BytesReclaimed);
        Assert.Equal((1, 5L), (cleared, freed));
        Assert.False(File.Exists(Path.Combine(cache, "a.tmp")));
        Assert.True(File.Exists(Path.Combine(cache, "keep.db")));
        Assert.True(File.Exists(Path.Combine(cache, "sub", "b.tmp")));
        Assert.Empty(errors);
    }
}
