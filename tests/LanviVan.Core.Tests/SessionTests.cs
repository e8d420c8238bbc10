using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Tests;

public sealed class SessionTests
{
    [Fact]
    public void RegistryHoldsEveryToolOnceAndTheTuneUpTakesOnlyLowRiskVolunteers()
    {
        var all = ModuleRegistry.CreateAll();

        Assert.Equal(39, all.Count);
        Assert.Equal(all.Count, all.Select(m => m.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.Contains(all, m => m.Id == "system-cleanup");
        Assert.Contains(all, m => m.Id == "slow-pc-check");
        Assert.All(ModuleRegistry.TuneUpModules(), m => Assert.True(m.IncludeInTuneUp && m.RiskLevel == RiskLevel.Low));
        Assert.Contains(ModuleRegistry.TuneUpModules(), m => m.Id == "temp-cleanup");
        Assert.DoesNotContain(ModuleRegistry.TuneUpModules(), m => m.Id == "deep-cleanup");
    }

    [Fact]
    public void ActionLogLineKeepsCommandExitCodeAndIndentsResultLines()
    {
        var entry = new LogEntry
        {
            TimestampLocal = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero),
            Level = LogLevel.Action,
            Message = "Ran reg.exe",
            ModuleId = "startup-manager",
            Command = "reg export x y /y",
            ExitCode = 0,
            Result = "line one" + Environment.NewLine + "line two"
        };

        var text = entry.ToLogLine();

        Assert.StartsWith("2024-01-02 03:04:05.000 +00:00 | ACTION  | startup-manager | Ran reg.exe", text);
        Assert.Contains("    command: reg export x y /y", text);
        Assert.Contains("    exit code: 0", text);
        Assert.Contains(Environment.NewLine + "        line two", text);
    }
}
