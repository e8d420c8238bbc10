using System.Net;
using System.Text.Json;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Updating;

namespace LanviVan.Core.Tests;

/// <summary>
/// The update check, package choice and signer rules, against an update source that is a folder on
/// this machine. Nothing here reaches a network.
/// </summary>
public sealed class UpdatingTests : TempFolderTest
{
    private const string Source = "https://updates.test/update-manifest.json";
    private static readonly Version Running = new(1, 5, 0);

    private readonly HttpClient _http;

    public UpdatingTests()
    {
        _http = new HttpClient(new FolderSource(Folder));
    }

    public override void Dispose()
    {
        _http.Dispose();
        base.Dispose();
    }

    private void Publish(string version, params string[] blocked) =>
        File.WriteAllText(Path.Combine(Folder, "update-manifest.json"), JsonSerializer.Serialize(new UpdateManifest
        {
            Version = version,
            DownloadUrl = "https://updates.test/LanviVan.exe",
            Sha256 = "AB",
            BlockedVersions = [.. blocked],
        }));

    private Task<UpdateCheckResult> CheckAsync(params string[] candidates) =>
        UpdateService.CheckCandidatesAsync(_http, Log, candidates, Running, CancellationToken.None);

    [Theory]
    [InlineData("2.0.0", "", UpdateStatus.UpdateAvailable, false)]
    [InlineData("1.5.0", "", UpdateStatus.NoUpdate, false)]
    [InlineData("1.4.9", "", UpdateStatus.UpToDate, false)]
    [InlineData("1.6.0", "1.5.0", UpdateStatus.UpdateAvailable, true)]   // this copy withdrawn, fix offered
    [InlineData("1.6.0", "1.6.0", UpdateStatus.UpToDate, false)]         // the new release itself withdrawn
    [InlineData("1.5.0", "1.5.0", UpdateStatus.UpToDate, true)]          // withdrawn, no fix yet
    public async Task CheckAgainstALocalManifest(string published, string blocked, UpdateStatus status, bool currentBlocked)
    {
        Publish(published, blocked.Length == 0 ? [] : [blocked]);

        var result = await CheckAsync(Source);

        Assert.Equal(status, result.Status);
        Assert.Equal(currentBlocked, result.CurrentIsBlocked);
        Assert.Equal(Version.Parse(published), result.AvailableVersion);
        if (currentBlocked && status == UpdateStatus.UpToDate)
            Assert.Equal(UpdateService.WithdrawnNoFixYet, result.Message);
    }

    [Fact]
    public async Task UnusableSourcesFailAndTheNextOneAnswers()
    {
        Publish("2.0.0");

        Assert.Equal(UpdateStatus.NotConfigured, (await CheckAsync(" ")).Status);
        Assert.Equal(UpdateStatus.CheckFailed, (await CheckAsync("http://updates.test/update-manifest.json")).Status);
        Assert.Equal(UpdateStatus.CheckFailed, (await CheckAsync("https://updates.test/missing.json")).Status);

        File.WriteAllText(Path.Combine(Folder, "broken.json"), "{ not json");
        var result = await CheckAsync("https://updates.test/broken.json", Source);
        Assert.Equal(UpdateStatus.UpdateAvailable, result.Status);
    }

    [Fact]
    public void ASourceSetInTheSettingsIsUsedAlone()
    {
        Assert.Equal([Source], UpdateSource.ManifestCandidates(Source, UpdateSource.WebsiteManifestUrl, null));
        Assert.Equal([UpdateSource.WebsiteManifestUrl], UpdateSource.ManifestCandidates(null, UpdateSource.WebsiteManifestUrl, null));
    }

    [Fact]
    public void PackageFollowsTheInstallLayoutAndNeedsAChecksum()
    {
        var manifest = new UpdateManifest
        {
            Version = "2.0.0",
            DownloadUrl = "https://updates.test/LanviVan.exe",
            Sha256 = " ab12 ",
            InstallerUrl = "https://updates.test/setup.exe",
        };

        var portable = UpdateService.ChoosePackage(manifest, installedCopy: false, out var none);
        Assert.Null(none);
        Assert.Equal(("https://updates.test/LanviVan.exe", "ab12", false), (portable!.Url, portable.Sha256, portable.IsInstaller));

        // The installer was published without its own checksum: never downloaded on the portable one's.
        Assert.Null(UpdateService.ChoosePackage(manifest, installedCopy: true, out var refusal));
        Assert.Equal(UpdateDownloadStatus.HashMismatch, refusal!.Status);
        Assert.False(refusal.IsSuccess);

        var plain = new UpdateManifest { Version = "2.0.0", DownloadUrl = "http://updates.test/LanviVan.exe", Sha256 = "AB" };
        Assert.Null(UpdateService.ChoosePackage(plain, installedCopy: false, out var insecure));
        Assert.Equal(UpdateDownloadStatus.DownloadFailed, insecure!.Status);
    }

    [Theory]
    [InlineData(true, "2.0.0", "2.0.0", null)]
    [InlineData(false, "2.0.0", "2.0.0", "it says it is \"Something Else\"")]
    [InlineData(true, "1.9.0", "2.0.0", "promised 2.0.0")]
    [InlineData(true, "1.5.0", "1.5.0", "not newer")]
    public void DownloadMustBeTheVersionPromised(bool ours, string inFile, string promised, string? problem)
    {
        var product = ours ? AppInfo.Name : "Something Else";
        var found = UpdateService.DescribeIdentityProblem(product, Version.Parse(inFile), Version.Parse(promised), Running);

        if (problem is null) Assert.Null(found);
        else Assert.Contains(problem, found);
    }

    [Fact]
    public void ABadSignatureIsNeverAccepted()
    {
        const string publisher = "CN=Maker Publisher, O=Maker";
        var good = new SignatureCheck(SignatureStatus.Valid, "CN=Maker Publisher,O=Maker", "00", 0, "ok");
        var other = good with { Subject = "CN=Someone Else" };
        var broken = good with { Status = SignatureStatus.Invalid, Explanation = "the signature does not check out" };

        Assert.True(UpdateSigners.Matches(good, [publisher]));
        Assert.False(UpdateSigners.Matches(other, [publisher]));
        Assert.False(UpdateSigners.Matches(broken, [publisher]));

        // A running copy whose own signature is broken refuses, whatever update.json names.
        var refused = UpdateSigners.Decide([], broken, publisher);
        Assert.NotNull(refused.Refusal);
        Assert.False(refused.RequiresSignature);

        var configured = UpdateSigners.Decide([], null, publisher);
        Assert.Null(configured.Refusal);
        Assert.Equal([publisher], configured.Accepted);
    }

    [Fact]
    public void SettingsAreNotSavedOnAPortableFallback()
    {
        DataRootInfo Root(DataRootMode mode) => new() { Mode = mode, Root = Folder, MachineRoot = Folder, ExeFolder = Folder };

        Assert.True(UpdateService.CanSaveSettings(Root(DataRootMode.Installed)));
        Assert.False(UpdateService.CanSaveSettings(Root(DataRootMode.PortableFallback)));
        Assert.Null(UpdateService.SelfUpdateRefusal(Root(DataRootMode.PlainInAccount)));
        Assert.NotNull(UpdateService.SelfUpdateRefusal(Root(DataRootMode.Portable)));
    }

    /// <summary>An update source that is a folder: each request is answered with the file its path names.</summary>
    private sealed class FolderSource(string folder) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var file = Path.Combine(folder, Path.GetFileName(request.RequestUri!.AbsolutePath));
            return Task.FromResult(File.Exists(file)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(File.ReadAllText(file)) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
