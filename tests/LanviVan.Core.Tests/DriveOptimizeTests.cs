using LanviVan.Core.DriveOptimize;

namespace LanviVan.Core.Tests;

public sealed class DriveOptimizeTests
{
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
        var reading = new StorageReading(
            [new RawVolume('c', "NTFS", 3, "", 500), new RawVolume('E', "NTFS", 3, "", 10), new RawVolume('F', "FAT32", 2, "USB", 8)],
            [new RawPartition(0, 'C'), new RawPartition(1, 'E')],
            [new RawDisk(0, 17), new RawDisk(1, 15)],
            new Dictionary<string, int?> { ["0"] = 4, ["1"] = 4 });

        var volumes = DriveOptimizeRules.Map(reading);

        Assert.Collection(volumes,
            c => Assert.Equal(('C', DriveKind.Ssd), (c.Letter, c.Kind)),
            e => Assert.Equal(('E', DriveKind.Unknown), (e.Letter, e.Kind)));
    }

    // drive-optimize: the switched-off schedule comes back first, an SSD is offered a retrim and a
    // fragmented hard disk a defrag that asks twice; nothing is ticked until the person chooses.
    [Fact]
    public void AdvisorOffersScheduleRetrimAndDefragInActionOrder()
    {
        var now = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
        var input = new DriveOptimizeInput(
            [
                new DriveVolume('C', "NTFS", null, 500, DriveKind.Ssd, false, "disk 0"),
                new DriveVolume('D', "NTFS", "Data", 2000, DriveKind.Hdd, false, "disk 1"),
            ],
            new Dictionary<char, FragmentationOutcome> { ['D'] = new(true, 0, true, 30, null) },
            new OptimizeSchedule(true, false, 1, now.AddDays(-60).DateTime, 0, null, null),
            new TrimReading(0, null),
            null,
            null,
            now);

        var plan = DriveOptimizeAdvisor.Build(input);

        var actions = plan.Changes.Select(c => ((DriveChange)c.State!).Action).ToList();
        Assert.Equal(new[] { DriveAction.EnableSchedule, DriveAction.Retrim, DriveAction.Defrag }, actions.Order());
        var defrag = plan.Changes.Single(c => c.State is DriveChange { Action: DriveAction.Defrag });
        Assert.True(defrag.Suggested);
        Assert.Contains("D:", defrag.SecondConfirmation);
        Assert.All(plan.Changes, c => Assert.False(c.Selected));
        Assert.Equal(OptimizeMode.Retrim, OptimizeMode.ParallelRetrim);
    }
}
