/*
 * Checks the space tools against a small real folder tree built in the constructor. SpaceScanner
 * walks the tree through an ISpaceSource into nodes with totals. SpaceMapModule wraps a scan into
 * a SpaceReport with file types, largest folders and known areas. SpaceRules and SpaceSummaryText
 * hold the sizing, naming and text rules. RefusingSource wraps the real reader so that one folder
 * can fail or a listing can cancel the scan. Each test gets a fresh tree under Folder.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Modules;
using LanviVan.Core.Space;

namespace LanviVan.Core.Tests;

public sealed class SpaceTests : TempFolderTest
{
    /// <summary>
    /// Root of the tree every test scans; the byte totals asserted below add up from the file sizes
    /// written under it.
    /// </summary>
    private readonly string _root;

    public SpaceTests()
    {
        _root = Path.Combine(Folder, "scan");
        Directory.CreateDirectory(_root);
        // root: a/big.mp4 3000, a/sub/doc.pdf 500, b/photo.JPG 1000, b/noext 10, c/ empty, top.txt 20, link -> a
        Write("a/big.mp4", 3000);
        Write("a/sub/doc.pdf", 500);
        Write("b/photo.JPG", 1000);
        Write("b/noext", 10);
        Directory.CreateDirectory(Path.Combine(_root, "c"));
        Write("top.txt", 20);
        // The link points at a, so following it would count a's 3500 bytes twice; the expected
        // totals show it is not followed.
        Directory.CreateSymbolicLink(Path.Combine(_root, "link"), Path.Combine(_root, "a"));
    }

    /// <summary>
    /// Creates any missing parent folders, then writes the given number of zero bytes.
    /// </summary>
    private void Write(string relative, int bytes)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    // space-map: the tool scans its Target through the real folder reader and keeps the report the page shows.
    [Fact]
    public async Task SpaceMapScansTargetIntoReport()
    {
        // Target is set before analysis. The scan lands in LastReport, which stays null when the
        // target is missing.
        var module = new SpaceMapModule { Target = _root };

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        var report = module.LastReport!;
        var scan = report.Scan;
        Assert.Null(analysis.BlockedReason);
        // 4530 = 3000 + 500 + 1000 + 10 + 20, with nothing counted through the link.
        Assert.Equal(4530, scan.Root.Logical);
        Assert.Equal(5, scan.Files);
        Assert.Equal(5, scan.Folders); // a, a/sub, b, c and the link, which is not followed
        Assert.Equal(1, scan.Links);
        // Only folders appear as the root's children, in name order; top.txt is not among them.
        Assert.Equal(["a", "b", "c", "link"], scan.Root.Children.Select(c => c.Name));
        Assert.Equal(SpaceNodeKind.Junction, scan.Root.Children.Single(c => c.Name == "link").Kind);
        Assert.Equal(Path.Combine(_root, "a", "big.mp4"), scan.LargestFiles[0].Path);
        // Extensions are lower-cased and ordered by size (3000, 1000, 500, 20), with the
        // extensionless 10-byte file last under an empty string.
        Assert.Equal(["mp4", "jpg", "pdf", "txt", ""], scan.Extensions.Select(e => e.Extension));
        Assert.Equal(SpaceFileGroup.Videos, report.Types[0].Group);
        // Folders from every depth are ranked by size: a 3500, b 1010, sub 500, c 0.
        Assert.Equal(["a", "b", "sub", "c"], report.LargestFolders.Select(n => n.Name));
        Assert.False(report.IsWholeDrive);
        Assert.Equal(0, report.UnseenBytes);
        Assert.Contains(analysis.Findings, f => f.Label == "Shortcuts to other folders" && f.Value == "1");
    }

    [Fact]
    public async Task SpaceMapBlocksAMissingTarget()
    {
        var module = new SpaceMapModule { Target = Path.Combine(_root, "gone") };

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        Assert.NotNull(analysis.BlockedReason);
        Assert.Null(module.LastReport);
    }

    // Known areas are found through FindAll's '*' and case-insensitive names, and the watched root files.
    [Fact]
    public void ReportFindsKnownAreas()
    {
        Write("hiberfil.sys", 700);
        Write("Windows/Temp/x.tmp", 40);
        Write("Users/bob/AppData/Local/Temp/y.tmp", 60);
        Write("Users/amy/AppData/Local/TEMP/z.tmp", 5);
        // Places point at Windows and Users folders under the scan root, so the known areas are
        // looked for inside this tree.
        var places = new KnownAreaPlaces(_root + Path.DirectorySeparatorChar, Path.Combine(_root, "Windows"), Path.Combine(_root, "Users"));
        var scan = new SpaceScanner(new FileSystemSpaceSource())
            .Scan(_root, new SpaceScanOptions { WatchFiles = KnownSpaceAreas.WatchFiles(places) });

        var report = SpaceMapModule.BuildReport(scan, places, null, null, wholeDrive: false, DateTimeOffset.Now);

        // hiberfil.sys gives the Hibernation area. The three temp folders, including the one
        // spelled TEMP, form a single TempFiles area.
        Assert.Equal([KnownAreaKind.Hibernation, KnownAreaKind.TempFiles], report.Areas.Select(a => a.Kind));
        var temp = report.Areas[1];
        // 105 = 40 + 60 + 5, with one node for each temp folder.
        Assert.Equal(105, temp.Allocated);
        Assert.Equal(3, temp.Nodes.Count);
        Assert.Same(temp, report.AreaFor(temp.Nodes[0]));
        Assert.Null(report.AreaFor(scan.Root));
        // A path outside the scan gives no nodes rather than an error.
        Assert.Empty(scan.FindAll(Path.Combine(Folder, "elsewhere")));
    }

    [Theory]
    [InlineData(SpaceListStatus.Denied, 1, true)]
    [InlineData(SpaceListStatus.Failed, 1, true)]
    [InlineData(SpaceListStatus.Gone, 0, false)]
    public void FolderThatCannotBeListedKeepsNoFigures(SpaceListStatus status, long unreadable, bool couldNotRead)
    {
        // Only folder b answers with the given status; every other folder is read for real.
        var source = new RefusingSource(Path.Combine(_root, "b"), status);

        var scan = new SpaceScanner(source).Scan(_root);

        var b = scan.Root.Children.Single(c => c.Name == "b");
        Assert.Equal(couldNotRead, b.CouldNotRead);
        Assert.Equal(0, b.Files);
        Assert.Equal(unreadable, scan.UnreadableFolders);
        // 3520 = 4530 - 1010, so b's bytes drop out in every case. Denied and Failed mark b
        // unreadable and count it; Gone does neither.
        Assert.Equal(3520, scan.Root.Logical);
    }

    [Fact]
    public async Task CancelledScanThrows()
    {
        using var cancel = new CancellationTokenSource();
        // The empty refused path matches no folder, so every folder is read, but the first listing
        // cancels the token. With one worker, the scan must then throw.
        var source = new RefusingSource("", SpaceListStatus.Ok, onList: cancel.Cancel);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new SpaceScanner(source).ScanAsync(_root, new SpaceScanOptions { Parallelism = 1 }, cancellationToken: cancel.Token));
    }

    [Theory]
    [InlineData(1, 4096, 4096)]
    [InlineData(4097, 4096, 8192)]
    [InlineData(0, 4096, 0)]
    [InlineData(100, 0, 100)]
    public void AllocatedRoundsUpToWholeClusters(long length, long cluster, long expected)
    {
        var entry = new SpaceEntry("f", FileAttributes.Normal, 0, length);
        // Rounds up to whole clusters: 4097 bytes in 4096-byte clusters take 8192, and a
        // zero-length file takes 0. A cluster size of 0 leaves the length as it is.
        Assert.Equal(expected, SpaceRules.Allocated(entry, cluster, null));
    }

    [Fact]
    public void RulesForCloudFilesLinksAndNames()
    {
        var cloud = new SpaceEntry("f", (FileAttributes)0x00400000 | FileAttributes.ReparsePoint, 0x9000001A, 5000);
        var junction = new SpaceEntry("j", FileAttributes.Directory | FileAttributes.ReparsePoint, 0xA0000003, 0);
        var dedup = new SpaceEntry("d", FileAttributes.ReparsePoint, 0x80000013, 10);

        // The first entry takes no space and is not a link. The directory reparse point counts as
        // a link, and the third entry does not.
        Assert.Equal(0, SpaceRules.Allocated(cloud, 4096, null));
        Assert.False(SpaceRules.IsLink(cloud));
        Assert.True(SpaceRules.IsLink(junction));
        Assert.False(SpaceRules.IsLink(dedup));
        // Only the last dot counts for the extension, and a name with no dot gives an empty one.
        Assert.Equal("gz", SpaceRules.ExtensionOf("a.tar.gz").ToString());
        Assert.True(SpaceRules.ExtensionOf("README").IsEmpty);
        var drive = Path.GetPathRoot(_root)!;
        // Joining onto a drive root adds no second separator.
        Assert.Equal(drive + "x", SpaceRules.Join(drive, "x"));
        Assert.Equal("Local Disk (C:)", SpaceTargets.DriveLabel(@"C:\", null, includeLetter: true));
    }

    [Theory]
    [InlineData(120, 1000, "12%")]
    [InlineData(5, 1000, "<1%")]
    [InlineData(0, 1000, "0%")]
    [InlineData(2000, 1000, "100%")]
    [InlineData(5, 0, "")]
    public void PercentOfWhole(long part, long whole, string expected)
        => Assert.Equal(expected, SpaceSummaryText.Percent(part, whole));

    // The copied summary lists folders with sizes, never file names, and sums up the folders it leaves out.
    [Fact]
    public void SummaryListsFoldersOnly()
    {
        var scan = new SpaceScanner(new FileSystemSpaceSource()).Scan(_root);
        var report = new SpaceReport { Scan = scan, ScannedAt = DateTimeOffset.Now };

        var text = SpaceSummaryText.Build(report, 2, 0.1, 12);

        Assert.Contains("5 files in 5 folders", text);
        // a holds 3500 of 4530 bytes, 77%, shown as 3.4 KB. sub is indented one level deeper, and
        // its 14% is of its parent: 500 / 3500.
        Assert.Contains("  a  3.4 KB  77%", text);
        Assert.Contains("    sub  500 bytes  14%", text);
        Assert.Contains("  and 2 smaller folders  0 bytes", text);
        Assert.DoesNotContain("big.mp4", text);
        // Count picks the singular form for exactly one.
        Assert.Equal("1 file", SpaceSummaryText.Count(1, "file", "files"));
    }

    [Theory]
    [InlineData(true, 6000)]
    [InlineData(false, 0)]
    public void UnseenBytesOnlyForAWholeDrive(bool wholeDrive, long expected)
    {
        var scan = new SpaceScanner(new FileSystemSpaceSource()).Scan(_root);
        // Free space is set so that used bytes exceed the scanned allocation by exactly 6000. That
        // gap is UnseenBytes, but only for a whole-drive report.
        var report = new SpaceReport
        {
            Scan = scan,
            IsWholeDrive = wholeDrive,
            Volume = new SpaceDrive(_root, "Test", 20_000, 20_000 - 6000 - scan.Root.Allocated),
        };
        Assert.Equal(expected, report.UnseenBytes);
    }

    /// <summary>The real reader, except that one folder answers with a given status.</summary>
    private sealed class RefusingSource(string refused, SpaceListStatus status, Action? onList = null) : ISpaceSource
    {
        /// <summary>
        /// The real reader, used for every folder except the refused one.
        /// </summary>
        private readonly FileSystemSpaceSource _real = new();

        public SpaceListStatus List(string folder, List<SpaceEntry> entries)
        {
            // Runs before every listing, which lets a test cancel in the middle of a scan.
            onList?.Invoke();
            return folder == refused ? status : _real.List(folder, entries);
        }

        /// <summary>
        /// By the rounding rule above, a cluster size of 0 makes the allocated size equal the
        /// logical length.
        /// </summary>
        public long ClusterSize(string rootPath) => 0;

        /// <summary>
        /// No compressed sizes are reported.
        /// </summary>
        public long? CompressedSize(string path) => null;
    }
}
