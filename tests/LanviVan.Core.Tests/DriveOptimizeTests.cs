/*
 * Tests for the drive-optimize rules and module. KindOf decides SSD or HDD from the media of a
 * volume's disks. Map joins volumes to partitions, disks and media. The module test runs analysis
 * and then execution against FakeDriveSystem, which records each system call in order, so the test
 * can check what ran and in what sequence.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.DriveOptimize;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Tests;

public sealed class DriveOptimizeTests : TempFolderTest
{
    /// <summary>
    /// Media 4 reads as SSD and 3 as HDD. Any disagreement among the disks, or no disks at all,
    /// gives Unknown.
    /// </summary>
    [Theory]
    [InlineData(new[] { 4, 4 }, DriveKind.Ssd)]
    [InlineData(new[] { 3 }, DriveKind.Hdd)]
    [InlineData(new[] { 4, 3 }, DriveKind.Unknown)]
    [InlineData(new int[0], DriveKind.Unknown)]
    public void DriveKindNeedsEveryDiskToAgree(int[] media, DriveKind kind) =>
        Assert.Equal(kind, DriveOptimizeRules.KindOf(media.Select(m => (int?)m).ToList()));

    // The storage reading is joined letter -> partition -> disk -> media; a virtual disk is never trusted.
    [Fact]
    public void StorageReadingMapsFixedVolumesToTheirDiskKind()
    {
        // The reading has four parts: volumes, partitions (disk number to letter), disks (number
        // plus one more value), and media keyed by the disk number as a string.
        var reading = new StorageReading(
            [new RawVolume('c', "NTFS", 3, "", 500), new RawVolume('E', "NTFS", 3, "", 10), new RawVolume('F', "FAT32", 2, "USB", 8)],
            [new RawPartition(0, 'C'), new RawPartition(1, 'E')],
            [new RawDisk(0, 17), new RawDisk(1, 15)],
            new Dictionary<string, int?> { ["0"] = 4, ["1"] = 4 });

        // Map returns only the volumes it could join through a partition.
        var volumes = DriveOptimizeRules.Map(reading);

        // The lowercase c comes back as C. F has no partition entry and is left out. E's disk
        // reports media 4 just like C's, yet E is Unknown, so the disk's own value must override
        // the media.
        Assert.Collection(volumes,
            c => Assert.Equal(('C', DriveKind.Ssd), (c.Letter, c.Kind)),
            e => Assert.Equal(('E', DriveKind.Unknown), (e.Letter, e.Kind)));
    }

    // drive-optimize: the switched-off schedule comes back first, the SSD is offered a retrim and the
    // fragmented hard disk a defrag that asks twice; nothing is ticked until the person chooses.
    [Fact]
    public async Task DriveOptimizeAppliesScheduleThenRetrimThenDefrag()
    {
        // The fake starts with the schedule off, so analysis offers to switch it back on.
        var system = new FakeDriveSystem();
        var module = new DriveOptimizeModule(system, () => new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero));

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);
        // Nothing is ticked after analysis; each change waits for the person to choose it.
        Assert.All(analysis.Changes, c => Assert.False(c.Selected));
        // The defrag change carries a second confirmation that names the drive it will work on.
        Assert.Contains("D:", analysis.Changes.Single(c => c.State is DriveChange { Action: DriveAction.Defrag }).SecondConfirmation);

        foreach (var change in analysis.Changes)
        {
            change.Selected = true;
        }
        // Execution runs with ModuleOptions.Confirmed after every change has been ticked.
        var result = await module.ExecuteAsync(Context(ModuleOptions.Confirmed), analysis, CancellationToken.None);

        // The tick text comes from the defrag change, because it is among the ticked changes.
        Assert.Equal("I understand defragmenting can take hours and may remove older restore points.", module.TickTextFor(analysis.Changes));
        // The calls are ordered schedule first, then the retrim, then the defrag. Each call comes
        // from one ticked change.
        Assert.Equal(new[] { "schedule on", "C Retrim", "D Defrag" }, system.Calls);
        Assert.True(result.Succeeded);
        Assert.Equal(3, result.ChangesApplied);
        // Execution returns undo data, so a later UndoAsync can reverse the applied changes.
        Assert.NotNull(result.Undo);
    }

    private sealed class FakeDriveSystem : IDriveOptimizeSystem
    {
        /// <summary>
        /// Starts false. ReadSchedule reports it, and SetScheduleEnabled changes it.
        /// </summary>
        private bool _scheduleOn;

        public List<string> Calls { get; } = [];

        /// <summary>
        /// C sits on a media-4 disk (SSD) and D on a media-3 disk (HDD).
        /// </summary>
        public StorageReading? ReadStorage(ActionLogger logger, string moduleId) => new(
            [new RawVolume('C', "NTFS", 3, "", 500_000_000_000), new RawVolume('D', "NTFS", 3, "Data", 2_000_000_000_000)],
            [new RawPartition(0, 'C'), new RawPartition(1, 'D')],
            [new RawDisk(0, 17), new RawDisk(1, 11)],
            new Dictionary<string, int?> { ["0"] = 4, ["1"] = 3 });

        public Task<OptimizeOutcome> OptimizeAsync(char letter, OptimizeMode mode, CancellationToken cancellationToken)
        {
            Calls.Add($"{letter} {mode}");
            return Task.FromResult(new OptimizeOutcome(true, 0, null, null));
        }

        /// <summary>
        /// Returns the same fragmentation result for every letter. D gets its defrag offer from
        /// this.
        /// </summary>
        public Task<FragmentationOutcome> AnalyzeFragmentationAsync(char letter, CancellationToken cancellationToken) =>
            Task.FromResult(new FragmentationOutcome(true, 0, true, 25, null));

        public OptimizeSchedule ReadSchedule() =>
            new(true, _scheduleOn, 3, new DateTime(2026, 1, 1), 0, null, null);

        public string? SetScheduleEnabled(bool enabled)
        {
            Calls.Add(enabled ? "schedule on" : "schedule off");
            _scheduleOn = enabled;
            return null;
        }

        /// <summary>
        /// fsutil reports DisableDeleteNotify = 0, meaning TRIM is already on, and
        /// ReadTrimRegistryValue agrees.
        /// </summary>
        public Task<ProcessResult> RunFsutilAsync(string arguments, ModuleContext context, string moduleId, CancellationToken cancellationToken) =>
            Task.FromResult(new ProcessResult(0, "NTFS DisableDeleteNotify = 0  (Allows TRIM operations to be sent to the storage device)", "", false));

        public int? ReadTrimRegistryValue() => 0;

        /// <summary>
        /// Throws so that any backup of the file-system key fails the test. With TRIM already on,
        /// no such change may run.
        /// </summary>
        public Task<RegistryBackupResult> BackupFileSystemKeyAsync(ModuleContext context, string moduleId, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("TRIM is already on, so nothing should be backed up.");
    }
}
