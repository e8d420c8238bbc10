using LanviVan.Core.Logging;

namespace LanviVan.Core.Tests;

public sealed class SessionTests
{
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
